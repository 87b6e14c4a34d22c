/*
 * Pulls device readings from the MIRIREN cloud and moves them through CAP topics into hardware
 * services. Environment readings arrive as XML from the 4G endpoint, are mapped onto an
 * EnvironmentItem by matching sensor names to its public properties, graded against the channel's
 * alarm thresholds, and then republished for writing. Wastewater readings arrive as JSON and are
 * republished without grading. Grading publishes a status-change log for each metric whose level
 * differs from the last recorded one and then updates or creates the latest alarm record. The
 * Write handlers resolve the MIRIREN hardware service for the device type and throw when it
 * reports failure.
 */
using DotNetCore.CAP;
using VelraTro.CAP;
using VelraTro.Model;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using VelraTro.Services;
using VelraTro.Security.Model;
using System;
using System.Reflection;
using System.Net.Http;
using System.Linq;
using VelraTro.Security.Hardware.MIRIREN.Realtime;
using System.Globalization;
using Newtonsoft.Json;
using System.Web;
using System.Xml.Serialization;

namespace VelraTro.Security.Hardware.MIRIREN
{
    /// <inheritdoc cref="IPullSubscriberService" />
    public class PullSubscriberService : BaseSubscriberService, IPullSubscriberService
    {
        /// <summary>
        /// Base address for the JSON wastewater endpoint, while the 4G address below serves the
        /// environment XML. Each falls back to a built-in host when its MIRIREN setting is missing
        /// or no configuration is registered.
        /// </summary>
        private readonly Uri BASE_URL;
        private readonly Uri BASE_4G_URL;

        private readonly ILogger _logger;
        private readonly IServiceProvider _provider;
        private readonly VelraTro.CAP.ICapPublisher _capPublisher;
        private readonly IHttpClientFactory _httpClientFactory;
        /// <summary>
        /// Public instance properties of EnvironmentItem, cached once so every sensor in a pull can
        /// be matched to a property by name without repeated reflection.
        /// </summary>
        private readonly PropertyInfo[] _properties;
        private readonly XmlSerializer _xmlSerializer;
        /// <summary>
        /// Data-type keys handed to the hardware service's ExecuteAsync to choose which kind of
        /// record it writes.
        /// </summary>
        private const string ALARM_STATUS_CHANGE_LOG = "AlarmStatusChangeLog";
        private const string ALARM_LOG = "AlarmLog";
        private const string REALTIME = "Realtime";

        /// <summary>
        /// Producer code used to name the HTTP client and to look up hardware services;
        /// WastewaterService uses it in its HardwareProducer attribute as well.
        /// </summary>
        internal const string ProviderName = "MIRIREN";

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="logger">日志</param>
        /// <param name="capPublisher">事件总线发布者</param>
        /// <param name="provider">服务提供者</param>
        public PullSubscriberService(ILogger<PullSubscriberService> logger, VelraTro.CAP.ICapPublisher capPublisher, IServiceProvider provider, IHttpClientFactory httpClientFactory)
            : base(provider)
        {
            _logger = logger;
            _provider = provider;
            _capPublisher = capPublisher;
            _httpClientFactory = httpClientFactory;
            // GetService yields null when no IConfiguration is registered, and the
            // null-conditional reads below then fall through to the defaults; a configured value
            // that is not a valid URI makes the Uri constructor throw and fails construction.
            IConfiguration configuration = provider.GetService<IConfiguration>();
            BASE_URL = new Uri(configuration?["MIRIREN:BASE_URL"] ?? "https://iot.devicecloud.example/");
            BASE_4G_URL = new Uri(configuration?["MIRIREN:BASE_4G_URL"] ?? "http://4g.devicecloud.example:8889/");
            _properties = typeof(EnvironmentItem).GetProperties(BindingFlags.Instance | BindingFlags.Public);
            _xmlSerializer = new XmlSerializer(typeof(EnvironmentDocument));
        }

