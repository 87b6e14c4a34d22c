/*
 * Shapes the environment device status returned by the 4G device cloud for XML deserialization: an
 * error code and one item with an online flag, a last update time kept as a string, and sensors
 * serialized as Sensor elements, each a name and value string.
 */
using System.Xml.Serialization;

namespace VelraTro.Security.Hardware.MIRIREN.Realtime
{
    /// <summary>
    /// 4G 设备云返回的环境监测设备状态
    /// </summary>
    public class EnvironmentDocument
    {
        public int Error { get; set; }
        public EnvironmentDocumentItem Item { get; set; }
    }

    public class EnvironmentDocumentItem
    {
        public int Online { get; set; }
        public string LastUpdateTime { get; set; }
        [XmlArrayItem("Sensor")]
        public EnvironmentDocumentSensor[] Sensors { get; set; }
    }

    public class EnvironmentDocumentSensor
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
