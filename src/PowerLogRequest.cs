/*
 * Holds one power-box reading as pushed: the channel, the time as a raw string, and temperatures,
 * voltages and currents both as arrays and as numbered fields, plus leak current and power.
 * Nothing here ties an array to its numbered fields; the code that fills this type decides which
 * are set.
 */
namespace VelraTro.Security.Hardware.MIRIREN
{
    /// <summary>
    /// 电箱推送的实时数据
    /// </summary>
    public class PowerLogRequest
    {
        public string Channel { get; set; }
        public string Time { get; set; }
        public double[] Temperatures { get; set; }
        public double Temperature1 { get; set; }
        public double Temperature2 { get; set; }
        public double Temperature3 { get; set; }
        public double Temperature4 { get; set; }
        public double[] Voltages { get; set; }
        public double Voltage1 { get; set; }
        public double Voltage2 { get; set; }
        public double Voltage3 { get; set; }
        public double[] Currents { get; set; }
        public double Current1 { get; set; }
        public double Current2 { get; set; }
        public double Current3 { get; set; }
        public double LeakCurrent { get; set; }
        public double Power { get; set; }
    }
}
