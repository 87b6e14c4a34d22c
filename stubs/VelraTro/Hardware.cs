// Stand-in for the VelraTro platform: hardware service bases, the lookup of a producer's service,
// and the handles over one in-memory store that logs every record it stores.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using VelraTro.Security.ModelBinding;

namespace VelraTro.Security.Model
{
    [AttributeUsage(AttributeTargets.Class)]
    public class HardwareProducerAttribute : Attribute
    {
        public HardwareProducerAttribute(string code) { Code = code; }
        public string Code { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class HardwareVersionAttribute : Attribute
    {
        public HardwareVersionAttribute(string version) { }
    }

    public abstract class HardwareServiceBase
    {
        protected HardwareServiceBase(DeviceType deviceType) { DeviceType = deviceType; }

        public DeviceType DeviceType { get; }

        /// <summary>Asks the device cloud for the channel's reading; false where the type is not pulled.</summary>
        public virtual Task<bool> PullDataAsync(PullDataRequest request) => Task.FromResult(false);

        /// <summary>Runs the service's "{dataType}Async" method for the model and returns its bool.</summary>
        public async Task<object> ExecuteAsync<TModel>(string dataType, TModel model)
        {
            MethodInfo method = GetType().GetMethod(dataType + "Async", new[] { typeof(TModel) });
            return await (Task<bool>)method.Invoke(this, new object[] { model });
        }
    }

    public abstract class PowerServiceBase : HardwareServiceBase
    {
        protected PowerServiceBase(ILoggerFactory loggerFactory) : base(DeviceType.Power) { }

        public abstract Task<bool> RealtimeAsync(PowerItem item);
        public abstract Task<bool> AlarmLogAsync(PowerAlarmLog item);
        public abstract Task<bool> AlarmStatusChangeLogAsync(PowerAlarmStatusChangeLog item);
    }

    public abstract class EnvironmentServiceBase : HardwareServiceBase
    {
        protected EnvironmentServiceBase(ILoggerFactory loggerFactory) : base(DeviceType.Environment) { }

        public abstract Task<bool> RealtimeAsync(EnvironmentItem item);
        public abstract Task<bool> AlarmLogAsync(EnvironmentAlarmLog item);
        public abstract Task<bool> AlarmStatusChangeLogAsync(EnvironmentAlarmStatusChangeLog item);
    }

    public abstract class WastewaterServiceBase : HardwareServiceBase
    {
        protected WastewaterServiceBase(ILoggerFactory loggerFactory) : base(DeviceType.Wastewater) { }

        public abstract Task<bool> RealtimeAsync(WastewaterLog item);

        protected abstract IModelBinderFactory GetModelBinderFactory();

        /// <summary>The push path: binds a pushed body for RealtimeAsync's parameter and stores the model.</summary>
        public async Task<bool> PushAsync(string content)
        {
            ParameterInfo parameter = GetType().GetMethod(nameof(RealtimeAsync)).GetParameters()[0];
            ModelBindingResult result = await GetModelBinderFactory().CreateBinder(parameter).BindModelAsync(content);
            return result.IsModelSet && await RealtimeAsync((WastewaterLog)result.Model);
        }
    }

    public static class HardwareServiceProviderExtensions
    {
        public static HardwareServiceBase GetHardwareService(this IServiceProvider provider, DeviceModel model)
            => provider.GetServices<HardwareServiceBase>().FirstOrDefault(s => s.DeviceType == model.DeviceType
                && s.GetType().GetCustomAttribute<HardwareProducerAttribute>()?.Code == model.ProducerCode);
    }

    public interface IHardwareHandle
    {
        HardwareServiceBase DownstreamService { get; set; }
        Task<bool> WriteAsync<T>(T item) where T : IHardwareEntity;
    }

    public interface IPowerHandle : IHardwareHandle { }

    public interface IEnvironmentHandle : IHardwareHandle { }

    public interface IWastewaterHandle : IHardwareHandle { }

    public interface IDeviceAlarmThresholdHandle<T>
    {
        Task<T> GetAlarmThresholdAsync(string channel);
    }

    public interface IDeviceAlarmHandle<TLog>
    {
        Task<TLog> GetLatestAlarmAsync(string channel);
        Task<bool> UpdateAsync(TLog log);
        Task<AlarmLevel> GetLastAlarmLevelAsync(string channel, int type);
    }

    /// <summary>The one in-memory store: every record it stores is kept and logged with its kind and JSON.</summary>
    public class HardwareStore
    {
        static readonly JsonSerializerOptions JsonOptions = new() { Converters = { new JsonStringEnumConverter() } };
        readonly ILogger _logger;

        public HardwareStore(ILogger<HardwareStore> logger) { _logger = logger; }

        public ConcurrentQueue<object> Records { get; } = new();

        public Task<bool> AddAsync(object record)
        {
            Records.Enqueue(record);
            Log("Stored", record);
            return Task.FromResult(true);
        }

        public void Log(string what, object record)
            => _logger.LogInformation("{What} {Kind} {Json}", what, record.GetType().Name, JsonSerializer.Serialize(record, record.GetType(), JsonOptions));
    }

    public class HardwareHandle : IPowerHandle, IEnvironmentHandle, IWastewaterHandle
    {
        readonly HardwareStore _store;

        public HardwareHandle(HardwareStore store) { _store = store; }

        public HardwareServiceBase DownstreamService { get; set; }

        public Task<bool> WriteAsync<T>(T item) where T : IHardwareEntity => _store.AddAsync(item);
    }

    /// <summary>Thresholds per channel from the configuration section AlarmThresholds:{channel}.</summary>
    public class DeviceAlarmThresholdHandle<T> : IDeviceAlarmThresholdHandle<T>
    {
        readonly IConfiguration _configuration;

        public DeviceAlarmThresholdHandle(IConfiguration configuration) { _configuration = configuration; }

        public Task<T> GetAlarmThresholdAsync(string channel)
            => Task.FromResult(_configuration.GetSection("AlarmThresholds:" + channel).Get<T>());
    }

    /// <summary>Keeps each channel's open alarm record and reads levels from the stored status change logs.</summary>
    public class DeviceAlarmHandle<TLog, TChangeLog> : IDeviceAlarmHandle<TLog>
        where TLog : class, IAlarmLog where TChangeLog : class, IAlarmStatusChangeLog
    {
        readonly ConcurrentDictionary<string, TLog> _open = new();
        readonly HardwareStore _store;

        public DeviceAlarmHandle(HardwareStore store) { _store = store; }

        public Task<TLog> GetLatestAlarmAsync(string channel) => Task.FromResult(_open.GetValueOrDefault(channel));

        public Task<bool> UpdateAsync(TLog log)
        {
            if (log.EndTime.HasValue) _open.TryRemove(log.Channel, out _);
            else _open[log.Channel] = log;
            _store.Log(log.EndTime.HasValue ? "Closed" : "Open", log);
            return Task.FromResult(true);
        }

        public Task<AlarmLevel> GetLastAlarmLevelAsync(string channel, int type)
            => Task.FromResult(_store.Records.OfType<TChangeLog>().LastOrDefault(l => l.Channel == channel && l.Type == type)?.Level ?? AlarmLevel.None);
    }
}
