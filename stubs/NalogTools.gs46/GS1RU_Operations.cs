// Replacement for the GS1 product registry web service (NalogTools.org.gs1ru.gs46), which can't
// be reached here. It answers from a local catalogue file named by the app setting "GS1Catalog"
// (a path, relative to the program's folder):
//   <catalog>
//     <account login="..." password="..." />
//     <gln id="...">
//       <item gtin="..." PROD_DESC_FULL="..." MANUFACTURER_CODE="..." />
//     </gln>
//   </catalog>
// Credentials that no <account> holds are refused as the service does: a WebException with 401.
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace NalogTools.org.gs1ru.gs46
{
    public class GS1RU_Operations
    {
        public ICredentials Credentials { get; set; }

        private XElement OpenCatalog()
        {
            string file = ConfigurationManager.AppSettings["GS1Catalog"];
            if (string.IsNullOrWhiteSpace(file)) throw new WebException("Не задан каталог GS1 (настройка GS1Catalog)");
            XElement catalog = XElement.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file));

            NetworkCredential credential = Credentials == null ? null : Credentials.GetCredential(new Uri("http://localhost/"), "Basic");
            if (credential == null || !catalog.Elements("account").Any(a => (string)a.Attribute("login") == credential.UserName && (string)a.Attribute("password") == credential.Password))
                throw new WebException("The remote server returned an error: (401) Unauthorized.", WebExceptionStatus.ProtocolError);
            return catalog;
        }

        /// <summary>
        /// The GTINs of the GLN asked for.
        /// </summary>
        public gtinList GetLastChangedGTINs(string gln, DateTime fromDate, bool fromDateSpecified)
        {
            return new gtinList
            {
                GTINList = OpenCatalog().Elements("gln").Where(g => (string)g.Attribute("id") == gln)
                    .Elements("item").Select(i => (string)i.Attribute("gtin")).ToArray()
            };
        }

        /// <summary>
        /// The records of the GTINs asked for that the catalogue holds, each with its attributes.
        /// </summary>
        public getDataOperationReturn GetItemByGTIN(string[] gtins, string language, bool a, bool b, bool c, bool d, bool e)
        {
            return new getDataOperationReturn
            {
                DataRecord = OpenCatalog().Elements("gln").Elements("item").Where(i => gtins.Contains((string)i.Attribute("gtin")))
                    .Select(i => new dataObjectRecord
                    {
                        ReqValues = new[] { (string)i.Attribute("gtin") },
                        BaseAttributeValues = i.Attributes().Where(x => x.Name != "gtin").Select(x => new baseAttrValue { baseAttrId = x.Name.LocalName, value = x.Value }).ToArray()
                    }).ToArray()
            };
        }
    }

    public class gtinList
    {
        public string[] GTINList { get; set; }
    }

    public class getDataOperationReturn
    {
        public dataObjectRecord[] DataRecord { get; set; }
    }

    public class dataObjectRecord
    {
        public string[] ReqValues { get; set; }
        public baseAttrValue[] BaseAttributeValues { get; set; }
    }

    public class baseAttrValue
    {
        public string baseAttrId { get; set; }
        public string value { get; set; }
    }
}
