/*
 * Maps an individualizationKiz XML document for XmlSerializer, with no namespace. It holds a
 * participant INN, an optional date, a products_list of product elements and a version attribute.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.ComponentModel;


namespace LabelArm.XML
{
    [Serializable()]
    [XmlRoot("individualizationKiz", Namespace = "")]
    [XmlType("individualizationKiz", Namespace = "")]
    public class IndividualizationKiz
    {

        [XmlElement("participant_inn", Namespace = "")]
        public string Participant_Inn { get; set; }

        /// <summary>
        /// DataType "date" writes this as an xs:date, so only the date part of the DateTime is
        /// serialized.
        /// </summary>
        [XmlElement("individualization_date", Namespace = "", DataType = "date")]
        public System.DateTime Individualization_DateValue { get; set; }

        /// <summary>
        /// Follows XmlSerializer's Specified convention: when false, individualization_date is left
        /// out on write, and reading the element sets it to true.
        /// </summary>
        [XmlIgnore()]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool Individualization_DateValueSpecified { get; set; }

        /// <summary>
        /// A nullable view over the two properties above for use in code; it is not serialized
        /// itself.
        /// </summary>
        [XmlIgnore()]
        public System.DateTime? Individualization_Date
        {
            get
            {
                if (Individualization_DateValueSpecified)
                {
                    return this.Individualization_DateValue;
                }
                else
                {
                    return null;
                }
            }
            set
            {
                // Assigning null stores DateTime's default and clears the flag, so the getter
                // returns null again and the element is omitted.
                Individualization_DateValue = value.GetValueOrDefault();
                Individualization_DateValueSpecified = value.HasValue;
            }
        }


        [XmlArray("products_list", Namespace = "")]
        [XmlArrayItem("product", Namespace = "")]
        public List<IndividualizationKizProducts_ListProduct> Products_List
        {
            get
            {
                return this._products_List;
            }
            set
            {
                this._products_List = value;
            }
        }

        [XmlIgnore()]
        private List<IndividualizationKizProducts_ListProduct> _products_List;
        /// <summary>
        /// The list starts empty, so callers can add products without a null check.
        /// </summary>
        public IndividualizationKiz()
        {
            this._products_List = new List<IndividualizationKizProducts_ListProduct>();
        }

        /// <summary>
        /// Stays 1 when a document being read has no version attribute.
        /// </summary>
        [XmlIgnore()]
        private int _version = 1;
        [XmlAttribute("version", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int Version
        {
            get
            {
                return this._version;
            }
            set
            {
                this._version = value;
            }
        }
    }
}
