// Replacement for the MELMERO.nalog.kiz library, which no package registry serves: the classes of
// the tax report 2.41 (joining labelling signs by GTIN) that LabelArm writes and reads back.
// Written from LabelArm's calls (Sender/Kiz2.cs, XML/Common.cs) as plain XmlSerializer classes.
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace MELMERO.nalog.kiz
{
    /// <summary>
    /// The root of a report file; Item holds the report itself.
    /// </summary>
    [XmlRoot("query")]
    public class query
    {
        [XmlElement("unify_common_signs", typeof(unify_common_signs))]
        public object Item { get; set; }
    }

    public class unify_common_signs
    {
        public string sender_gln { get; set; }
        public DateTime unify_date { get; set; }
        [XmlArrayItem("by_gtin")]
        public List<unify_common_signsBy_gtin> unifies { get; set; }
    }

    public class unify_common_signsBy_gtin
    {
        public string sign_gtin { get; set; }
        [XmlElement("union")]
        public List<unify_common_signsBy_gtinUnion> union { get; set; }
    }

    public class unify_common_signsBy_gtinUnion
    {
        public string gs1_sgtin { get; set; }
        public int product_type { get; set; }
        [XmlElement("Item")]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item { get; set; }
        [XmlIgnore]
        public ItemChoiceType3 ItemElementName { get; set; }
    }

    public enum ItemChoiceType3
    {
        Item
    }
}
