/*
 * Serializable list of product records, each written as a <product> element in no namespace. The
 * constructor creates an empty collection, so Product is not null after construction; the private
 * setter is never called in the class.
 */
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace LabelArm.XML
{
    [XmlTypeAttribute("IndividualizationKizProducts_List", Namespace = "", AnonymousType = true)]
    public class IndividualizationKizProducts_List
    {
        #region Construcrors

        public IndividualizationKizProducts_List()
        {
            _product = new Collection<IndividualizationKizProducts_ListProduct>();
        }
        #endregion
        #region Fields

        [XmlIgnore]
        private Collection<IndividualizationKizProducts_ListProduct> _product;

        #endregion
        #region Properties
        [XmlElement(ElementName = "product",Namespace="")]
        public Collection<IndividualizationKizProducts_ListProduct> Product
        {
            get
            {
                return _product;
            }
            private set
            {
                _product = value;
            }
        }
        #endregion
    }
}
