/*
 * Declares the XmlSerializer shape of the settings file: a root element named ERFIDConfig holding
 * repeated Parameter groups, and each group can nest further groups and Value entries.
 */
using System.Xml.Serialization;

namespace RFIDTools.XMLConfig
{
    /// <summary>
    /// Корень файла настроек
    /// </summary>
    public class ERFIDConfig
    {
        [XmlElement("Parameter")]
        public TagParameter[] Parameter { get; set; }
    }

    /// <summary>
    /// Группа параметров
    /// </summary>
    public class TagParameter
    {
        [XmlAttribute]
        public string Name { get; set; }
        [XmlAttribute]
        public bool Active { get; set; }
        /// <summary>
        /// In the XmlSerializer Specified pattern, this is false when the Active attribute is
        /// absent, which leaves Active at false as well.
        /// </summary>
        [XmlIgnore]
        public bool ActiveSpecified { get; set; }
        /// <summary>
        /// Nested Parameter and Value elements share one array in document order, so readers must
        /// type-check each item.
        /// </summary>
        [XmlElement("Parameter", typeof(TagParameter))]
        [XmlElement("Value", typeof(ValueParameter))]
        public object[] Items { get; set; }
    }

    /// <summary>
    /// Значение параметра
    /// </summary>
    public class ValueParameter
    {
        [XmlAttribute]
        public string Name { get; set; }
        [XmlAttribute]
        public string Value { get; set; }
        [XmlAttribute]
        public bool Active { get; set; }
        [XmlIgnore]
        public bool ActiveSpecified { get; set; }
    }
}
