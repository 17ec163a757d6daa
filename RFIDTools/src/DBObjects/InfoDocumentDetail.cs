/*
 * Describes one unit line of a document as an InfoRFID record, together with the static tables
 * that link it to the database: the modification procedure and view names, a property-to-column
 * map, the parameter names derived from those columns, and the SQL type of each column. Every
 * typed property reads its column with GetStringField or GetNullIntField, and writes it with
 * SetFieldValue(column, value, propertyName). GetDocUnitList queries the view for one document and
 * wraps each returned row through the dictionary constructor. The four tables must agree on column
 * names, because ObjDBParamLink and ObjFldType are keyed by the columns listed in ObjDBFieldLink.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace RFIDTools.DBObjects
{
    /// <summary>
    /// Объект учета в документе
    /// </summary>
    public class InfoDocumentDetail : InfoRFID
    {
        /// <summary>
        /// Holds the procedure, the view, and the key column on both the database and object side.
        /// Static members are not virtual, so new only hides InfoRFID's member of the same name;
        /// code that names RefDBFieldLink through InfoRFID still gets the base table.
        /// </summary>
        public static new Dictionary<RefDBFieldType, string> RefDBFieldLink
        {
            get
            {
                // A fresh dictionary is built on every read, so editing a returned table has no
                // effect on what later callers see.
                return new Dictionary<RefDBFieldType, string>
                {
                    { RefDBFieldType.ModMethod, "dbo.SET_DOCUMENT_DETAIL" },
                    { RefDBFieldType.ViewDBObject, "dbo.VO_DOCUMENT_DETAIL" },
                    { RefDBFieldType.DBObjectID, "GUID" },
                    { RefDBFieldType.ObjectID, "GUID" }
                };
            }
        }

        /// <summary>
        /// Keys are property names and match the third argument each setter below passes; values
        /// are the column names used by GetStringField, SetFieldValue and the other tables, e.g.
        /// DOCGUID → DOCUMENT_GUID.
        /// </summary>
        public static new Dictionary<string, string> ObjDBFieldLink
        {
            get
            {
                return new Dictionary<string, string>
                {
                    { "GUID", "GUID" },
                    { "DOCGUID", "DOCUMENT_GUID" },
                    { "UNITGUID", "UNIT_GUID" },
                    { "PRODUCTGUID", "PRODUCT_GUID" },
                    { "PRODUCTDESCGUID", "PRODUCT_DESC_GUID" },
                    { "LOCATIONGUID", "LOCATION_GUID" },
                    { "NEWLOCATIONGUID", "NEW_LOCATION_GUID" },
                    { "LINESTATUS", "LINE_STATUS" }
                };
            }
        }

        /// <summary>
        /// Each column is passed to the modification procedure as the parameter of its own name
        /// </summary>
        public static new Dictionary<string, string> ObjDBParamLink
        {
            // Derived from the columns, so it follows ObjDBFieldLink automatically: DOCUMENT_GUID
            // gives DOCUMENT_GUID → @DOCUMENT_GUID. ToDictionary throws ArgumentException if two
            // properties ever map to the same column.
            get { return ObjDBFieldLink.Values.ToDictionary(column => column, column => "@" + column); }
        }

        /// <summary>
        /// Keyed by column, not property: the text keys are VarChar of size 256 and LINE_STATUS is
        /// Int of size 4. A column added to ObjDBFieldLink without an entry here has no declared
        /// type.
        /// </summary>
        public static new Dictionary<string, ObjDBType> ObjFldType
        {
            get
            {
                return new Dictionary<string, ObjDBType>
                {
                    { "GUID", new ObjDBType(SqlDbType.VarChar, 256) },
                    { "DOCUMENT_GUID", new ObjDBType(SqlDbType.VarChar, 256) },
                    { "UNIT_GUID", new ObjDBType(SqlDbType.VarChar, 256) },
                    { "PRODUCT_GUID", new ObjDBType(SqlDbType.VarChar, 256) },
                    { "PRODUCT_DESC_GUID", new ObjDBType(SqlDbType.VarChar, 256) },
                    { "LOCATION_GUID", new ObjDBType(SqlDbType.VarChar, 256) },
                    { "NEW_LOCATION_GUID", new ObjDBType(SqlDbType.VarChar, 256) },
                    { "LINE_STATUS", new ObjDBType(SqlDbType.Int, 4) }
                };
            }
        }

        /// <summary>
        /// GetDocUnitList uses the dictionary form to turn each fetched row into an object.
        /// </summary>
        public InfoDocumentDetail() : base() { }
        public InfoDocumentDetail(string GUID) : base(GUID) { }
        public InfoDocumentDetail(Dictionary<string, object> FieldsData) : base(FieldsData) { }

        /// <summary>
        /// Passes only when DOCGUID holds non-blank text; null, empty and whitespace-only values
        /// all fail. So a line not tied to a document fails this check.
        /// </summary>
        protected override bool CheckSavedInfo()
        {
            return !string.IsNullOrWhiteSpace(DOCGUID);
        }

        public string DOCGUID
        {
            get { return GetStringField("DOCUMENT_GUID"); }
            set { SetFieldValue("DOCUMENT_GUID", value, "DOCGUID"); }
        }

        public string UNITGUID
        {
            get { return GetStringField("UNIT_GUID"); }
            set { SetFieldValue("UNIT_GUID", value, "UNITGUID"); }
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

        public string LOCATIONGUID
        {
            get { return GetStringField("LOCATION_GUID"); }
            set { SetFieldValue("LOCATION_GUID", value, "LOCATIONGUID"); }
        }

        public string NEWLOCATIONGUID
        {
            get { return GetStringField("NEW_LOCATION_GUID"); }
            set { SetFieldValue("NEW_LOCATION_GUID", value, "NEWLOCATIONGUID"); }
        }

        public int? LINESTATUS
        {
            get { return GetNullIntField("LINE_STATUS"); }
            set { SetFieldValue("LINE_STATUS", value, "LINESTATUS"); }
        }

        /// <summary>
        /// Все строки документа
        /// </summary>
        public static List<InfoDocumentDetail> GetDocUnitList(string documentGUID)
        {
            List<Dictionary<string, object>> tmpList = new List<Dictionary<string, object>>();
            // The filter value goes in as key DOC for the @DOC placeholder, and execSQL fills
            // tmpList by reference with one dictionary per row. The with (nolock) hint reads
            // without shared locks, so rows from uncommitted transactions can appear.
            string status = CommonTools.execSQL(@"select * from dbo.VO_DOCUMENT_DETAIL with (nolock) where [DOCUMENT_GUID] = @DOC", new Dictionary<string, object> { { "DOC", documentGUID } }, ref tmpList);
            // Any status other than CommonStatusOK is thrown as the message of a plain Exception.
            // A document with no lines is not an error: it returns an empty list.
            if (status != RFIDEnvironment.CommonStatusOK)
                throw new Exception(status);
            return tmpList.ConvertAll(item => new InfoDocumentDetail(item));
        }
    }
}