        /// <inheritdoc cref="IPullSubscriberService.PullEnvironmentRealtimeDataAsync(string)" />
        [CapSubscribe("PullEnvironmentRealtimeByMIRIREN")]
        public async Task PullEnvironmentRealtimeDataAsync(string sn)
        {
            EnvironmentDocument document = null;
            using (var client = _httpClientFactory.CreateClient(ProviderName))
            {
                string url = $"/Eps.McuDeviceStatusSimple.xml?uids={HttpUtility.UrlEncode(sn)}";
                Uri uri = new Uri(BASE_4G_URL, url);

                try
                {
                    using (var stream = await client.GetStreamAsync(uri))
                    {
                        document = _xmlSerializer.Deserialize(stream) as EnvironmentDocument;
                    }
                }
                catch (Exception ex)
                {
                    // Network and XML errors are logged and rethrown so the failure reaches the
                    // CAP consumer instead of being swallowed.
                    _logger.LogError(ex, ex.Message);
                    throw ex;
                }
            }

            // An Error value of 0 is the only accepted response; any other value, or no document,
            // throws FailException. A device whose Online value is not 1, or that reports no
            // sensors, returns without publishing anything.
            if (document.HasVal() && document.Error == 0)
            {
                if (document.Item.HasVal() && document.Item.Online == 1 && document.Item.Sensors.HasVal())
                {
                    var item = new EnvironmentItem()
                    {
                        Channel = sn,
                        Time = DateTime.ParseExact(document.Item.LastUpdateTime, "yyyy.MM.dd HH:mm:ss", CultureInfo.InvariantCulture),
                    };

                    // Each sensor whose name matches an EnvironmentItem property, ignoring case,
                    // writes its value converted to that property's type; unmatched sensors are
                    // ignored. A later sensor with the same name overwrites an earlier one, and a
                    // sensor named Channel or Time would overwrite the values set above.
                    foreach (var sensor in document.Item.Sensors)
                    {
                        if (sensor.HasVal() && sensor.Value.HasVal())
                        {
                            PropertyInfo property = _properties.FirstOrDefault(p => p.Name.Equals(sensor.Name, StringComparison.OrdinalIgnoreCase));
                            // A sensor named AudioDB is stored in the Noise property when the
                            // lookup above found no property of its own.
                            if (property.IsEmpty() && sensor.Name.Equals("AudioDB", StringComparison.OrdinalIgnoreCase)) property = _properties.FirstOrDefault(p => p.Name.Equals("Noise", StringComparison.OrdinalIgnoreCase));
                            if (property.HasVal())
                            {
                                property.SetValue(item, sensor.Value.ChangeType(property.PropertyType));
                            }
                        }
                    }

                    // Grading runs before the publish so the published item already carries the
                    // alarm levels and NoAlarm flag that SetAlarmAsync writes onto it.
                    if (!await SetAlarmAsync(item)) throw new FailException("写入环境监测报警数据失败");

                    await _capPublisher.PublishAsync("WriteEnvironmentRealtimeByMIRIREN", item);
                }
            }
            else
            {
                throw new FailException("获取失败");
            }
        }

        [CapSubscribe("PullWastewaterRealtimeByMIRIREN")]
        public async Task PullWastewaterRealtimeDataAsync(string sn)
        {
            WastewaterLog log = null;
            using (var client = _httpClientFactory.CreateClient(ProviderName))
            {
                string url = $"/data.json?uid={HttpUtility.UrlEncode(sn)}";
                // Uses BASE_URL rather than the 4G address; the leading slash again discards any
                // path on the base.
                Uri uri = new Uri(BASE_URL, url);

                try
                {
                    string json = await client.GetStringAsync(uri);
                    log = JsonConvert.DeserializeObject<WastewaterLog>(json);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, ex.Message);
                    throw ex;
                }
            }

            // Unlike the environment pull, no thresholds are checked here, and a missing log ends
            // the call without throwing.
            if (log.HasVal())
            {
                await _capPublisher.PublishAsync("WriteWastewaterRealtimeByMIRIREN", log);
            }
        }

        /// <inheritdoc cref="IPullSubscriberService.WriteEnvironmentRealtimeAsync(EnvironmentItem)" />
        [CapSubscribe("WriteEnvironmentRealtimeByMIRIREN")]
        public async Task WriteEnvironmentRealtimeAsync(EnvironmentItem item)
        {
            // Throwing on a false result makes the consumer invocation for this topic fail, so a
            // rejected write is not treated as handled.
            if (!await ExecuteAsync(REALTIME, item, DeviceType.Environment))
            {
                throw new FailException("写入环境监测实时数据失败");
            }
        }

        /// <inheritdoc cref="IPullSubscriberService.WriteEnvironmentAlarmLogAsync(EnvironmentAlarmLog)" />
        [CapSubscribe("WriteEnvironmentAlarmLogByMIRIREN")]
        public async Task WriteEnvironmentAlarmLogAsync(EnvironmentAlarmLog item)
        {
            if (!await ExecuteAsync(ALARM_LOG, item, DeviceType.Environment))
            {
                throw new FailException("写入环境监测报警数据失败");
            }
        }

