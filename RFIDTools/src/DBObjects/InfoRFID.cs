/*
 * Base class for objects stored in SQL Server views. Each instance keeps its column values in a
 * concurrent dictionary keyed by table column name. Each direct subclass describes its view, ID
 * column, modify procedure and its field, parameter and type mappings through public static
 * properties, which this class reads by reflection. Assigning GUID clears the fields and, while
 * auto-update is on, reloads the row through GetInfoByGUID, which raises PropertyChanged for every
 * column. Static helpers build SELECT and DELETE text from a filter string and run it through
 * CommonTools. SaveDBInfo passes the non-null fields to the mapped procedure, reads back the
 * processed GUID, reloads, and deletes the row when WAS_DELETED is 1.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Xml.Linq;
using System.Linq;
using System.ComponentModel;
using System.Reflection;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace RFIDTools.DBObjects
{
    /// <summary>
    /// Subclasses must derive directly from this class. Every reflection helper and static query
    /// method compares BaseType with InfoRFID and returns null, or stops, for a deeper hierarchy.
    /// </summary>
    public abstract class InfoRFID : INotifyPropertyChanged
    {
        /// <summary>
        /// Pairs a column type with a length, which SaveDBInfo copies into SqlParameter.SqlDbType
        /// and Size for each procedure parameter.
        /// </summary>
        public struct ObjDBType
        {
            public SqlDbType FldType;
            public int Size;

            public ObjDBType(SqlDbType FldType, int Size)
            {
                this.FldType = FldType;
                this.Size = Size;
            }
        }

        /// <summary>
        /// In this file ViewDBObject is the FROM and DELETE target and replaces INFO tokens in
        /// filters. DBObjectID is the key column for GetInfoByGUID, DeleteFromDB and GetGUIDList.
        /// ModMethod names the procedure that SaveDBInfo runs.
        /// </summary>
        public enum RefDBFieldType // Справочная информация о поле объекта (таблице) в БД
        {
            ModMethod,                            // Метод (функция, процедура), который должен запускаться при модификации инф-ции об объекте в БД
            ViewDBObject,                         // Представление объекта в БД
            DBObjectID,                           // Имя поля объекта, по которому осуществляется поиск в БД
            ObjectID                              // Имя поля объекта, по которому организуются связи с другими объектами в БД
        }

        /// <summary>
        /// Keys are table column names, which are the values of ObjDBFieldLink, not its keys. The
        /// constructors, the GUID setter and setObjectInfo replace the whole instance, so a
        /// reference taken before those calls goes stale.
        /// </summary>
        protected ConcurrentDictionary<string, object> _FieldsData = new ConcurrentDictionary<string, object>();
        /// <summary>
        /// Becomes true when the object is built from a row dictionary or when GetInfoByGUID finds
        /// exactly one row. Each reload resets it to false first.
        /// </summary>
        protected bool _isExistedValue = false;
        /// <summary>
        /// SetFieldValue and DeleteFromDB set this flag, and NotifyChanged sets it only when there
        /// are subscribers. A load or a successful save clears it. SaveDBInfo does nothing while it
        /// is false and WAS_DELETED is 0.
        /// </summary>
        protected bool _isChanged = false;
        /// <summary>
        /// Subclass check that SaveDBInfo runs before it builds parameters. A false result returns
        /// "Not Saved", and an exception becomes the returned status.
        /// </summary>
        protected abstract bool CheckSavedInfo();

        private object _lockAutoUpdateEnable = new object();
        /// <summary>
        /// When true, assigning a non-null GUID loads the row at once. GetInfoByGUID turns it off
        /// while it applies a row and then restores the earlier value.
        /// </summary>
        private bool _autoUpdateEnable = true;
        public bool autoUpdateEnable
        {
            get
            {
                bool b;
                lock (_lockAutoUpdateEnable) { b = _autoUpdateEnable; }
                return b;
            }
            set
            {
                lock (_lockAutoUpdateEnable) { _autoUpdateEnable = value; }
            }
        }

        /// <summary>
        /// These base properties return a new, empty dictionary on every read. The reflection
        /// helpers below look the property up on the concrete subclass type instead.
        /// </summary>
        public static Dictionary<RefDBFieldType, string> RefDBFieldLink
        {
            get
            {
                Dictionary<RefDBFieldType, string> Dict = new Dictionary<RefDBFieldType, string>();
                return Dict;
            }
        }

        public static Dictionary<string, string> ObjDBParamLink // Класс-параметр = Параметр в БД
        {
            get
            {
                Dictionary<string, string> Dict = new Dictionary<string, string>();
                return Dict;
            }
        }

        public static Dictionary<string, ObjDBType> ObjFldType // Класс-параметр = Параметр в БД
        {
            get
            {
                Dictionary<string, ObjDBType> Dict = new Dictionary<string, ObjDBType>();
                return Dict;
            }
        }

        public static Dictionary<string, string> ObjDBFieldLink // Класс-поле = Поле в таблице БД
        {
            get
            {
                Dictionary<string, string> Dict = new Dictionary<string, string>();
                return Dict;
            }
        }

        // Не заполнять словарь вообще (GUID тоже должен быть null)
        public InfoRFID(Dictionary<string, object> FieldsData)
        {
            // A null argument gives a blank object with a null slot for each mapped column.
            // Otherwise the row data is copied as it is and the object counts as existing.
            // GetObjectList and GetObjectListByGUIDSelect call this constructor by reflection,
            // passing one result row each.
            if (FieldsData == null)
            {
                var objDBFieldLink = GetObjDBFieldLink(GetType());
                _FieldsData = new ConcurrentDictionary<string, object>(objDBFieldLink.Select(item => new KeyValuePair<string, object>(item.Value, null)));
            }
            else
            {
                _FieldsData = new ConcurrentDictionary<string, object>(FieldsData);
                _isExistedValue = true;
            }
        }

        // Создание пустого объекта
        public InfoRFID()
        {
            autoUpdateEnable = true;
            var objDBFieldLink = GetObjDBFieldLink(GetType());
            // Without a mapping from the subclass, the object starts with no slots at all, and
            // SetFieldValue adds keys as they are written.
            if (objDBFieldLink != null) _FieldsData = new ConcurrentDictionary<string, object>(objDBFieldLink.Select(item => new KeyValuePair<string, object>(item.Value, null)));
            else _FieldsData = new ConcurrentDictionary<string, object>();
            _isExistedValue = false;
        }

        // Создание заполненного объекта по GUID (в дочерних классах могут быть другие методы заполнения объекта)
        public InfoRFID(string GUID) : this()
        {
            // The parameterless constructor runs first so the slots exist, and then the GUID
            // setter loads the row because autoUpdateEnable was just set to true.
            this.GUID = GUID;
        }

        // Результат назначения GUID (false=объект новый, true=объект заполнен инф-цией из базы)
        public bool isExistedValue
        {
            get { return _isExistedValue; }
        }

        public bool isChanged
        {
            get { return _isChanged; }
        }

        // Ассоциативное свойство для связи с другими объектами
        public virtual string GUID
        {
            get
            {
                // Reads the slot of the column mapped to the class field "GUID". A missing slot
                // yields null, and the cast requires the stored value to be a string or null.
                string TableFieldName = GetObjDBFieldLink(GetType())["GUID"];
                object FldValue = null;
                _FieldsData.TryGetValue(TableFieldName, out FldValue);
                return (string)FldValue;
            }
            set
            {
                bool NeedRefresh = false;
                var objDBFieldLink = GetObjDBFieldLink(GetType());
                string exValue = _FieldsData.ContainsKey(objDBFieldLink["GUID"]) ? (string)_FieldsData[objDBFieldLink["GUID"]] : null;
                // Null, empty and whitespace all compare as "". For example, replacing null with "
                // " causes no reset, while replacing "A" with "B" does.
                if ((string.IsNullOrWhiteSpace(value) ? "" : value) != (string.IsNullOrWhiteSpace(exValue) ? "" : exValue))
                {
                    NeedRefresh = true;
                }
                Type ObjType = GetType();
                PropertyInfo[] props = ObjType.GetProperties();
                var objFldType = GetObjFldType(ObjType);

                if (NeedRefresh)
                {
                    // A new GUID drops every other value, so no data from the previous row can
                    // stay attached to the new key.
                    if (objDBFieldLink != null) _FieldsData = new ConcurrentDictionary<string, object>(objDBFieldLink.Select(item => new KeyValuePair<string, object>(item.Value, null)));
                    else _FieldsData.Clear();
                }
                // The GUID is stored even when it is unchanged or null.
                _FieldsData.AddOrUpdate(objDBFieldLink["GUID"], value, (exKey, exVal) => { return value; });

                if (value != null) 
                {
                    // With auto-update on, GetInfoByGUID fills the fields and raises a
                    // notification for each column, which is why no separate "GUID" notification
                    // is needed on that path.
                    if (autoUpdateEnable) GetInfoByGUID(); else NotifyChanged("GUID");
                }
                else { NotifyChanged("GUID"); }
            }
        }

        /// <summary>
        /// Any non-zero value makes SaveDBInfo proceed even when nothing changed, but only the
        /// value 1 deletes the row.
        /// </summary>
        public int WAS_DELETED { get; set; }

        protected virtual void setObjectInfo(Dictionary<string, object> ObjData)
        {
            if (ObjData == null) return;
            // The object takes the whole row at once, then raises PropertyChanged once for each
            // column key. Through NotifyChanged this marks the object changed only when there are
            // subscribers.
            _FieldsData = new ConcurrentDictionary<string, object>(ObjData);
            foreach (string fldName in ObjData.Keys)
            {
                NotifyChanged(fldName);
            }
        }

        /// <summary>
        /// DB Connection String
        /// </summary>
        public static string DBConnectionString
        {
            // Forwards to the process-wide RFIDEnvironment setting, so every instance and every
            // static query uses the same connection string.
            get { return RFIDEnvironment.DBConnectionString; }
            set { RFIDEnvironment.DBConnectionString = value; }
        }

        private static string getDataObject(string objInfo)
        {
            // Rewrites one dotted token. For example, "[INFOABC].guid" is uppercased and split
            // into "[INFOABC]" and "GUID". The brackets are stripped, "INFOABC" becomes the type
            // name "InfoAbc", and that type's ViewDBObject entry replaces it, giving
            // "<view>.GUID".
            string rValue = "";
            if (String.IsNullOrEmpty(objInfo)) return objInfo;
            string[] Operations = objInfo.Trim().ToUpper().Split(new char[] { '.' });
            string Operation = "";
            for (int i = 0; i < Operations.Length; i++)
            {
                Operation = Operations[i];
                // Blank parts, such as those left by ".." or a trailing dot, are kept empty so the
                // dots between parts stay in place.
                if (!String.IsNullOrWhiteSpace(Operation))
                {
                    // Brackets are stripped from every part, not only INFO parts, so "[GUID]"
                    // comes out as "GUID".
                    if (Operation.StartsWith("[")) Operation = Operation.Substring(1);
                    if (Operation.EndsWith("]")) Operation = Operation.Substring(0, Operation.Length - 1);
                    if (Operation.StartsWith("INFO"))
                    {
                        try
                        {
                            // The fifth character keeps its case and the rest is lowercased,
                            // because the type name is rebuilt as "Info" plus one capital letter.
                            Operation = "Info" + Operation.Substring(4, 1) + Operation.Substring(5).ToLower();
                            Operation = (Type.GetType("RFIDTools.DBObjects." + Operation).GetProperty("RefDBFieldLink").GetValue(null, null)
                                as Dictionary<InfoRFID.RefDBFieldType, string>)[InfoRFID.RefDBFieldType.ViewDBObject];
                        }
                        catch
                        {
                            // Any failure, such as no matching type or no ViewDBObject entry, puts
                            // back the original part with its brackets.
                            Operation = Operations[i];
                        }
                    }
                }
                rValue += Operation + ((i < Operations.Length - 1) ? "." : "");
            }
            return rValue;
        }

        private static string preParceWHERECase(string caseTRoProcess)
        {
            if (String.IsNullOrEmpty(caseTRoProcess)) return ""; // Если строка пустая, то возвращаем пустую строку

            // The whole filter is uppercased here, including quoted literals, so ParseFilterString
            // and the database see 'abc' as 'ABC'.
            string Filter = caseTRoProcess.Trim().ToUpper();
            // "WHERE" is added only when the text holds no "WHERE" anywhere, so a filter that
            // already starts with it is used as it is.
            if (!caseTRoProcess.ToUpper().Contains("WHERE"))
                Filter = "WHERE " + Filter;
            int wherePos = Filter.IndexOf("WHERE");

            string[] operations;

            operations = Filter.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Splitting on spaces and joining with single spaces also collapses runs of spaces,
            // including those inside quoted literals. Each word goes through getDataObject.
            Filter = String.Concat(Enumerable.Range(0, operations.Length).Select(item => getDataObject(operations[item]) + ' ').ToArray());
            Filter = Filter.Trim();
            // A trailing dot is left behind when the last word ended with one, and it is removed
            // so the SQL does not end in ".".
            if (Filter.EndsWith(".")) Filter = Filter.Remove(Filter.Length - 1);

            return Filter;
        }

        /// <summary>
        /// Maps class field names to bracketed table columns. For example, with the mapping
        /// GUID→TAG_GUID, "guid = 'x'" becomes "WHERE GUID = 'X'" and then "WHERE [TAG_GUID] =
        /// 'X'". Keys are matched exactly against the uppercased text.
        /// </summary>
        private static string ParseFilterString(string FilterCase, Dictionary<string, string> ObjDBFieldLink)
        {
            string rValue = "";
            if (string.IsNullOrEmpty(FilterCase)) return rValue; // Если строка пустая, то быстрый выход

            string tmpStr = preParceWHERECase(FilterCase);

            // Without a mapping, only the WHERE preparation and the INFO substitutions apply.
            if (ObjDBFieldLink == null) return tmpStr; // Если не заполнено сопоставление имен полей в базе с локальными, то быстрый выход

            string subStr = "";
            char[] splitters = new char[] { ' ', '=', '.', '[', ']' };
            char[] deletechars = new char[] { '[', ']' };
            // True between an opening and a closing single quote, so words inside literals are
            // never mapped and a ';' inside them is kept.
            bool isLexeme = false;
            foreach (char sItem in tmpStr.ToCharArray())
            {
                // A mapped name is replaced only as a whole word outside quoted literals, once the
                // character after it ends the word.
                if (!char.IsLetterOrDigit(sItem) && sItem != '_' && !isLexeme && ObjDBFieldLink.ContainsKey(subStr))
                {
                    // The word was already copied to rValue one character at a time, so its last
                    // subStr.Length characters are cut off before the bracketed column name is
                    // added.
                    rValue = rValue.Substring(0, rValue.Length - subStr.Length);
                    rValue += "[" + ObjDBFieldLink[subStr] + "]";
                    subStr = "";
                }
                if (sItem == '\'') isLexeme = !isLexeme;
                // Text after the first ';' outside a literal is dropped, so the statement ends
                // there.
                if (sItem == ';') if (!isLexeme) return rValue; // Если обнаружен второй запрос - быстрый выход
                // Brackets are neither written nor added to subStr. A bracketed name such as
                // "[GUID]" is therefore still matched, and it gets its brackets back only if it is
                // mapped.
                if (deletechars.Contains(sItem)) continue;
                rValue += sItem;
                subStr += sItem;
                // Space, '=', '.', and brackets start a new word. Other symbols such as '<' stay
                // in subStr and keep it from matching.
                if (splitters.Contains(sItem)) subStr = "";
            }
            // The last word has no character after it to trigger the check inside the loop, so it
            // is checked here.
            if (!isLexeme && ObjDBFieldLink.ContainsKey(subStr))
                rValue = rValue.Substring(0, rValue.Length - subStr.Length) + "[" + ObjDBFieldLink[subStr] + "]";
            return rValue;
        }

        private static Dictionary<RefDBFieldType, string> GetRefDBFieldLink(Type TypeToSeek)
        {
            if (TypeToSeek.BaseType != typeof(InfoRFID)) return null;
            // GetProperty by name searches public static and instance members but not statics
            // inherited from a base class. The subclass must declare the property itself, or the
            // result is null.
            PropertyInfo p = TypeToSeek.GetProperty("RefDBFieldLink");
            if (p == null) return null; else return (Dictionary<RefDBFieldType, string>)p.GetValue(null, null);
        }

        private static Dictionary<string, string> GetObjDBFieldLink(Type TypeToSeek)
        {
            if (TypeToSeek.BaseType != typeof(InfoRFID)) return null;
            PropertyInfo p = TypeToSeek.GetProperty("ObjDBFieldLink");
            if (p == null) return null; 
            else return (Dictionary<string, string>)p.GetValue(null, null);
        }
     
        private static Dictionary<string, string> GetObjDBParamLink(Type TypeToSeek)
        {
            if (TypeToSeek.BaseType != typeof(InfoRFID)) return null;
            PropertyInfo p = TypeToSeek.GetProperty("ObjDBParamLink");
            if (p == null) return null; else return (Dictionary<string, string>)p.GetValue(null, null);
        }

        private static Dictionary<string, ObjDBType> GetObjFldType(Type TypeToSeek)
        {
            if (TypeToSeek.BaseType != typeof(InfoRFID)) return null;
            PropertyInfo p = TypeToSeek.GetProperty("ObjFldType");
            if (p == null) return null; else return (Dictionary<string, ObjDBType> )p.GetValue(null, null);
        }
 
        /// <summary>
        /// Дополнение списка GUID-ов объектов согласно заданному фильтру
        /// </summary>
        /// <param name="ResObjectType">Тип объектов для выборки</param>
        /// <param name="GUIDList">Список дополняемых GUID</param>
        /// <param name="FilterString">Фильтр для выборки</param>
        /// <returns>Исход выполнения команды</returns>
        public static string GetGUIDList(Type ResObjectType, ref List<string> GUIDList, string FilterString)
        {
            // This and the other static methods report problems as returned text rather than
            // exceptions, with RFIDEnvironment.CommonStatusOK meaning success.
            if (ResObjectType.BaseType != typeof(InfoRFID)) return "Тип данных \"" + ResObjectType.ToString() + "\" не поддерживается";
            // The caller's list is emptied before the query runs, so it is empty or partly filled
            // when an error status is returned.
            if (GUIDList == null) GUIDList = new List<string>();
            else GUIDList.Clear();
            try
            {
                SqlConnection cn = new SqlConnection(RFIDEnvironment.DBConnectionString);
                // Selects only the DBObjectID column of the view. The trailing space lets the
                // "WHERE ..." text from ParseFilterString follow directly.
                string cmdText = "SELECT " + GetRefDBFieldLink(ResObjectType)[RefDBFieldType.ViewDBObject] + ".[" + GetRefDBFieldLink(ResObjectType)[RefDBFieldType.DBObjectID] + "] " +
                    "from " + GetRefDBFieldLink(ResObjectType)[RefDBFieldType.ViewDBObject] + " with (nolock) ";
                if (FilterString != null) if (FilterString.Length > 0) cmdText += ParseFilterString(FilterString, GetObjDBFieldLink(ResObjectType));
                List<Dictionary<string, object>> SqlQueryResult = new List<Dictionary<string, object>>();
                string Status = CommonTools.execSQL(cmdText, ref SqlQueryResult);
                if (Status != RFIDEnvironment.CommonStatusOK)
                {
                    return Status;
                }
                foreach (Dictionary<string, object> Values in SqlQueryResult)
                {
                    // Each row dictionary is read by the DBObjectID column name, and its value is
                    // turned into text with ToString.
                    GUIDList.Add(Values[GetRefDBFieldLink(ResObjectType)[RefDBFieldType.DBObjectID]].ToString());
                }
            }
            catch (Exception e)
            {
                return e.Message;
            }
            return RFIDEnvironment.CommonStatusOK;
        }

        /// <summary>
        /// Формирование списка полностью заполненных данными объектов согласно заданному фильтру
        /// </summary>
        /// <param name="ResObjectType">Тип объектов</param>
        /// <param name="FilterString">Фильтр</param>
        /// <param name="ObjectList">Список дополняемых объектов</param>
        /// <returns></returns>
        public static string GetObjectList(Type ResObjectType, string FilterString, out List<InfoRFID> ObjectList)
        {
            ObjectList = new List<InfoRFID>();
            // An unsupported type or a missing constructor returns the OK status with an empty
            // list, so callers cannot tell it apart from a query that found nothing.
            if (ResObjectType.BaseType != typeof(InfoRFID)) return RFIDEnvironment.CommonStatusOK;
            try
            {
                // Requires a public constructor that takes exactly one Dictionary<string, object>.
                // Each result row is handed to it, so each object starts as existing without a
                // second query.
                ConstructorInfo Constructor = ResObjectType.GetConstructor(BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(Dictionary<string, object>) }, new ParameterModifier[] { });
                if (Constructor == null) return RFIDEnvironment.CommonStatusOK;

                // Builds "SELECT <view>.[col1], <view>.[col2] from <view> with (nolock)" from
                // every mapped column. The Substring call removes the comma after the last column.
                string cmdText = "SELECT";
                foreach (KeyValuePair<string, string> FieldLink in GetObjDBFieldLink(ResObjectType))
                {
                    cmdText += " " + GetRefDBFieldLink(ResObjectType)[RefDBFieldType.ViewDBObject] + ".[" + FieldLink.Value + "],";
                }
                cmdText = cmdText.Substring(0, cmdText.Length - 1) + " " +
                    "from " + GetRefDBFieldLink(ResObjectType)[RefDBFieldType.ViewDBObject] + " with (nolock) ";
                if (FilterString != null) if (FilterString.Length > 0) cmdText += " " + ParseFilterString(FilterString, GetObjDBFieldLink(ResObjectType));
                List<Dictionary<string, object>> SqlQueryResult = new List<Dictionary<string, object>>();
                string Status = CommonTools.execSQL(cmdText, ref SqlQueryResult);
                if (Status != RFIDEnvironment.CommonStatusOK)
                {
                    // A failed status is thrown and caught below, so it comes back as the returned
                    // text with an empty list.
                    throw new Exception(Status);
                }
                if (SqlQueryResult.Count != 0)
                {
                    foreach (Dictionary<string, object> FieldsData in SqlQueryResult)
                    {
                        object InfoObjectConstructed = Constructor.Invoke(new object[] { FieldsData });
                        ObjectList.Add(InfoObjectConstructed as InfoRFID);
                    }
                }
            }
            catch (Exception e)
            {
                return e.Message;
            }
            return RFIDEnvironment.CommonStatusOK;
        }

        /// <summary>
        /// Формирование списка полностью заполненных данными объектов согласно заданному списку ссылок на них
        /// </summary>
        /// <param name="ResObjectType">Тип объектов</param>
        /// <param name="SQLSelect">Список ссылок</param>
        /// <param name="ObjectList">Список дополняемых объектов</param>
        /// <returns></returns>
        public static string GetObjectListByGUIDSelect(Type ResObjectType, string SQLSelect, out List<InfoRFID> ObjectList)
        {
            ObjectList = new List<InfoRFID>();
            if (ResObjectType.BaseType != typeof(InfoRFID)) return RFIDEnvironment.CommonStatusOK;
            try
            {
                ConstructorInfo Constructor = ResObjectType.GetConstructor(BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(Dictionary<string, object>) }, new ParameterModifier[] { });
                if (Constructor == null) return RFIDEnvironment.CommonStatusOK;

                string cmdText = "SELECT";
                foreach (KeyValuePair<string, string> FieldLink in GetObjDBFieldLink(ResObjectType))
                {
                    cmdText += " " + GetRefDBFieldLink(ResObjectType)[RefDBFieldType.ViewDBObject] + ".[" + FieldLink.Value + "],";
                }
                cmdText = cmdText.Substring(0, cmdText.Length - 1) + " " +
                    "from " + GetRefDBFieldLink(ResObjectType)[RefDBFieldType.ViewDBObject] + " with (nolock)";
                // SQLSelect is placed inside "in (...)" as it is, so it may be a subquery or a
                // list of values. A blank value adds no WHERE clause, and every row of the view is
                // returned. The match uses the column mapped to the class field "GUID", not
                // DBObjectID.
                if (!String.IsNullOrWhiteSpace(SQLSelect))
                    cmdText += " where " + GetRefDBFieldLink(ResObjectType)[RefDBFieldType.ViewDBObject] + ".[" + GetObjDBFieldLink(ResObjectType)["GUID"] + "] in (" + SQLSelect + ")";
                List<Dictionary<string, object>> SqlQueryResult = new List<Dictionary<string, object>>();
                string Status = CommonTools.execSQL(cmdText, ref SqlQueryResult);
                if (Status != RFIDEnvironment.CommonStatusOK)
                {
                    throw new Exception(Status);
                }
                if (SqlQueryResult.Count != 0)
                {
                    foreach (Dictionary<string, object> FieldsData in SqlQueryResult)
                    {
                        object InfoObjectConstructed = Constructor.Invoke(new object[] { FieldsData });
                        ObjectList.Add(InfoObjectConstructed as InfoRFID);
                    }
                }
            }
            catch (Exception e)
            {
                return e.Message;
            }
            return RFIDEnvironment.CommonStatusOK;
        }

        /// <summary>
        /// Удаление объектов из БД согласно заданному фильтру
        /// </summary>
        /// <param name="ResObjectType">Тип объектов</param>
        /// <param name="FilterString">Фильтр</param>
        /// <returns>Статус выполнения команды</returns>
        public static string DeleteObjectListFromDB(Type ResObjectType, string FilterString)
        {
            if (ResObjectType.BaseType != typeof(InfoRFID)) return "Тип данных \"" + ResObjectType.ToString() + "\" не поддерживается";
            try
            {
                string cmdText = "DELETE";
                cmdText += " from " + GetRefDBFieldLink(ResObjectType)[RefDBFieldType.ViewDBObject];
                // With a null or empty filter no WHERE clause is added, and the statement deletes
                // every row of the view.
                if (FilterString != null) if (FilterString.Length > 0) cmdText += " " + ParseFilterString(FilterString, GetObjDBFieldLink(ResObjectType));
                List<Dictionary<string, object>> SqlQueryResult = new List<Dictionary<string, object>>();
                string Status = CommonTools.execSQL(cmdText, ref SqlQueryResult);
                return Status;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Сохранение инф-ции по объекту Request
        /// </summary>
        /// <returns>Статус выполнения команды</returns>
        public string SaveDBInfo()
        {
            // Nothing is sent when the object is unchanged and not flagged for deletion.
            if (!isChanged && (WAS_DELETED == 0)) return RFIDEnvironment.CommonStatusOK;
            Type ObjType = GetType();
            var objFldType = GetObjFldType(ObjType);
            var objParamList = GetObjDBParamLink(ObjType);
            // Without a ModMethod entry the method stops at once and returns text instead of
            // calling a procedure.
            if (String.IsNullOrEmpty(GetRefDBFieldLink(ObjType)[RefDBFieldType.ModMethod])) return "Метод не определен";
            string resultString;
            try
            {
                if (!CheckSavedInfo()) return "Not Saved";
            }
            catch (Exception e)
            {
                return e.Message;
            }
            string funcOrProcName = GetRefDBFieldLink(ObjType)[RefDBFieldType.ModMethod];
            // Заполнение параметров
            List<SqlParameter> Parameters = new List<SqlParameter>();

            // Every field with a value is sent, not only changed ones, but only when its column
            // key is in ObjDBParamLink. That dictionary is therefore keyed by the same column
            // names as _FieldsData, and ObjFldType needs an entry for each of those keys.
            _FieldsData.Where(item => item.Value != null).ToList().ForEach(item =>
                {
                    if (objParamList.ContainsKey(item.Key))
                    {
                        if ((item.Value != null) && !(item.Value is System.DBNull))
                        {
                            Parameters.Add(new SqlParameter { ParameterName = objParamList[item.Key], Value = item.Value,
                            SqlDbType = objFldType[item.Key].FldType, Size = objFldType[item.Key].Size, Direction = ParameterDirection.Input });
                        }
                    }
                });
            // The procedure reports the key of the row it created or updated through this
            // 256-character output parameter.
            Parameters.Add(new SqlParameter
                {
                    ParameterName = "@PROCESSED_GUID",
                    Value = null,
                    SqlDbType = SqlDbType.VarChar,
                    Size = 256,
                    Direction = ParameterDirection.Output
                });

            List<Dictionary<string, object>> SqlQueryResult = new List<Dictionary<string, object>>();
            resultString = "";
            try
            {
                resultString = CommonTools.execSQLProcedure(funcOrProcName, 1000, ref Parameters);
            }
            catch (Exception e)
            {
                return e.Message;
            }
            if (resultString == RFIDEnvironment.CommonStatusOK)
            {
                try
                {
                    // Assigning GUID resets and reloads when the value differs. Any error, such as
                    // a missing output value, is ignored, and the current GUID is kept.
                    GUID = Parameters.FirstOrDefault(item => item.ParameterName == "@PROCESSED_GUID").Value.ToString();
                }
                catch { }
                // The object is reloaded in any case, so it shows what the procedure stored, and
                // then it is marked unchanged.
                GetInfoByGUID();
                _isChanged = false;
            }
            // This deletion runs whatever the procedure returned, and its status replaces the
            // procedure's status in resultString. With a blank GUID nothing is deleted and the
            // earlier status is returned.
            if (WAS_DELETED == 1)
            {
                if (!String.IsNullOrWhiteSpace(GUID))
                {
                    // The delete uses the column mapped to the class field "GUID" and passes the
                    // key as the @GUID parameter instead of putting it into the SQL text.
                    resultString = CommonTools.execSQL("delete from " + GetRefDBFieldLink(ObjType)[RefDBFieldType.ViewDBObject] +
                                            " where [" + GetObjDBFieldLink(ObjType)["GUID"] + "] = @GUID",
                                            new Dictionary<string, object>() { { "GUID", GUID } });
                    if (resultString == RFIDEnvironment.CommonStatusOK)
                    {
                        WAS_DELETED = 0;
                        _isChanged = false;
                    }
                }
            }
            return resultString;
        }

        /// <summary>
        /// Сохранение инф-ции по объекту Request
        /// </summary>
        /// <param name="SaveErrStatus">True - сохранить в журнал событий, false - не сохранять</param>
        /// <param name="SrcProc">Источник события</param>
        /// <param name="Module">Модуль</param>
        /// <param name="OutputType">Тип события</param>
        public virtual void SaveDBInfo(bool SaveErrStatus, string SrcProc, string Module, EventLogEntryType OutputType)
        {
            string status = SaveDBInfo();
            // An empty or whitespace status counts as success, so nothing is logged for it.
            if ((String.IsNullOrWhiteSpace(status) ? RFIDEnvironment.CommonStatusOK : status) == RFIDEnvironment.CommonStatusOK) return;
            if (!SaveErrStatus) return;
            // The text is written to the Windows event log. The source defaults to
            // "ERFIDUserFunction" when SrcProc is blank, and the message is the module name,
            // "Exception:" and the status, each on its own line.
            EventLog.WriteEntry(String.IsNullOrWhiteSpace(SrcProc) ? "ERFIDUserFunction" : SrcProc,
                (String.IsNullOrWhiteSpace(Module) ? "" : Module + Environment.NewLine) + "Exception:" + (String.IsNullOrWhiteSpace(status) ? "" : Environment.NewLine + status), OutputType);
        }

        // Заполняет инф-цию по GUID
        public virtual void GetInfoByGUID()
        {
            // A blank GUID leaves the fields and flags untouched.
            if (String.IsNullOrWhiteSpace(GUID)) return;
            Type ObjType = GetType();
            // Set to false first, so a lookup that finds no row, or several rows, leaves the
            // object marked as not existing.
            _isExistedValue = false;
            string cmdText = "SELECT";
            foreach (KeyValuePair<string, string> FieldLink in GetObjDBFieldLink(ObjType))
            {
                cmdText += " [" + FieldLink.Value + "],";
            }
            cmdText = cmdText.Substring(0, cmdText.Length - 1) + " " +
                "from " + GetRefDBFieldLink(ObjType)[RefDBFieldType.ViewDBObject] + " with (nolock)";
            // The key column comes from DBObjectID, while the GUID value itself is stored in the
            // slot mapped to the class field "GUID".
            cmdText += " where [" + GetRefDBFieldLink(ObjType)[RefDBFieldType.DBObjectID] + "] = @GUID";
            List<Dictionary<string, object>> SqlQueryResult = new List<Dictionary<string, object>>();
            string Status = CommonTools.execSQL(cmdText, new Dictionary<string,object>() { { "GUID", GUID } }, ref SqlQueryResult);
            if (Status != RFIDEnvironment.CommonStatusOK)
            {
                // Unlike the static methods, a failed query here is thrown to the caller, which
                // includes anyone assigning GUID with auto-update on.
                throw new Exception(Status);
            }
            // Only a single matching row is applied. With zero or several rows the fields keep the
            // nulls left by the GUID setter.
            if (SqlQueryResult.Count == 1)
            {
                _isExistedValue = true;
                bool ExUpdateEnable = autoUpdateEnable;
                // Auto-update is off while the row is applied, so a GUID assignment reached from
                // an override or a PropertyChanged handler only raises a notification and does not
                // query again.
                autoUpdateEnable = false;
                this.setObjectInfo(SqlQueryResult[0]);
                autoUpdateEnable = ExUpdateEnable;
            }
            // Clears the change flag that the notifications raised through setObjectInfo may have
            // set.
            _isChanged = false;
        }

        /// <summary>
        /// Удаление информации об объекте Request из БД
        /// </summary>
        /// <returns>Статус выполнения команды</returns>
        public virtual string DeleteFromDB()
        {
            // Keeps the old flag so it can be put back if building or running the delete throws.
            bool ExChangeValue = _isChanged;
            Type ObjType = GetType();
            try
            {
                string cmdText = "DELETE ";
                cmdText += " from " + GetRefDBFieldLink(ObjType)[RefDBFieldType.ViewDBObject];
                cmdText += " where [" + GetRefDBFieldLink(ObjType)[RefDBFieldType.DBObjectID] + "] = @GUID";
                List<Dictionary<string, object>> SqlQueryResult = new List<Dictionary<string, object>>();
                // The flag is set before the delete runs and stays set for any returned status, OK
                // or not. It reverts only when an exception is caught.
                _isChanged = true;
                // Deletes by the DBObjectID column, using the current GUID as the @GUID parameter.
                return CommonTools.execSQL(cmdText, new Dictionary<string, object>() { { "GUID", GUID } }, ref SqlQueryResult);
            }
            catch (Exception e)
            {
                _isChanged = ExChangeValue;
                return e.Message;
            }
        }

        /// <summary>
        /// Удаление информации об объекте Request из БД
        /// </summary>
        /// <param name="SaveErrStatus">True - сохранить в журнал событий, false - не сохранять</param>
        /// <param name="SrcProc">Источник события</param>
        /// <param name="Module">Модуль</param>
        /// <param name="OutputType">Тип события</param>
        public virtual void DeleteFromDB(bool SaveErrStatus, string SrcProc, string Module, EventLogEntryType OutputType)
        {
            string status = DeleteFromDB();
            // A blank status counts as success, and errors are logged the same way as in the
            // SaveDBInfo overload.
            if ((String.IsNullOrWhiteSpace(status) ? RFIDEnvironment.CommonStatusOK : status) == RFIDEnvironment.CommonStatusOK) return;
            if (!SaveErrStatus) return;
            EventLog.WriteEntry(String.IsNullOrWhiteSpace(SrcProc) ? "ERFIDUserFunction" : SrcProc,
                (String.IsNullOrWhiteSpace(Module) ? "" : Module + Environment.NewLine) + "Exception:" + (String.IsNullOrWhiteSpace(status) ? "" : Environment.NewLine + status), OutputType);
        }

        // Текстовое отображение данных
        public override string ToString()
        {
            string rValue = "";
            object value = null;
            PropertyInfo[] props = this.GetType().GetProperties();
            Dictionary<string, string> objDBFieldLink = GetObjDBFieldLink(GetType());

            foreach (PropertyInfo p in props)
            {
                if (p == null) continue;
                // Only public properties whose names are class-field keys in ObjDBFieldLink are
                // listed, each on its own "Name : value" line.
                if (!objDBFieldLink.ContainsKey(p.Name)) continue;
                value = p.GetValue(this, null);
                if (value == null) continue;
                // Null and DBNull values are skipped, so empty columns do not appear in the text.
                if (value.GetType() == typeof(System.DBNull)) continue;
                rValue += p.Name + " : " + value.ToString() + Environment.NewLine;
            }
            return rValue;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyChanged(string property)
        {
            // The object is marked changed only when there is a subscriber. Without one,
            // notifications from setObjectInfo or the GUID setter leave _isChanged as it was.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
                _isChanged = true;
            }
        }

        private object GetField(string FldName)
        {
            // A blank name or a missing key gives null. The typed readers below treat that the
            // same as DBNull.
            if (String.IsNullOrWhiteSpace(FldName)) return null;
            object outValue = null;
            try
            {
                _FieldsData.TryGetValue(FldName, out outValue);
            } catch {}
            return outValue;  
        }

        protected string GetStringField(string FldName)
        {
            try 
            { 
                object outValue = GetField(FldName);
                if (outValue == null) return null;
                if (outValue is System.DBNull) return null;
                // Null, DBNull and any conversion error all give null, so callers cannot tell a
                // missing column from an empty one.
                return Convert.ToString(outValue);
            }
            catch 
            {
                return null;
            }        
        }

        protected int? GetNullIntField(string FldName)
        {
            try
            {
                object outValue = GetField(FldName);
                if (outValue == null) return null;
                if (outValue is System.DBNull) return null;
                // Convert.ToInt32 parses strings and rounds fractions to the nearest even number.
                // For example, "12" gives 12, 12.5 gives 12, 13.5 gives 14, and "abc" throws
                // FormatException, which is turned into null.
                return Convert.ToInt32(outValue);
            }
            catch
            {
                return null;
            }
        }

        protected DateTime? GetNullDTimeField(string FldName)
        {
            try
            {
                object outValue = GetField(FldName);
                if (outValue == null) return null;
                if (outValue is System.DBNull) return null;
                return Convert.ToDateTime(outValue);
            }
            catch
            {
                return null;
            }
        }

        protected decimal? GetNullDecimalField(string FldName)
        {
            try
            {
                object outValue = GetField(FldName);
                if (outValue == null) return null;
                if (outValue is System.DBNull) return null;
                // Strings are parsed with the current culture's number format. A value that cannot
                // be parsed gives null.
                return Convert.ToDecimal(outValue);
            }
            catch
            {
                return null;
            }
        }

        protected byte[] GetByteArrayField(string FldName)
        {
            try
            {
                object outValue = GetField(FldName);
                if (outValue == null) return null;
                if (outValue is System.DBNull) return null;
                // Only a stored byte[] is returned. Any other type fails the cast and gives null.
                return (byte[])outValue;
            }
            catch
            {
                return null;
            }
        }

        public void SetFieldValue(string FldName, object FldValue, string NotifyName)
        {
            // Stores a value under a column name. NotifyName is the property name to report, and
            // it may differ from the column.
            if (String.IsNullOrWhiteSpace(FldName)) return;
            object value = null;
            try
            {
                bool result = false;
                if (_FieldsData.ContainsKey(FldName))
                {
                    _FieldsData.TryGetValue(FldName, out value);
                    // A byte array always counts as a change because its ToString text does not
                    // reflect its content.
                    if (FldValue is byte[])
                    {
                        result = true;
                    }
                    else
                    {
                        // Values are compared through their text. For example, an int 5 replaced
                        // by the string "5" counts as unchanged and is not stored, while null and
                        // "" count as equal.
                        if ((value == null ? "" : value.ToString()) !=
                            (FldValue == null ? "" : FldValue.ToString()))
                        {
                            result = true;
                        }
                    }
                }
                else
                {
                    // A key not present yet is always added, even when the new value is null.
                    result = true;
                }

                if (result)
                {
                    _FieldsData.AddOrUpdate(FldName, FldValue, (exKey, exVal) => { return FldValue; });
                    // The change flag is set here directly, so it does not depend on
                    // PropertyChanged subscribers. Any exception in this method is ignored.
                    _isChanged = true;
                    if (!String.IsNullOrWhiteSpace(NotifyName)) NotifyChanged(NotifyName);
                }
            }
            catch { }
        }

    }
}
