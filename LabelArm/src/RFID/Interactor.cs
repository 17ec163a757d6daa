/*
 * Sends RFID reader commands through one shared static Client and a static CommonConfiguration,
 * which the constructor or CheckRFIDConfig sets. Write encodes a product code and a TID-derived
 * serial as an SGTIN-96 EPC and writes it to the EPC bank. GetTID reads the first 12 bytes of a
 * tag's TID bank. GetTagsOnReader asks for the current tag list and passes each tag through
 * Client_OnMessageEvent into msgQueue. The client must exist before any command runs, and Write
 * and GetTID serialize their commands on lockCmd.
 */
using System;
using ERFID.CommunicationClient;
using ERFID.CommunicationClient.Interfaces;
using ERFID.TagConverter;
using System.Collections.Generic;
using System.Collections.Concurrent;
using LabelArm.License;
using System.Windows;
using LabelArm;

namespace LabelArm.RFID
{
    class Interactor
    {

        /// <summary>
        /// Shared by every command method; the constructor and CheckRFIDConfig both overwrite it.
        /// </summary>
        static CommonConfiguration config;
        /// <summary>
        /// Held by Write and GetTID, so only one of their commands runs on the shared client at a
        /// time.
        /// </summary>
        readonly static object lockCmd = new object();

        public static bool IsServerOnline
        {
            get
            {
                // In local mode no connection is attempted; the getter returns the flag that the
                // setter stored.
                if (IsLocal) return isServerOnline;

                // hadClient is true when a client already existed; that client is kept, while a
                // client created inside this getter is closed and cleared in finally.
                bool hadClient = client != null;
                try
                {
                    if (client == null)
                        client = new Client(ProtocolType.TCP);

                    return client.isServerOnline;
                }
                catch
                {
                    return false;
                }
                finally
                {
                    if (!hadClient && client != null)
                    {
                        client.Close();
                        client = null;
                    }
                }
            }

            set
            {
                isServerOnline = value;
            }
        }

        /// <summary>
        /// Gets one entry for each tag message accepted by Client_OnMessageEvent; being concurrent,
        /// it can be filled and drained from different threads.
        /// </summary>
        public static ConcurrentQueue<RFIDMessageTagData> msgQueue = new ConcurrentQueue<RFIDMessageTagData>();

        public static bool IsLocal = true;

        public static bool isServerOnline = false;

        public static Client client;

        /// <summary>
        /// Stores the configuration in the static field, so every instance and the static methods
        /// share the last one given.
        /// </summary>
        public Interactor(CommonConfiguration cfg)
        {
            config = cfg;
        }

        /// <summary>
        /// Производит запись метки (стирание)
        /// </summary>
        /// <returns></returns>
        public static bool Write(string tid, MessageTagData msg, string curAssort, string orgLic, ref string rfidTag)
        {
            bool resWrite = false;
            try
            {
                // The EPC serial field comes from the tag's TID, converted to a decimal string.
                string serial = TIDSerializator.GetSerialDec(tid);
                string lic = orgLic;
                // The item reference is whatever follows the licensed prefix. For "4600000123456"
                // with prefix "4600000" it is "123456", which becomes "012345" once the indicator
                // is added and the last character is dropped.
                string item = curAssort.Substring(lic.Length);
                string indicator = curAssort.Substring(0, 1);
                // A code shorter than 14 characters gets indicator "0" and keeps the whole prefix;
                // a 14-character code drops the prefix's first character. The SGTIN-96 partition
                // is 12 less the company prefix length: 5 for a 7-digit prefix.
                if (curAssort.Length < 14) indicator = "0";
                else lic = lic.Substring(1);

                // Dropping the final character removes the GTIN check digit, which SGTIN-96 does
                // not store.
                item = indicator + item.Substring(0, item.Length - 1);
                UniTag built = UniTag.EPCConstructor.SGTIN96(config.Filter, (12 - lic.Length).ToString(), lic, item, serial);

                lock (lockCmd)
                {
                    // Uses the antenna of the attached tag if there is one, otherwise the
                    // message's own antenna. RfidTagToSeek selects the tag by its current EPC.
                    RFIDCommandWriteTag writeTag = new RFIDCommandWriteTag()
                    {
                        ReaderAntenna = msg.tag != null ? msg.tag.Antenna : msg.Antenna,
                        HEXData = built.Hex,
                        ComandReceiver = RFIDComandReceiver.Reader,
                        ReceiverName = config.ReaderAddress,
                        TagBank = MemBank.EPC,
                        RfidTagToSeek = msg.EPC
                    };

                    // rfidTag and msg.GTIN are assigned before the command runs, so they hold the
                    // new values whatever the write result.
                    rfidTag = built.Hex;
                    msg.GTIN = curAssort;

                    // A null client or a failing command throws into the catch below, and the
                    // method then returns false.
                    RFIDCommandResult res = client.ExecCommand(new object(), writeTag);
                    resWrite = res.IsOK;
                }
            }
            catch { }

            return resWrite;
        }

