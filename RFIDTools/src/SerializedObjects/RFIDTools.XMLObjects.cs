/*
 * Turns one incoming XML message of type типСообщение into database changes, and builds the reply
 * messages that go back. SaveObjectInfo is the entry point. A Команда message is answered
 * directly, and only DOCUMENTREQUEST is served, through GetDocumentInfo. Any other message checks
 * its warehouses, binds or creates the document, and walks each document line and its accounting
 * objects through CheckProduct, CheckLocation, CheckPerson and CheckUnit; it then deletes document
 * bindings the message no longer lists. The Check helpers share one reply container passed by ref,
 * and queue a request message, at most one per ID, whenever a reference record is missing or only
 * a placeholder. The static mappers convert between stored numeric status codes and the XML enums,
 * and GetNewReportID numbers the queued requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using RFIDTools.DBObjects;

namespace RFIDTools.SerializedObjects
{
    /// <summary>
    /// Holds one message and exposes it to the SerializedEfidObject machinery through
    /// SerializedObject. SaveObjectInfo and the helpers below read its fields, and AddDocString and
    /// AddObject let a caller fill an outgoing message in place.
    /// </summary>
    public class XMLCommandInfo : SerializedEfidObject
    {
        /// <summary>
        /// The wrapped message. In this class it is assigned only by the constructors and
        /// SetEmptyCommand, each time with a non-null value, so the getters below can read through
        /// it once construction is done.
        /// </summary>
        private XMLTools.типСообщение commandData = null;

        #region Container properties
        /// <summary>
        /// Returns the very object held in commandData, so serializing through the base class
        /// writes out whatever AddDocString and AddObject have added to it.
        /// </summary>
        public override object SerializedObject { get { return this.commandData; } }
        public XMLTools.типСообщение CommandData
        {
            get
            {
                return this.commandData;
            }
        }
        public string MessageType
        {
            get
            {
                return this.commandData.ВидСообщения;
            }
        }
        /// <summary>
        /// Yields an empty string for a null message. Since the constructors always set the field,
        /// the value comes from НомерСообщения, which may itself be null.
        /// </summary>
        public string MessageNumber { get { if (this.commandData == null) return ""; else return this.commandData.НомерСообщения; } }
        #endregion

        /// <summary>
        /// A null argument is replaced by a fresh empty message instead of being stored, which
        /// keeps commandData non-null for every getter.
        /// </summary>
        public XMLCommandInfo(XMLTools.типСообщение commandData)
        {
            if (commandData == null)
                this.SetEmptyCommand();
            else
                this.commandData = commandData;
        }
        public XMLCommandInfo()
        {
            this.SetEmptyCommand();
        }
        /// <summary>
        /// Discards the current message and starts a new empty one; anything added before is no
        /// longer reachable through this instance.
        /// </summary>
        public void SetEmptyCommand()
        {
            this.commandData = new XMLTools.типСообщение();
        }

        /// <summary>
        /// Appends a new empty line to СтрокиДокумента and returns it for the caller to fill.
        /// Arrays cannot grow, so the existing array is copied to a list, extended and copied back.
        /// With two lines present, the result is a new three-element array whose last element is
        /// the returned item, and references to the old array do not see it.
        /// </summary>
        public XMLTools.Строка AddDocString()
        {
            XMLTools.Строка tmpItem = new XMLTools.Строка();
            if (this.commandData.СтрокиДокумента == null)
                this.commandData.СтрокиДокумента = new XMLTools.Строка[] { tmpItem };
            else
            {
                List<XMLTools.Строка> tmpArr = this.commandData.СтрокиДокумента.ToList();
                tmpArr.Add(tmpItem);
                this.commandData.СтрокиДокумента = tmpArr.ToArray();
            }
            return tmpItem;
        }

        /// <summary>
        /// Uses the same append pattern for the accounting objects of one line. A null line gives
        /// null and changes nothing; a line with no objects gets a one-element array; otherwise the
        /// array is rebuilt one longer with the new object last.
        /// </summary>
        public XMLTools.ОбъектУчета AddObject(XMLTools.Строка docString)
        {
            if (docString == null)
                return null;

            XMLTools.ОбъектУчета tmpItem = new XMLTools.ОбъектУчета();
            if (docString.ОбъектУчета == null)
                docString.ОбъектУчета = new XMLTools.ОбъектУчета[] { tmpItem };
            else
            {
                List<XMLTools.ОбъектУчета> tmpArr = docString.ОбъектУчета.ToList();
                tmpArr.Add(tmpItem);
                docString.ОбъектУчета = tmpArr.ToArray();
            }
            return tmpItem;
        }

        /// <summary>
        /// Maps a stored document status code, given as text, to the XML enum. Blank input and any
        /// code outside 0 to 5 give NEW. Codes 1 and 3 both map to DRAFT, so a round trip through
        /// the overload below turns "3" into 1.
        /// </summary>
        public static XMLTools.СтатусДокумента GetDocStatusByID(string status)
        {
            if (string.IsNullOrWhiteSpace(status))
                return XMLTools.СтатусДокумента.NEW;

            switch (status)
            {
                case "0":
                    return XMLTools.СтатусДокумента.NEW;
                case "1":
                    return XMLTools.СтатусДокумента.DRAFT;
                case "2":
                    return XMLTools.СтатусДокумента.CLOSED;
                case "3":
                    return XMLTools.СтатусДокумента.DRAFT;
                case "4":
                    return XMLTools.СтатусДокумента.FILLED;
                case "5":
                    return XMLTools.СтатусДокумента.VERIFIED;
            }
            return XMLTools.СтатусДокумента.NEW;
        }

        /// <summary>
        /// Reverses the string mapping: NEW 0, DRAFT 1, CLOSED 2, FILLED 4, VERIFIED 5. Code 3 is
        /// never produced, and any enum value not listed gives null.
        /// </summary>
        public static int? GetDocStatusByID(XMLTools.СтатусДокумента status)
        {
            switch (status)
            {
                case XMLTools.СтатусДокумента.NEW:
                    return 0;
                case XMLTools.СтатусДокумента.DRAFT:
                    return 1;
                case XMLTools.СтатусДокумента.CLOSED:
                    return 2;
                case XMLTools.СтатусДокумента.FILLED:
                    return 4;
                case XMLTools.СтатусДокумента.VERIFIED:
                    return 5;
            }
            return null;
        }

        /// <summary>
        /// Maps a stored unit status code to the XML enum. Blank input, "5" and unknown codes all
        /// give NOTREGISTERED. Both "1" and "6" give FOUND, so "6" comes back as 1 after a round
        /// trip.
        /// </summary>
        public static XMLTools.СтатусОУ GetUnitStatusByID(string status)
        {
            if (string.IsNullOrWhiteSpace(status))
                return XMLTools.СтатусОУ.NOTREGISTERED;

            switch (status)
            {
                case "0":
                    return XMLTools.СтатусОУ.NEW;
                case "1":
                case "6":
                    return XMLTools.СтатусОУ.FOUND;
                case "2":
                    return XMLTools.СтатусОУ.NOTFOUND;
                case "3":
                    return XMLTools.СтатусОУ.FOUNDOTHERPLACE;
                case "4":
                    return XMLTools.СтатусОУ.INTERNAL;
                case "5":
                    return XMLTools.СтатусОУ.NOTREGISTERED;
                case "7":
                    return XMLTools.СтатусОУ.ERROR;
            }
            return XMLTools.СтатусОУ.NOTREGISTERED;
        }

        /// <summary>
        /// Reverses the unit mapping. Unlike the document version it never returns null: an
        /// unlisted value falls back to 5, the same code NOTREGISTERED uses, so a caller testing
        /// HasValue on the result always finds a value. Code 6 is never produced.
        /// </summary>
        public static int? GetUnitStatusByID(XMLTools.СтатусОУ status)
        {
            switch (status)
            {
                case XMLTools.СтатусОУ.NEW:
                    return 0;
                case XMLTools.СтатусОУ.FOUND:
                    return 1;
                case XMLTools.СтатусОУ.NOTFOUND:
                    return 2;
                case XMLTools.СтатусОУ.FOUNDOTHERPLACE:
                    return 3;
                case XMLTools.СтатусОУ.INTERNAL:
                    return 4;
                case XMLTools.СтатусОУ.NOTREGISTERED:
                    return 5;
                case XMLTools.СтатусОУ.ERROR:
                    return 7;
            }
            return 5;
        }

        /// <summary>
        /// Builds the answer to a DOCUMENTREQUEST. Two messages are prepared: commandData, an
        /// OperationStatus message that only carries an error text in Комментарий, and
        /// replyMessage, the document itself. A failed query or a document that cannot be found
        /// returns the status message and discards whatever part of the document was built so far;
        /// otherwise the filled replyMessage is returned.
        /// </summary>
        private XMLTools.типСообщение GetDocumentInfo(string documentNumber, string documentPurpose = null)
        {
            XMLTools.типСообщение commandData = new XMLTools.типСообщение { ВидДокумента = XMLTools.ВидыДокументов.Статусвыполнения, ВидСообщения = "OperationStatus", Дата = DateTime.Now };
            XMLTools.типСообщение replyMessage = new XMLTools.типСообщение { ВидДокумента = XMLTools.ВидыДокументов.Документ, НомерДокумента = documentNumber };

            List<RFIDTools.DBObjects.InfoRFID> tmpList; //Объекты, задействованные в документе
            List<RFIDTools.DBObjects.InfoRFID> tmpList2; //Объекты, задействованные в документе
            string tmpStr;
            XMLTools.Строка tmpDocString; //Очередная строка документа Списания
            XMLTools.ОбъектУчета tmpObjLine; //Очередная строка объектов учета
            //
            //Информация по документу
            //
            tmpStr = "[NUMBER] = '" + (documentNumber ?? "").Replace("'", "''") + "' ";
            // The filter text is assembled by hand. Single quotes in the number and purpose are
            // doubled so they stay inside the SQL literals, a null number becomes an empty string,
            // and the purpose condition is added only when a purpose is given.
            if (!string.IsNullOrWhiteSpace(documentPurpose))
                tmpStr += "AND [DOCUMENT_PURPOSE] = '" + documentPurpose.Replace("'", "''") + "'";
            // GetObjectList returns a status string and delivers the rows through tmpList;
            // anything other than CommonStatusOK is passed back verbatim as the error comment.
            tmpStr = RFIDTools.DBObjects.InfoRFID.GetObjectList(typeof(RFIDTools.DBObjects.InfoDocument), tmpStr, out tmpList);
            if (tmpStr != RFIDEnvironment.CommonStatusOK)
            {
                commandData.Комментарий = tmpStr;
                return commandData;
            }
            else if (!tmpList.Any())
            {
                commandData.Комментарий = "Отсутствуют данные по документу";
                return commandData;
            }
            // When several documents match the filter, only the first row returned is used.
            var curDoc = (RFIDTools.DBObjects.InfoDocument)tmpList[0];
            replyMessage.КлассДокумента = GetDocClassByName(curDoc.DOCUMENT_CLASS);
            // A document without a stored date is reported with the current time instead of being
            // left empty.
            replyMessage.Дата = curDoc.DATE == null ? DateTime.Now : curDoc.DATE.Value;
            replyMessage.Статус = SerializedEfidObject.GetDocStatus(curDoc.STATUS);
            SerializedEfidObject.FillDocLocation(ref replyMessage, curDoc);
            //
            //Строки документа
            //
            tmpStr = RFIDTools.DBObjects.InfoRFID.GetObjectList(typeof(RFIDTools.DBObjects.InfoDocumentProduct), "[DOCGUID]='" + curDoc.GUID + "'", out tmpList);
            // A document with no product lines is still a valid answer: replyMessage goes back
            // without СтрокиДокумента.
            if (tmpStr != RFIDEnvironment.CommonStatusOK)
            {
                commandData.Комментарий = tmpStr;
                return commandData;
            }
            else if (!tmpList.Any())
                return replyMessage;
            List<XMLTools.Строка> DocumentStrings = new List<XMLTools.Строка>();
            // Each stored product binding becomes one output line. Bindings whose product record
            // no longer exists are skipped silently, so the reply can have fewer lines than the
            // table.
            foreach (RFIDTools.DBObjects.InfoDocumentProduct curProduct in tmpList)
            {
                var curNomenclature = new RFIDTools.DBObjects.InfoProduct(curProduct.PRODUCTGUID);
                if (!curNomenclature.isExistedValue)
                    continue;
                var curProductDesc = new RFIDTools.DBObjects.InfoProductDesc(curProduct.PRODUCTDESCGUID);
                // QUANTITY is reported as text, or as "0" when null. ОбъектУчета starts as an
                // empty array, so a line without unit bindings still carries an empty object list.
                tmpDocString = new XMLTools.Строка { Количество = curProduct.QUANTITY == null ? "0" : curProduct.QUANTITY.Value.ToString(), Номенклатура = new XMLTools.Номенклатура { GTIN = curNomenclature.GTIN, ID = curNomenclature.GUID, ParentID = curNomenclature.PARENT_GUID, Товар = curNomenclature.NAME, Характеристика = curProductDesc.DESCRIPTION }, ОбъектУчета = new XMLTools.ОбъектУчета[0] };
                // Falls back to the counted value. With QUANTITY null or 0 and FACT 3, the line
                // says "3"; with both null or zero it stays "0". A non-zero QUANTITY always wins
                // over FACT.
                if (tmpDocString.Количество == "0")
                    if ((curProduct.FACT == null ? "0" : curProduct.FACT.Value.ToString()) != "0")
                        tmpDocString.Количество = curProduct.FACT == null ? "0" : curProduct.FACT.Value.ToString();
                // The line is added before its objects are collected. Because the list holds the
                // reference, the ОбъектУчета array assigned further down still ends up in the
                // reply.
                DocumentStrings.Add(tmpDocString);
                //
                //Биндинги с объектами учета
                //
                tmpStr = "[DOCGUID]='" + curDoc.GUID + "' AND [PRODUCTGUID] = '" + curNomenclature.GUID + "'";
                // Unit bindings are filtered by document and product, and also by characteristic
                // only when the product binding has one. Without one, units of every
                // characteristic of that product are matched.
                if (!string.IsNullOrWhiteSpace(curProduct.PRODUCTDESCGUID))
                    tmpStr += " AND [PRODUCTDESCGUID] = '" + curProduct.PRODUCTDESCGUID + "'";

                tmpStr = RFIDTools.DBObjects.InfoRFID.GetObjectList(typeof(RFIDTools.DBObjects.InfoDocumentDetail), tmpStr, out tmpList2);
                // An error here aborts the whole reply, even when earlier lines were already
                // built.
                if (tmpStr != RFIDEnvironment.CommonStatusOK)
                {
                    commandData.Комментарий = tmpStr;
                    return commandData;
                }
                // With no unit bindings, the line keeps its empty object array.
                if (!tmpList2.Any())
                {
                    continue;
                }
                List<XMLTools.ОбъектУчета> objLines = new List<XMLTools.ОбъектУчета>();
                foreach (RFIDTools.DBObjects.InfoDocumentDetail curPos in tmpList2)
                {
                    var curObject = new RFIDTools.DBObjects.InfoUnit(curPos.UNITGUID);
                    var curLocation = new RFIDTools.DBObjects.InfoLocation(curObject.LOCATION_GUID);
                    // Each unit is reported with its own current LOCATION_GUID, not a location
                    // from the binding, and with its RFID as the Hex tag value; no other unit
                    // fields are included.
                    tmpObjLine = new XMLTools.ОбъектУчета { СкладФакт = new XMLTools.МестоХранения { ID = curObject.LOCATION_GUID, Название = curLocation.NAME, ParentID = curLocation.PARENT_GUID }, Метка = new XMLTools.Метка { Hex = curObject.RFID } };
                    objLines.Add(tmpObjLine);
                }
                tmpDocString.ОбъектУчета = objLines.ToArray();
            }
            replyMessage.СтрокиДокумента = DocumentStrings.ToArray();
            return replyMessage;
        }

        /// <summary>
        /// Applies this message to the database and fills replyData with the answer. Returns true
        /// for handled commands, for a message without document lines, and for a fully applied
        /// message. Returns false only when a step throws, after appending an OperationStatus
        /// message whose Комментарий is the exception text. replyData may also hold
        /// LOCATIONREQUEST, CATALOGREQUEST, PERSONREQUEST and OSREQUEST messages queued by the
        /// Check helpers, and these stay in the reply on failure too.
        /// </summary>
        public override bool SaveObjectInfo(out SerializedObjects.XMLCommandContainer replyData, out string oprStatus)
        {
            oprStatus = string.Empty;
            InfoDocument infoDoc = null;
            List<InfoDocumentProduct> docProductItems = new List<InfoDocumentProduct>();
            List<InfoDocumentDetail> docDetailItems = new List<InfoDocumentDetail>();
            //
            List<InfoProductDesc> productDescItems = new List<InfoProductDesc>();
            InfoProductDesc curProductDesc = null;
            InfoProduct curProduct = null;
            List<Dictionary<string, object>> tmpList = new List<Dictionary<string, object>>();
            InfoDocumentDetail infoDocDetail = null;
            InfoDocumentProduct infoDocProduct = null;

            InfoUnit curUnit = null;
            InfoLocation infoLocation = null;

            XMLTools.типСообщение replyMessage = null;

            // A fresh container is created on every call, so messages from earlier calls never
            // reach this reply, and the helpers' duplicate-request checks work per call.
            replyData = new XMLCommandContainer();
            replyData.SetEmptyContainer();
            string tmpID = "";
            bool isChanged = false;

            // This success reply is shared by all successful exits. It echoes the document number
            // and date of the incoming message and carries CommonStatusOK as its comment.
            XMLTools.типСообщение okMessage = new XMLTools.типСообщение { ВидДокумента = XMLTools.ВидыДокументов.Статусвыполнения, ВидСообщения = "OperationStatus", НомерДокумента = this.CommandData.НомерДокумента, Дата = this.CommandData.Дата, Комментарий = RFIDEnvironment.CommonStatusOK };

            if (this.CommandData == null)
            {
                replyData.AddObject(okMessage);
                return true;
            }
            // Commands do not touch the document tables. DOCUMENTREQUEST answers with the OK
            // status followed by the document from GetDocumentInfo, looked up by number with
            // ТипДокумента as purpose. Any other command name gets a status message naming the
            // unknown command. Both cases return true.
            if (this.CommandData.ВидДокумента == XMLTools.ВидыДокументов.Команда)
            {
                switch (this.CommandData.ВидСообщения)
                {
                    case "DOCUMENTREQUEST":
                        replyData.AddObject(okMessage);
                        replyData.AddObject(GetDocumentInfo(this.CommandData.НомерДокумента, this.CommandData.ТипДокумента));
                        break;
                    default:
                        replyData.AddObject(new XMLTools.типСообщение { ВидДокумента = XMLTools.ВидыДокументов.Статусвыполнения, ВидСообщения = "OperationStatus", НомерДокумента = this.CommandData.НомерДокумента, Дата = this.CommandData.Дата, Комментарий = "Неизвестная команда \"" + CommandData.ВидСообщения + "\"" });
                        break;
                }
                return true;
            }
            // From here on, each failure is raised as an exception whose message is the status
            // text, and the catch below turns it into the error reply. The Check helpers report
            // errors through oprStatus instead of throwing, hence the test after each call.
            try
            {
                //
                //Проверка инициализации подключения к БД.
                //
                if (string.IsNullOrWhiteSpace(RFIDEnvironment.DBConnectionString))
                    throw new Exception("Не определены настройки подключения к БД RFID");
                // Both warehouses are registered before the document is touched, so a missing
                // warehouse gets its LOCATIONREQUEST even when the message carries no document
                // kind.
                CheckLocation(this.CommandData.Склад1, ref replyData, out oprStatus);
                if (!string.IsNullOrWhiteSpace(oprStatus))
                    throw new Exception(oprStatus);
                CheckLocation(this.CommandData.Склад2, ref replyData, out oprStatus);
                if (!string.IsNullOrWhiteSpace(oprStatus))
                    throw new Exception(oprStatus);
                //
                //Работа с документом
                //
                if (this.CommandData.ВидДокументаSpecified)
                {
                    // Only Документ and Инвентаризация messages bind to a stored document. For any
                    // other kind infoDoc stays null: lines are still processed, but no bindings
                    // are created or deleted.
                    if (CommandData.ВидДокументаSpecified && (CommandData.ВидДокумента == XMLTools.ВидыДокументов.Документ || CommandData.ВидДокумента == XMLTools.ВидыДокументов.Инвентаризация))
                    {

                        //
                        //Проверка назначения документа
                        //
                        if (CommandData.ВидДокумента == XMLTools.ВидыДокументов.Документ)
                        {
                            // A Документ needs class, type and number together, and
                            // CheckDocPurpose then ensures a DOCUMENT_PURPOSE row exists for the
                            // type. An Инвентаризация message skips this check.
                            if (CommandData.КлассДокументаSpecified && !string.IsNullOrWhiteSpace(CommandData.ТипДокумента) && !string.IsNullOrWhiteSpace(CommandData.НомерДокумента))
                            {
                                CheckDocPurpose(CommandData.КлассДокумента, CommandData.ТипДокумента);
                            }
                            else
                            {
                                oprStatus = "Для сообщения вида \"Документ\" должен быть определен его Класс, Тип и Номер";
                                throw new Exception(oprStatus);
                            }
                        }
                        else
                        {
                            CommandData.ТипДокумента = CommandData.ТипДокумента;
                        }
                        //
                        //Привязка документа
                        //
                        infoDoc = InfoDocument.GetExisted(CommandData.ВидДокументаSpecified ? (CommandData.ВидДокумента == XMLTools.ВидыДокументов.Документ ? "INVOICE" : "INVENT") : "INVOICE",
                                                        CommandData.ТипДокумента, CommandData.НомерДокумента);
                        // GetExisted was given a type code ("INVOICE" for Документ, "INVENT"
                        // otherwise), the purpose and the number. For a record not yet stored, the
                        // type code comes from the class when one is given, and the purpose and
                        // number are copied from the message.
                        if (!infoDoc.isExistedValue)
                        {
                            if (CommandData.КлассДокументаSpecified)
                                infoDoc.DOCUMENT_TYPE_CODE = GetDocTypeName(CommandData.КлассДокумента);
                            else
                                infoDoc.DOCUMENT_TYPE_CODE = CommandData.ВидДокументаSpecified ? (CommandData.ВидДокумента == XMLTools.ВидыДокументов.Документ ? "INVOICE" : "INVENT") : "INVOICE";
                            infoDoc.DOCUMENT_PURPOSE = CommandData.ТипДокумента;
                            infoDoc.NUMBER = CommandData.НомерДокумента;
                        }
                        //
                        infoDoc.DATE = CommandData.ДатаSpecified ? CommandData.Дата : infoDoc.DATE;
                        // Date and status are overwritten only when the message marks them as
                        // specified, so a message can update lines without resetting either. The
                        // status enum is first mapped to its numeric code, so FILLED becomes 4.
                        infoDoc.STATUS = CommandData.СтатусSpecified ? InfoDocument.GetStatusByCode(GetDocStatusByID(CommandData.Статус)) : infoDoc.STATUS;
                        //
                        //Привязка складов и ворот
                        //
                        if (CommandData.Склад1 != null)
                        {
                            // These warehouses were already registered above. The second call
                            // saves any name or parent again, and a placeholder warehouse does not
                            // get a second LOCATIONREQUEST, because CheckLocation finds the one
                            // already queued.
                            CheckLocation(CommandData.Склад1, ref replyData, out oprStatus);
                            if (!string.IsNullOrWhiteSpace(oprStatus))
                                throw new Exception(oprStatus);
                        }
                        if (CommandData.Склад2 != null)
                        {
                            CheckLocation(CommandData.Склад2, ref replyData, out oprStatus);
                            if (!string.IsNullOrWhiteSpace(oprStatus))
                                throw new Exception(oprStatus);
                        }
                        if (CommandData.Ворота != null)
                        {
                            // The gate goes through the same check; its ID becomes
                            // LOCATION_LOAD_GUID below.
                            CheckLocation(CommandData.Ворота, ref replyData, out oprStatus);
                            if (!string.IsNullOrWhiteSpace(oprStatus))
                                throw new Exception(oprStatus);
                        }
                        // The class decides which side of the document Склад1 fills. Зачисление
                        // sets the destination and Списание the source; Перемещение takes Склад1
                        // as source and Склад2 as destination. Other classes leave both fields as
                        // stored, and an absent warehouse never clears a stored one.
                        switch (CommandData.КлассДокумента)
                        {
                            case XMLTools.КлассДокумента.Зачисление:
                                infoDoc.LOCATION_TO_GUID = CommandData.Склад1 != null ? CommandData.Склад1.ID : infoDoc.LOCATION_TO_GUID;
                                break;
                            case XMLTools.КлассДокумента.Списание:
                                infoDoc.LOCATION_FROM_GUID = CommandData.Склад1 != null ? CommandData.Склад1.ID : infoDoc.LOCATION_FROM_GUID;
                                break;
                            case XMLTools.КлассДокумента.Перемещение:
                                infoDoc.LOCATION_FROM_GUID = CommandData.Склад1 != null ? CommandData.Склад1.ID : infoDoc.LOCATION_FROM_GUID;
                                infoDoc.LOCATION_TO_GUID = CommandData.Склад2 != null ? CommandData.Склад2.ID : infoDoc.LOCATION_TO_GUID;
                                break;
                        }
                        infoDoc.LOCATION_LOAD_GUID = CommandData.Ворота != null ? CommandData.Ворота.ID : infoDoc.LOCATION_LOAD_GUID;
                        //
                        //Сохранение изменений по документу
                        //
                        if (infoDoc.isChanged)
                        {
                            // The document is saved only when a field changed; a failed save
                            // aborts the whole message.
                            oprStatus = infoDoc.SaveDBInfo();
                            if (oprStatus != RFIDEnvironment.CommonStatusOK)
                                throw new Exception(oprStatus);
                            oprStatus = string.Empty;
                        }
                        //
                        //Выгрузка строк данного документа
                        //
                        docProductItems = InfoDocumentProduct.GetDocProductList(infoDoc.GUID);
                        // The document's current bindings are loaded into two working lists. Each
                        // binding matched by an incoming line is taken out of its list, and
                        // whatever remains after all lines is deleted in the cleanup, so a message
                        // with lines is treated as the complete content of the document.
                        docDetailItems = InfoDocumentDetail.GetDocUnitList(infoDoc.GUID);
                        // Characteristics already used by this document are cached in
                        // productDescItems, so lines can find them without a query per line; new
                        // ones created below join the same cache.
                        CommonTools.execSQL(@"select distinct pr.* 
     from [dbo].[DOCUMENT] doc inner join
          [dbo].[DOCUMENT_PRODUCT] dpr on  doc.[GUID] = dpr.[DOCUMENT_GUID] inner join 
          [dbo].[VO_PRODUCT_DESC] pr on dpr.[PRODUCT_DESC_GUID] = pr.[GUID]
    where doc.[GUID] = @DOC",
                            new Dictionary<string, object> { { "DOC", infoDoc.GUID } },
                            ref tmpList);
                        foreach (Dictionary<string, object> item in tmpList)
                        {
                            productDescItems.Add(new RFIDTools.DBObjects.InfoProductDesc(item));
                        }
                    }
                }
                //
                //Если отсутствуют заполняемые строки документа
                //
                if (this.CommandData.СтрокиДокумента == null)
                {
                    // Without a line array the message only updates the header. The reply is OK
                    // and the cleanup is skipped, so existing bindings stay.
                    replyData.AddObject(okMessage);
                    return true;
                }
                //
                //Проверка наличия всех справочников документа
                //
                foreach (XMLTools.Строка curDocLine in this.CommandData.СтрокиДокумента)
                {
                    //
                    infoLocation = null;
                    // Per-line state is reset so values from the previous line never carry into
                    // this one.
                    curProductDesc = null;
                    infoDocProduct = null;
                    //
                    //Рабочая строка документа
                    //
                    if (curDocLine.Номенклатура != null)
                    {
                        // CheckProduct returns the product GUID in tmpID and the loaded record in
                        // curProduct; both are null when the line gives neither ID nor GTIN.
                        tmpID = CheckProduct(curDocLine.Номенклатура, ref replyData, out oprStatus, out curProduct);
                        if (!string.IsNullOrWhiteSpace(oprStatus))
                            throw new Exception(oprStatus);
                        if (curProduct != null && !string.IsNullOrWhiteSpace(curDocLine.Номенклатура.Характеристика))
                        {
                            // The characteristic is resolved in three steps: the document's cache,
                            // then the database by product and text, then a newly saved record. A
                            // blank Характеристика leaves curProductDesc null, which later matches
                            // bindings without a characteristic.
                            curProductDesc = productDescItems.FirstOrDefault(item => item.PRODUCTGUID == curProduct.GUID && item.DESCRIPTION == curDocLine.Номенклатура.Характеристика);
                            if (curProductDesc == null)
                            {
                                curProductDesc = InfoProductDesc.GetExisted(curProduct.GUID, curDocLine.Номенклатура.Характеристика);
                                if (curProductDesc == null)
                                {
                                    curProductDesc = new InfoProductDesc { PRODUCTGUID = curProduct.GUID, DESCRIPTION = curDocLine.Номенклатура.Характеристика };
                                    oprStatus = curProductDesc.SaveDBInfo();
                                    if (oprStatus != RFIDEnvironment.CommonStatusOK)
                                        throw new Exception(oprStatus);
                                    oprStatus = string.Empty;
                                    //Обновление внутренней информации
                                    productDescItems.Add(curProductDesc);
                                }
                            }
                        }
                        //
                        //Работа с информацией о привязке документа
                        //
                        if (!string.IsNullOrWhiteSpace(tmpID))
                        {
                            // An existing binding is matched by product GUID and characteristic
                            // GUID, with null matching null, and is taken out of the
                            // pending-delete list.
                            infoDocProduct = docProductItems.FirstOrDefault(item => item.PRODUCTGUID == tmpID && item.PRODUCTDESCGUID == (curProductDesc == null ? null : curProductDesc.GUID));
                            if (infoDocProduct != null)
                                docProductItems.Remove(infoDocProduct);
                        }
                        // A parent product is registered through CheckProduct with only its ID,
                        // which queues a CATALOGREQUEST if that ID is unknown; the returned GUID
                        // is not used.
                        if (!string.IsNullOrWhiteSpace(curDocLine.Номенклатура.ParentID))
                        {
                            CheckProduct(new XMLTools.Номенклатура { ID = curDocLine.Номенклатура.ParentID }, ref replyData, out oprStatus, out _);
                            if (!string.IsNullOrWhiteSpace(oprStatus))
                                throw new Exception(oprStatus);
                        }
                        // A product binding matched by product and characteristic is reused: the one
                        // found above, else one still in the list. Removing it from the list keeps it
                        // from being deleted in the cleanup.
                        if (infoDoc != null && curProduct != null)
                        {
                            infoDocProduct = infoDocProduct ?? docProductItems.FirstOrDefault(item => item.PRODUCTGUID == curProduct.GUID && item.PRODUCTDESCGUID == (curProductDesc == null ? null : curProductDesc.GUID));
                            if (infoDocProduct == null)
                            {
                                infoDocProduct = new InfoDocumentProduct { PRODUCTGUID = curProduct.GUID, DOCGUID = infoDoc.GUID, PRODUCTDESCGUID = curProductDesc == null ? null : curProductDesc.GUID };
                            }
                            else
                            {
                                docProductItems.Remove(infoDocProduct);
                            }
                            // Quantity is parsed as an integer: "5" gives 5 and a blank value
                            // gives null. Text that is not a whole number makes Convert.ToInt32
                            // throw, which fails the whole message through the catch below.
                            infoDocProduct.QUANTITY = string.IsNullOrWhiteSpace(curDocLine.Количество) ? (int?)null : Convert.ToInt32(curDocLine.Количество);
                            // Only a binding whose fields changed is written back.
                            if (infoDocProduct.isChanged)
                            {
                                oprStatus = infoDocProduct.SaveDBInfo();
                                if (oprStatus != RFIDEnvironment.CommonStatusOK)
                                    throw new Exception(oprStatus);
                                oprStatus = string.Empty;
                            }
                        }
                    }
                    //
                    //Обработка информации для документа
                    //
                    if (curDocLine.Склад != null)
                    {
                        // The line warehouse is registered and loaded. Its GUID becomes the target
                        // location for the units on this line and the LOCATIONGUID of their
                        // bindings.
                        infoLocation = new RFIDTools.DBObjects.InfoLocation(CheckLocation(curDocLine.Склад, ref replyData, out oprStatus));
                        if (!string.IsNullOrWhiteSpace(oprStatus))
                            throw new Exception(oprStatus);
                    }
                    if (curDocLine.ОбъектУчета == null)
                        continue;
                    // Each accounting object is matched or created by CheckUnit. Its location,
                    // owner, МОЛ and actual warehouse are then compared with the unit record, and
                    // the unit is saved once if any of them changed.
                    foreach (XMLTools.ОбъектУчета objectInfo in curDocLine.ОбъектУчета)
                    {
                        if (objectInfo == null)
                            continue;
                        curUnit = null;
                        // CheckUnit receives the line product. A line without Номенклатура makes
                        // it return null, which leaves curUnit null for the rest of this object.
                        tmpID = CheckUnit(curDocLine.Номенклатура, objectInfo, objectInfo.ИнвНомер, ref replyData, out oprStatus);
                        if (!string.IsNullOrWhiteSpace(oprStatus))
                            throw new Exception(oprStatus);
                        //
                        if (!string.IsNullOrWhiteSpace(tmpID))
                            curUnit = new RFIDTools.DBObjects.InfoUnit(tmpID);
                        isChanged = false;
                        // The comparisons treat null and whitespace as an empty string, so null
                        // versus "" is not a change. Example: a unit at "A" on a line with
                        // warehouse "B" gets LOCATION_GUID "B", while a line with no warehouse
                        // leaves the location alone.
                        if (curUnit != null && infoLocation != null && (string.IsNullOrWhiteSpace(curUnit.LOCATION_GUID) ? "" : curUnit.LOCATION_GUID) != (string.IsNullOrWhiteSpace(infoLocation.GUID) ? "" : infoLocation.GUID))
                        {
                            curUnit.LOCATION_GUID = string.IsNullOrWhiteSpace(infoLocation.GUID) ? null : infoLocation.GUID;
                            isChanged = true;
                        }
                        //Проверка владельца
                        tmpID = CheckPerson(objectInfo.Владелец, ref replyData, out oprStatus);
                        if (!string.IsNullOrWhiteSpace(oprStatus))
                            throw new Exception(oprStatus);
                        // The owner from the message replaces the stored one. An object without
                        // Владелец makes CheckPerson return null, and since "" differs from any
                        // non-blank GUID, a stored owner is then cleared.
                        if (curUnit != null && (string.IsNullOrWhiteSpace(curUnit.OWNER_GUID) ? "" : curUnit.OWNER_GUID) != (string.IsNullOrWhiteSpace(tmpID) ? "" : tmpID))
                        {
                            curUnit.OWNER_GUID = tmpID;
                            isChanged = true;
                        }
                        //Проверка МОЛ
                        tmpID = CheckPerson(objectInfo.МОЛ, ref replyData, out oprStatus);
                        if (!string.IsNullOrWhiteSpace(oprStatus))
                            throw new Exception(oprStatus);
                        // The same rule applies to МОЛ: an object without МОЛ clears PERSON_GUID
                        // on a unit that has one.
                        if (curUnit != null && (string.IsNullOrWhiteSpace(curUnit.PERSON_GUID) ? "" : curUnit.PERSON_GUID) != (string.IsNullOrWhiteSpace(tmpID) ? "" : tmpID))
                        {
                            curUnit.PERSON_GUID = tmpID;
                            isChanged = true;
                        }
                        //Проверка склада 
                        tmpID = CheckLocation(objectInfo.СкладФакт, ref replyData, out oprStatus);
                        if (!string.IsNullOrWhiteSpace(oprStatus))
                            throw new Exception(oprStatus);
                        // NEW_LOCATION_GUID takes the actual warehouse reported for the object,
                        // and is cleared when none is given.
                        if (curUnit != null && (string.IsNullOrWhiteSpace(curUnit.NEW_LOCATION_GUID) ? "" : curUnit.NEW_LOCATION_GUID) != (string.IsNullOrWhiteSpace(tmpID) ? "" : tmpID))
                        {
                            curUnit.NEW_LOCATION_GUID = tmpID;
                            isChanged = true;
                        }
                        //
                        if (isChanged && curUnit != null && curUnit.isChanged)
                        {
                            // The unit is written only when both this method's flag and the
                            // record's own isChanged are set.
                            oprStatus = curUnit.SaveDBInfo();
                            if (oprStatus != RFIDEnvironment.CommonStatusOK)
                                throw new Exception(oprStatus);
                            oprStatus = string.Empty;
                        }
                        //
                        //Работа с информацией о привязке документа
                        //
                        infoDocDetail = null;
                        // Unit bindings are matched by unit GUID only, and a matched binding is
                        // taken out of the pending-delete list.
                        if (curUnit != null)
                            infoDocDetail = docDetailItems.FirstOrDefault(item => item.UNITGUID == curUnit.GUID);
                        if (infoDocDetail != null)
                        {
                            docDetailItems.Remove(infoDocDetail);
                        }
                        else
                        {
                            // A new unit binding is created only when the message is bound to a
                            // document.
                            if (infoDoc != null)
                            {
                                infoDocDetail = new InfoDocumentDetail { DOCGUID = infoDoc.GUID, UNITGUID = curUnit == null ? null : curUnit.GUID };
                            }
                        }
                        //
                        if (infoDocDetail != null)
                        {
                            // LOCATIONGUID is rewritten on every pass, and set to null when the
                            // line had no warehouse.
                            infoDocDetail.LOCATIONGUID = infoLocation == null ? null : infoLocation.GUID;
                            // Line status comes from the object's Статус through
                            // GetUnitStatusByID, so FOUNDOTHERPLACE gives 3. An unspecified status
                            // gives 2, the code NOTFOUND maps to.
                            if (objectInfo.СтатусSpecified)
                            {
                                infoDocDetail.LINESTATUS = GetUnitStatusByID(objectInfo.Статус);
                                infoDocDetail.LINESTATUS = !infoDocDetail.LINESTATUS.HasValue ? 2 : infoDocDetail.LINESTATUS;
                            }
                            else
                            {
                                infoDocDetail.LINESTATUS = 2;
                            }
                            // The binding is saved on every pass, whether or not it changed.
                            oprStatus = infoDocDetail.SaveDBInfo();
                            if (oprStatus != RFIDEnvironment.CommonStatusOK)
                                throw new Exception(oprStatus);
                            oprStatus = string.Empty;
                        }
                    }
                }
                //
                //Чистка документа от лишней информации
                //
                if (infoDoc != null)
                {
                    // Unit bindings are deleted before product bindings, and CheckDocument then
                    // runs on the resulting state.
                    foreach (var item in docDetailItems)
                    {
                        item.DeleteFromDB();
                    }
                    foreach (var item in docProductItems)
                    {
                        item.DeleteFromDB();
                    }
                    infoDoc.CheckDocument();
                }
            }
            catch (Exception e)
            {
                // The error reply is appended after any request messages already in replyData, and
                // echoes the incoming number and date.
                replyMessage = replyData.AddObject();
                replyMessage.ВидДокумента = XMLTools.ВидыДокументов.Статусвыполнения;
                replyMessage.ВидСообщения = "OperationStatus";
                replyMessage.НомерДокумента = CommandData.НомерДокумента;
                replyMessage.Дата = CommandData.Дата;
                replyMessage.Комментарий = e.Message;
                return false;
            }
            replyData.AddObject(okMessage);
            return true;
        }

        #region Работа с атрибутными справочниками (AttrObject)

        /// <summary>
        /// Ensures a warehouse record exists for the given ID and returns its GUID. It returns null
        /// when the location or its ID is missing, or when the work failed, in which case oprStatus
        /// holds the error. A record whose NAME equals its own ID counts as a placeholder. For a
        /// placeholder or an unknown ID, a LOCATIONREQUEST for the full warehouse data is added to
        /// dstArray, unless one for the same ID is already there.
        /// </summary>
        public static string CheckLocation(XMLTools.МестоХранения location, ref XMLCommandContainer dstArray, out string oprStatus)
        {
            //
            oprStatus = string.Empty;
            //
            if (location == null)
                return null;
            if (string.IsNullOrWhiteSpace(location.ID))
                return null;
            //
            try
            {
                //
                //Проверка наличия Склада в ИБ
                //
                InfoLocation tmpCatalog = new InfoLocation(location.ID);
                // The duplicate check looks only at the first line of each queued request, since
                // requests built here always have exactly one line. When a matching request is
                // already queued, the GUID is returned at once and nothing is saved.
                if (!tmpCatalog.isExistedValue || tmpCatalog.NAME == location.ID)
                {
                    //
                    //Если уже был такой запрос, то не дублируем сообщения
                    //
                    if (dstArray.CommandContainer.Сообщение != null)
                        if (dstArray.CommandContainer.Сообщение.Any(item => item.ВидСообщения == "LOCATIONREQUEST" && item.ВидДокументаSpecified && item.ВидДокумента == XMLTools.ВидыДокументов.Команда && item.СтрокиДокумента != null && item.СтрокиДокумента[0].Склад != null && item.СтрокиДокумента[0].Склад.ID == location.ID))
                            return tmpCatalog.GUID;
                    //
                    //Запись заглушки
                    //
                    tmpCatalog.NAME = location.ID;
                    //Формирование запроса на недостающую информацию по Складу
                    XMLTools.типСообщение replyInfo = dstArray.AddObject();
                    // НомерСообщения comes from GetNewReportID, so each queued request reads and
                    // advances the database counter once.
                    replyInfo.ВидСообщения = "LOCATIONREQUEST";
                    replyInfo.НомерСообщения = GetNewReportID().ToString();
                    replyInfo.ВидДокумента = XMLTools.ВидыДокументов.Команда;
                    replyInfo.ВидДокументаSpecified = true;
                    replyInfo.СтрокиДокумента = new XMLTools.Строка[1];
                    replyInfo.СтрокиДокумента[0] = new XMLTools.Строка();
                    replyInfo.СтрокиДокумента[0].Склад = new XMLTools.МестоХранения { ID = location.ID };
                    //
                }
                //
                //Работа с информацией из сообщения
                //
                tmpCatalog.NAME = !string.IsNullOrWhiteSpace(location.Название) ? location.Название : tmpCatalog.NAME;
                // Name and parent from the message overwrite the record only when non-blank;
                // otherwise the placeholder name or the stored values stay. The record is saved on
                // every call that reaches this point.
                tmpCatalog.PARENT_GUID = !string.IsNullOrWhiteSpace(location.ParentID) ? location.ParentID : tmpCatalog.PARENT_GUID;
                oprStatus = tmpCatalog.SaveDBInfo();
                if (oprStatus != RFIDEnvironment.CommonStatusOK)
                    return null;
                oprStatus = string.Empty;
                return tmpCatalog.GUID;

            }
            catch (Exception ex)
            {
                // Errors are flattened into one text holding the message, any inner message and
                // the stack trace, and the method returns null; SaveObjectInfo raises that text as
                // an exception.
                oprStatus = ex.Message + Environment.NewLine + Environment.NewLine + (ex.InnerException == null ? "" : "InnerException : " + ex.InnerException.Message + Environment.NewLine + Environment.NewLine) + ex.StackTrace;
            }
            return null;
        }

        /// <summary>
        /// Applies the same placeholder scheme to products, keyed on product.ID; here the
        /// placeholder marker is a NAME equal to the GUID. Returns the product GUID and hands out
        /// the loaded record through infoProduct. Returns null when neither ID nor GTIN is given or
        /// a save fails. A null dstArray is replaced by a new container, which the caller receives
        /// through ref.
        /// </summary>
        public static string CheckProduct(XMLTools.Номенклатура product, ref XMLCommandContainer dstArray, out string oprStatus, out InfoProduct infoProduct)
        {
            //
            //Инициализация переменных
            //
            oprStatus = string.Empty;
            infoProduct = null;
            //
            //Проверка данных для обработки
            //
            if (product == null)
                return null;
            if (string.IsNullOrWhiteSpace(product.ID) && string.IsNullOrWhiteSpace(product.GTIN))
                return null;
            //
            //Проверка инициализации массива сообщений
            //
            if (dstArray == null)
            {
                dstArray = new XMLCommandContainer();
                dstArray.SetEmptyContainer();
            }
            //
            try
            {
                //
                //Проверка наличия Номенклатуры в ИБ
                //
                infoProduct = new InfoProduct(product.ID);
                // For an unknown or placeholder product, the CATALOGREQUEST is queued before
                // anything is saved. The duplicate check compares against product.ID, while the
                // request itself carries infoProduct.GUID.
                if (!infoProduct.isExistedValue || infoProduct.NAME == infoProduct.GUID)
                {
                    //
                    //Если уже был такой запрос, то не дублируем сообщения
                    //
                    if (dstArray.CommandContainer.Сообщение != null)
                        if (dstArray.CommandContainer.Сообщение.Any(item => item.ВидСообщения == "CATALOGREQUEST" && item.ВидДокументаSpecified && item.ВидДокумента == XMLTools.ВидыДокументов.Команда && item.СтрокиДокумента != null && item.СтрокиДокумента[0].Номенклатура != null && item.СтрокиДокумента[0].Номенклатура.ID == product.ID))
                            return infoProduct.GUID;
                    //
                    XMLTools.типСообщение replyInfo = dstArray.AddObject();
                    replyInfo.ВидСообщения = "CATALOGREQUEST";
                    replyInfo.НомерСообщения = GetNewReportID().ToString();
                    replyInfo.ВидДокумента = XMLTools.ВидыДокументов.Команда;
                    replyInfo.ВидДокументаSpecified = true;
                    replyInfo.СтрокиДокумента = new XMLTools.Строка[1];
                    replyInfo.СтрокиДокумента[0] = new XMLTools.Строка();
                    replyInfo.СтрокиДокумента[0].Номенклатура = new XMLTools.Номенклатура { ID = infoProduct.GUID };
                    //
                }
                //
                //Работа с информацией из сообщения
                //
                infoProduct.GTIN = !string.IsNullOrWhiteSpace(product.GTIN) ? product.GTIN : infoProduct.GTIN;
                // A product not yet stored is saved once with only GTIN set, and saved again below
                // with name, parent and article.
                if (!infoProduct.isExistedValue)
                {
                    oprStatus = infoProduct.SaveDBInfo();
                    if (oprStatus != RFIDEnvironment.CommonStatusOK)
                        return null;
                    oprStatus = string.Empty;
                }

                // Name precedence is Товар from the message, then the stored name, then the GUID.
                // Example: a new product sent without Товар is stored with NAME equal to its GUID,
                // so a later message naming it still treats it as a placeholder and asks for it
                // again.
                infoProduct.NAME = !string.IsNullOrWhiteSpace(product.Товар) ? product.Товар : !string.IsNullOrWhiteSpace(infoProduct.NAME) ? infoProduct.NAME : infoProduct.GUID;
                infoProduct.PARENT_GUID = !string.IsNullOrWhiteSpace(product.ParentID) ? product.ParentID : infoProduct.PARENT_GUID;
                if (product.ФискальныеДанные != null)
                {
                    // ARTICLE is set from ТНВЭД whenever fiscal data is present, even when ТНВЭД
                    // itself is empty.
                    infoProduct.ARTICLE = product.ФискальныеДанные.ТНВЭД;
                }
                oprStatus = infoProduct.SaveDBInfo();
                if (oprStatus != RFIDEnvironment.CommonStatusOK)
                    return null;
                oprStatus = string.Empty;
                return infoProduct.GUID;

            }
            catch (Exception ex)
            {
                oprStatus = ex.Message + Environment.NewLine + Environment.NewLine + (ex.InnerException == null ? "" : "InnerException : " + ex.InnerException.Message + Environment.NewLine + Environment.NewLine) + ex.StackTrace;
            }
            return null;
        }

        /// <summary>
        /// Registers a counterpart by ID and returns its GUID, or null for a missing person or ID
        /// or a failed save. A request is queued only when the counterpart is unknown and the
        /// message gives no ФИО; a known ID or a supplied ФИО is saved directly.
        /// </summary>
        public static string CheckPerson(XMLTools.Пользователь person, ref XMLCommandContainer dstArray, out string oprStatus)
        {
            //
            //Инициализация переменных
            //
            oprStatus = string.Empty;
            //
            //Проверка данных для обработки
            //
            if (person == null)
                return null;
            if (string.IsNullOrWhiteSpace(person.ID))
                return null;
            //
            //Проверка инициализации массива сообщений
            //
            if (dstArray == null)
            {
                dstArray = new XMLCommandContainer();
                dstArray.SetEmptyContainer();
            }
            //
            try
            {
                //
                //Проверка наличия Контрагента в ИБ
                //
                InfoCounterpart tmpCatalog = new InfoCounterpart(person.ID);
                // Both the duplicate check and the request put the ID under МОЛ of the first
                // object of the first line, even when the person came in as Владелец.
                if (!tmpCatalog.isExistedValue && string.IsNullOrWhiteSpace(person.ФИО))
                {
                    //
                    //Если уже был такой запрос, то не дублируем сообщения
                    //
                    if (dstArray.CommandContainer.Сообщение != null)
                        if (dstArray.CommandContainer.Сообщение.Any(item => item.ВидСообщения == "PERSONREQUEST" && item.ВидДокументаSpecified && item.ВидДокумента == XMLTools.ВидыДокументов.Команда && item.СтрокиДокумента != null && item.СтрокиДокумента[0].ОбъектУчета != null && item.СтрокиДокумента[0].ОбъектУчета[0].МОЛ != null && item.СтрокиДокумента[0].ОбъектУчета[0].МОЛ.ID == person.ID))
                            return tmpCatalog.GUID;
                    //
                    //Запись заглушки
                    //
                    tmpCatalog.NAME = tmpCatalog.GUID;
                    //
                    //Формирование запроса на недостающую информацию по контрагенту
                    //
                    XMLTools.типСообщение replyInfo = dstArray.AddObject();
                    replyInfo.ВидСообщения = "PERSONREQUEST";
                    replyInfo.НомерСообщения = GetNewReportID().ToString();
                    replyInfo.ВидДокумента = XMLTools.ВидыДокументов.Команда;
                    replyInfo.ВидДокументаSpecified = true;
                    replyInfo.СтрокиДокумента = new XMLTools.Строка[1];
                    replyInfo.СтрокиДокумента[0] = new XMLTools.Строка();
                    replyInfo.СтрокиДокумента[0].ОбъектУчета = new XMLTools.ОбъектУчета[1];
                    replyInfo.СтрокиДокумента[0].ОбъектУчета[0] = new XMLTools.ОбъектУчета();
                    replyInfo.СтрокиДокумента[0].ОбъектУчета[0].МОЛ = new XMLTools.Пользователь { ID = person.ID };

                }
                //
                //Работа с информацией из сообщения
                //
                tmpCatalog.NAME = !string.IsNullOrWhiteSpace(person.ФИО) ? person.ФИО : tmpCatalog.NAME;
                // ФИО and ТабельныйНомер replace stored values only when non-blank, so the
                // placeholder name stays otherwise. The record is saved on every call that reaches
                // this point, whether known or new.
                tmpCatalog.CLOCKNUM = !string.IsNullOrWhiteSpace(person.ТабельныйНомер) ? person.ТабельныйНомер : tmpCatalog.CLOCKNUM;
                oprStatus = tmpCatalog.SaveDBInfo();
                if (oprStatus != RFIDEnvironment.CommonStatusOK)
                    return null;
                oprStatus = string.Empty;
                return tmpCatalog.GUID;

            }
            catch (Exception ex)
            {
                oprStatus = ex.Message + Environment.NewLine + Environment.NewLine + (ex.InnerException == null ? "" : "InnerException : " + ex.InnerException.Message + Environment.NewLine + Environment.NewLine) + ex.StackTrace;
            }
            return null;
        }

        /// <summary>
        /// Finds or creates the unit for one accounting object and returns its GUID. The record is
        /// loaded by tagInfo.ID when one is given, and otherwise starts empty. Hex (or else SGTIN),
        /// barcode and inventory number are copied in one by one. While the record is not yet
        /// marked as existing, it is saved with STATUS 5 after each of these fields, then saved
        /// again at the end with all message data. Returns null when product or tagInfo is null, or
        /// when a save fails.
        /// </summary>
        public static string CheckUnit(XMLTools.Номенклатура product, XMLTools.ОбъектУчета tagInfo, string invNum, ref XMLCommandContainer dstArray, out string oprStatus)
        {
            ERFID.TagConverter.UniTag tagUniValue = null;
            //
            //Инициализация переменных
            //
            oprStatus = string.Empty;
            //
            //Проверка данных для обработки
            //
            if (product == null || tagInfo == null)
                return null;
            //
            //Проверка инициализации массива сообщений
            //
            if (dstArray == null)
            {
                dstArray = new XMLCommandContainer();
                dstArray.SetEmptyContainer();
            }
            //
            try
            {
                InfoUnit tmpCatalog = null;
                if (!string.IsNullOrWhiteSpace(tagInfo.ID))
                    tmpCatalog = new InfoUnit(tagInfo.ID);
                else
                    tmpCatalog = new InfoUnit();

                if (tagInfo.Метка != null)
                {
                    if (!string.IsNullOrWhiteSpace(tagInfo.Метка.Hex))
                    {
                        tmpCatalog.RFID = tagInfo.Метка.Hex;
                        if (!tmpCatalog.isExistedValue)
                        {
                            tmpCatalog.STATUS = 5;
                            oprStatus = tmpCatalog.SaveDBInfo();
                            if (oprStatus != RFIDEnvironment.CommonStatusOK)
                                return null;
                            oprStatus = string.Empty;
                        }
                    }
                    // SGTIN is used only when no Hex value gave an RFID. It is converted to hex
                    // through UniTag; if the conversion throws, the SGTIN text itself is stored as
                    // RFID.
                    if (string.IsNullOrWhiteSpace(tmpCatalog.RFID))
                    {
                        if (!string.IsNullOrWhiteSpace(tagInfo.Метка.SGTIN))
                        {
                            try
                            {
                                tagUniValue = new ERFID.TagConverter.UniTag(tagInfo.Метка.SGTIN);
                                tmpCatalog.RFID = tagUniValue.getHEX();
                            }
                            catch
                            {
                                tmpCatalog.RFID = tagInfo.Метка.SGTIN;
                            }
                            if (!tmpCatalog.isExistedValue)
                            {
                                tmpCatalog.STATUS = 5;
                                oprStatus = tmpCatalog.SaveDBInfo();
                                if (oprStatus != RFIDEnvironment.CommonStatusOK)
                                    return null;
                                oprStatus = string.Empty;
                            }
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(tagInfo.Метка.ШтрихКод))
                    {
                        tmpCatalog.BARCODE = tagInfo.Метка.ШтрихКод;
                        if (!tmpCatalog.isExistedValue)
                        {
                            tmpCatalog.STATUS = 5;
                            oprStatus = tmpCatalog.SaveDBInfo();
                            if (oprStatus != RFIDEnvironment.CommonStatusOK)
                                return null;
                            oprStatus = string.Empty;
                        }
                    }
                    // TID goes into USR_FIELD02 without an immediate save; the final save writes
                    // it.
                    if (!string.IsNullOrWhiteSpace(tagInfo.Метка.TID))
                    {
                        tmpCatalog.USR_FIELD02 = tagInfo.Метка.TID;
                    }

                }
                if (!string.IsNullOrWhiteSpace(invNum))
                {
                    tmpCatalog.INVNUM = invNum;
                    if (!tmpCatalog.isExistedValue)
                    {
                        tmpCatalog.STATUS = 5;
                        oprStatus = tmpCatalog.SaveDBInfo();
                        if (oprStatus != RFIDEnvironment.CommonStatusOK)
                            return null;
                        oprStatus = string.Empty;
                    }
                }

                // The product link is always taken from the message, overwriting the stored one,
                // even with a null ID.
                tmpCatalog.PRODUCT_GUID = product.ID;
                // Existing units keep their status at this point; units not yet stored get 5.
                tmpCatalog.STATUS = tmpCatalog.isExistedValue ? tmpCatalog.STATUS : 5;

                // An inventory number on a unit not yet marked as existing queues an OSREQUEST. If
                // a request for the same number is already in dstArray, the GUID is returned
                // without the final save below.
                if (!string.IsNullOrWhiteSpace(invNum) && !tmpCatalog.isExistedValue)
                {
                    //
                    //Если уже был такой запрос, то не дублируем сообщения
                    //
                    if (dstArray.CommandContainer.Сообщение != null)
                        if (dstArray.CommandContainer.Сообщение.Any(item => item.ВидСообщения == "OSREQUEST" && item.ВидДокументаSpecified && item.ВидДокумента == XMLTools.ВидыДокументов.Команда && item.СтрокиДокумента != null && item.СтрокиДокумента[0].ОбъектУчета != null && item.СтрокиДокумента[0].ОбъектУчета[0].ИнвНомер == invNum))
                            return tmpCatalog.GUID;
                    //
                    //Формирование запроса на недостающую информацию по Объекту Учета
                    //
                    XMLTools.типСообщение replyInfo = dstArray.AddObject();
                    replyInfo.ВидСообщения = "OSREQUEST";
                    replyInfo.НомерСообщения = GetNewReportID().ToString();
                    replyInfo.ВидДокумента = XMLTools.ВидыДокументов.Команда;
                    replyInfo.ВидДокументаSpecified = true;
                    replyInfo.СтрокиДокумента = new XMLTools.Строка[1];
                    replyInfo.СтрокиДокумента[0] = new XMLTools.Строка();
                    replyInfo.СтрокиДокумента[0].ОбъектУчета = new XMLTools.ОбъектУчета[1];
                    replyInfo.СтрокиДокумента[0].ОбъектУчета[0] = new XMLTools.ОбъектУчета();
                    replyInfo.СтрокиДокумента[0].ОбъектУчета[0].ИнвНомер = invNum;

                }

                //
                //Работа с информацией из сообщения
                //
                tmpCatalog.PERSON_GUID = tagInfo.МОЛ == null ? tmpCatalog.PERSON_GUID : string.IsNullOrWhiteSpace(tagInfo.МОЛ.ID) ? tmpCatalog.PERSON_GUID : tagInfo.МОЛ.ID;
                // МОЛ, owner, location and new location keep their stored values when the message
                // omits them, while SERIAL and CUSTOM_STATUS are cleared when blank.
                tmpCatalog.OWNER_GUID = tagInfo.Владелец == null ? tmpCatalog.OWNER_GUID : string.IsNullOrWhiteSpace(tagInfo.Владелец.ID) ? tmpCatalog.OWNER_GUID : tagInfo.Владелец.ID;
                tmpCatalog.SERIAL = string.IsNullOrWhiteSpace(tagInfo.СерийныйНомер) ? null : tagInfo.СерийныйНомер;
                tmpCatalog.CUSTOM_STATUS = string.IsNullOrWhiteSpace(tagInfo.ПользовательскийСтатус) ? null : tagInfo.ПользовательскийСтатус;
                // Both LOCATION_GUID and NEW_LOCATION_GUID take СкладФакт, so a unit reported at a
                // warehouse is recorded there at once.
                tmpCatalog.LOCATION_GUID = tagInfo.СкладФакт == null ? tmpCatalog.LOCATION_GUID : string.IsNullOrWhiteSpace(tagInfo.СкладФакт.ID) ? tmpCatalog.LOCATION_GUID : tagInfo.СкладФакт.ID;
                tmpCatalog.NEW_LOCATION_GUID = tagInfo.СкладФакт == null ? tmpCatalog.NEW_LOCATION_GUID : string.IsNullOrWhiteSpace(tagInfo.СкладФакт.ID) ? tmpCatalog.NEW_LOCATION_GUID : tagInfo.СкладФакт.ID;
                tmpCatalog.DESCRIPTION = !string.IsNullOrWhiteSpace(product.Характеристика) ? product.Характеристика : tmpCatalog.DESCRIPTION;
                // A specified Статус is stored as its numeric code, so NOTFOUND becomes 2.
                tmpCatalog.STATUS = tagInfo.СтатусSpecified ? Convert.ToInt16(GetUnitStatusByID(tagInfo.Статус)) : tmpCatalog.STATUS;

                // A unit with neither RFID nor barcode gets status 0 whatever the message said,
                // overriding the value set just above.
                if (string.IsNullOrWhiteSpace(tmpCatalog.RFID) && string.IsNullOrWhiteSpace(tmpCatalog.BARCODE))
                {
                    tmpCatalog.STATUS = 0;
                }

                oprStatus = tmpCatalog.SaveDBInfo();
                if (oprStatus != RFIDEnvironment.CommonStatusOK)
                    return null;
                oprStatus = string.Empty;
                return tmpCatalog.GUID;

            }
            catch (Exception ex)
            {
                oprStatus = ex.Message + Environment.NewLine + Environment.NewLine + (ex.InnerException == null ? "" : "InnerException : " + ex.InnerException.Message + Environment.NewLine + Environment.NewLine) + ex.StackTrace;
            }
            return null;
        }

        #endregion


        /// <summary>
        /// Ensures a DOCUMENT_PURPOSE row named purposeName exists for the document class. If the
        /// existence query fails, only an UPDATE of the class for that name is tried. If a row
        /// exists, nothing changes. Otherwise a new purpose is inserted with DOCUMENT_TYPE_GUID
        /// INVOICE, along with DOCUMENT_PURPOSE_ACTION rows keyed by document status code (0 NEW, 1
        /// DRAFT, 2 CLOSED, 4 FILLED, 5 VERIFIED, as in GetDocStatusByID). The method returns
        /// nothing, so statement results never reach the caller.
        /// </summary>
        public static void CheckDocPurpose(XMLTools.КлассДокумента documentClass, string purposeName)
        {
            string docClass = GetDocClassName(documentClass);

            // A class for which GetDocClassName gives a blank name gets no purpose handling.
            if (string.IsNullOrWhiteSpace(docClass))
                return;
            //
            List<Dictionary<string, object>> tmpList = new List<Dictionary<string, object>>();
            string tmpStatus = CommonTools.execSQL(@"SELECT 1 as [test] from dbo.[DOCUMENT_PURPOSE] with (nolock) where [Name] = @docPurpose", new Dictionary<string, object> { { "docPurpose", purposeName } }, ref tmpList);
            // The update runs only when the lookup itself failed; a successful lookup that found
            // no row goes on to the insert.
            if (tmpStatus != RFIDEnvironment.CommonStatusOK)
            {
                tmpStatus = CommonTools.execSQL(@"UPDATE dbo.[DOCUMENT_PURPOSE] SET [Class] = @PurposeClass where [Name] = @docPurpose",
                    new Dictionary<string, object> { { "docPurpose", purposeName }, { "PurposeClass", docClass } }
                    , ref tmpList);
                return;
            }
            if (tmpList.Count > 0)
                return;
            // The GUID is generated here so the action rows below can refer to the new purpose.
            string purposeGUID = Guid.NewGuid().ToString();
            //
            tmpStatus = CommonTools.execSQL(@"INSERT INTO dbo.[DOCUMENT_PURPOSE] ([GUID], [Name], [Class], [DOCUMENT_TYPE_GUID]) VALUES (@GUID, @Name, @Class, @DOCUMENT_TYPE_GUID)",
                new Dictionary<string, object> { { "GUID", purposeGUID }, { "Name", purposeName }, { "Class", docClass == "1SINVENT" ? "IN" : docClass }, { "DOCUMENT_TYPE_GUID", "INVOICE" } });
            // "1SINVENT" is stored with Class IN, but the checks below still compare the original
            // name, so such a purpose gets only the four base SET_LOCATION rows. Every class
            // except STATUS gets SET_LOCATION for statuses 0, 1, 4 and 5.
            if (docClass != "STATUS")
            {
                tmpStatus = CommonTools.execSQL(@"insert into dbo.DOCUMENT_PURPOSE_ACTION (DOCUMENT_PURPOSE_GUID, DOCUMENT_STATUS, DOCUMENT_ACTION_GUID) VALUES (@GUID, 0, 'SET_LOCATION');", new Dictionary<string, object> { { "GUID", purposeGUID } });
                tmpStatus = CommonTools.execSQL(@"insert into dbo.DOCUMENT_PURPOSE_ACTION (DOCUMENT_PURPOSE_GUID, DOCUMENT_STATUS, DOCUMENT_ACTION_GUID) VALUES (@GUID, 1, 'SET_LOCATION');", new Dictionary<string, object> { { "GUID", purposeGUID } });
                tmpStatus = CommonTools.execSQL(@"insert into dbo.DOCUMENT_PURPOSE_ACTION (DOCUMENT_PURPOSE_GUID, DOCUMENT_STATUS, DOCUMENT_ACTION_GUID) VALUES (@GUID, 4, 'SET_LOCATION');", new Dictionary<string, object> { { "GUID", purposeGUID } });
                tmpStatus = CommonTools.execSQL(@"insert into dbo.DOCUMENT_PURPOSE_ACTION (DOCUMENT_PURPOSE_GUID, DOCUMENT_STATUS, DOCUMENT_ACTION_GUID) VALUES (@GUID, 5, 'SET_LOCATION');", new Dictionary<string, object> { { "GUID", purposeGUID } });
            }
            else
            {
                // STATUS gets SET_LOCATION and SET_STATUS_NF on status 2 only, plus the two rows
                // of its own block below, for four rows in all.
                tmpStatus = CommonTools.execSQL(@"insert into dbo.DOCUMENT_PURPOSE_ACTION (DOCUMENT_PURPOSE_GUID, DOCUMENT_STATUS, DOCUMENT_ACTION_GUID) VALUES (@GUID, 2, 'SET_LOCATION');", new Dictionary<string, object> { { "GUID", purposeGUID } });
                tmpStatus = CommonTools.execSQL(@"insert into dbo.DOCUMENT_PURPOSE_ACTION (DOCUMENT_PURPOSE_GUID, DOCUMENT_STATUS, DOCUMENT_ACTION_GUID) VALUES (@GUID, 2, 'SET_STATUS_NF');", new Dictionary<string, object> { { "GUID", purposeGUID } });
            }
            //Для прихода проставляем "Удален" по всем статусам
            if (docClass == "IN")
            {
                // IN adds SET_STATUS_REMOVED on 0, 1, 4 and 5, for eight action rows in total.
                tmpStatus = CommonTools.execSQL(@"insert into dbo.DOCUMENT_PURPOSE_ACTION (DOCUMENT_PURPOSE_GUID, DOCUMENT_STATUS, DOCUMENT_ACTION_GUID) VALUES (@GUID, 0, 'SET_STATUS_REMOVED');", new Dictionary<string, object> { { "GUID", purposeGUID } });
                tmpStatus = CommonTools.execSQL(@"insert into dbo.DOCUMENT_PURPOSE_ACTION (DOCUMENT_PURPOSE_GUID, DOCUMENT_STATUS, DOCUMENT_ACTION_GUID) VALUES (@GUID, 1, 'SET_STATUS_REMOVED');", new Dictionary<string, object> { { "GUID", purposeGUID } });
                tmpStatus = CommonTools.execSQL(@"insert into dbo.DOCUMENT_PURPOSE_ACTION (DOCUMENT_PURPOSE_GUID, DOCUMENT_STATUS, DOCUMENT_ACTION_GUID) VALUES (@GUID, 4, 'SET_STATUS_REMOVED');", new Dictionary<string, object> { { "GUID", purposeGUID } });
                tmpStatus = CommonTools.execSQL(@"insert into dbo.DOCUMENT_PURPOSE_ACTION (DOCUMENT_PURPOSE_GUID, DOCUMENT_STATUS, DOCUMENT_ACTION_GUID) VALUES (@GUID, 5, 'SET_STATUS_REMOVED');", new Dictionary<string, object> { { "GUID", purposeGUID } });
            }

            //Для расхода проставляем 2 местоположение "В расходе"
            if (docClass == "OUT")
            {
                // OUT adds SET_LOCATION and SET_STATUS_REMOVED on 2, and SET_STATUS_NF on 1 and 4;
                // with the four base rows that makes eight.
                tmpStatus = CommonTools.execSQL(@"insert into dbo.DOCUMENT_PURPOSE_ACTION (DOCUMENT_PURPOSE_GUID, DOCUMENT_STATUS, DOCUMENT_ACTION_GUID) VALUES (@GUID, 2, 'SET_LOCATION');", new Dictionary<string, object> { { "GUID", purposeGUID } });
                tmpStatus = CommonTools.execSQL(@"insert into dbo.DOCUMENT_PURPOSE_ACTION (DOCUMENT_PURPOSE_GUID, DOCUMENT_STATUS, DOCUMENT_ACTION_GUID) VALUES (@GUID, 2, 'SET_STATUS_REMOVED');", new Dictionary<string, object> { { "GUID", purposeGUID } });

                tmpStatus = CommonTools.execSQL(@"insert into dbo.DOCUMENT_PURPOSE_ACTION (DOCUMENT_PURPOSE_GUID, DOCUMENT_STATUS, DOCUMENT_ACTION_GUID) VALUES (@GUID, 1, 'SET_STATUS_NF');", new Dictionary<string, object> { { "GUID", purposeGUID } });
                tmpStatus = CommonTools.execSQL(@"insert into dbo.DOCUMENT_PURPOSE_ACTION (DOCUMENT_PURPOSE_GUID, DOCUMENT_STATUS, DOCUMENT_ACTION_GUID) VALUES (@GUID, 4, 'SET_STATUS_NF');", new Dictionary<string, object> { { "GUID", purposeGUID } });
            }
            //Для инвенты устанавливаем наоборот. Инвента - знак из прихода.
            //Инвентаризация приходит классом STATUS; 2 местоположение и 2 "Не найден" уже заданы выше.
            if (docClass == "STATUS")
            {
                tmpStatus = CommonTools.execSQL(@"insert into dbo.DOCUMENT_PURPOSE_ACTION (DOCUMENT_PURPOSE_GUID, DOCUMENT_STATUS, DOCUMENT_ACTION_GUID) VALUES (@GUID, 1, 'SET_STATUS_REMOVED');", new Dictionary<string, object> { { "GUID", purposeGUID } });
                tmpStatus = CommonTools.execSQL(@"insert into dbo.DOCUMENT_PURPOSE_ACTION (DOCUMENT_PURPOSE_GUID, DOCUMENT_STATUS, DOCUMENT_ACTION_GUID) VALUES (@GUID, 4, 'SET_STATUS_REMOVED');", new Dictionary<string, object> { { "GUID", purposeGUID } });
            }
            //Для перемещения
            if (docClass == "MOVE")
            {
                // MOVE adds CHANGE_LOCATION and SET_STATUS_NF on 2, and SET_LOCATION on 1 and 4.
                tmpStatus = CommonTools.execSQL(@"insert into dbo.DOCUMENT_PURPOSE_ACTION (DOCUMENT_PURPOSE_GUID, DOCUMENT_STATUS, DOCUMENT_ACTION_GUID) VALUES (@GUID, 2, 'CHANGE_LOCATION');", new Dictionary<string, object> { { "GUID", purposeGUID } });
                tmpStatus = CommonTools.execSQL(@"insert into dbo.DOCUMENT_PURPOSE_ACTION (DOCUMENT_PURPOSE_GUID, DOCUMENT_STATUS, DOCUMENT_ACTION_GUID) VALUES (@GUID, 2, 'SET_STATUS_NF');", new Dictionary<string, object> { { "GUID", purposeGUID } });
                tmpStatus = CommonTools.execSQL(@"insert into dbo.DOCUMENT_PURPOSE_ACTION (DOCUMENT_PURPOSE_GUID, DOCUMENT_STATUS, DOCUMENT_ACTION_GUID) VALUES (@GUID, 1, 'SET_LOCATION');", new Dictionary<string, object> { { "GUID", purposeGUID } });
                tmpStatus = CommonTools.execSQL(@"insert into dbo.DOCUMENT_PURPOSE_ACTION (DOCUMENT_PURPOSE_GUID, DOCUMENT_STATUS, DOCUMENT_ACTION_GUID) VALUES (@GUID, 4, 'SET_LOCATION');", new Dictionary<string, object> { { "GUID", purposeGUID } });
            }
        }

        /// <summary>
        /// Hands out the next number for request messages from a counter stored in the database
        /// under object type RFIDDOCLINE. The current value is read through GET_OBJECTID,
        /// incremented and written back through SET_OBJECTID, so with 41 stored the method stores
        /// and returns 42.
        /// </summary>
        public static int GetNewReportID()
        {
            string retVal = "";
            int newID;
            List<Dictionary<string, object>> tmpList = new List<Dictionary<string, object>>();
            retVal = CommonTools.execSQL(@"select [ID] from [dbo].[GET_OBJECTID](@OBJTYPE)"
                                        , new Dictionary<string, object> { 
                                            {"OBJTYPE", "RFIDDOCLINE"},
                                        }
                                        , ref tmpList);
            // A failed read is only written to the Windows event log. Exceptions from the logging
            // itself are swallowed, and the method goes on to read the first row.
            if (retVal != RFIDEnvironment.CommonStatusOK)
            {
                try
                {
                    System.Diagnostics.EventLog.WriteEntry("MELMEROTools", "RFIDTools.XMLObjects -> GetNewReportID:\r\n" + retVal, System.Diagnostics.EventLogEntryType.Error);
                }
                catch
                {
                }
            }
            newID = Convert.ToInt32(tmpList[0]["ID"]) + 1;
            // A failed write is logged the same way, and the incremented number is returned either
            // way.
            retVal = CommonTools.execSQL(@"exec dbo.[SET_OBJECTID] @OBJECT_TYPE = 'RFIDDOCLINE', @VALUE = @VAL", new Dictionary<string, object> { { "VAL", newID } });
            if (retVal != RFIDEnvironment.CommonStatusOK)
            {
                try
                {
                    System.Diagnostics.EventLog.WriteEntry("MELMEROTools", "RFIDTools.XMLObjects -> GetNewReportID:\r\n" + retVal, System.Diagnostics.EventLogEntryType.Error);
                }
                catch
                {
                }
            }
            return newID;
        }
    }
}
