// Stand-in for the VelraTro platform: helpers, the CAP publisher, subscriber bases, model binding,
// and the registration that a host calls to set the platform up.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using VelraTro.Security.Model;

namespace VelraTro
{
    public class FailException : Exception
    {
        public FailException(string message) : base(message) { }
    }

    public static class ObjectExtensions
    {
        /// <summary>Null, or an empty string, has no value.</summary>
        public static bool HasVal(this object value) => value is string text ? text.Length != 0 : value != null;

        public static T ChangeType<T>(this object value) => (T)value.ChangeType(typeof(T));

        public static object ChangeType(this object value, Type type)
            => Convert.ChangeType(value, Nullable.GetUnderlyingType(type) ?? type, CultureInfo.InvariantCulture);
    }

    public static class ConvertHelper
    {
        /// <summary>A new T with the source's same-named properties copied.</summary>
        public static T Convert<T>(this object source) where T : new()
        {
            T target = new T();
            foreach (PropertyInfo property in typeof(T).GetProperties().Where(p => p.CanWrite))
            {
                PropertyInfo from = source.GetType().GetProperty(property.Name);
                if (from != null && property.PropertyType.IsAssignableFrom(from.PropertyType)) property.SetValue(target, from.GetValue(source));
            }
            return target;
        }
    }

    public static class PlatformServiceCollectionExtensions
    {
        public static IServiceCollection AddVelraTroPlatform(this IServiceCollection services)
        {
            services.AddSingleton<HardwareStore>();
            services.AddSingleton<CAP.ICapPublisher, CAP.CapPublisher>();
            services.AddTransient<IPowerHandle, HardwareHandle>();
            services.AddTransient<IEnvironmentHandle, HardwareHandle>();
            services.AddTransient<IWastewaterHandle, HardwareHandle>();
            services.AddSingleton(typeof(IDeviceAlarmThresholdHandle<>), typeof(DeviceAlarmThresholdHandle<>));
            services.AddSingleton<IDeviceAlarmHandle<PowerAlarmLog>, DeviceAlarmHandle<PowerAlarmLog, PowerAlarmStatusChangeLog>>();
            services.AddSingleton<IDeviceAlarmHandle<EnvironmentAlarmLog>, DeviceAlarmHandle<EnvironmentAlarmLog, EnvironmentAlarmStatusChangeLog>>();
            return services;
        }
    }
}

namespace VelraTro.Model
{
    public static class ModelExtensions
    {
        public static bool IsEmpty(this object value) => !value.HasVal();
    }
}

namespace VelraTro.CAP
{
    public interface ICapPublisher
    {
        Task PublishAsync<T>(string name, T content);
    }

    /// <summary>Forwards to CAP's publisher.</summary>
    public class CapPublisher : ICapPublisher
    {
        readonly DotNetCore.CAP.ICapPublisher _publisher;

        public CapPublisher(DotNetCore.CAP.ICapPublisher publisher) { _publisher = publisher; }

        public Task PublishAsync<T>(string name, T content) => _publisher.PublishAsync(name, content);
    }
}

namespace VelraTro.Swagger
{
    /// <summary>Hides a controller from the platform's API document.</summary>
    public class HiddenAttribute : Attribute { }
}

namespace VelraTro.Services
{
    public interface IBaseSubscriberService { }

    public abstract class BaseSubscriberService : IBaseSubscriberService
    {
        protected BaseSubscriberService(IServiceProvider provider) { }
    }
}

namespace VelraTro.Security.ModelBinding
{
    public interface IModelBinderFactory
    {
        ComplexTypeModelBinder CreateBinder(ParameterInfo parameter);
    }

    public abstract class ComplexTypeModelBinder
    {
        protected ComplexTypeModelBinder(ParameterInfo parameterInfo, ILoggerFactory loggerFactory) { }

        public abstract Task<ModelBindingResult> BindModelAsync(string content);

        public abstract Task<ModelBindingResult> BindModelAsync(Stream stream, Encoding encoding);
    }

    public class ModelBindingResult
    {
        public bool IsModelSet { get; private set; }
        public object Model { get; private set; }

        public static ModelBindingResult Success(object model) => new ModelBindingResult { IsModelSet = true, Model = model };

        public static ModelBindingResult Failed() => new ModelBindingResult();
    }
}
