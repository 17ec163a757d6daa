// Stand-in for the client of the ERFID communication service, which commands the RFID readers.
// The service and the readers are not rebuilt: this in-process stand-in keeps the readers that
// were initialised by name and the tags a test places in their field, so that LabelArm's code runs.
using System;
using System.Collections.Generic;
using System.Linq;
using ERFID.CommunicationClient.Interfaces;

namespace ERFID.CommunicationClient
{
    public delegate void MessageEventHandler(object sender, RFIDMessage e);

    public class Client
    {
        private class Tag
        {
            public string TID;
            public string EPC;
        }

        private class Reader
        {
            public string Type;
            public string Serial = Guid.NewGuid().ToString("N").Substring(0, 12).ToUpper();
            public bool Reading;
            public List<Tag> Field = new List<Tag>();
        }

        private static readonly object lockService = new object();
        private static readonly Dictionary<string, Reader> readers = new Dictionary<string, Reader>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<Client> clients = new List<Client>();

        private string subscribedReader;

        public event MessageEventHandler OnMessageEvent;

        public Client(ProtocolType protocol)
        {
            lock (lockService) clients.Add(this);
        }

        public bool isServerOnline { get { return true; } }

        /// <summary>
        /// Puts a tag into the field of an initialised reader (what a person holding a tag to the
        /// antenna does). While the reader reads, the tag is reported to the subscribed clients.
        /// </summary>
        public static void PlaceTag(string readerName, string tidHex, string epcHex)
        {
            Tag tag = new Tag { TID = tidHex, EPC = epcHex };
            lock (lockService)
            {
                Reader reader;
                if (!readers.TryGetValue(readerName, out reader)) throw new InvalidOperationException("Считыватель " + readerName + " не инициализирован");
                reader.Field.Add(tag);
                if (!reader.Reading) return;
            }
            Raise(readerName, tag);
        }

        public void Subscribe(string readerName)
        {
            subscribedReader = readerName;
        }

        public void UnSubscribe()
        {
            subscribedReader = null;
        }

        public void Close()
        {
            UnSubscribe();
            lock (lockService) clients.Remove(this);
        }

        public RFIDCommandResult ExecCommand(object sender, RFIDCommand command)
        {
            lock (lockService)
            {
                if (command is RFIDCommandInitPhysicalReader)
                {
                    RFIDCommandInitPhysicalReader init = (RFIDCommandInitPhysicalReader)command;
                    if (string.IsNullOrWhiteSpace(init.Name)) return Fail("Не указано имя считывателя");
                    if (!readers.ContainsKey(init.Name)) readers[init.Name] = new Reader { Type = init.Type };
                    return new RFIDCommandResult { IsOK = true, Status = "OK" };
                }
                if (command is RFIDCommandGetLicenseData)
                    return new RFIDCommandGetLicenseDataResult { IsOK = true, Status = "OK", SerialNumbers = readers.Values.Select(r => r.Serial).ToList() };
                if (command is RFIDCommandSetFiltersData)
                    return new RFIDCommandResult { IsOK = true, Status = "OK" };

                Reader reader;
                if (string.IsNullOrWhiteSpace(command.ReceiverName) || !readers.TryGetValue(command.ReceiverName, out reader))
                    return Fail("Считыватель " + command.ReceiverName + " не найден");

                if (command is RFIDCommandRemovePhysicalReader)
                {
                    readers.Remove(command.ReceiverName);
                    return new RFIDCommandResult { IsOK = true, Status = "OK" };
                }
                if (command is RFIDCommandGetMaxAntennas)
                    return new RFIDCommandGetMaxAntennasResult { IsOK = true, Status = "OK", antennas = 4 };
                if (command is RFIDCommandSetAntennaPower)
                    return new RFIDCommandResult { IsOK = true, Status = "OK" };
                if (command is RFIDCommandGetPhysicalReaderLicenseStatus)
                    return new RFIDCommandGetPhysicalReaderLicenseStatusResult { IsOK = false, Status = "Считыватель не лицензирован", SerialNumber = reader.Serial };
                if (command is RFIDCommandGetTags)
                    return new RFIDCommandGetTagsResult { IsOK = true, Status = "OK", TagsList = reader.Field.Select(t => ToMessage(command.ReceiverName, t)).ToList() };
                if (command is RFIDCommandReadTag)
                {
                    RFIDCommandReadTag read = (RFIDCommandReadTag)command;
                    Tag tag = reader.Field.FirstOrDefault(t => t.EPC == read.RfidTagToSeek);
                    if (tag == null) return Fail("Метка " + read.RfidTagToSeek + " не найдена");
                    if (read.TagBank == MemBank.TID) return new RFIDCommandReadTagResult { IsOK = true, Status = "OK", HEXData = tag.TID };
                    if (read.TagBank == MemBank.EPC) return new RFIDCommandReadTagResult { IsOK = true, Status = "OK", HEXData = tag.EPC };
                    return Fail("Банк памяти " + read.TagBank + " не поддерживается");
                }
                if (command is RFIDCommandWriteTag)
                {
                    RFIDCommandWriteTag write = (RFIDCommandWriteTag)command;
                    Tag tag = reader.Field.FirstOrDefault(t => t.EPC == write.RfidTagToSeek);
                    if (tag == null) return Fail("Метка " + write.RfidTagToSeek + " не найдена");
                    if (write.TagBank != MemBank.EPC) return Fail("Банк памяти " + write.TagBank + " только для чтения");
                    tag.EPC = write.HEXData;
                    return new RFIDCommandResult { IsOK = true, Status = "OK" };
                }
                if (command is RFIDCommandStopRead)
                {
                    reader.Reading = false;
                    return new RFIDCommandResult { IsOK = true, Status = "OK" };
                }
                if (!(command is RFIDCommandStartRead))
                    return Fail("Неизвестная команда " + command.GetType().Name);
                reader.Reading = true;
            }
            foreach (Tag tag in FieldOf(command.ReceiverName))
                Raise(command.ReceiverName, tag);
            return new RFIDCommandResult { IsOK = true, Status = "OK" };
        }

        private static List<Tag> FieldOf(string readerName)
        {
            lock (lockService) return readers[readerName].Field.ToList();
        }

        private static void Raise(string readerName, Tag tag)
        {
            List<Client> subscribers;
            lock (lockService) subscribers = clients.Where(c => c.subscribedReader != null && string.Equals(c.subscribedReader, readerName, StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (Client client in subscribers)
            {
                MessageEventHandler handler = client.OnMessageEvent;
                if (handler != null) handler(client, ToMessage(readerName, tag));
            }
        }

        private static RFIDMessageTagData ToMessage(string readerName, Tag tag)
        {
            return new RFIDMessageTagData
            {
                Direction = RFIDMessage.TagDirection.Incoming,
                MessageFrom = readerName,
                Reader = readerName,
                RfidTag = tag.EPC,
                Count = 1,
                CreationDate = DateTime.Now,
                Antenna = "1",
                MemBankInfo = new List<TagMemBankInfo> { new TagMemBankInfo { MemBank = MemBank.TID, HEXData = tag.TID } }
            };
        }

        private static RFIDCommandResult Fail(string status)
        {
            return new RFIDCommandResult { IsOK = false, Status = status };
        }
    }
}