        /// <summary>
        /// Производит чтение метки (определения GTIN)
        /// </summary>
        /// <param name="tidHex"></param>
        /// <returns></returns>
        public static string GetTID(ref RFIDMessageTagData tag)
        {
            string hex = string.Empty;

            // MemBankInfo is replaced on every call, so earlier bank readings on this tag are
            // dropped even if the read fails.
            tag.MemBankInfo = new List<TagMemBankInfo>();

            lock (lockCmd)
            {
                RFIDCommandReadTag readTag = new RFIDCommandReadTag()
                {
                    ComandReceiver = RFIDComandReceiver.Reader,
                    ReceiverName = config.ReaderAddress,
                    RfidTagToSeek = tag.RfidTag,
                    TagBank = MemBank.TID,
                    ByteCount = 12,
                    AddressRead = 0,
                    ReaderAntenna = "1"
                };

                // Reads 12 bytes from address 0 of the TID bank on antenna "1". A failed command
                // returns an empty string and adds no entry, and a blank result is returned
                // without an entry.
                RFIDCommandResult res = client.ExecCommand(new object(), readTag);

                if (res.IsOK)
                {
                    hex = ((RFIDCommandReadTagResult)res).HEXData;
                    if (string.IsNullOrWhiteSpace(hex)) return hex;
                    tag.MemBankInfo.Add(new TagMemBankInfo { MemBank = MemBank.TID, HEXData = hex });
                }
            }
            return hex;
        }

        /// <summary>
        /// Returns true only when every reader field is filled in, a client exists, the server
        /// answers, and WinOptions.ReaderReadyDic marks this reader address as ready.
        /// </summary>
        public static bool CheckRFIDConfig(CommonConfiguration cfg)
        {
            // Each call takes the configuration in force; the options window replaces it.
            config = cfg;

            if (config == null) return false;
            if (string.IsNullOrWhiteSpace(config.ReaderAddress)) return false;
            if (string.IsNullOrWhiteSpace(config.ReaderModel)) return false;
            if (string.IsNullOrWhiteSpace(config.ReaderPower)) return false;
            if (string.IsNullOrWhiteSpace(config.ReaderRSSI)) return false;
            if (string.IsNullOrWhiteSpace(config.ReaderTimeout)) return false;
            if (client == null) return false;

            // Reading IsServerOnline in remote mode keeps the existing client checked above.
            if (!IsServerOnline) return false;

            // The readiness map is filled elsewhere by reader address, so a missing key and a
            // false value both mean the reader is not usable.
            if (WinOptions.ReaderReadyDic == null) return false;
            if (WinOptions.ReaderReadyDic.Count == 0) return false;
            if (!WinOptions.ReaderReadyDic.ContainsKey(config.ReaderAddress)) return false;
            if (!WinOptions.ReaderReadyDic[config.ReaderAddress]) return false;

            return true;
        }


        /// <summary>
        /// Считывает метки c ридера
        /// </summary>
        static void GetTagsOnReader()
        {
            // Sent to all adapters; on failure or a null list nothing is queued.
            RFIDCommandGetTags getTags = new RFIDCommandGetTags()
            {
                ComandReceiver = RFIDComandReceiver.AllAdapters,
                ReceiverName = config.ReaderAddress,
            };

            RFIDCommandResult res = client.ExecCommand(new object(), getTags);

            if (!res.IsOK) return;

            if (((RFIDCommandGetTagsResult)res).TagsList == null ||
                ((RFIDCommandGetTagsResult)res).TagsList.Count < 0) return;

            foreach (RFIDMessageTagData tag in ((RFIDCommandGetTagsResult)res).TagsList)
            {
                // Each tag is copied into a new incoming message stamped with the reader address
                // and the request's MessageID, so queued messages show which poll produced them.
                RFIDMessageTagData msg = new RFIDMessageTagData
                {
                    Direction = RFIDMessage.TagDirection.Incoming,
                    MessageFrom = getTags.ReceiverName,
                    MessageNumber = getTags.MessageID,
                    Reader = getTags.ReceiverName,
                    RfidTag = tag.RfidTag,
                    Count = tag.Count,
                    RSSI = tag.RSSI,
                    CreationDate = tag.CreationDate,
                    Antenna = tag.Antenna,
                    MemBankInfo = tag.MemBankInfo
                };

                Client_OnMessageEvent(new object(), msg);
                // Sleep(0) gives up the rest of the time slice between tags, letting other ready
                // threads run.
                System.Threading.Thread.Sleep(0);
            }
        }

        #region Events

        public static void Client_OnMessageEvent(object sender, RFIDMessage e)
        {
            // Only tag-data messages are queued; null and other message kinds are ignored.
            if (e == null) return;
            if (!(e is RFIDMessageTagData)) return;
            RFIDMessageTagData msg = (e as RFIDMessageTagData);

            if (msgQueue != null) msgQueue.Enqueue(msg);
        }

        #endregion
    }
}