        /// <inheritdoc cref="IPullSubscriberService.WriteEnvironmentAlarmStatusChangeLogAsync(EnvironmentAlarmStatusChangeLog)" />
        [CapSubscribe("WriteEnvironmentAlarmStatusChangeLogByMIRIREN")]
        public async Task WriteEnvironmentAlarmStatusChangeLogAsync(EnvironmentAlarmStatusChangeLog item)
        {
            if (!await ExecuteAsync(ALARM_STATUS_CHANGE_LOG, item, DeviceType.Environment))
            {
                throw new FailException("写入环境监测报警状态变更日志失败");
            }
        }

        [CapSubscribe("WriteWastewaterRealtimeByMIRIREN")]
        public async Task WriteWastewaterRealtimeAsync(WastewaterLog item)
        {
            // Rows lacking the item, its channel or its time are dropped without error, while a
            // failed write throws.
            if (item.HasVal() && item.Channel.HasVal() && item.Time.HasVal())
            {
                if (!await ExecuteAsync(REALTIME, item, DeviceType.Wastewater))
                {
                    throw new FailException("写入污水监测实时数据失败");
                }
            }
        }

        /// <summary>
        /// Grades each metric of the item against the channel's threshold record, writing Normal,
        /// PreAlarm or Alarm onto the item's matching alarm property, and returns false as soon as
        /// a status-change step does. Without a threshold handle or a threshold record the item
        /// stays ungraded and true is returned. A limit of 0 disables that bound; for every metric
        /// except temperature the test is greater than 0, so negative limits are ignored too.
        /// </summary>
        private async Task<bool> SetAlarmAsync(EnvironmentItem item)
        {
            bool result = true;
            IDeviceAlarmThresholdHandle<EnvironmentAlarmThreshold> deviceHandle = _provider.GetService<IDeviceAlarmThresholdHandle<EnvironmentAlarmThreshold>>();
            EnvironmentAlarmThreshold threshold = deviceHandle.HasVal() ? await deviceHandle.GetAlarmThresholdAsync(item.Channel) : null;
            if (threshold.HasVal())
            {
                result = false;
                bool noAlarm = true;

                item.WindSpeedAlarm = AlarmLevel.Normal;
                // Alarm is tested before pre-alarm so the higher level wins: with WindSpeedAlarm
                // 10 and WindSpeedPerAlarm 8, a reading of 12 gives Alarm, 9 gives PreAlarm and 5
                // stays Normal.
                if (threshold.WindSpeedAlarm > 0 && item.WindSpeed >= threshold.WindSpeedAlarm)
                {
                    item.WindSpeedAlarm = AlarmLevel.Alarm;
                    noAlarm = false;
                }
                else if (threshold.WindSpeedPerAlarm > 0 && item.WindSpeed >= threshold.WindSpeedPerAlarm)
                {
                    item.WindSpeedAlarm = AlarmLevel.PreAlarm;
                    noAlarm = false;
                }
                // Called for every metric, not only ones that left Normal, so a return to Normal
                // is also recorded as a change.
                result = await WriteAlarmChangeLogs(item, EnvironmentAlarmType.WindSpeed, item.WindSpeedAlarm);
                if (!result) return result;

                item.PM25Alarm = AlarmLevel.Normal;
                if (threshold.PM25Alarm > 0 && item.PM25 >= threshold.PM25Alarm)
                {
                    item.PM25Alarm = AlarmLevel.Alarm;
                    noAlarm = false;
                }
                else if (threshold.PM25PerAlarm > 0 && item.PM25 >= threshold.PM25PerAlarm)
                {
                    item.PM25Alarm = AlarmLevel.PreAlarm;
                    noAlarm = false;
                }
                result = await WriteAlarmChangeLogs(item, EnvironmentAlarmType.PM25, item.PM25Alarm);
                if (!result) return result;

                item.PM10Alarm = AlarmLevel.Normal;
                if (threshold.PM10Alarm > 0 && item.PM10 >= threshold.PM10Alarm)
                {
                    item.PM10Alarm = AlarmLevel.Alarm;
                    noAlarm = false;
                }
                else if (threshold.PM10PerAlarm > 0 && item.PM10 >= threshold.PM10PerAlarm)
                {
                    item.PM10Alarm = AlarmLevel.PreAlarm;
                    noAlarm = false;
                }
                result = await WriteAlarmChangeLogs(item, EnvironmentAlarmType.PM10, item.PM10Alarm);
                if (!result) return result;

                item.TSPAlarm = AlarmLevel.Normal;
                if (threshold.TSPAlarm > 0 && item.TSP >= threshold.TSPAlarm)
                {
                    item.TSPAlarm = AlarmLevel.Alarm;
                    noAlarm = false;
                }
                else if (threshold.TSPPerAlarm > 0 && item.TSP >= threshold.TSPPerAlarm)
                {
                    item.TSPAlarm = AlarmLevel.PreAlarm;
                    noAlarm = false;
                }
                result = await WriteAlarmChangeLogs(item, EnvironmentAlarmType.TSP, item.TSPAlarm);
                if (!result) return result;

                item.NoiseAlarm = AlarmLevel.Normal;
                if (threshold.NoiseAlarm > 0 && item.Noise >= threshold.NoiseAlarm)
                {
                    item.NoiseAlarm = AlarmLevel.Alarm;
                    noAlarm = false;
                }
                else if (threshold.NoisePerAlarm > 0 && item.Noise >= threshold.NoisePerAlarm)
                {
                    item.NoiseAlarm = AlarmLevel.PreAlarm;
                    noAlarm = false;
                }
                result = await WriteAlarmChangeLogs(item, EnvironmentAlarmType.Noise, item.NoiseAlarm);
                if (!result) return result;

                item.TemperatureAlarm = AlarmLevel.Normal;
                // Temperature bounds are tested with != 0 so a negative limit such as -10 still
                // counts as set.
                if (threshold.TemperatureMaxAlarm != 0 && item.Temperature >= threshold.TemperatureMaxAlarm)
                {
                    item.TemperatureAlarm = AlarmLevel.Alarm;
                    noAlarm = false;
                }
                else if (threshold.TemperatureMaxPerAlarm != 0 && item.Temperature >= threshold.TemperatureMaxPerAlarm)
                {
                    item.TemperatureAlarm = AlarmLevel.PreAlarm;
                    noAlarm = false;
                }

                // The low-bound tests run after the high-bound ones and overwrite their level when
                // they match, so with overlapping limits the low side decides; a low-side miss
                // leaves the high-side level in place.
                if (threshold.TemperatureMinAlarm != 0 && item.Temperature <= threshold.TemperatureMinAlarm)
                {
                    item.TemperatureAlarm = AlarmLevel.Alarm;
                    noAlarm = false;
                }
                else if (threshold.TemperatureMinPerAlarm != 0 && item.Temperature <= threshold.TemperatureMinPerAlarm)
                {
                    item.TemperatureAlarm = AlarmLevel.PreAlarm;
                    noAlarm = false;
                }
                result = await WriteAlarmChangeLogs(item, EnvironmentAlarmType.Temperature, item.TemperatureAlarm);
                if (!result) return result;

                item.HumidityAlarm = AlarmLevel.Normal;
                if (threshold.HumidityMaxAlarm > 0 && item.Humidity >= threshold.HumidityMaxAlarm)
                {
                    item.HumidityAlarm = AlarmLevel.Alarm;
                    noAlarm = false;
                }
                else if (threshold.HumidityMaxPerAlarm > 0 && item.Humidity >= threshold.HumidityMaxPerAlarm)
                {
                    item.HumidityAlarm = AlarmLevel.PreAlarm;
                    noAlarm = false;
                }

                // As with temperature, a matching low bound replaces the high-bound level, but
                // here only positive limits count.
                if (threshold.HumidityMinAlarm > 0 && item.Humidity <= threshold.HumidityMinAlarm)
                {
                    item.HumidityAlarm = AlarmLevel.Alarm;
                    noAlarm = false;
                }
                else if (threshold.HumidityMinPerAlarm > 0 && item.Humidity <= threshold.HumidityMinPerAlarm)
                {
                    item.HumidityAlarm = AlarmLevel.PreAlarm;
                    noAlarm = false;
                }
                result = await WriteAlarmChangeLogs(item, EnvironmentAlarmType.Humidity, item.HumidityAlarm);
                if (!result) return result;

                // True only when every metric stayed Normal; WriteAlarmLogs uses it to choose
                // between closing the latest alarm record and merging into it.
                item.NoAlarm = noAlarm;
                result = await WriteAlarmLogs(item);
            }
            return result;
        }

