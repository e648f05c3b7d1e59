/*
 * Describes the XML layout that XmlSerializer reads the configuration file into. A Configuration
 * root holds per-type connector limits, per-type trigger settings, and a Hardware section with
 * UXM5G, heads, a CIU, a Propsim and cables. Property names and casing are the element and
 * attribute names themselves. Enum-like values stay strings here, and an absent element or
 * attribute leaves its property null or zero.
 */
using System.Xml.Serialization;

namespace Keysight.InstrumentServices.SystemConfiguration.Data
{
    public class Configuration
    {
        /// <summary>
        /// XmlArrayItem gives a wrapper element named after the property, here &lt;Connectors&gt;,
        /// whose children are &lt;Connector&gt; elements.
        /// </summary>
        [XmlArrayItem("Connector")]
        public ConnectorInfoSpec[] Connectors { get; set; }

        [XmlArrayItem("Trigger")]
        public TriggerSpec[] Triggers { get; set; }

        public ConfigurationHardware Hardware { get; set; }
    }

    public class ConfigurationHardware
    {
        public HardwareSpec UXM5G { get; set; }
        public ConfigurationHardwareHeads Heads { get; set; }
        public ConfigurationHardwareCiu Ciu { get; set; }
        public HardwareSpec Propsim { get; set; }

        [XmlArrayItem("Cable")]
        public CableSpec[] Cables { get; set; }
    }

    public class ConfigurationHardwareHeads
    {
        /// <summary>
        /// XmlElement drops the wrapper: each HeadP2 element sits directly under Heads, and all of
        /// them gather into this array.
        /// </summary>
        [XmlElement]
        public HeadSpec[] HeadP2 { get; set; }

        [XmlElement]
        public HeadSpec[] HeadMock { get; set; }
    }

    public class ConfigurationHardwareCiu
    {
        public FinalCiuSpec Finalciu { get; set; }
    }

    public class HardwareSpec
    {
        [XmlArrayItem("Connector")]
        public ConnectorSpec[] Connectors { get; set; }
    }

    public class HeadSpec : HardwareSpec
    {
        /// <summary>
        /// All head settings are attributes; ciuCard must parse as an integer or deserialization
        /// fails, while the string ones are not checked here.
        /// </summary>
        [XmlAttribute] public string sn { get; set; }
        [XmlAttribute] public string ciu { get; set; }
        [XmlAttribute] public int ciuCard { get; set; }
        [XmlAttribute] public string ciuChannel { get; set; }
        [XmlAttribute] public string mode { get; set; }
    }

    public class FinalCiuSpec : HardwareSpec
    {
        [XmlAttribute] public string sn { get; set; }
        [XmlAttribute] public string ipAddress { get; set; }

        [XmlArrayItem("Locard")]
        public FinalCiuSpecLocard[] LoCards { get; set; }

        [XmlArrayItem("Channelcard")]
        public FinalCiuSpecChannelcard[] ChannelCards { get; set; }
    }

    public class FinalCiuSpecLocard
    {
        [XmlAttribute] public int id { get; set; }
        [XmlAttribute] public int channel { get; set; }
        [XmlAttribute] public double NominalFrequencyMhz { get; set; }
    }

    public class FinalCiuSpecChannelcard
    {
        [XmlAttribute] public int id { get; set; }
        [XmlAttribute] public double dutIF { get; set; }
        /// <summary>
        /// Refers to a LoCard by text, while FinalCiuSpecLocard.id is an int.
        /// </summary>
        [XmlAttribute] public string loSourceId { get; set; }
    }

    public class ConnectorSpec
    {
        [XmlAttribute] public string name { get; set; }
        [XmlAttribute] public string direction { get; set; }
        [XmlAttribute] public string type { get; set; }
        /// <summary>
        /// XmlSerializer accepts only xs:boolean text here: true, false, 1 or 0.
        /// </summary>
        [XmlAttribute] public bool external { get; set; }
        [XmlAttribute] public string triggerConnector { get; set; }
        [XmlAttribute] public string triggerType { get; set; }
    }

    public class ConnectorInfoSpec
    {
        [XmlAttribute] public string type { get; set; }
        [XmlAttribute] public double minFreq { get; set; }
        [XmlAttribute] public double maxFreq { get; set; }
        [XmlAttribute] public double minPower { get; set; }
        [XmlAttribute] public double maxPower { get; set; }
    }

    public class TriggerSpec
    {
        [XmlAttribute] public string type { get; set; }
        [XmlAttribute] public double delay { get; set; }
        [XmlAttribute] public double additionalWidth { get; set; }
        [XmlAttribute] public string polarity { get; set; }
        [XmlAttribute] public bool external { get; set; }
    }

    public class CableSpec
    {
        [XmlAttribute] public string file { get; set; }
        /// <summary>
        /// A cable is stored only as the names of its two connectors plus its calibration file
        /// path.
        /// </summary>
        [XmlAttribute] public string Connector1 { get; set; }
        [XmlAttribute] public string Connector2 { get; set; }
    }
}
