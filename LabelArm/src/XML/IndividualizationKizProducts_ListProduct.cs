/*
 * Holds one product record with cis_code, sgtin and gtin strings, each mapped to an unqualified
 * XML element of that name.
 */
using System.Xml.Serialization;

namespace LabelArm.XML
{
    [XmlTypeAttribute("IndividualizationKizProducts_ListProduct", Namespace = "", AnonymousType = true)]
    public class IndividualizationKizProducts_ListProduct
    {
        [XmlElement(ElementName = "cis_code",Namespace="")]
        public string Cis_Code { get; set; }

        [XmlElement(ElementName = "sgtin",Namespace="")]
        public string Sgtin { get; set; }

        [XmlElement(ElementName = "gtin",Namespace="")]
        public string Gtin { get; set; }

    }

}