        /// <summary>
        /// Compares the new level with the last level the alarm handle reports for this channel and
        /// alarm type, and publishes a status-change log only when they differ, so repeated
        /// readings at one level publish nothing. The log copies the item's fields, and its action
        /// is Siren only for Alarm, Normal for both PreAlarm and Normal. It returns true whenever
        /// it completes.
        /// </summary>
        private async Task<bool> WriteAlarmChangeLogs(EnvironmentItem item, EnvironmentAlarmType type, AlarmLevel alarmLevel)
        {
            IDeviceAlarmHandle<EnvironmentAlarmLog> deviceAlarmHandle = _provider.GetService<IDeviceAlarmHandle<EnvironmentAlarmLog>>();
            var current = await deviceAlarmHandle.GetLastAlarmLevelAsync(item.Channel, (int)type);
            if (current != alarmLevel)
            {
                var changeLog = item.Convert<EnvironmentAlarmStatusChangeLog>();
                changeLog.AlarmType = type;
                changeLog.AlarmAction = alarmLevel == AlarmLevel.Alarm ? AlarmAction.Siren : AlarmAction.Normal;
                await _capPublisher.PublishAsync("WriteEnvironmentAlarmStatusChangeLogByMIRIREN", changeLog);
            }
            return true;
        }

        /// <summary>
        /// Works on the latest alarm record the handle returns for the channel. With a record and
        /// an all-clear reading, the record gets the reading time as EndTime, is published to the
        /// alarm-log topic and is then updated through the handle; with a record and any alarm,
        /// each metric's level is raised to the higher of old and new before the update. Without a
        /// record, one is created from the item only when it has an alarm; an all-clear reading
        /// with no record returns true without writing.
        /// </summary>
        private async Task<bool> WriteAlarmLogs(EnvironmentItem item)
        {
            bool result = false;
            IDeviceAlarmHandle<EnvironmentAlarmLog> deviceAlarmHandle = _provider.GetService<IDeviceAlarmHandle<EnvironmentAlarmLog>>();
            EnvironmentAlarmLog alarm = await deviceAlarmHandle.GetLatestAlarmAsync(item.Channel);
            if (alarm.HasVal())
            {
                if (item.NoAlarm)
                {
                    alarm.EndTime = item.Time;
                    await _capPublisher.PublishAsync("WriteEnvironmentAlarmLogByMIRIREN", alarm);
                    result = true;
                }
                else
                {
                    // Merging only raises levels: a metric recorded as Alarm stays Alarm even if
                    // this reading is Normal, so the record keeps the worst level across merged
                    // readings.
                    alarm.WindSpeedAlarm = MaxLevel(alarm.WindSpeedAlarm, item.WindSpeedAlarm);
                    alarm.PM25Alarm = MaxLevel(alarm.PM25Alarm, item.PM25Alarm);
                    alarm.PM10Alarm = MaxLevel(alarm.PM10Alarm, item.PM10Alarm);
                    alarm.TSPAlarm = MaxLevel(alarm.TSPAlarm, item.TSPAlarm);
                    alarm.NoiseAlarm = MaxLevel(alarm.NoiseAlarm, item.NoiseAlarm);
                    alarm.TemperatureAlarm = MaxLevel(alarm.TemperatureAlarm, item.TemperatureAlarm);
                    alarm.HumidityAlarm = MaxLevel(alarm.HumidityAlarm, item.HumidityAlarm);
                    result = true;
                }
                if (result) return await deviceAlarmHandle.UpdateAsync(alarm);
                return result;
            }
            else
            {
                if (!item.NoAlarm)
                {
                    // A new record is built by copying the item's fields and goes through the same
                    // UpdateAsync call as an existing one.
                    alarm = item.Convert<EnvironmentAlarmLog>();
                    return await deviceAlarmHandle.UpdateAsync(alarm);
                }
            }
            return true;
        }

        /// <summary>
        /// Looks up the hardware service registered for this device type under the MIRIREN producer
        /// code and hands it the data-type key and model; the object it returns is converted to
        /// bool, which the Write handlers read as the success flag.
        /// </summary>
        private async Task<bool> ExecuteAsync<TModel>(string dataType, TModel model, DeviceType type) where TModel : IHardwareEntity
        {
            HardwareServiceBase service = _provider.GetHardwareService(new DeviceModel() { DeviceType = type, ProducerCode = ProviderName });
            object obj = await service.ExecuteAsync(dataType, model);
            return obj.ChangeType<bool>();
        }

        /// <summary>
        /// Either side being Alarm returns Alarm before any numeric comparison, whatever its
        /// underlying number; for any other pair the larger underlying value is returned.
        /// </summary>
        private AlarmLevel MaxLevel(AlarmLevel first, AlarmLevel second)
        {
            if (first == AlarmLevel.Alarm) return first;
            if (second == AlarmLevel.Alarm) return second;
            return (AlarmLevel)Math.Max((int)first, (int)second);
        }
    }
}
