/*
 * Describes one characteristic of a product, a text tied to a product key, as an InfoRFID record
 * with the usual static tables for procedure, view, columns, parameters and types. GetExisted
 * looks up a characteristic by its product and its exact text and returns the first match or null.
 * A characteristic passes CheckSavedInfo only when it names its product.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace RFIDTools.DBObjects
{
    /// <summary>
    /// Характеристика номенклатуры
    /// </summary>
    public class InfoProductDesc : InfoRFID
    {
        public static new Dictionary<RefDBFieldType, string> RefDBFieldLink
        {
            get
            {
                return new Dictionary<RefDBFieldType, string>
                {
                    { RefDBFieldType.ModMethod, "dbo.SET_PRODUCT_DESC" },
                    { RefDBFieldType.ViewDBObject, "dbo.VO_PRODUCT_DESC" },
                    { RefDBFieldType.DBObjectID, "GUID" },
                    { RefDBFieldType.ObjectID, "GUID" }
                };
            }
        }

        /// <summary>
        /// The property PRODUCTGUID maps to the column PRODUCT_GUID; GUID and DESCRIPTION keep the
        /// same name on both sides.
        /// </summary>
        public static new Dictionary<string, string> ObjDBFieldLink
        {
            get
            {
                return new Dictionary<string, string>
                {
                    { "GUID", "GUID" },
                    { "PRODUCTGUID", "PRODUCT_GUID" },
                    { "DESCRIPTION", "DESCRIPTION" }
                };
            }
        }

        /// <summary>
        /// Each column is passed to the modification procedure as the parameter of its own name
        /// </summary>
        public static new Dictionary<string, string> ObjDBParamLink
        {
            // Gives GUID → @GUID, PRODUCT_GUID → @PRODUCT_GUID and DESCRIPTION → @DESCRIPTION.
            get { return ObjDBFieldLink.Values.ToDictionary(column => column, column => "@" + column); }
        }

        public static new Dictionary<string, ObjDBType> ObjFldType
        {
            get
            {
                return new Dictionary<string, ObjDBType>
                {
                    { "GUID", new ObjDBType(SqlDbType.VarChar, 256) },
                    { "PRODUCT_GUID", new ObjDBType(SqlDbType.VarChar, 256) },
                    { "DESCRIPTION", new ObjDBType(SqlDbType.VarChar, 256) }
                };
            }
        }

        public InfoProductDesc() : base() { }
        public InfoProductDesc(string GUID) : base(GUID) { }
        public InfoProductDesc(Dictionary<string, object> FieldsData) : base(FieldsData) { }

        protected override bool CheckSavedInfo()
        {
            // Only the product link is required: a blank DESCRIPTION still passes, but a null,
            // empty or whitespace-only PRODUCTGUID fails.
            return !string.IsNullOrWhiteSpace(PRODUCTGUID);
        }

        public string PRODUCTGUID
        {
            get { return GetStringField("PRODUCT_GUID"); }
            set { SetFieldValue("PRODUCT_GUID", value, "PRODUCTGUID"); }
        }

        public string DESCRIPTION
        {
            get { return GetStringField("DESCRIPTION"); }
            set { SetFieldValue("DESCRIPTION", value, "DESCRIPTION"); }
        }

        /// <summary>
        /// Ищет характеристику номенклатуры по тексту; null - если её нет
        /// </summary>
        public static InfoProductDesc GetExisted(string productGUID, string description)
        {
            List<Dictionary<string, object>> tmpList = new List<Dictionary<string, object>>();
            // Matches on both columns at once, with the text compared under the database's
            // collation rules; the keys PRODUCT and DESCRIPTION fill @PRODUCT and @DESCRIPTION.
            string status = CommonTools.execSQL(@"select * from dbo.VO_PRODUCT_DESC with (nolock) where [PRODUCT_GUID] = @PRODUCT and [DESCRIPTION] = @DESCRIPTION",
                new Dictionary<string, object> { { "PRODUCT", productGUID }, { "DESCRIPTION", description } }, ref tmpList);
            if (status != RFIDEnvironment.CommonStatusOK)
                throw new Exception(status);
            // With no ORDER BY, if several rows match, the one returned is whichever execSQL lists
            // first. No match gives null, while a failed query has already thrown.
            return tmpList.Count > 0 ? new InfoProductDesc(tmpList[0]) : null;
        }
    }
}
