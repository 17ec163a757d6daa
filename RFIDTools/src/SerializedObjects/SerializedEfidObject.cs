/*
 * Converts between EFID protocol XML and wrapper objects, and builds the outgoing EFID exchange
 * from the database. Incoming XML, as a string or a file, is tried first as a message type and
 * then as a container type, and the result is wrapped in XMLCommandInfo or XMLCommandContainer.
 * Instances write their SerializedObject, supplied by the subclass, to a string or a file.
 * GenOutputInfo reads the last synchronisation date and collects status changes of documents and
 * changed unit cards into one container. Each message in it is numbered from a counter stored in
 * the database, and the server time is then stored as the next synchronisation date. Static
 * helpers translate database codes to protocol enums and back.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using RFIDTools.DBObjects;
using RFIDTools.XMLTools;

/// <summary>
/// Исходя из особенностей сериализации в .Net
///   предпринята попытка инкапсулировать механизм сериализации
///   и представить является необходимым набором интерфейсов/атрибутов системы EFID.LT3.8.1
/// </summary>
namespace RFIDTools.SerializedObjects
{
    /// <summary>
    /// Базовый класс для объектов сериализации
    /// </summary>
    public abstract class SerializedEfidObject
    {
        /// <summary>
        /// Отправка данных в систему EFID согласно протоколу.
        /// Формирование и сохранение информации в системе EFID
        /// </summary>
        /// <param name="replyData">Корневой контейнер для помещения объектов системы ответа</param>
        /// <param name="oprStatus">Результат выполнения операции : CommonTools.CommonStatusOK или текст ошибки</param>
        /// <returns>true - успешно сохранены; false - ошибка</returns>
        public abstract bool SaveObjectInfo(out XMLCommandContainer replyData, out string oprStatus);

        #region Собственно сериализованный объект
        /// <summary>
        /// Экземпляр объекта после сериализации согласно протоколу
        /// </summary>
        public abstract Object SerializedObject { get; }
        #endregion Собственно сериализованный объект

        #region Статические Процедуры класса
        /// <summary>
        /// Имя параметра даты синхронизации
        /// </summary>
        private static readonly string SYNCH_DATE_PARAM = "Last_RFIDXML_Synch_Time";

        /// <summary>
        /// Блокировка на область генерации номеров XML 
        /// </summary>
        private static readonly Object lockGenReportID = new Object();

        /// <summary>
        /// Десериализация объекта
        /// </summary>
        /// <param name="xmlSource">строка - xml посылки</param>
        /// <param name="status">Результат выполнения операции : CommonStatusOK или текст ошибки</param>
        /// <returns>успешно - экземпляр объекта "XMLCommandInfo" или "XMLCommandContainer" или null - если ошибка</returns>
        public static SerializedEfidObject GetRootElement(string xmlSource, out string status)
        {
            // status stays empty on success. Once either attempt fails it carries that error text,
            // even when the second attempt succeeds.
            status = "";
            String tmpStatus = "";
            SerializedEfidObject result = null;
            // Blank input returns null with an empty status. Deserialize itself would report
            // missing data here instead.
            if (String.IsNullOrWhiteSpace(xmlSource)) return result;
            // The single-message form is tried first. The container form is tried only if that
            // attempt yields no object.
            result = Deserialize(typeof(типСообщение), xmlSource, out tmpStatus);
            if (result == null)
            {
                // The first failure is kept so that the text reported when both forms fail holds
                // both exceptions.
                if (!String.IsNullOrWhiteSpace(tmpStatus)) status = "Deserialize as \"XMLCommandInfo\" Exception:" + Environment.NewLine + tmpStatus;
                // tmpStatus is overwritten here, so the first error survives only in status.
                result = Deserialize(typeof(ТипКонтейнер), xmlSource, out tmpStatus);
                if (result == null)
                {
                    // The two error blocks are separated by a blank line. If only the container
                    // attempt produced text, it stands alone without a leading separator.
                    if (!String.IsNullOrWhiteSpace(tmpStatus)) status = (String.IsNullOrWhiteSpace(status) ? "" : status + Environment.NewLine + Environment.NewLine) + "Deserialize as \"XMLCommandContainer\" Exception:" + Environment.NewLine + tmpStatus;
                }
            }

            return result;
        }
        #endregion Статические Процедуры класса

        #region Статические методы для десериализации
        /// <summary>
        /// Десериализация объекта
        /// </summary>
        /// <param name="inputFile">FileInfo objesct with source data</param>
        /// <param name="status">Результат выполнения операции : CommonStatusOK или текст ошибки</param>
        /// <returns>успешно - экземпляр объекта "XMLCommandInfo" или "XMLCommandContainer" или null - если ошибка</returns>
        public static SerializedEfidObject GetRootElement(FileInfo inputFile, out string status)
        {
            status = "";
            SerializedEfidObject result = null;
            FileStream input=null;
            String tmpStatus = "";
            try
            {
                // FileShare.ReadWrite lets the file be read while another process still has it
                // open for writing.
                input = inputFile.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
            catch (Exception ex)
            {
                // Open failures report the message, the inner exception message and the stack
                // trace, each block separated by a blank line. Null is returned without attempting
                // deserialization.
                status = ex.Message + (ex.InnerException == null ? "" : Environment.NewLine + Environment.NewLine + "InnerException:" + Environment.NewLine + ex.InnerException.Message) + (String.IsNullOrWhiteSpace( ex.StackTrace) ? "" : Environment.NewLine + Environment.NewLine + "StackTrace:" + Environment.NewLine + ex.StackTrace);
                return result;
            }
            // The same stream is reused for both attempts. This works because Deserialize rewinds
            // Position to 0 before reading.
            result = Deserialize(typeof(типСообщение), input, out tmpStatus);
            if (result == null)
            {
                if (!String.IsNullOrWhiteSpace(tmpStatus)) status = "Deserialize as \"XMLCommandInfo\" Exception:" + Environment.NewLine + tmpStatus;
                // A failed message attempt may have consumed part of the stream. The rewind inside
                // Deserialize makes this second pass start from the beginning.
                result = Deserialize(typeof(ТипКонтейнер), input, out tmpStatus);
                if (result == null)
                {
                    if (!String.IsNullOrWhiteSpace(tmpStatus)) status = (String.IsNullOrWhiteSpace(status) ? "" : status + Environment.NewLine + Environment.NewLine) + "Deserialize as \"XMLCommandContainer\" Exception:" + Environment.NewLine + tmpStatus;
                }
            }
            try
            {
                // Errors on close are ignored so that an already parsed result is still returned.
                input.Close();
            }
            catch { }

            return result;
        }

        /// <summary>
        /// Десериализует из строки "xmlSource" объект "asObjectType" 
        /// </summary>
        /// <param name="asObjectType">Тип объекта в который десериализующить</param>
        /// <param name="xmlSource">Строка с XML информацией</param>
        /// <param name="status">Текст ошибки</param>
        /// <returns>SerializedEfidObject</returns>
        public static SerializedEfidObject Deserialize(Type asObjectType, String xmlSource, out String status)
        {
            status = "";
            SerializedEfidObject result = null;
            // Null, empty or whitespace-only text is rejected with a status message before any
            // stream is created.
            if (String.IsNullOrWhiteSpace(xmlSource))
            {
                status = "Данные отсутсвуют";
                return result;
            }
            MemoryStream input = null;
            try
            {
                // The text is copied into a memory stream so that the Stream overload, which needs
                // seeking, does the actual parsing.
                input = new MemoryStream();
                // The writer is flushed but never disposed. Disposing it would also close the
                // memory stream before it is read.
                StreamWriter sw = new StreamWriter(input);
                sw.Write(xmlSource);
                sw.Flush();
                // The stream is rewound after writing. The Stream overload rewinds it again
                // anyway.
                input.Position = 0;
            }
            catch (Exception ex)
            {
                status = ex.Message + (ex.InnerException == null ? "" : Environment.NewLine + ex.InnerException.Message) + (ex.StackTrace == null ? "" : Environment.NewLine + "StackTrace:" + Environment.NewLine + ex.StackTrace);
                return null;
            }
            // status is passed straight through, so errors from parsing replace the empty value
            // set above.
            result = Deserialize(asObjectType, input, out status);
            try
            {
                input.Close();
            }
            catch { }
            return result;
        }
        /// <summary>
        /// Десериализует из потока "xmlSource" объект "asObjectType" 
        /// </summary>
        /// <param name="asObjectType">Тип объекта в который десериализующить</param>
        /// <param name="xmlSource">Поток с XML информацией</param>
        /// <param name="status">Текст ошибки</param>
        /// <returns>SerializedEfidObject</returns>
        public static SerializedEfidObject Deserialize(Type asObjectType, Stream xmlSource, out String status)
        {
            status = "";
            SerializedEfidObject result = null;
            Object tmpObj = null;
            // A null stream yields null and the missing-data status without constructing a
            // serializer.
            if (xmlSource == null)
            {
                status = "Данные отсутсвуют";
                return result;
            }
            // The serializer is built for the requested root type. A document whose root element
            // does not match that type throws, and the exception is turned into status below.
            XmlSerializer xs = new XmlSerializer(asObjectType);

            try
            {
                // An unreadable stream is reported as a plain status. Position is set only after
                // this check, and on a non-seekable stream setting it throws and ends in the catch
                // block.
                if (xmlSource.CanRead)
                {
                    // Reading always starts from the beginning of the stream, whatever position
                    // the caller left it at.
                    xmlSource.Position = 0;
                    tmpObj = xs.Deserialize(xmlSource);
                }
                else
                {
                    status = "Не удалось прочитать данные";
                    return result;
                }
                // Only the two protocol root types are wrapped. Any other deserialized object is
                // reported as an unknown data type, and null is returned.
                if (tmpObj is типСообщение)
                {
                    result = new XMLCommandInfo(tmpObj as типСообщение);
                    return result;
                }
                if (tmpObj is ТипКонтейнер)
                {
                    result = new XMLCommandContainer(tmpObj as ТипКонтейнер);
                    return result;
                }
                // When tmpObj is null the type name part is empty, so the status ends with the
                // colon.
                status = "Неизвестный тип данных :" + (tmpObj == null ? "" : tmpObj.GetType().ToString());
            }
            catch (Exception ex)
            {
                // The status combines the exception message, the inner message on its own line and
                // the stack trace. Callers prefix it with the type they tried.
                status = ex.Message + (ex.InnerException == null ? "" : Environment.NewLine + ex.InnerException.Message) + (ex.StackTrace == null ? "" : Environment.NewLine + "StackTrace:" + Environment.NewLine + ex.StackTrace);
                return null;
            }
            return result;
        }
        #endregion Методы для десериализации

        #region Методы класса для сериализации
        /// <summary>
        /// Serialize object to string
        /// </summary>
        /// <returns>Serialized object or null if error</returns>
        public String Serialize()
        {
            String result = String.Empty;

            // With no object to write, an empty string is returned rather than null. Null is kept
            // for serialization errors.
            if (this.SerializedObject == null) return "";

            try
            {
                XmlSerializer xs = new XmlSerializer(this.SerializedObject.GetType());
                XmlWriterSettings xws = new XmlWriterSettings();
                xws.Encoding = Encoding.UTF8;
                xws.Indent = true;
                xws.IndentChars = "\t";
                xws.NewLineChars = Environment.NewLine;
                xws.ConformanceLevel = ConformanceLevel.Document;

                // StringWriterUtf8 reports UTF-8 as its Encoding. XmlWriter takes the encoding
                // named in the XML declaration from the text writer, so the declaration says UTF-8
                // instead of the StringWriter default UTF-16.
                using (StringWriter sw = new StringWriterUtf8())
                {
                    // The writer is created over the string writer, so the Encoding setting above
                    // does not change the characters produced. It only matters together with the
                    // writer's own reported encoding.
                    XmlWriter xw = XmlTextWriter.Create(sw, xws);
                    // An empty namespaces object stops the serializer from adding the xsi and
                    // xsd declarations. A serialization error gives null.
                    xs.Serialize(xw, this.SerializedObject, new XmlSerializerNamespaces());
                    // Closing flushes buffered output. Reading sw before this could return an
                    // incomplete document.
                    xw.Close();
                    result = sw.ToString();
                }
                return result;
            }
            catch { return null; }
        }

        /// <summary>
        /// Serialize to file
        /// </summary>
        /// <param name="fileOutput">File to output</param>
        /// <returns>true - successfull</returns>
        public Boolean Serialize(FileInfo fileOutput)
        {
            // Both checks run before any file is touched, so a missing object or target leaves the
            // file system unchanged.
            Boolean result = this.SerializedObject != null;
            if (!result) return false;

            if (fileOutput == null) return false;

            try
            {
                XmlSerializer xs = new XmlSerializer(this.SerializedObject.GetType());
                XmlWriterSettings xws = new XmlWriterSettings();
                xws.Encoding = Encoding.UTF8;
                xws.Indent = true;
                xws.IndentChars = "\t";
                xws.NewLineChars = Environment.NewLine;
                xws.ConformanceLevel = ConformanceLevel.Document;
                // The writer is created from the full path, so an existing file at that path is
                // overwritten.
                XmlWriter xw = XmlTextWriter.Create(fileOutput.FullName, xws);

                try
                {
                    // A serialization error closes the writer and gives false, as do a missing
                    // object, a null target and a failure to create the writer.
                    xs.Serialize(xw, this.SerializedObject, new XmlSerializerNamespaces());
                }
                finally { xw.Close(); }
            }
            catch { return false; }

            return true;
        }
        #endregion Методы класса для сериализации

        #region Методы класса для работы с XML и системой EFID
        /// <summary>
        /// Генерация информации для отправки в систему согласно протоколу
        /// </summary>
        /// <param name="enableXmlDocSynch">Разрешить выгружать документы инвентаризации или зачисления/перемещения/отгрузки</param>
        /// <param name="enableXmlUnitSynch">Разрешить выгружать карточки ОУ</param>
        /// <returns>контейнер для последующей сериализации и передачи в систему EFID</returns>
        public static XMLCommandContainer GenOutputInfo(Boolean enableXmlDocSynch, Boolean enableXmlUnitSynch)
        {
            // The container is created up front and returned even when no document or unit
            // produced a message.
            XMLCommandContainer result = new XMLCommandContainer();
            типСообщение msgDocNew = null;

            // Получаем последнюю дату синхронизации
            DateTime lastSynchDate = DateTime.Now.AddDays(-1);
            List<Dictionary<String, Object>> tmpQueryResult = new List<Dictionary<string, object>>();
            List<Dictionary<String, Object>> srvDateResult = new List<Dictionary<String, Object>>();
            List<Dictionary<string, object>> changedDocs = null;
            InfoDocument curDoc = null;
            Boolean needGenDoc = false;
            Boolean needGenDocDetail = false;

            // The stored value is parsed with style 126, ISO 8601. This matches the format in
            // which the server date is read and written back at the end of this method. With no
            // row, or with an unparsable value, the default of one day before the local time is
            // used.
            String sqlStr = "select convert(datetime,[PARAM_VALUE], 126) as [SYNCH_DATE] from SYS_SETINGS where [PARAM_NAME] = @PARAMNAME";
            Dictionary<string, object> prms = new Dictionary<string, object>();
            prms.Add("PARAMNAME", SYNCH_DATE_PARAM);
            // Выполняем запрос
            CommonTools.execSQL(sqlStr, prms, ref tmpQueryResult);
            try
            {
                // A conversion failure is swallowed and the default synchronisation date is kept.
                if (tmpQueryResult != null) if (tmpQueryResult.Count > 0) lastSynchDate = Convert.ToDateTime(tmpQueryResult[0]["SYNCH_DATE"]);
            }
            catch { }

            // Считаем текущую дату с сервера
            CommonTools.execSQL("select convert(varchar, GETDATE(), 126) as [SrvDate]", ref srvDateResult);

            // With document synchronisation disabled, no status changes are read at all. The
            // synchronisation date is still advanced at the end.
            if (enableXmlDocSynch)
            {
                #region Документы
                #region Определяем список изменившихся документов
                /*****************************
                 * Определяем список изменившихся документов
                 *   [GUID]
                 *   [STATUS]
                 * по которым нужно спланировать передачу в EFID
                 *****************************/

                sqlStr = @"select rpt.[DOCUMENT_GUID], rpt.[STATUS]
  from DOCUMENT_STATUS rpt 
  left outer join DOCUMENT_STATUS chk on chk.DOCUMENT_GUID = rpt.DOCUMENT_GUID 
       and chk.[STATUS] = rpt.[STATUS]
       and chk.ACTIVE_FROM > rpt.[ACTIVE_FROM]
 where rpt.ACTIVE_FROM > @DATEFROM 
   and chk.[GUID] is null
 order by rpt.ACTIVE_FROM asc";
                // The query returns one row per document and status: the newest status row after
                // the synchronisation date, dropping any row for which a later row with the same
                // document and status exists. Rows are ordered oldest first. Example: a document
                // FILLED at 10:00 and again at 11:00 and then CLOSED at 12:00 yields FILLED
                // (11:00) and CLOSED (12:00), in that order.
                prms = new Dictionary<string, object>();
                prms.Add("DATEFROM",lastSynchDate);
                CommonTools.execSQL(sqlStr, prms, ref tmpQueryResult);
                // changedDocs refers to the same list that execSQL filled through the ref
                // parameter.
                changedDocs = tmpQueryResult;
                #endregion Определяем список изменившихся документов
                if (changedDocs != null)
                {
                    foreach (Dictionary<string, object> changeItem in changedDocs)
                    {
                        // Rows with a missing document key or status are skipped without producing
                        // a message.
                        if (changeItem["DOCUMENT_GUID"] == null) { continue; }
                        if (changeItem["STATUS"] == null) { continue; }

                        needGenDoc = false;
                        needGenDocDetail = false;
                        
                        // The document is loaded by its key. Documents that no longer exist are
                        // skipped.
                        curDoc = new InfoDocument(changeItem["DOCUMENT_GUID"] as String);
                        if (!curDoc.isExistedValue) { continue; }
                        // Only FILLED, VERIFIED and CLOSED produce output. Any other status
                        // string, including DRAFT, leaves both flags false and the row is ignored.
                        switch (changeItem["STATUS"] as String)
                        {
                            case "FILLED":
                                needGenDoc = true;
                                needGenDocDetail = true;
                                break;
                            case "VERIFIED":
                                needGenDoc = true;
                                needGenDocDetail = true;
                                break;
                            // A closed inventory still carries its lines. Other closed documents
                            // are sent as a header with their status only.
                            case "CLOSED":
                                needGenDoc = true;
                                if (curDoc.DOCUMENT_TYPE_CODE == "INVENT") needGenDocDetail = true;
                                break;
                        }
                        // Detail generation is flagged only together with the header. msgDocNew is
                        // therefore always the message just created for this document, never one
                        // left over from an earlier row.
                        if (needGenDoc) msgDocNew = GenDocStatusInfo(curDoc, changeItem["STATUS"] as String, ref result);
                        if (needGenDocDetail) GenDocDetailInfo(curDoc, ref msgDocNew);
                    }
                }
                #endregion Документы
            }

            // Unit cards use the same synchronisation date that was read for the documents.
            if (enableXmlUnitSynch)
            {
                #region Карточки
                GenUnitInfo(lastSynchDate, ref result);
                #endregion Карточки
            }

            // The server date read before the export becomes the new synchronisation date only
            // once the export has been built, so a failed export is repeated next time.
            if (srvDateResult.Count > 0)
            {
                try
                {
                    // The stored procedure stores the parameter. Any failure is swallowed, and the
                    // previous date stays in effect for the next run.
                    sqlStr = "exec SET_SYS_SETINGS @paramname = @PARAM, @paramvalue = @DATE";
                    prms = new Dictionary<string, object>();
                    prms.Add("PARAM", SYNCH_DATE_PARAM);
                    // The value is the style-126 text read from GETDATE() before the export was
                    // built, so changes made during the export fall after it and are picked up
                    // next time.
                    prms.Add("DATE", srvDateResult[0]["SrvDate"]);
                    CommonTools.execSQL(sqlStr, prms);
                }
                catch { }
            }
            return result;
        }

        /// <summary>
        /// Возвращает класс документа по его имени
        /// </summary>
        /// <param name="docClassName">Имя класса</param>
        /// <returns>Класс документа</returns>
        public static КлассДокумента GetDocClassByName(String docClassName)
        {
            // Null, empty or whitespace-only names map to inventory, just like unknown names.
            if (String.IsNullOrWhiteSpace(docClassName)) return КлассДокумента.Инвентаризация;

            switch (docClassName)
            {
                case "IN":
                    return КлассДокумента.Зачисление;
                case "OUT":
                // Both OUT and ORDER map to write-off. GetDocClassName maps write-off back to OUT
                // only, so ORDER does not survive a round trip.
                case "ORDER":
                    return КлассДокумента.Списание;
                case "MOVE":
                    return КлассДокумента.Перемещение;
                case "INFO":
                    return КлассДокумента.Декларация;
                case "STATUS":
                    return КлассДокумента.Инвентаризация;
            }

            // Any name not listed, including one that differs only in letter case, falls back to
            // inventory.
            return КлассДокумента.Инвентаризация;
        }

        /// <summary>
        /// Возвращает тип документа по его классу
        /// </summary>
        /// <param name="docClass">Class of document</param>
        /// <returns>document class its DocumentType.Code</returns>
        public static String GetDocClassName(КлассДокумента docClass)
        {
            // This is the reverse of GetDocClassByName for every class listed, with write-off
            // always giving OUT.
            switch (docClass)
            {
                case КлассДокумента.Декларация:
                    return "INFO";
                case КлассДокумента.Зачисление:
                    return "IN";
                case КлассДокумента.Инвентаризация:
                    return "STATUS";
                case КлассДокумента.Перемещение:
                    return "MOVE";
                case КлассДокумента.Списание:
                    return "OUT";
                // Values outside the listed classes give an empty code.
                default: return "";
            }
        }

        /// <summary>
        /// Возвращает тип документа по его классу
        /// </summary>
        /// <param name="docClass">Class of document</param>
        /// <returns>document type its DocumentType.Name</returns>
        public static String GetDocTypeName(КлассДокумента docClass)
        {
            // Incoming, write-off and move documents all share the INVOICE type. Only declaration
            // and inventory have their own types.
            switch (docClass)
            {
                case КлассДокумента.Декларация:
                    return "DECLARATION";
                case КлассДокумента.Зачисление:
                case КлассДокумента.Списание:
                case КлассДокумента.Перемещение:
                    return "INVOICE";
                case КлассДокумента.Инвентаризация:
                    return "INVENT";
                default: return "";
            }
        }

        /// <summary>
        /// Numeric code for XMLCommandInfo.AccountingObject.Status
        /// </summary>
        /// <param name="objStatus">СтатусОУ</param>
        /// <returns>NEW=0,FOUND=1,NOTFOUND=2,FOUNDOTHERPLACE=3,INTERNAL=4,NOTREGISTERED=5,ERROR=7 </returns>
        public static int GetStatusID(СтатусОУ objStatus)
        {
            // 6 is never returned. Any status not listed maps to 0, the same code as NEW.
            switch (objStatus)
            {
                case СтатусОУ.NEW:
                    return 0;
                case СтатусОУ.FOUND:
                    return 1;
                case СтатусОУ.NOTFOUND:
                    return 2;
                case СтатусОУ.FOUNDOTHERPLACE:
                    return 3;
                case СтатусОУ.INTERNAL:
                    return 4;
                case СтатусОУ.NOTREGISTERED:
                    return 5;
                case СтатусОУ.ERROR:
                    // ERROR maps to 7, not 6.
                    return 7;
            }
            return 0;
        }

        /// <summary>
        /// Returns Enum equal them to string
        /// </summary>
        /// <param name="docStatusName">FILLED, VERIFIED, CLOSED; иначе DRAFT</param>
        /// <returns>Статус документа: ЧЕРНОВИК, ЗАПОЛНЕН, ПРОВЕРЕН, ЗАВЕРШЕН</returns>
        public static СтатусДокумента GetDocStatus(String docStatusName)
        {
            // Null, empty or whitespace-only input is treated as DRAFT. Matching is
            // case-sensitive, so "filled" also gives DRAFT.
            switch (String.IsNullOrWhiteSpace(docStatusName) ? "DRAFT" : docStatusName)
            {
                case "FILLED":
                    return СтатусДокумента.FILLED;
                case "VERIFIED":
                    return СтатусДокумента.VERIFIED;
                case "CLOSED":
                    return СтатусДокумента.CLOSED;
            }
            return СтатусДокумента.DRAFT;
        }

        /// <summary>
        /// Returns Enum equal them to DOCUMENT_STATUS
        /// </summary>
        /// <param name="docStatus">Filled, Verified, Closed </param>
        /// <returns>Статус документа: ЧЕРНОВИК, ЗАПОЛНЕН, ПРОВЕРЕН, ЗАВЕРШЕН</returns>
        public static СтатусДокумента GetDocStatus(DocumentStatus docStatus)
        {
            // Statuses other than Filled, Verified and Closed map to DRAFT.
            switch (docStatus)
            {
                case DocumentStatus.Filled:
                    return СтатусДокумента.FILLED;
                case DocumentStatus.Verified:
                    return СтатусДокумента.VERIFIED;
                case DocumentStatus.Closed:
                    return СтатусДокумента.CLOSED;
            }
            return СтатусДокумента.DRAFT;
        }
        /// <summary>
        /// Заполняет информацию о местах хранения
        /// </summary>
        /// <param name="toEdit">Должен ссылаться на объект</param>
        /// <param name="docInfo">Информация о документе (зачисление/перемещение/отгрузка)</param>
        public static void FillDocLocation(ref типСообщение toEdit, InfoDocument docInfo)
        {
            // A null document leaves the message unchanged. toEdit itself is dereferenced without
            // a check, so it must refer to an object.
            if (docInfo == null) return;
            // Example: a MOVE document sets source into Склад1 and destination into Склад2, while
            // an OUT document sets only the source. Every other class, including IN, INFO and a
            // null class, puts the destination into Склад1.
            switch (docInfo.DOCUMENT_CLASS)
            {
                case "MOVE":
                    toEdit.Склад1 = new МестоХранения { ID = docInfo.LOCATION_FROM_GUID };
                    toEdit.Склад2 = new МестоХранения { ID = docInfo.LOCATION_TO_GUID };
                    break;
                case "OUT":
                    toEdit.Склад1 = new МестоХранения { ID = docInfo.LOCATION_FROM_GUID };
                    break;
                // Incoming and other documents describe where the items arrive, so only the
                // destination location is used.
                default:
                    toEdit.Склад1 = new МестоХранения { ID = docInfo.LOCATION_TO_GUID };
                    break;
            }
        }

        /// <summary>
        /// Генерация информации - Информация о документе для xml
        /// </summary>
        /// <param name="docInfo">Информация о документе (инвентаризация/зачисление/перемещение/отгрузка)</param>
        /// <param name="docStatus">Информация о статусе документа</param>
        /// <param name="result">Ссылка на информацию, гед следует разместить информацию</param>
        /// <returns>Ссылка на созданный объект</returns>
        public static типСообщение GenDocStatusInfo(InfoDocument docInfo, String docStatus, ref XMLCommandContainer result)
        {
            типСообщение msg = null;
            // The container is created even when docInfo turns out to be null, so the caller's
            // reference is never left null.
            if (result == null) result = new XMLCommandContainer();

            // With no document, null is returned and no message or report number is used.
            if (docInfo == null) return msg;

            // The message object comes from the container, and its fields are filled in place.
            msg = result.AddObject();
            msg.ВидСообщения = "RFIDDOC";
            // Each generated document message takes the next value from the database counter.
            msg.НомерСообщения = GetNewReportID().ToString();
            // Only the document type code INVENT makes an inventory message. Every other type is
            // sent as a general document with class and locations.
            msg.ВидДокумента = docInfo.DOCUMENT_TYPE_CODE == "INVENT" ? ВидыДокументов.Инвентаризация : ВидыДокументов.Документ;
            // The XxxSpecified flags tell XmlSerializer to emit the matching value-type members.
            // Without them these elements would be left out of the XML.
            msg.ВидДокументаSpecified = true;
            msg.ТипДокумента = docInfo.DOCUMENT_PURPOSE;
            // The document class is set only for non-inventory messages. Inventory messages leave
            // it at its default, and no Specified flag is set for it here.
            if (msg.ВидДокумента == ВидыДокументов.Документ) msg.КлассДокумента = GetDocClassByName(docInfo.DOCUMENT_CLASS);
            msg.НомерДокумента = docInfo.NUMBER;
            if (docInfo.DATE.HasValue) { msg.Дата = Convert.ToDateTime(docInfo.DATE); msg.ДатаSpecified = true; }
            msg.ТипПроводки = ТипПроводки.Обычный;
            msg.ТипПроводкиSpecified = true;
            msg.Статус = GetDocStatus(docStatus);
            msg.СтатусSpecified = true;
            // Storage locations are filled only for non-inventory documents.
            if (msg.ВидДокумента == ВидыДокументов.Документ)
            {
                FillDocLocation(ref msg, docInfo);
            }
            // The loading gate is attached whenever the document has one, for inventory as well.
            if (!String.IsNullOrWhiteSpace(docInfo.LOCATION_LOAD_GUID)) msg.Ворота = new МестоХранения { ID = docInfo.LOCATION_LOAD_GUID }; 
            return msg;
        }

        /// <summary>
        /// Заполняет информацию - содержание документа
        /// </summary>
        /// <param name="docInfo">Информация о документе (инвентаризация/зачисление/перемещение/отгрузка)</param>
        /// <param name="msg2Edit">Ссылка на информацию, откуда нужно взять информацию о содержании и куда следует её разместить</param>
        public static void GenDocDetailInfo(InfoDocument docInfo, ref типСообщение msg2Edit)
        {
            if (docInfo == null) return;
            if (msg2Edit == null) return;

            List<InfoRFID> curData = null;
            // The filter is a literal SQL condition with single quotes in the document key
            // doubled. A null key becomes an empty string through the "" concatenation. Any non-OK
            // status leaves the message untouched.
            if (InfoRFID.GetObjectList(typeof(InfoDocumentDetail), "[DOCGUID] = '" + ("" + docInfo.GUID).Replace("'", "''") + "'", out curData) != RFIDEnvironment.CommonStatusOK) { return; }
            // A null list is treated as no lines.
            if (curData == null) return;

            Строка curDocLine = null;
            ОбъектУчета ou = null;
            List<Строка> lstLines = null;
            List<ОбъектУчета> lstUnits = null;

            InfoUnit curUnit = null;
            Метка mk = null;
            #region User defined type variables
            // Блок пользовательких типов
            ERFID.TagConverter.UniTag tmpUniTag = null;
            #endregion User defined type variables

            // Each detail row becomes one accounting-object entry, grouped under a line per
            // product and description.
            foreach (InfoDocumentDetail curIDD in curData)
            {
                // Detail rows whose unit can no longer be loaded are skipped.
                curUnit = new InfoUnit(curIDD.UNITGUID);
                if (!curUnit.isExistedValue) { continue; }
                curDocLine = null;
                #region Ищем строку с такой же номенклатурой или создаем строку
                // The first unit creates the line array. Later units either reuse a matching line
                // or append a new one.
                if (msg2Edit.СтрокиДокумента == null)
                {
                    curDocLine = new Строка { Номенклатура = new Номенклатура { ID = curUnit.PRODUCT_GUID, Характеристика = String.IsNullOrWhiteSpace(curUnit.DESCRIPTION) ? null : curUnit.DESCRIPTION } };
                    msg2Edit.СтрокиДокумента = new Строка[] { curDocLine };
                }
                else
                {
                    lstLines = msg2Edit.СтрокиДокумента.ToList<Строка>();
                    // Lines match on product key and description, with null or blank descriptions
                    // treated as equal to an empty one. Example: units of product P with
                    // descriptions null and "" share one line, while a unit described "red" gets
                    // its own line.
                    curDocLine = lstLines.FirstOrDefault(item => (item.Номенклатура != null && item.Номенклатура.ID == curUnit.PRODUCT_GUID && (String.IsNullOrWhiteSpace(item.Номенклатура.Характеристика) ? "" : item.Номенклатура.Характеристика) == (String.IsNullOrWhiteSpace(curUnit.DESCRIPTION) ? "" : curUnit.DESCRIPTION)));
                    if (curDocLine == null)
                    {
                        curDocLine = new Строка { Номенклатура = new Номенклатура { ID = curUnit.PRODUCT_GUID , Характеристика=String.IsNullOrWhiteSpace( curUnit.DESCRIPTION)? null:curUnit.DESCRIPTION} };
                        lstLines.Add(curDocLine);
                        // The serialized type holds lines as an array, so each new line rebuilds
                        // the array from the list.
                        msg2Edit.СтрокиДокумента = lstLines.ToArray();
                    }
                }
                #endregion Ищем строку с такой же номенклатурой или создаем строку
                if (curDocLine == null) { continue; }
                #region Описываем группу ОУ
                // Every unit gets a tag element, even when no tag code can be derived.
                ou = new ОбъектУчета { ИнвНомер = curUnit.INVNUM, СерийныйНомер = curUnit.SERIAL };
                mk = new Метка();
                ou.Метка = mk;
                // The stored tag code is converted to its EPC (SGTIN) and hex forms.
                try
                {
                    tmpUniTag = new ERFID.TagConverter.UniTag(curUnit.RFID);
                    mk.SGTIN = tmpUniTag.getEPC();
                    mk.Hex = tmpUniTag.getHEX();
                }
                catch
                {
                    // If the conversion throws, the raw stored value is sent as Hex. SGTIN keeps
                    // whatever was set before the failure.
                    mk.Hex = curUnit.RFID;
                }
                // The TID is taken from the unit's second user field, and only when it is
                // non-blank.
                if (!String.IsNullOrWhiteSpace(curUnit.USR_FIELD02)) mk.TID = curUnit.USR_FIELD02;
                
                if (!String.IsNullOrWhiteSpace(curUnit.PERSON_GUID)) ou.МОЛ = new Пользователь { ID = curUnit.PERSON_GUID };
                if (!String.IsNullOrWhiteSpace(curUnit.OWNER_GUID)) ou.Владелец = new Пользователь { ID = curUnit.OWNER_GUID };
                
                if (!String.IsNullOrWhiteSpace(curIDD.NEWLOCATIONGUID)) ou.СкладФакт = new МестоХранения { ID = curIDD.NEWLOCATIONGUID };
                // Without a line status the Статус element is omitted, because СтатусSpecified
                // stays false.
                if (curIDD.LINESTATUS.HasValue)
                {
                    // Line codes map as 1 and 6 to FOUND, 2 to NOTFOUND, 3 to FOUNDOTHERPLACE, 4
                    // and 5 to NOTREGISTERED, 7 to ERROR, and anything else to NEW. Here 4 does
                    // not map to INTERNAL, unlike the unit-card mapping in GenUnitInfo.
                    switch (Convert.ToInt32(curIDD.LINESTATUS))
                    {
                        case 1:
                        case 6: ou.Статус = СтатусОУ.FOUND; break;
                        case 2: ou.Статус = СтатусОУ.NOTFOUND; break;
                        case 3: ou.Статус = СтатусОУ.FOUNDOTHERPLACE; break;
                        case 4:
                        case 5: ou.Статус = СтатусОУ.NOTREGISTERED; break;
                        case 7: ou.Статус = СтатусОУ.ERROR; break;
                        default: ou.Статус = СтатусОУ.NEW; break;
                    }
                    ou.СтатусSpecified = true;
                }
                #endregion Описываем группу ОУ
                #region Привязываем информацию к строке
                // Units are appended in the order of the detail rows, and the array is rebuilt
                // each time for the same reason as the lines.
                if (curDocLine.ОбъектУчета == null)
                {
                    curDocLine.ОбъектУчета = new ОбъектУчета[] { ou };
                }
                else
                {
                    lstUnits = curDocLine.ОбъектУчета.ToList<ОбъектУчета>();
                    lstUnits.Add(ou);
                    curDocLine.ОбъектУчета = lstUnits.ToArray();
                }
                #endregion Привязываем информацию к строке
            }
        }
        
        /// <summary>
        /// Информация об объектах учета
        /// </summary>
        /// <param name="fromDate">Последняя дата генерации XML по карточкам ОУ</param>
        /// <param name="msg2Edit">Ссылка на информацию, гед следует разместить информацию</param>
        private static void GenUnitInfo(DateTime fromDate, ref XMLCommandContainer msg2Edit)
        {
            // A null container is left alone and nothing is queried.
            if (msg2Edit == null) return;

            // Получаем информацию о карточках более поздних чем LastSynchDate
            InfoUnit curUnit = null;
            List<Dictionary<String, Object>> tmpQueryResult = new List<Dictionary<string, object>>();
            // The query selects units changed after the synchronisation date that have an
            // inventory number and a status other than 4 or 5. Ordering by product keeps units of
            // one product together.
            CommonTools.execSQL(@"select un.[GUID] from VO_UNIT un
   where un.[date] > @OprDate
     and un.[status] != 4
     and un.[status] != 5
     and un.[invnum] is not null
   order by un.product", new Dictionary<string,object>(){ {"OprDate",fromDate}}, ref tmpQueryResult);
            // No changed units means no RFIDOS message at all.
            if (tmpQueryResult.Count == 0) return;

            Строка curDocLine = null;
            ОбъектУчета ou = null;
            List<Строка> lstLines = null;
            List<ОбъектУчета> lstUnits = null;
            типСообщение msgUnit = null;

            for (Int32 i = 0; i < tmpQueryResult.Count; i++)
                
            {
                // Rows whose unit can no longer be loaded are skipped before any message is
                // created.
                curUnit = new InfoUnit(tmpQueryResult[i]["GUID"] as String);
                if (!curUnit.isExistedValue) { continue; }

                #region Описываем документ XML
                // A single unit-card message is created lazily, on the first unit that exists. It
                // takes one report number, and no number is used when every unit is skipped.
                if (msgUnit == null)
                {
                    msgUnit = msg2Edit.AddObject();
                    msgUnit.ВидСообщения = "RFIDOS";
                    msgUnit.НомерСообщения = GetNewReportID().ToString();
                    msgUnit.ВидДокумента = ВидыДокументов.КарточкаОС;
                    // The message date is the local time when the message is built, not the unit's
                    // change date.
                    msgUnit.Дата= DateTime.Now;
                }
                #endregion Описываем документ XML
                #region Описываем информацию о строке
                curDocLine = null;
                ou = null;
                #region Ищем строку с такой же номенклатурой или создаем строку
                // Lines are grouped by product and description in the same way as for document
                // details.
                if (msgUnit.СтрокиДокумента == null)
                {
                    curDocLine = new Строка { Номенклатура = new Номенклатура { ID = curUnit.PRODUCT_GUID, Характеристика = String.IsNullOrWhiteSpace(curUnit.DESCRIPTION) ? null : curUnit.DESCRIPTION } };
                    msgUnit.СтрокиДокумента = new Строка[] { curDocLine };
                }
                else
                {
                    lstLines = msgUnit.СтрокиДокумента.ToList<Строка>();
                    // Blank and missing descriptions compare equal here as well, so the grouping
                    // matches GenDocDetailInfo.
                    curDocLine = lstLines.FirstOrDefault(item => item.Номенклатура != null && item.Номенклатура.ID == curUnit.PRODUCT_GUID && (String.IsNullOrWhiteSpace(item.Номенклатура.Характеристика) ? "" : item.Номенклатура.Характеристика) == (String.IsNullOrWhiteSpace(curUnit.DESCRIPTION) ? "" : curUnit.DESCRIPTION));
                    if (curDocLine == null)
                    {
                        curDocLine = new Строка { Номенклатура = new Номенклатура { ID = curUnit.PRODUCT_GUID , Характеристика=String.IsNullOrWhiteSpace( curUnit.DESCRIPTION)? null:curUnit.DESCRIPTION} };
                        lstLines.Add(curDocLine);
                        msgUnit.СтрокиДокумента = lstLines.ToArray();
                    }
                }
                #endregion Ищем строку с такой же номенклатурой или создаем строку
                if (curDocLine == null) { continue; }
                #region Описываем группу ОУ
                ou = new ОбъектУчета { ИнвНомер = curUnit.INVNUM, СерийныйНомер = curUnit.SERIAL };
                // Unit cards carry the stored tag code as Hex without conversion, and the tag is
                // omitted when the code is blank.
                if (!String.IsNullOrWhiteSpace(curUnit.RFID)) ou.Метка = new Метка { Hex = curUnit.RFID };
                if (!String.IsNullOrWhiteSpace(curUnit.PERSON_GUID)) ou.МОЛ = new Пользователь { ID = curUnit.PERSON_GUID };
                if (!String.IsNullOrWhiteSpace(curUnit.OWNER_GUID)) ou.Владелец = new Пользователь { ID = curUnit.OWNER_GUID };

                if (!String.IsNullOrWhiteSpace(curUnit.NEW_LOCATION_GUID)) ou.СкладФакт = new МестоХранения { ID = curUnit.NEW_LOCATION_GUID };
                // The unit's own status is used, and the element is omitted when the status is
                // empty.
                if (curUnit.STATUS.HasValue)
                {
                    switch (Convert.ToInt32(curUnit.STATUS))
                    {
                        case 1:
                        case 6: ou.Статус = СтатусОУ.FOUND; break;
                        case 2: ou.Статус = СтатусОУ.NOTFOUND; break;
                        case 3: ou.Статус = СтатусОУ.FOUNDOTHERPLACE; break;
                        // Unlike document lines, status 4 maps to INTERNAL here.
                        case 4: ou.Статус = СтатусОУ.INTERNAL; break;
                        case 5: ou.Статус = СтатусОУ.NOTREGISTERED; break;
                        case 7: ou.Статус = СтатусОУ.ERROR; break;
                        default: ou.Статус = СтатусОУ.NEW; break;
                    }
                    ou.СтатусSpecified = true;
                }
                #endregion Описываем группу ОУ
                #region Привязываем информацию к строке
                if (curDocLine.ОбъектУчета == null)
                {
                    curDocLine.ОбъектУчета = new ОбъектУчета[] { ou };
                }
                else
                {
                    // As for document lines, the unit array is rebuilt on each append.
                    lstUnits = curDocLine.ОбъектУчета.ToList<ОбъектУчета>();
                    lstUnits.Add(ou);
                    curDocLine.ОбъектУчета = lstUnits.ToArray();
                }
                #endregion Привязываем информацию к строке
                #endregion Описываем информацию о строке
            }
        }

        /// <summary>
        /// Metode for generate LastReportID
        /// </summary>
        /// <returns>Unique integer id</returns>
        private static Int32 GetNewReportID()
        {
            String tempStatus = "";
            int result;
            // The lock serialises callers within this process only. It covers the read-then-write
            // of the counter stored in the database.
            lock (lockGenReportID)
            {
                List<Dictionary<String, Object>> tmpQueryResult = new List<Dictionary<string, object>>();
                // The counter type is RFIDDOCLINE for every message kind, so document and
                // unit-card messages share one number sequence.
                tempStatus = CommonTools.execSQL("select [ID] from [dbo].[GET_OBJECTID](@OBJTYPE)", new Dictionary<string, object>() { { "OBJTYPE", "RFIDDOCLINE" } }, ref tmpQueryResult);
                if (tempStatus != RFIDEnvironment.CommonStatusOK) EventLog.WriteEntry("RFIDUserFunction", "GetNewReportID 001:\r\n" + tempStatus, EventLogEntryType.Error);
                // Example: a stored value of 41 gives 42, which is then stored and returned.
                result = Convert.ToInt32(tmpQueryResult[0]["ID"]) + 1;
                // Failures of either call are written to the event log under the source
                // RFIDUserFunction. They do not stop the method.
                tempStatus = CommonTools.execSQL("exec dbo.[SET_OBJECTID] @OBJECT_TYPE = 'RFIDDOCLINE', @VALUE = @VAL", new Dictionary<string, object>(){ {"VAL",result }});
                if (tempStatus != RFIDEnvironment.CommonStatusOK) EventLog.WriteEntry("RFIDUserFunction", "GetNewReportID 002:\r\n" + tempStatus, EventLogEntryType.Error);
            }
            return result;
        }
        #endregion Методы класса для работы с XML и системой EFID

        #region Описание специфичных для сериализвции типов
        /// <summary>
        /// Get known types
        /// </summary>
        /// <returns>List of types to know about</returns>
        public static List<Type> GetKnownType()
        {
            // A new list is built on each call, with the two root types first, followed by the
            // nested types and enums used in the protocol.
            List<Type> result = new List<Type>();
            result.Add(typeof(ТипКонтейнер));
            result.Add(typeof(типСообщение));
            result.Add(typeof(Организация));
            result.Add(typeof(Пользователь));
            result.Add(typeof(Метка));
            result.Add(typeof(Направление));
            result.Add(typeof(ОбъектУчета));
            result.Add(typeof(СтатусОУ));
            result.Add(typeof(МестоХранения));
            result.Add(typeof(ФискальныеДанные));
            result.Add(typeof(Номенклатура));
            result.Add(typeof(Строка));
            result.Add(typeof(ТипОперации));
            result.Add(typeof(ВидыДокументов));
            result.Add(typeof(КлассДокумента));
            result.Add(typeof(ТипПроводки));
            result.Add(typeof(СтатусДокумента));
            result.Add(typeof(Контейнер));
            result.Add(typeof(ЗапросСтатуса));
            result.Add(typeof(Продажа));
            return result;
        }

        /// <summary>
        /// Hardcoded class for encoding UTF-8 when serilize to string
        /// </summary>
        protected class StringWriterUtf8 : StringWriter
        {
            /// <summary>
            /// Only the reported encoding changes. The text is still held in memory as a .NET
            /// string.
            /// </summary>
            public override Encoding Encoding { get { return Encoding.UTF8; } }
        }
        #endregion Описание специфичных для сериализвции типов
    }
}
