// Stand-in for the ERFID communication client library (namespace ERFID.CommunicationClient.Interfaces):
// the message and command types that LabelArm exchanges with the ERFID communication service.
// Written from LabelArm's calls; the service itself is not rebuilt (see Client.cs).
using System;
using System.Collections.Generic;

namespace ERFID.CommunicationClient.Interfaces
{
    public enum ProtocolType { TCP, InTime }

    public enum MemBank { Reserved, EPC, TID, User }

    public enum RFIDComandReceiver { Reader, PhysicalReader, ManagementService, AllAdapters }

    public class RFIDMessage
    {
        public enum TagDirection { Incoming, Outgoing }

        public TagDirection Direction { get; set; }
        public string MessageFrom { get; set; }
        public string MessageNumber { get; set; }
    }

    public class TagMemBankInfo
    {
        public MemBank MemBank { get; set; }
        public string HEXData { get; set; }
    }

    public class RFIDMessageTagData : RFIDMessage
    {
        public string Reader { get; set; }
        public string RfidTag { get; set; }
        public int Count { get; set; }
        public double RSSI { get; set; }
        public DateTime CreationDate { get; set; }
        public string Antenna { get; set; }
        public List<TagMemBankInfo> MemBankInfo { get; set; }
    }

    public class AntennaInfo
    {
        public int Antenna { get; set; }
        public int Tx { get; set; }
    }

    public abstract class RFIDCommand
    {
        public string MessageID { get; private set; }
        public RFIDComandReceiver ComandReceiver { get; set; }
        public string ReceiverName { get; set; }

        protected RFIDCommand()
        {
            MessageID = Guid.NewGuid().ToString();
        }
    }

    public class RFIDCommandResult
    {
        public bool IsOK { get; set; }
        public string Status { get; set; }
    }

    public class RFIDCommandInitPhysicalReader : RFIDCommand
    {
        public string Name { get; set; }
        public string Type { get; set; }
    }

    public class RFIDCommandRemovePhysicalReader : RFIDCommand { }

    public class RFIDCommandGetMaxAntennas : RFIDCommand { }

    public class RFIDCommandGetMaxAntennasResult : RFIDCommandResult
    {
        public uint antennas { get; set; }
    }

    public class RFIDCommandSetAntennaPower : RFIDCommand
    {
        public List<AntennaInfo> ConfigToSet { get; set; }
    }

    public class RFIDCommandSetFiltersData : RFIDCommand
    {
        public string FilterName { get; set; }
        public string OptionName { get; set; }
        public string Data { get; set; }
    }

    public class RFIDCommandGetPhysicalReaderLicenseStatus : RFIDCommand { }

    public class RFIDCommandGetPhysicalReaderLicenseStatusResult : RFIDCommandResult
    {
        public string SerialNumber { get; set; }
    }

    public class RFIDCommandGetLicenseData : RFIDCommand { }

    public class RFIDCommandGetLicenseDataResult : RFIDCommandResult
    {
        public List<string> SerialNumbers { get; set; }
    }

    public class RFIDCommandStartRead : RFIDCommand { }

    public class RFIDCommandStopRead : RFIDCommand { }

    public class RFIDCommandGetTags : RFIDCommand { }

    public class RFIDCommandGetTagsResult : RFIDCommandResult
    {
        public List<RFIDMessageTagData> TagsList { get; set; }
    }

    public class RFIDCommandReadTag : RFIDCommand
    {
        public string ReaderAntenna { get; set; }
        public string RfidTagToSeek { get; set; }
        public MemBank TagBank { get; set; }
        public byte ByteCount { get; set; }
        public int AddressRead { get; set; }
    }

    public class RFIDCommandReadTagResult : RFIDCommandResult
    {
        public string HEXData { get; set; }
    }

    public class RFIDCommandWriteTag : RFIDCommand
    {
        public string ReaderAntenna { get; set; }
        public string RfidTagToSeek { get; set; }
        public MemBank TagBank { get; set; }
        public string HEXData { get; set; }
    }
}
