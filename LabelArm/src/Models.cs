using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using ERFID.CommunicationClient.Interfaces;
using ERFID.TagConverter;

namespace LabelArm
{
    /// <summary>
    /// Base of the bindable models: raises PropertyChanged when a value changes.
    /// </summary>
    public abstract class NotifyObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            OnPropertyChanged(name);
        }

        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// The settings saved to CommonConfiguration.xml in the working folder. Organization and
    /// Organizations are passed by ref, so the values are fields.
    /// </summary>
    public class CommonConfiguration
    {
        public string Organization = string.Empty;
        public List<string> Organizations = new List<string>();
        public string GLN = string.Empty;
        public string GLNReport = string.Empty;
        public string INNReport = string.Empty;
        public string GS1GLN = string.Empty;
        public string GS1OrgLogin = string.Empty;
        public string GS1Password = string.Empty;
        public string Filter = "1";
        public string Partition = string.Empty;
        public string ReaderAddress = string.Empty;
        public string ReaderModel = string.Empty;
        public string ReaderPower = string.Empty;
        public string ReaderRSSI = string.Empty;
        public string ReaderTimeout = string.Empty;
        public string WorkingPath = string.Empty;
    }

    /// <summary>
    /// A tag row: the tag read from the reader, what was written to it and what the operator
    /// entered. Saved in HistoryData.xml.
    /// </summary>
    public class MessageTagData : NotifyObject
    {
        private string tid = string.Empty, rfidTag = string.Empty, epc = string.Empty, antenna = string.Empty, gtin = string.Empty, orgNum = string.Empty;
        private string kiz = string.Empty, price = string.Empty, comment = string.Empty, productType = string.Empty;
        private string urn = string.Empty, serial = string.Empty, gs1sgtin = string.Empty;
        private DateTime time;

        /// <summary>
        /// The status; the field is what the report filter reads.
        /// </summary>
        [XmlIgnore]
        public TagStatus status;

        /// <summary>
        /// The reader message the row came from.
        /// </summary>
        [XmlIgnore]
        public RFIDMessageTagData tag;

        public MessageTagData() { }

        public MessageTagData(RFIDMessageTagData tag)
        {
            this.tag = tag;
            Antenna = tag.Antenna;
            RfidTag = tag.RfidTag;
            EPC = tag.RfidTag;
        }

        public MessageTagData(MessageTagData other)
        {
            tag = other.tag;
            tid = other.tid; antenna = other.antenna; time = other.time; status = other.status;
            gtin = other.gtin; orgNum = other.orgNum; kiz = other.kiz; price = other.price;
            comment = other.comment; productType = other.productType;
            rfidTag = other.rfidTag;
            EPC = other.epc;
        }

        public string TID { get { return tid; } set { Set(ref tid, value); } }

        /// <summary>
        /// The EPC as the reader last reported it (hex).
        /// </summary>
        public string RfidTag { get { return rfidTag; } set { Set(ref rfidTag, value); } }

        /// <summary>
        /// The EPC the tag holds (hex): as read, then as written; setting it decodes it by Update().
        /// </summary>
        public string EPC { get { return epc; } set { Set(ref epc, value); Update(); } }

        public string Antenna { get { return antenna; } set { Set(ref antenna, value); } }
        public DateTime Time { get { return time; } set { Set(ref time, value); } }
        public TagStatus Status { get { return status; } set { Set(ref status, value); } }
        public string GTIN { get { return gtin; } set { Set(ref gtin, value); } }
        public string OrgNum { get { return orgNum; } set { Set(ref orgNum, value); } }
        public string KIZ { get { return kiz; } set { Set(ref kiz, value); } }
        public string Price { get { return price; } set { Set(ref price, value); } }
        public string Comment { get { return comment; } set { Set(ref comment, value); } }
        public string ProductType { get { return productType; } set { Set(ref productType, value); } }

        [XmlIgnore]
        public string URN { get { return urn; } private set { Set(ref urn, value); } }
        [XmlIgnore]
        public string Serial { get { return serial; } private set { Set(ref serial, value); } }
        [XmlIgnore]
        public string GS1sgtin { get { return gs1sgtin; } private set { Set(ref gs1sgtin, value); } }

        /// <summary>
        /// Decodes the SGTIN-96 EPC into URN, Serial and GS1sgtin; a tag that holds no SGTIN-96 code gets empty values.
        /// </summary>
        public void Update()
        {
            try
            {
                UniTag uniTag = new UniTag(epc);
                URN = uniTag.getEPC();
                Serial = uniTag.Serial;
                GS1sgtin = uniTag.GTIN + uniTag.Serial;
            }
            catch
            {
                URN = string.Empty;
                Serial = string.Empty;
                GS1sgtin = string.Empty;
            }
        }
    }

    /// <summary>
    /// A product of the organisation, shown as «Name (Number)».
    /// </summary>
    public class GS1ItemRef
    {
        public string Name { get; set; }
        public string Number { get; set; }

        /// <summary>
        /// «Name (Number)»; the «Все товары» entry (Number "-1") shows as its name alone.
        /// </summary>
        public override string ToString()
        {
            return Number == Constants.str_defaultItemRefNum ? Name : string.Format("{0} ({1})", Name, Number);
        }
    }

    /// <summary>
    /// The products of one GLN, an entry of GSgtins.xml.
    /// </summary>
    public class itemGSgtin
    {
        public string id { get; set; }
        public List<GS1ItemRef> value { get; set; }
    }

    /// <summary>
    /// The message line of the windows.
    /// </summary>
    public class NotifyMessage : NotifyObject
    {
        private string text = string.Empty;
        private AlarmStatus status = AlarmStatus.Information;
        private LoadGTINMode loadGTINMode = LoadGTINMode.Local;

        public string Text { get { return text; } set { Set(ref text, value ?? string.Empty); OnPropertyChanged("ShowText"); } }
        public AlarmStatus Status { get { return status; } set { Set(ref status, value); } }
        public string ShowText { get { return text; } }
        public LoadGTINMode LoadGTINMode { get { return loadGTINMode; } set { Set(ref loadGTINMode, value); } }
    }

    /// <summary>
    /// The product list and the product chosen from it.
    /// </summary>
    public class NotifyFields : NotifyObject
    {
        private List<GS1ItemRef> codes = new List<GS1ItemRef>();
        private string text = string.Empty;

        public List<GS1ItemRef> Codes { get { return codes; } set { Set(ref codes, value); } }
        public string Text { get { return text; } set { Set(ref text, value); } }
    }

    public class ReaderLicense
    {
        public string Name { get; set; }
        public bool IsLicensed { get; set; }
        public string Serial { get; set; }

        public void Clear()
        {
            Name = string.Empty;
            IsLicensed = false;
            Serial = string.Empty;
        }
    }

    /// <summary>
    /// The values the options window binds. The lists and the reader models come from
    /// ReaderOptions.xml beside the program.
    /// </summary>
    public class SettingsOptions : NotifyObject, ISettings
    {
        private string readerModelStr, readerPowerStr, readerRSSIDbmStr, readerTimeoutSecondsStr, filterStr, readerAddressStr;
        private string organizationStr, glnStr, glnReportStr, innStr, gs1LoginStr, workingPathStr;

        public List<string> ReaderModel { get; set; } = new List<string>();
        public List<string> ReaderPower { get; set; } = new List<string>();
        public List<string> ReaderRSSIDbm { get; set; } = new List<string>();
        public List<string> ReaderTimeoutSeconds { get; set; } = new List<string>();
        public List<string> Filter { get; set; } = new List<string>();
        public string ReaderType { get; set; }
        public string WorkingPath { get; set; }

        public string ReaderModelStr { get { return readerModelStr; } set { Set(ref readerModelStr, value); } }
        public string ReaderPowerStr { get { return readerPowerStr; } set { Set(ref readerPowerStr, value); } }
        public string ReaderRSSIDbmStr { get { return readerRSSIDbmStr; } set { Set(ref readerRSSIDbmStr, value); } }
        public string ReaderTimeoutSecondsStr { get { return readerTimeoutSecondsStr; } set { Set(ref readerTimeoutSecondsStr, value); } }
        public string FilterStr { get { return filterStr; } set { Set(ref filterStr, value); } }
        public string ReaderAddressStr { get { return readerAddressStr; } set { Set(ref readerAddressStr, value); } }
        public string OrganizationStr { get { return organizationStr; } set { Set(ref organizationStr, value); } }
        public string GLNStr { get { return glnStr; } set { Set(ref glnStr, value); } }
        public string GLNReportStr { get { return glnReportStr; } set { Set(ref glnReportStr, value); } }
        public string INNStr { get { return innStr; } set { Set(ref innStr, value); } }
        public string GS1LoginStr { get { return gs1LoginStr; } set { Set(ref gs1LoginStr, value); } }
        public string WorkingPathStr { get { return workingPathStr; } set { Set(ref workingPathStr, value); } }

        public void Load()
        {
            System.Xml.Linq.XElement options = Common.ReadReaderOptions();
            ReaderModel = Common.ReadersOptionsStore.ConvertAll(x => x.ReaderModelStr);
            ReaderPower = Common.Values(options, "power");
            ReaderRSSIDbm = Common.Values(options, "rssi");
            ReaderTimeoutSeconds = Common.Values(options, "timeout");
            Filter = Common.Values(options, "filter");
            WorkingPath = Common.WorkingFolder();
        }
    }
}
