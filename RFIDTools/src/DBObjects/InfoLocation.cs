/*
 * Describes a storage place as an InfoRFID record with a name and a parent place key, so places
 * can form a tree through PARENT_GUID. It carries the same static tables as the other records: the
 * procedure and view, the property-to-column map, the derived parameter names and VarChar types.
 * It has no query helper of its own, and its check accepts every record.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace RFIDTools.DBObjects
{
    /// <summary>
    /// Место хранения
    /// </summary>
    public class InfoLocation : InfoRFID
    {
        public static new Dictionary<RefDBFieldType, string> RefDBFieldLink
        {
            get
            {
                // new hides InfoRFID's static of the same name, so these values are reached only
                // through the InfoLocation type.
                return new Dictionary<RefDBFieldType, string>
                {
                    { RefDBFieldType.ModMethod, "dbo.SET_LOCATION" },
                    { RefDBFieldType.ViewDBObject, "dbo.VO_LOCATION" },
                    { RefDBFieldType.DBObjectID, "GUID" },
                    { RefDBFieldType.ObjectID, "GUID" }
                };
            }
        }

        public static new Dictionary<string, string> ObjDBFieldLink
        {
            get
            {
                // Property and column names are identical here, so each setter's third argument
                // equals its column.
                return new Dictionary<string, string>
                {
                    { "GUID", "GUID" },
                    { "NAME", "NAME" },
                    { "PARENT_GUID", "PARENT_GUID" }
                };
            }
        }

        /// <summary>
        /// Each column is passed to the modification procedure as the parameter of its own name
        /// </summary>
        public static new Dictionary<string, string> ObjDBParamLink
        {
            // Gives GUID → @GUID, NAME → @NAME and PARENT_GUID → @PARENT_GUID.
            get { return ObjDBFieldLink.Values.ToDictionary(column => column, column => "@" + column); }
        }

        public static new Dictionary<string, ObjDBType> ObjFldType
        {
            get
            {
                return new Dictionary<string, ObjDBType>
                {
                    { "GUID", new ObjDBType(SqlDbType.VarChar, 256) },
                    { "NAME", new ObjDBType(SqlDbType.VarChar, 256) },
                    { "PARENT_GUID", new ObjDBType(SqlDbType.VarChar, 256) }
                };
            }
        }

        public InfoLocation() : base() { }
        public InfoLocation(string GUID) : base(GUID) { }
        public InfoLocation(Dictionary<string, object> FieldsData) : base(FieldsData) { }

        /// <summary>
        /// No field is required: a place with a blank name or no parent still passes, which allows
        /// root places.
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

        public string PARENT_GUID
        {
            get { return GetStringField("PARENT_GUID"); }
            set { SetFieldValue("PARENT_GUID", value, "PARENT_GUID"); }
        }
    }
}
