/*
 * Describes how a counterpart record maps onto the database: the procedure that modifies it, the
 * view it is read from, its GUID key and its three columns GUID, NAME and CLOCKNUM. The static
 * tables hide the InfoRFID members of the same name and are built anew on every read, so changing
 * the mapping means editing these getters. NAME and CLOCKNUM keep their values through the base
 * class's field accessors, keyed by column name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace RFIDTools.DBObjects
{
    /// <summary>
    /// Контрагент (МОЛ, владелец)
    /// </summary>
    public class InfoCounterpart : InfoRFID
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
                    { RefDBFieldType.ModMethod, "dbo.SET_COUNTERPART" },
                    { RefDBFieldType.ViewDBObject, "dbo.VO_COUNTERPART" },
                    { RefDBFieldType.DBObjectID, "GUID" },
                    { RefDBFieldType.ObjectID, "GUID" }
                };
            }
        }

        /// <summary>
        /// Property names on the left, column names on the right; here each name is the same on
        /// both sides.
        /// </summary>
        public static new Dictionary<string, string> ObjDBFieldLink
        {
            get
            {
                return new Dictionary<string, string>
                {
                    { "GUID", "GUID" },
                    { "NAME", "NAME" },
                    { "CLOCKNUM", "CLOCKNUM" }
                };
            }
        }

        /// <summary>
        /// Each column is passed to the modification procedure as the parameter of its own name
        /// </summary>
        public static new Dictionary<string, string> ObjDBParamLink
        {
            // For example CLOCKNUM becomes @CLOCKNUM; a column added to ObjDBFieldLink gets its
            // parameter here automatically.
            get { return ObjDBFieldLink.Values.ToDictionary(column => column, column => "@" + column); }
        }

        /// <summary>
        /// Every column is VarChar of size 256, keyed by column name.
        /// </summary>
        public static new Dictionary<string, ObjDBType> ObjFldType
        {
            get
            {
                return new Dictionary<string, ObjDBType>
                {
                    { "GUID", new ObjDBType(SqlDbType.VarChar, 256) },
                    { "NAME", new ObjDBType(SqlDbType.VarChar, 256) },
                    { "CLOCKNUM", new ObjDBType(SqlDbType.VarChar, 256) }
                };
            }
        }

        public InfoCounterpart() : base() { }
        public InfoCounterpart(string GUID) : base(GUID) { }
        public InfoCounterpart(Dictionary<string, object> FieldsData) : base(FieldsData) { }

        /// <summary>
        /// Returns true for every instance, so this class adds no condition of its own.
        /// </summary>
        protected override bool CheckSavedInfo()
        {
            return true;
        }

        public string NAME
        {
            get { return GetStringField("NAME"); }
            set { SetFieldValue("NAME", value, "NAME"); }
        }

        public string CLOCKNUM
        {
            get { return GetStringField("CLOCKNUM"); }
            set { SetFieldValue("CLOCKNUM", value, "CLOCKNUM"); }
        }
    }
}
