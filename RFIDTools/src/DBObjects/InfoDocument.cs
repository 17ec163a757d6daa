/*
 * Maps a document record onto the database the same way as the other InfoRFID types: static tables
 * name the modification procedure, the view, the GUID key, the property-to-column pairs and each
 * column's SQL type, and typed properties read and write the base class's field store. GetExisted
 * and GetStatusByCode are static helpers, one loading a document by type, purpose and number and
 * the other turning a numeric status into a name. CheckDocument runs the server-side recheck for
 * this document's GUID. Database errors come back as status text from CommonTools.execSQL, which
 * GetExisted turns into an exception.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace RFIDTools.DBObjects
{
    /// <summary>
    /// Документ
    /// </summary>
    public class InfoDocument : InfoRFID
    {
        /// <summary>
        /// Both the database key and the object key are the GUID column.
        /// </summary>
        public static new Dictionary<RefDBFieldType, string> RefDBFieldLink
        {
            get
            {
                return new Dictionary<RefDBFieldType, string>
                {
                    { RefDBFieldType.ModMethod, "dbo.SET_DOCUMENT" },
                    { RefDBFieldType.ViewDBObject, "dbo.VO_DOCUMENT" },
                    { RefDBFieldType.DBObjectID, "GUID" },
                    { RefDBFieldType.ObjectID, "GUID" }
                };
            }
        }

        /// <summary>
        /// Keys are property names and values are column names; only DOCUMENT_TYPE_CODE differs,
        /// being stored in column DOCUMENT_TYPE_GUID.
        /// </summary>
        public static new Dictionary<string, string> ObjDBFieldLink
        {
            get
            {
                return new Dictionary<string, string>
                {
                    { "GUID", "GUID" },
                    { "NUMBER", "NUMBER" },
                    { "DATE", "DATE" },
                    { "STATUS", "STATUS" },
                    { "DOCUMENT_TYPE_CODE", "DOCUMENT_TYPE_GUID" },
                    { "DOCUMENT_PURPOSE", "DOCUMENT_PURPOSE" },
                    { "DOCUMENT_CLASS", "DOCUMENT_CLASS" },
                    { "LOCATION_FROM_GUID", "LOCATION_FROM_GUID" },
                    { "LOCATION_TO_GUID", "LOCATION_TO_GUID" },
                    { "LOCATION_LOAD_GUID", "LOCATION_LOAD_GUID" }
                };
            }
        }

        /// <summary>
        /// Each column is passed to the modification procedure as the parameter of its own name
        /// </summary>
        public static new Dictionary<string, string> ObjDBParamLink
        {
            // Built from the column names, so the type code is passed as @DOCUMENT_TYPE_GUID, not
            // @DOCUMENT_TYPE_CODE.
            get { return ObjDBFieldLink.Values.ToDictionary(column => column, column => "@" + column); }
        }

        /// <summary>
        /// Keyed by column: DATE is DateTime of size 8, every other column VarChar 256, so STATUS
        /// is held as text.
        /// </summary>
        public static new Dictionary<string, ObjDBType> ObjFldType
        {
            get
            {
                return new Dictionary<string, ObjDBType>
                {
                    { "GUID", new ObjDBType(SqlDbType.VarChar, 256) },
                    { "NUMBER", new ObjDBType(SqlDbType.VarChar, 256) },
                    { "DATE", new ObjDBType(SqlDbType.DateTime, 8) },
                    { "STATUS", new ObjDBType(SqlDbType.VarChar, 256) },
                    { "DOCUMENT_TYPE_GUID", new ObjDBType(SqlDbType.VarChar, 256) },
                    { "DOCUMENT_PURPOSE", new ObjDBType(SqlDbType.VarChar, 256) },
                    { "DOCUMENT_CLASS", new ObjDBType(SqlDbType.VarChar, 256) },
                    { "LOCATION_FROM_GUID", new ObjDBType(SqlDbType.VarChar, 256) },
                    { "LOCATION_TO_GUID", new ObjDBType(SqlDbType.VarChar, 256) },
                    { "LOCATION_LOAD_GUID", new ObjDBType(SqlDbType.VarChar, 256) }
                };
            }
        }

        public InfoDocument() : base() { }
        public InfoDocument(string GUID) : base(GUID) { }
        public InfoDocument(Dictionary<string, object> FieldsData) : base(FieldsData) { }

        protected override bool CheckSavedInfo()
        {
            return true;
        }

        public string NUMBER
        {
            get { return GetStringField("NUMBER"); }
            set { SetFieldValue("NUMBER", value, "NUMBER"); }
        }

        /// <summary>
        /// Typed DateTime? so a document may have no date.
        /// </summary>
        public DateTime? DATE
        {
            get { return GetNullDTimeField("DATE"); }
            set { SetFieldValue("DATE", value, "DATE"); }
        }

        public string STATUS
        {
            get { return GetStringField("STATUS"); }
            set { SetFieldValue("STATUS", value, "STATUS"); }
        }

        /// <summary>
        /// Reads and writes column DOCUMENT_TYPE_GUID, while the third argument keeps the
        /// property's own name, matching its ObjDBFieldLink pair.
        /// </summary>
        public string DOCUMENT_TYPE_CODE
        {
            get { return GetStringField("DOCUMENT_TYPE_GUID"); }
            set { SetFieldValue("DOCUMENT_TYPE_GUID", value, "DOCUMENT_TYPE_CODE"); }
        }

        public string DOCUMENT_PURPOSE
        {
            get { return GetStringField("DOCUMENT_PURPOSE"); }
            set { SetFieldValue("DOCUMENT_PURPOSE", value, "DOCUMENT_PURPOSE"); }
        }

        public string DOCUMENT_CLASS
        {
            get { return GetStringField("DOCUMENT_CLASS"); }
            set { SetFieldValue("DOCUMENT_CLASS", value, "DOCUMENT_CLASS"); }
        }

        public string LOCATION_FROM_GUID
        {
            get { return GetStringField("LOCATION_FROM_GUID"); }
            set { SetFieldValue("LOCATION_FROM_GUID", value, "LOCATION_FROM_GUID"); }
        }

        public string LOCATION_TO_GUID
        {
            get { return GetStringField("LOCATION_TO_GUID"); }
            set { SetFieldValue("LOCATION_TO_GUID", value, "LOCATION_TO_GUID"); }
        }

        public string LOCATION_LOAD_GUID
        {
            get { return GetStringField("LOCATION_LOAD_GUID"); }
            set { SetFieldValue("LOCATION_LOAD_GUID", value, "LOCATION_LOAD_GUID"); }
        }

        /// <summary>
        /// Ищет документ по виду, назначению и номеру; если его нет - возвращает новый незаполненный документ
        /// </summary>
        public static InfoDocument GetExisted(string documentType, string documentPurpose, string number)
        {
            // Filled by execSQL through ref with one dictionary of column values per row.
            List<Dictionary<string, object>> tmpList = new List<Dictionary<string, object>>();
            // Values go in as named parameters, not into the SQL text; the nolock hint reads
            // without waiting on locks and may see uncommitted rows.
            string status = CommonTools.execSQL(@"select * from dbo.VO_DOCUMENT with (nolock) where [DOCUMENT_TYPE_GUID] = @TYPE and [DOCUMENT_PURPOSE] = @PURPOSE and [NUMBER] = @NUMBER",
                new Dictionary<string, object> { { "TYPE", documentType }, { "PURPOSE", documentPurpose }, { "NUMBER", number } }, ref tmpList);
            // Any status other than the OK constant becomes an exception carrying the status text.
            if (status != RFIDEnvironment.CommonStatusOK)
                throw new Exception(status);
            // With several matches the first row returned by the view is used; with none a new
            // empty document is returned, not yet stored in the database.
            return tmpList.Count > 0 ? new InfoDocument(tmpList[0]) : new InfoDocument();
        }

        /// <summary>
        /// Имя статуса документа по его числовому коду (0 new, 1 draft, 2 closed, 4 filled, 5 verified); неизвестный код - null
        /// </summary>
        public static string GetStatusByCode(int? statusCode)
        {
            // Null, or a code with no DocumentStatus member, gives null; for example 3 gives null.
            if (!statusCode.HasValue || !Enum.IsDefined(typeof(DocumentStatus), statusCode.Value))
                return null;
            // The member name in upper case, so 4 gives FILLED and 0 gives NEW.
            return ((DocumentStatus)statusCode.Value).ToString().ToUpper();
        }

        /// <summary>
        /// Пересчитывает состояние документа в БД после изменения его строк
        /// </summary>
        public string CheckDocument()
        {
            // Passes this document's GUID as @DOC and returns execSQL's status text, which callers
            // can compare with RFIDEnvironment.CommonStatusOK as GetExisted does.
            return CommonTools.execSQL(@"exec dbo.[CHECK_DOCUMENT] @DOCUMENT_GUID = @DOC", new Dictionary<string, object> { { "DOC", GUID } });
        }
    }
}
