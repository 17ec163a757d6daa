/*
 * Describes one product line of a document as an InfoRFID record, in the same way as the unit
 * lines: static tables give the procedure, the source object, the property-to-column map, the
 * derived parameter names and the column types, and typed properties reach their columns through
 * the base field accessors. GetDocProductList loads all product lines of one document. A line
 * passes CheckSavedInfo only when it names both its document and its product.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace RFIDTools.DBObjects
{
    /// <summary>
    /// Строка документа (товар)
    /// </summary>
    public class InfoDocumentProduct : InfoRFID
    {
        /// <summary>
        /// ViewDBObject here is dbo.DOCUMENT_PRODUCT rather than a VO_ view, and GetDocProductList
        /// reads from that same object.
        /// </summary>
        public static new Dictionary<RefDBFieldType, string> RefDBFieldLink
        {
            get
            {
                return new Dictionary<RefDBFieldType, string>
                {
                    { RefDBFieldType.ModMethod, "dbo.SET_DOCUMENT_PRODUCT" },
                    { RefDBFieldType.ViewDBObject, "dbo.DOCUMENT_PRODUCT" },
                    { RefDBFieldType.DBObjectID, "GUID" },
                    { RefDBFieldType.ObjectID, "GUID" }
                };
            }
        }

        public static new Dictionary<string, string> ObjDBFieldLink
        {
            get
            {
                // Keys are the property names the setters pass as their third argument; QUANTITY
                // and FACT keep the same name as property and column.
                return new Dictionary<string, string>
                {
                    { "GUID", "GUID" },
                    { "DOCGUID", "DOCUMENT_GUID" },
                    { "PRODUCTGUID", "PRODUCT_GUID" },
                    { "PRODUCTDESCGUID", "PRODUCT_DESC_GUID" },
                    { "QUANTITY", "QUANTITY" },
                    { "FACT", "FACT" }
                };
            }
        }

        /// <summary>
        /// Each column is passed to the modification procedure as the parameter of its own name
        /// </summary>
        public static new Dictionary<string, string> ObjDBParamLink
        {
            // Built from the columns: QUANTITY gives QUANTITY → @QUANTITY and DOCUMENT_GUID gives
            // DOCUMENT_GUID → @DOCUMENT_GUID; duplicate columns would make ToDictionary throw.
            get { return ObjDBFieldLink.Values.ToDictionary(column => column, column => "@" + column); }
        }

        /// <summary>
        /// QUANTITY and FACT are Int of size 4, which matches their int? properties; the GUID
        /// columns are VarChar of size 256.
        /// </summary>
        public static new Dictionary<string, ObjDBType> ObjFldType
        {
            get
            {
                return new Dictionary<string, ObjDBType>
                {
                    { "GUID", new ObjDBType(SqlDbType.VarChar, 256) },
                    { "DOCUMENT_GUID", new ObjDBType(SqlDbType.VarChar, 256) },
                    { "PRODUCT_GUID", new ObjDBType(SqlDbType.VarChar, 256) },
                    { "PRODUCT_DESC_GUID", new ObjDBType(SqlDbType.VarChar, 256) },
                    { "QUANTITY", new ObjDBType(SqlDbType.Int, 4) },
                    { "FACT", new ObjDBType(SqlDbType.Int, 4) }
                };
            }
        }

        public InfoDocumentProduct() : base() { }
        public InfoDocumentProduct(string GUID) : base(GUID) { }
        public InfoDocumentProduct(Dictionary<string, object> FieldsData) : base(FieldsData) { }

        /// <summary>
        /// Both links are required: a blank DOCGUID or a blank PRODUCTGUID (null, empty or
        /// whitespace) makes the check fail, and the description link is optional.
        /// </summary>
        protected override bool CheckSavedInfo()
        {
            return !string.IsNullOrWhiteSpace(DOCGUID) && !string.IsNullOrWhiteSpace(PRODUCTGUID);
        }

        public string DOCGUID
        {
            get { return GetStringField("DOCUMENT_GUID"); }
            set { SetFieldValue("DOCUMENT_GUID", value, "DOCGUID"); }
        }

        public string PRODUCTGUID
        {
            get { return GetStringField("PRODUCT_GUID"); }
            set { SetFieldValue("PRODUCT_GUID", value, "PRODUCTGUID"); }
        }

        public string PRODUCTDESCGUID
        {
            get { return GetStringField("PRODUCT_DESC_GUID"); }
            set { SetFieldValue("PRODUCT_DESC_GUID", value, "PRODUCTDESCGUID"); }
        }

        public int? QUANTITY
        {
            get { return GetNullIntField("QUANTITY"); }
            set { SetFieldValue("QUANTITY", value, "QUANTITY"); }
        }

        public int? FACT
        {
            get { return GetNullIntField("FACT"); }
            set { SetFieldValue("FACT", value, "FACT"); }
        }

        /// <summary>
        /// Все строки документа
        /// </summary>
        public static List<InfoDocumentProduct> GetDocProductList(string documentGUID)
        {
            List<Dictionary<string, object>> tmpList = new List<Dictionary<string, object>>();
            // Selects every column of the lines whose DOCUMENT_GUID equals the argument. The with
            // (nolock) hint can return rows that are not yet committed.
            string status = CommonTools.execSQL(@"select * from dbo.DOCUMENT_PRODUCT with (nolock) where [DOCUMENT_GUID] = @DOC", new Dictionary<string, object> { { "DOC", documentGUID } }, ref tmpList);
            // A failed query throws with the status text as its message; a document with no rows
            // gives an empty list.
            if (status != RFIDEnvironment.CommonStatusOK)
                throw new Exception(status);
            return tmpList.ConvertAll(item => new InfoDocumentProduct(item));
        }
    }
}
