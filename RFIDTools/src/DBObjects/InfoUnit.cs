/*
 * Describes one accounted unit as an InfoRFID record, holding its RFID, barcode, inventory and
 * serial numbers, product, description, numeric and custom statuses, current and new location,
 * person and owner keys, plus a user field. Static tables name the procedure and view, map
 * properties to columns, derive the @-parameters and declare the types. Typed properties reach the
 * columns through the base field accessors. Unlike the other records, one property and its column
 * differ in name: PRODUCT_GUID is stored in the column PRODUCT. The check accepts every unit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace RFIDTools.DBObjects
{
    /// <summary>
    /// Объект учета
    /// </summary>
    public class InfoUnit : InfoRFID
    {
        public static new Dictionary<RefDBFieldType, string> RefDBFieldLink
        {
            get
            {
                // Procedure dbo.SET_UNIT and view dbo.VO_UNIT, both keyed by GUID; new hides the
                // InfoRFID table rather than overriding it.
                return new Dictionary<RefDBFieldType, string>
                {
                    { RefDBFieldType.ModMethod, "dbo.SET_UNIT" },
                    { RefDBFieldType.ViewDBObject, "dbo.VO_UNIT" },
                    { RefDBFieldType.DBObjectID, "GUID" },
                    { RefDBFieldType.ObjectID, "GUID" }
                };
            }
        }

        public static new Dictionary<string, string> ObjDBFieldLink
        {
            get
            {
                // All keys equal their columns except PRODUCT_GUID, whose column is PRODUCT. Any
                // code that takes a column from this map, or from the tables keyed by column, must
                // use PRODUCT rather than PRODUCT_GUID.
                return new Dictionary<string, string>
                {
                    { "GUID", "GUID" },
                    { "RFID", "RFID" },
                    { "BARCODE", "BARCODE" },
                    { "INVNUM", "INVNUM" },
                    { "SERIAL", "SERIAL" },
                    { "PRODUCT_GUID", "PRODUCT" },
                    { "DESCRIPTION", "DESCRIPTION" },
                    { "STATUS", "STATUS" },
                    { "CUSTOM_STATUS", "CUSTOM_STATUS" },
                    { "LOCATION_GUID", "LOCATION_GUID" },
                    { "NEW_LOCATION_GUID", "NEW_LOCATION_GUID" },
                    { "PERSON_GUID", "PERSON_GUID" },
                    { "OWNER_GUID", "OWNER_GUID" },
                    { "USR_FIELD02", "USR_FIELD02" }
                };
            }
        }

        /// <summary>
        /// Each column is passed to the modification procedure as the parameter of its own name
        /// </summary>
        public static new Dictionary<string, string> ObjDBParamLink
        {
            // Because it is built from the column values, the product parameter is @PRODUCT, not
            // @PRODUCT_GUID; for example, STATUS gives STATUS → @STATUS.
            get { return ObjDBFieldLink.Values.ToDictionary(column => column, column => "@" + column); }
        }

        public static new Dictionary<string, ObjDBType> ObjFldType
        {
            get
            {
                // Keyed by column, so the product entry is PRODUCT. STATUS is the only Int of size
                // 4; every other column, CUSTOM_STATUS included, is VarChar of size 256.
                return new Dictionary<string, ObjDBType>
                {
                    { "GUID", new ObjDBType(SqlDbType.VarChar, 256) },
                    { "RFID", new ObjDBType(SqlDbType.VarChar, 256) },
                    { "BARCODE", new ObjDBType(SqlDbType.VarChar, 256) },
                    { "INVNUM", new ObjDBType(SqlDbType.VarChar, 256) },
                    { "SERIAL", new ObjDBType(SqlDbType.VarChar, 256) },
                    { "PRODUCT", new ObjDBType(SqlDbType.VarChar, 256) },
                    { "DESCRIPTION", new ObjDBType(SqlDbType.VarChar, 256) },
                    { "STATUS", new ObjDBType(SqlDbType.Int, 4) },
                    { "CUSTOM_STATUS", new ObjDBType(SqlDbType.VarChar, 256) },
                    { "LOCATION_GUID", new ObjDBType(SqlDbType.VarChar, 256) },
                    { "NEW_LOCATION_GUID", new ObjDBType(SqlDbType.VarChar, 256) },
                    { "PERSON_GUID", new ObjDBType(SqlDbType.VarChar, 256) },
                    { "OWNER_GUID", new ObjDBType(SqlDbType.VarChar, 256) },
                    { "USR_FIELD02", new ObjDBType(SqlDbType.VarChar, 256) }
                };
            }
        }

        public InfoUnit() : base() { }
        public InfoUnit(string GUID) : base(GUID) { }
        public InfoUnit(Dictionary<string, object> FieldsData) : base(FieldsData) { }

        /// <summary>
        /// No field is required, so a unit without RFID, barcode or product still passes.
        /// </summary>
        protected override bool CheckSavedInfo()
        {
            return true;
        }

        public string RFID
        {
            get { return GetStringField("RFID"); }
            set { SetFieldValue("RFID", value, "RFID"); }
        }

        public string BARCODE
        {
            get { return GetStringField("BARCODE"); }
            set { SetFieldValue("BARCODE", value, "BARCODE"); }
        }

        public string INVNUM
        {
            get { return GetStringField("INVNUM"); }
            set { SetFieldValue("INVNUM", value, "INVNUM"); }
        }

        public string SERIAL
        {
            get { return GetStringField("SERIAL"); }
            set { SetFieldValue("SERIAL", value, "SERIAL"); }
        }

        /// <summary>
        /// The property is named PRODUCT_GUID, but both accessors use the column PRODUCT, and the
        /// setter passes PRODUCT_GUID as the property name, matching the key in ObjDBFieldLink.
        /// </summary>
        public string PRODUCT_GUID
        {
            get { return GetStringField("PRODUCT"); }
            set { SetFieldValue("PRODUCT", value, "PRODUCT_GUID"); }
        }

        public string DESCRIPTION
        {
            get { return GetStringField("DESCRIPTION"); }
            set { SetFieldValue("DESCRIPTION", value, "DESCRIPTION"); }
        }

        /// <summary>
        /// Numeric and nullable, read through GetNullIntField. CUSTOM_STATUS below is a separate
        /// free-text column.
        /// </summary>
        public int? STATUS
        {
            get { return GetNullIntField("STATUS"); }
            set { SetFieldValue("STATUS", value, "STATUS"); }
        }

        public string CUSTOM_STATUS
        {
            get { return GetStringField("CUSTOM_STATUS"); }
            set { SetFieldValue("CUSTOM_STATUS", value, "CUSTOM_STATUS"); }
        }

        public string LOCATION_GUID
        {
            get { return GetStringField("LOCATION_GUID"); }
            set { SetFieldValue("LOCATION_GUID", value, "LOCATION_GUID"); }
        }

        public string NEW_LOCATION_GUID
        {
            get { return GetStringField("NEW_LOCATION_GUID"); }
            set { SetFieldValue("NEW_LOCATION_GUID", value, "NEW_LOCATION_GUID"); }
        }

        public string PERSON_GUID
        {
            get { return GetStringField("PERSON_GUID"); }
            set { SetFieldValue("PERSON_GUID", value, "PERSON_GUID"); }
        }

        public string OWNER_GUID
        {
            get { return GetStringField("OWNER_GUID"); }
            set { SetFieldValue("OWNER_GUID", value, "OWNER_GUID"); }
        }

        public string USR_FIELD02
        {
            get { return GetStringField("USR_FIELD02"); }
            set { SetFieldValue("USR_FIELD02", value, "USR_FIELD02"); }
        }
    }
}
