/*
 * Receives power-box readings from a CAP message, normalizes them into a PowerItem, grades each
 * measurement against the channel's alarm thresholds, and fans the results out to further CAP
 * topics that persist them. ReceivePowerRealtimeAsync builds the item and calls SetAlarmAsync,
 * which stamps alarm levels onto the item. It then publishes a status-change log whenever a level
 * differs from the last one stored, and opens, escalates or closes the channel's alarm log. Only
 * after that succeeds is the item republished for the realtime writer. The three Write*Async
 * subscribers all end in ExecuteAsync, which hands the model to the MIRIREN power hardware service
 * under a data-type key.
 */
using DotNetCore.CAP;
using VelraTro.CAP;
using VelraTro.Security.Model;
using VelraTro.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace VelraTro.Security.Hardware.MIRIREN
{
    public class PowerSubscriberService : BaseSubscriberService, IPowerSubscriberService
    {
        readonly ILogger _logger;
        /// <summary>
        /// Kept alongside the base class so that threshold handles, alarm handles and the hardware
        /// service are resolved from it inside each call rather than held as fields.
        /// </summary>
        readonly IServiceProvider _provider;
        readonly VelraTro.CAP.ICapPublisher _capPublisher;

        /// <summary>
        /// Data-type keys passed to the hardware service's ExecuteAsync so it knows which kind of
        /// record the model is; each Write*Async subscriber uses exactly one of them.
        /// </summary>
        const string ALARM_STATUS_CHANGE_LOG = "AlarmStatusChangeLog";
        const string ALARM_LOG = "AlarmLog";
        const string REALTIME = "Realtime";

        public PowerSubscriberService(ILogger<PowerSubscriberService> logger, IServiceProvider provider, VelraTro.CAP.ICapPublisher capPublisher)
            : base(provider)
        {
            _logger = logger;
            _provider = provider;
            _capPublisher = capPublisher;
        }

        [CapSubscribe("ReceivePowerRealtimeByMIRIREN")]
        public async Task ReceivePowerRealtimeAsync(PowerLogRequest request)
        {
            // A message that fails HasVal is dropped without error: nothing is graded, written or
            // published.
            if (request.HasVal())
            {
                PowerItem item = new PowerItem
                {
                    Channel = request.Channel,
                };

                // Parsing tries the current culture first, then the two fixed invariant patterns
                // with dashes and with dots, stopping at the first success.
                bool isConvert = DateTime.TryParse(request.Time, out DateTime time);
                if (!isConvert) { isConvert = DateTime.TryParseExact(request.Time, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out time); }
                if (!isConvert) { isConvert = DateTime.TryParseExact(request.Time, "yyyy.MM.dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out time); }
                // An unparseable or missing time falls back to the local receive time, so every
                // item carries a timestamp.
                item.Time = isConvert ? time : DateTime.Now;

                // A non-empty array takes precedence over the numbered fields, position by
                // position. Example: Temperatures of length 2 fills Box and A from the array,
                // while B and C fall back to Temperature3 and Temperature4.
                if (request.Temperatures.HasVal() && request.Temperatures.Length != 0)
                {
                    if (request.Temperatures.Length != 0) { item.BoxTemperature = request.Temperatures[0]; }
                    else { item.BoxTemperature = request.Temperature1; }
                    if (request.Temperatures.Length > 1) { item.ATemperature = request.Temperatures[1]; }
                    else { item.ATemperature = request.Temperature2; }
                    if (request.Temperatures.Length > 2) { item.BTemperature = request.Temperatures[2]; }
                    else { item.BTemperature = request.Temperature3; }
                    if (request.Temperatures.Length > 3) { item.CTemperature = request.Temperatures[3]; }
                    else { item.CTemperature = request.Temperature4; }
                }
                else
                {
                    item.BoxTemperature = request.Temperature1;
                    item.ATemperature = request.Temperature2;
                    item.BTemperature = request.Temperature3;
                    item.CTemperature = request.Temperature4;
                }

                // Same precedence as temperatures for the three phases. Example: Voltages of
                // length 1 sets AVoltage from the array and takes BVoltage and CVoltage from
                // Voltage2 and Voltage3.
                if (request.Voltages.HasVal() && request.Voltages.Length != 0)
                {
                    if (request.Voltages.Length != 0) { item.AVoltage = request.Voltages[0]; }
                    else { item.AVoltage = request.Voltage1; }
                    if (request.Voltages.Length > 1) { item.BVoltage = request.Voltages[1]; }
                    else { item.BVoltage = request.Voltage2; }
                    if (request.Voltages.Length > 2) { item.CVoltage = request.Voltages[2]; }
                    else { item.CVoltage = request.Voltage3; }
                }
                else
                {
                    item.AVoltage = request.Voltage1;
                    item.BVoltage = request.Voltage2;
                    item.CVoltage = request.Voltage3;
                }

                // Currents follow the same array-first, numbered-field-fallback rule as voltages.
                if (request.Currents.HasVal() && request.Currents.Length != 0)
                {
                    if (request.Currents.Length != 0) { item.ACurrent = request.Currents[0]; }
                    else { item.ACurrent = request.Current1; }
                    if (request.Currents.Length > 1) { item.BCurrent = request.Currents[1]; }
                    else { item.BCurrent = request.Current2; }
                    if (request.Currents.Length > 2) { item.CCurrent = request.Currents[2]; }
                    else { item.CCurrent = request.Current3; }
                }
                else
                {
                    item.ACurrent = request.Current1;
                    item.BCurrent = request.Current2;
                    item.CCurrent = request.Current3;
                }

                // The single leak-current reading is stored only on phase A; leak current has no B
                // or C fields.
                item.ALeakCurrent = request.LeakCurrent;
                item.Power = request.Power;

                // Must run before the publish below, because SetAlarmAsync writes the alarm levels
                // and NoAlarm onto item. A false result throws, so CAP sees this handler fail and
                // the realtime record is not published.
                if (!await SetAlarmAsync(item)) throw new FailException("写入电箱报警数据失败");

                // Persisting through a separate topic lets WritePowerRealtimeAsync write the
                // realtime record independently; the published item already carries its alarm
                // levels.
                await _capPublisher.PublishAsync("WritePowerRealtimeByMIRIREN", item);
            }
        }

        [CapSubscribe("WritePowerRealtimeByMIRIREN")]
        public async Task WritePowerRealtimeAsync(PowerItem item)
        {
            // Throwing rather than returning makes CAP treat the message as failed when the
            // hardware service reports false.
            if (!await ExecuteAsync(REALTIME, item))
            {
                throw new FailException("写入电箱实时数据失败");
            }
        }

        [CapSubscribe("WritePowerAlarmLogByMIRIREN")]
        public async Task WritePowerAlarmLogAsync(PowerAlarmLog item)
        {
            if (!await ExecuteAsync(ALARM_LOG, item))
            {
                throw new FailException("写入电箱报警数据失败");
            }
        }

        [CapSubscribe("WritePowerAlarmStatusChangeLogByMIRIREN")]
        public async Task WritePowerAlarmStatusChangeLogAsync(PowerAlarmStatusChangeLog item)
        {
            if (!await ExecuteAsync(ALARM_STATUS_CHANGE_LOG, item))
            {
                throw new FailException("写入电箱报警状态变更日志失败");
            }
        }

        /// <summary>
        /// Grades eleven measurements in a fixed order, emitting a change log after each one, then
        /// updates the alarm log. It returns true when no threshold is configured, or whatever the
        /// final alarm-log write reports, and stops at the first failed change-log write.
        /// </summary>
        async Task<bool> SetAlarmAsync(PowerItem item)
        {
            bool result = true;
            IDeviceAlarmThresholdHandle<PowerAlarmThreshold> deviceHandle = _provider.GetService<IDeviceAlarmThresholdHandle<PowerAlarmThreshold>>();
            // Without a registered handle or a threshold for this channel, result stays true and
            // the item's alarm fields are left untouched.
            var threshold = deviceHandle.HasVal() ? await deviceHandle.GetAlarmThresholdAsync(item.Channel) : null;
            if (threshold.HasVal())
            {
                // Reset to false so that a threshold being present means the outcome depends on
                // the writes below.
                result = false;
                bool noAlarm = true;

                // Each measurement is reset to None, then checked against the Alarm limit before
                // the PerAlarm limit. A limit of zero or less is disabled. Example: Alarm 80 and
                // PerAlarm 70 give 85 → Alarm, 75 → PerAlarm, 65 → None; with Alarm at 0, 85 →
                // PerAlarm.
                item.BoxTemperatureAlarm = AlarmLevel.None;
                if (threshold.BoxTemperatureAlarm > 0 && item.BoxTemperature >= threshold.BoxTemperatureAlarm)
                {
                    item.BoxTemperatureAlarm = AlarmLevel.Alarm;
                    noAlarm = false;
                }
                else if (threshold.BoxTemperaturePerAlarm > 0 && item.BoxTemperature >= threshold.BoxTemperaturePerAlarm)
                {
                    item.BoxTemperatureAlarm = AlarmLevel.PerAlarm;
                    noAlarm = false;
                }

                // Each measurement's level is compared and logged before the next is graded, so a
                // failure here leaves later alarm fields unset.
                result = await WriteAlarmChangeLogs(item, PowerAlarmType.BoxTemperatureAlarm, item.BoxTemperatureAlarm);
                if (!result) return result;

                item.ATemperatureAlarm = AlarmLevel.None;
                if (threshold.ATemperatureAlarm > 0 && item.ATemperature >= threshold.ATemperatureAlarm)
                {
                    item.ATemperatureAlarm = AlarmLevel.Alarm;
                    noAlarm = false;
                }
                else if (threshold.ATemperaturePerAlarm > 0 && item.ATemperature >= threshold.ATemperaturePerAlarm)
                {
                    item.ATemperatureAlarm = AlarmLevel.PerAlarm;
                    noAlarm = false;
                }

                result = await WriteAlarmChangeLogs(item, PowerAlarmType.ATemperatureAlarm, item.ATemperatureAlarm);
                if (!result) return result;

                item.BTemperatureAlarm = AlarmLevel.None;
                if (threshold.BTemperatureAlarm > 0 && item.BTemperature >= threshold.BTemperatureAlarm)
                {
                    item.BTemperatureAlarm = AlarmLevel.Alarm;
                    noAlarm = false;
                }
                else if (threshold.BTemperaturePerAlarm > 0 && item.BTemperature >= threshold.BTemperaturePerAlarm)
                {
                    item.BTemperatureAlarm = AlarmLevel.PerAlarm;
                    noAlarm = false;
                }

                result = await WriteAlarmChangeLogs(item, PowerAlarmType.BTemperatureAlarm, item.BTemperatureAlarm);
                if (!result) return result;

                item.CTemperatureAlarm = AlarmLevel.None;
                if (threshold.CTemperatureAlarm > 0 && item.CTemperature >= threshold.CTemperatureAlarm)
                {
                    item.CTemperatureAlarm = AlarmLevel.Alarm;
                    noAlarm = false;
                }
                else if (threshold.CTemperaturePerAlarm > 0 && item.CTemperature >= threshold.CTemperaturePerAlarm)
                {
                    item.CTemperatureAlarm = AlarmLevel.PerAlarm;
                    noAlarm = false;
                }

                result = await WriteAlarmChangeLogs(item, PowerAlarmType.CTemperatureAlarm, item.CTemperatureAlarm);
                if (!result) return result;

                // The three voltage phases share one pair of limits. Example: VoltageAlarm 250 and
                // VoltagePerAlarm 240 with phases 245, 255 and 230 give PerAlarm, Alarm and None.
                item.AVoltageAlarm = AlarmLevel.None;
                if (threshold.VoltageAlarm > 0 && item.AVoltage >= threshold.VoltageAlarm)
                {
                    item.AVoltageAlarm = AlarmLevel.Alarm;
                    noAlarm = false;
                }
                else if (threshold.VoltagePerAlarm > 0 && item.AVoltage >= threshold.VoltagePerAlarm)
                {
                    item.AVoltageAlarm = AlarmLevel.PerAlarm;
                    noAlarm = false;
                }

                result = await WriteAlarmChangeLogs(item, PowerAlarmType.AVoltageAlarm, item.AVoltageAlarm);
                if (!result) return result;

                item.BVoltageAlarm = AlarmLevel.None;
                if (threshold.VoltageAlarm > 0 && item.BVoltage >= threshold.VoltageAlarm)
                {
                    item.BVoltageAlarm = AlarmLevel.Alarm;
                    noAlarm = false;
                }
                else if (threshold.VoltagePerAlarm > 0 && item.BVoltage >= threshold.VoltagePerAlarm)
                {
                    item.BVoltageAlarm = AlarmLevel.PerAlarm;
                    noAlarm = false;
                }

                result = await WriteAlarmChangeLogs(item, PowerAlarmType.BVoltageAlarm, item.BVoltageAlarm);
                if (!result) return result;

                item.CVoltageAlarm = AlarmLevel.None;
                if (threshold.VoltageAlarm > 0 && item.CVoltage >= threshold.VoltageAlarm)
                {
                    item.CVoltageAlarm = AlarmLevel.Alarm;
                    noAlarm = false;
                }
                else if (threshold.VoltagePerAlarm > 0 && item.CVoltage >= threshold.VoltagePerAlarm)
                {
                    item.CVoltageAlarm = AlarmLevel.PerAlarm;
                    noAlarm = false;
                }

                result = await WriteAlarmChangeLogs(item, PowerAlarmType.CVoltageAlarm, item.CVoltageAlarm);
                if (!result) return result;

                // The current phases likewise share CurrentAlarm and CurrentPerAlarm.
                item.ACurrentAlarm = AlarmLevel.None;
                if (threshold.CurrentAlarm > 0 && item.ACurrent >= threshold.CurrentAlarm)
                {
                    item.ACurrentAlarm = AlarmLevel.Alarm;
                    noAlarm = false;
                }
                else if (threshold.CurrentPerAlarm > 0 && item.ACurrent >= threshold.CurrentPerAlarm)
                {
                    item.ACurrentAlarm = AlarmLevel.PerAlarm;
                    noAlarm = false;
                }

                result = await WriteAlarmChangeLogs(item, PowerAlarmType.ACurrentAlarm, item.ACurrentAlarm);
                if (!result) return result;

                item.BCurrentAlarm = AlarmLevel.None;
                if (threshold.CurrentAlarm > 0 && item.BCurrent >= threshold.CurrentAlarm)
                {
                    item.BCurrentAlarm = AlarmLevel.Alarm;
                    noAlarm = false;
                }
                else if (threshold.CurrentPerAlarm > 0 && item.BCurrent >= threshold.CurrentPerAlarm)
                {
                    item.BCurrentAlarm = AlarmLevel.PerAlarm;
                    noAlarm = false;
                }

                result = await WriteAlarmChangeLogs(item, PowerAlarmType.BCurrentAlarm, item.BCurrentAlarm);
                if (!result) return result;

                item.CCurrentAlarm = AlarmLevel.None;
                if (threshold.CurrentAlarm > 0 && item.CCurrent >= threshold.CurrentAlarm)
                {
                    item.CCurrentAlarm = AlarmLevel.Alarm;
                    noAlarm = false;
                }
                else if (threshold.CurrentPerAlarm > 0 && item.CCurrent >= threshold.CurrentPerAlarm)
                {
                    item.CCurrentAlarm = AlarmLevel.PerAlarm;
                    noAlarm = false;
                }

                result = await WriteAlarmChangeLogs(item, PowerAlarmType.CCurrentAlarm, item.CCurrentAlarm);
                if (!result) return result;

                item.ALeakCurrentAlarm = AlarmLevel.None;
                if (threshold.LeakCurrentAlarm > 0 && item.ALeakCurrent >= threshold.LeakCurrentAlarm)
                {
                    item.ALeakCurrentAlarm = AlarmLevel.Alarm;
                    noAlarm = false;
                }
                else if (threshold.LeakCurrentPerAlarm > 0 && item.ALeakCurrent >= threshold.LeakCurrentPerAlarm)
                {
                    item.ALeakCurrentAlarm = AlarmLevel.PerAlarm;
                    noAlarm = false;
                }

                result = await WriteAlarmChangeLogs(item, PowerAlarmType.ALeakCurrentAlarm, item.ALeakCurrentAlarm);
                if (!result) return result;

                // NoAlarm is true only when none of the eleven measurements reached either level;
                // WriteAlarmLogs uses it to decide between opening, extending or closing a log.
                item.NoAlarm = noAlarm;
                result = await WriteAlarmLogs(item);
            }
            return result;
        }

        /// <summary>
        /// Reads the last stored level for this channel and alarm type (the enum passed as its
        /// integer) and publishes a change log only when the new level differs. Repeated identical
        /// readings therefore produce no log.
        /// </summary>
        async Task<bool> WriteAlarmChangeLogs(PowerItem item, PowerAlarmType type, AlarmLevel alarmLevel)
        {
            IDeviceAlarmHandle<PowerAlarmLog> deviceAlarmHandle = _provider.GetService<IDeviceAlarmHandle<PowerAlarmLog>>();
            AlarmLevel current = await deviceAlarmHandle.GetLastAlarmLevelAsync(item.Channel, (int)type);
            if (current != alarmLevel)
            {
                PowerAlarmStatusChangeLog changeLog = ConvertHelper.Convert<PowerAlarmStatusChangeLog>(item);
                changeLog.AlarmType = type;
                // Only a full Alarm counts as Warn; a move to PerAlarm or to None is recorded as
                // Release.
                changeLog.AlarmAction = alarmLevel == AlarmLevel.Alarm ? AlarmAction.Warn : AlarmAction.Release;

                await _capPublisher.PublishAsync("WritePowerAlarmStatusChangeLogByMIRIREN", changeLog);
            }

            return true;
        }

        /// <summary>
        /// Handles four cases around the channel's latest alarm log. If one exists and everything
        /// is clear, it is closed. If one exists and an alarm persists, its levels are escalated.
        /// If none exists and an alarm is present, a new log is created. If none exists and all is
        /// clear, nothing is written.
        /// </summary>
        async Task<bool> WriteAlarmLogs(PowerItem item)
        {
            bool result = false;
            IDeviceAlarmHandle<PowerAlarmLog> deviceAlarmHandle = _provider.GetService<IDeviceAlarmHandle<PowerAlarmLog>>();
            PowerAlarmLog alarm = await deviceAlarmHandle.GetLatestAlarmAsync(item.Channel);
            if (alarm.HasVal())
            {
                if (item.NoAlarm)
                {
                    // Closing stamps the reading's time as EndTime, publishes the closed log to
                    // the alarm-log topic, and also saves it through UpdateAsync below.
                    alarm.EndTime = item.Time;
                    await _capPublisher.PublishAsync("WritePowerAlarmLogByMIRIREN", alarm);

                    result = true;
                }
                else
                {
                    // Escalation keeps the worst level seen for each measurement over the log's
                    // lifetime, so a drop from Alarm to PerAlarm does not downgrade the stored
                    // record.
                    alarm.BoxTemperatureAlarm = MaxLevel(alarm.BoxTemperatureAlarm, item.BoxTemperatureAlarm);
                    alarm.ATemperatureAlarm = MaxLevel(alarm.ATemperatureAlarm, item.ATemperatureAlarm);
                    alarm.BTemperatureAlarm = MaxLevel(alarm.BTemperatureAlarm, item.BTemperatureAlarm);
                    alarm.CTemperatureAlarm = MaxLevel(alarm.CTemperatureAlarm, item.CTemperatureAlarm);
                    alarm.AVoltageAlarm = MaxLevel(alarm.AVoltageAlarm, item.AVoltageAlarm);
                    alarm.BVoltageAlarm = MaxLevel(alarm.BVoltageAlarm, item.BVoltageAlarm);
                    alarm.CVoltageAlarm = MaxLevel(alarm.CVoltageAlarm, item.CVoltageAlarm);
                    alarm.ACurrentAlarm = MaxLevel(alarm.ACurrentAlarm, item.ACurrentAlarm);
                    alarm.BCurrentAlarm = MaxLevel(alarm.BCurrentAlarm, item.BCurrentAlarm);
                    alarm.CCurrentAlarm = MaxLevel(alarm.CCurrentAlarm, item.CCurrentAlarm);
                    alarm.ALeakCurrentAlarm = MaxLevel(alarm.ALeakCurrentAlarm, item.ALeakCurrentAlarm);

                    result = true;
                }

                if (result) return await deviceAlarmHandle.UpdateAsync(alarm);

                return result;
            }

            if (!item.NoAlarm)
            {
                // A new log is built from the item, so it starts with the item's current levels
                // and fields.
                alarm = ConvertHelper.Convert<PowerAlarmLog>(item);
                return await deviceAlarmHandle.UpdateAsync(alarm);
            }

            // No existing log and no alarm means there is nothing to record, which counts as
            // success.
            return true;
        }

        async Task<bool> ExecuteAsync<TModel>(string dataType, TModel model)
            where TModel : IHardwareEntity
        {
            // The hardware service is chosen by device type Power and producer code MIRIREN, so
            // all three data-type keys go to the same handler.
            HardwareServiceBase service = _provider.GetHardwareService(new DeviceModel { DeviceType = DeviceType.Power, ProducerCode = "MIRIREN" });
            var obj = await service.ExecuteAsync(dataType, model);
            // The service's untyped result is converted to bool; the Write*Async callers throw
            // when it comes back false.
            return obj.ChangeType<bool>();
        }

        /// <summary>
        /// Alarm always wins, whatever its numeric value; otherwise the level with the larger
        /// underlying integer is returned.
        /// </summary>
        AlarmLevel MaxLevel(AlarmLevel first, AlarmLevel second)
        {
            if (first == AlarmLevel.Alarm) return first;

            if (second == AlarmLevel.Alarm) return second;

            return (AlarmLevel)Math.Max((int)first, (int)second);
        }
    }
}
