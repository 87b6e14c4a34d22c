// Stand-in for the VelraTro platform: the device models, thresholds and enums the adapter uses.
using System;

namespace VelraTro.Security.Model
{
    public enum DeviceType { Power, Environment, Wastewater }

    public enum AlarmLevel { None = 0, Normal = 0, PerAlarm = 1, PreAlarm = 1, Alarm = 2 }

    public enum AlarmAction { Warn, Release, Siren, Normal }

    public enum PowerAlarmType
    {
        BoxTemperatureAlarm, ATemperatureAlarm, BTemperatureAlarm, CTemperatureAlarm, AVoltageAlarm, BVoltageAlarm,
        CVoltageAlarm, ACurrentAlarm, BCurrentAlarm, CCurrentAlarm, ALeakCurrentAlarm
    }

    public enum EnvironmentAlarmType { WindSpeed, PM25, PM10, TSP, Noise, Temperature, Humidity }

    public interface IHardwareEntity
    {
        string Channel { get; set; }
    }

    public interface IAlarmLog : IHardwareEntity
    {
        DateTime? EndTime { get; set; }
    }

    public interface IAlarmStatusChangeLog : IHardwareEntity
    {
        int Type { get; }
        AlarmLevel Level { get; }
    }

    public class DeviceModel
    {
        public DeviceType DeviceType { get; set; }
        public string ProducerCode { get; set; }
    }

    public class PullDataRequest
    {
        public string Channel { get; set; }
    }

    public class PowerItem : IHardwareEntity
    {
        public string Channel { get; set; }
        public DateTime Time { get; set; }
        public double BoxTemperature { get; set; }
        public double ATemperature { get; set; }
        public double BTemperature { get; set; }
        public double CTemperature { get; set; }
        public double AVoltage { get; set; }
        public double BVoltage { get; set; }
        public double CVoltage { get; set; }
        public double ACurrent { get; set; }
        public double BCurrent { get; set; }
        public double CCurrent { get; set; }
        public double ALeakCurrent { get; set; }
        public double Power { get; set; }
        public AlarmLevel BoxTemperatureAlarm { get; set; }
        public AlarmLevel ATemperatureAlarm { get; set; }
        public AlarmLevel BTemperatureAlarm { get; set; }
        public AlarmLevel CTemperatureAlarm { get; set; }
        public AlarmLevel AVoltageAlarm { get; set; }
        public AlarmLevel BVoltageAlarm { get; set; }
        public AlarmLevel CVoltageAlarm { get; set; }
        public AlarmLevel ACurrentAlarm { get; set; }
        public AlarmLevel BCurrentAlarm { get; set; }
        public AlarmLevel CCurrentAlarm { get; set; }
        public AlarmLevel ALeakCurrentAlarm { get; set; }
        public bool NoAlarm { get; set; }
    }

    public class PowerAlarmLog : PowerItem, IAlarmLog
    {
        public DateTime? EndTime { get; set; }
    }

    public class PowerAlarmStatusChangeLog : PowerItem, IAlarmStatusChangeLog
    {
        public PowerAlarmType AlarmType { get; set; }
        public AlarmAction AlarmAction { get; set; }
        int IAlarmStatusChangeLog.Type => (int)AlarmType;
        AlarmLevel IAlarmStatusChangeLog.Level => (AlarmLevel)GetType().GetProperty(AlarmType.ToString()).GetValue(this);
    }

    public class PowerAlarmThreshold
    {
        public double BoxTemperatureAlarm { get; set; }
        public double BoxTemperaturePerAlarm { get; set; }
        public double ATemperatureAlarm { get; set; }
        public double ATemperaturePerAlarm { get; set; }
        public double BTemperatureAlarm { get; set; }
        public double BTemperaturePerAlarm { get; set; }
        public double CTemperatureAlarm { get; set; }
        public double CTemperaturePerAlarm { get; set; }
        public double VoltageAlarm { get; set; }
        public double VoltagePerAlarm { get; set; }
        public double CurrentAlarm { get; set; }
        public double CurrentPerAlarm { get; set; }
        public double LeakCurrentAlarm { get; set; }
        public double LeakCurrentPerAlarm { get; set; }
    }

    public class EnvironmentItem : IHardwareEntity
    {
        public string Channel { get; set; }
        public DateTime Time { get; set; }
        public double WindSpeed { get; set; }
        public double PM25 { get; set; }
        public double PM10 { get; set; }
        public double TSP { get; set; }
        public double Noise { get; set; }
        public double Temperature { get; set; }
        public double Humidity { get; set; }
        public AlarmLevel WindSpeedAlarm { get; set; }
        public AlarmLevel PM25Alarm { get; set; }
        public AlarmLevel PM10Alarm { get; set; }
        public AlarmLevel TSPAlarm { get; set; }
        public AlarmLevel NoiseAlarm { get; set; }
        public AlarmLevel TemperatureAlarm { get; set; }
        public AlarmLevel HumidityAlarm { get; set; }
        public bool NoAlarm { get; set; }
    }

    public class EnvironmentAlarmLog : EnvironmentItem, IAlarmLog
    {
        public DateTime? EndTime { get; set; }
    }

    public class EnvironmentAlarmStatusChangeLog : EnvironmentItem, IAlarmStatusChangeLog
    {
        public EnvironmentAlarmType AlarmType { get; set; }
        public AlarmAction AlarmAction { get; set; }
        int IAlarmStatusChangeLog.Type => (int)AlarmType;
        AlarmLevel IAlarmStatusChangeLog.Level => (AlarmLevel)GetType().GetProperty(AlarmType + "Alarm").GetValue(this);
    }

    public class EnvironmentAlarmThreshold
    {
        public double WindSpeedAlarm { get; set; }
        public double WindSpeedPerAlarm { get; set; }
        public double PM25Alarm { get; set; }
        public double PM25PerAlarm { get; set; }
        public double PM10Alarm { get; set; }
        public double PM10PerAlarm { get; set; }
        public double TSPAlarm { get; set; }
        public double TSPPerAlarm { get; set; }
        public double NoiseAlarm { get; set; }
        public double NoisePerAlarm { get; set; }
        public double TemperatureMaxAlarm { get; set; }
        public double TemperatureMaxPerAlarm { get; set; }
        public double TemperatureMinAlarm { get; set; }
        public double TemperatureMinPerAlarm { get; set; }
        public double HumidityMaxAlarm { get; set; }
        public double HumidityMaxPerAlarm { get; set; }
        public double HumidityMinAlarm { get; set; }
        public double HumidityMinPerAlarm { get; set; }
    }

    public class WastewaterLog : IHardwareEntity
    {
        public string Channel { get; set; }
        public DateTime? Time { get; set; }
    }
}
