/*
 * Tests of LabelArm's RFID interactor, tag-data history and EPC decoding, product-name lookup,
 * status texts, licence check and XML file round trips. The Interactor tests run against the ERFID
 * Client in InTime mode, where Client.PlaceTag puts a tag on a named reader. Interactor.client and
 * History.historyTags are static and shared between tests, so each Interactor test rebuilds the
 * client through PlacedTag, and the history test clears the dictionary before and after it runs.
 * File tests write to a Guid-named temp file, delete it, and then expect a read of the missing
 * path to give null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ERFID.CommunicationClient;
using ERFID.CommunicationClient.Interfaces;
using ERFID.TagConverter;
using LabelArm;
using LabelArm.RFID;
using LabelArm.XML;
using Xunit;

namespace Tests
{
    public class InteractorTests
    {
        const string Tid = "E2801160200074CF085909AD";

        /// <summary>
        /// Builds a fresh client, registers the reader through the management service and places
        /// one tag carrying Tid and the given EPC on it. It then points the static Interactor at
        /// that reader with filter "1"; the Interactor instance is thrown away, and the tests rely
        /// only on what its constructor sets. It returns a read message for antenna "1".
        /// </summary>
        static RFIDMessageTagData PlacedTag(string reader, string epc)
        {
            Interactor.client = new Client(ProtocolType.InTime);
            Assert.True(Interactor.client.ExecCommand(new object(), new RFIDCommandInitPhysicalReader { ComandReceiver = RFIDComandReceiver.ManagementService, Name = reader, Type = "TCPReader" }).IsOK);
            Client.PlaceTag(reader, Tid, epc);
            new Interactor(new CommonConfiguration { ReaderAddress = reader, Filter = "1" });
            return new RFIDMessageTagData { RfidTag = epc, Antenna = "1" };
        }

        /// <summary>
        /// A 13-digit GTIN and its 14-digit form with a leading zero must both encode to GTIN-14
        /// 04601234567893, and the licence prefix carries the same leading zero. The reader name
        /// ("reader-13" or "reader-14") differs per case, so the two cases never share a placed
        /// tag.
        /// </summary>
        [Theory]
        [InlineData("4601234567893", "4601234")]
        [InlineData("04601234567893", "04601234")]
        public void WriteEncodesProductAndTidSerialOnTheTag(string gtin, string licensePrefix)
        {
            string reader = "reader-" + gtin.Length;
            MessageTagData msg = new MessageTagData(PlacedTag(reader, "E20000000000000000000001")) { TID = Tid };
            string written = null;

            // Write returns true and hands back the hex it wrote through the ref argument; the tag
            // list read from the reader must then show that same EPC.
            Assert.True(Interactor.Write(Tid, msg, gtin, licensePrefix, ref written));

            var tags = (RFIDCommandGetTagsResult)Interactor.client.ExecCommand(new object(), new RFIDCommandGetTags { ReceiverName = reader });
            Assert.Equal(written, tags.TagsList[0].RfidTag);
            UniTag tag = new UniTag(written);
            Assert.Equal("04601234567893", tag.GTIN);
            // Filter 1 comes from CommonConfiguration.Filter in PlacedTag, and the serial is the
            // TID's low 38 bits in decimal.
            Assert.Equal(1, tag.Filter);
            Assert.Equal(TIDSerializator.GetSerialDec(Tid), tag.Serial);
            // msg.GTIN keeps the GTIN as it was passed in, 13 or 14 digits, not the normalised
            // GTIN-14.
            Assert.Equal(gtin, msg.GTIN);
        }

        [Fact]
        public void WriteToAnUnknownReaderFails()
        {
            MessageTagData msg = new MessageTagData(PlacedTag("reader-w", "E20000000000000000000001")) { TID = Tid };
            // The tag sits on "reader-w", but the Interactor is re-pointed at "absent", a reader
            // that was never initialised, so Write must return false.
            new Interactor(new CommonConfiguration { ReaderAddress = "absent", Filter = "1" });
            string written = null;
            Assert.False(Interactor.Write(Tid, msg, "4601234567893", "4601234", ref written));
        }

        [Fact]
        public void TidIsReadFromTheTag()
        {
            RFIDMessageTagData tag = PlacedTag("reader-r", "E20000000000000000000002");
            // GetTID returns the TID and also stores it in the tag passed by ref, as a TID entry
            // in its MemBankInfo.
            Assert.Equal(Tid, Interactor.GetTID(ref tag));
            Assert.Equal(Tid, tag.MemBankInfo.Find(x => x.MemBank == MemBank.TID).HEXData);
        }
    }

    public class TagDataTests
    {
        /// <summary>
        /// A fixed 2020-01-01 time lets the test see whether GetNewTag keeps an entry's time or
        /// resets it.
        /// </summary>
        static MessageTagData Saved(string tid, TagStatus status)
        {
            return new MessageTagData { TID = tid, Status = status, Time = new DateTime(2020, 1, 1), KIZ = "kiz-" + tid, Price = "10", Comment = "c" };
        }

        [Fact]
        public void NewTagKeepsHistoryByMode()
        {
            History.historyTags.Clear();
            History.historyTags.TryAdd("S", Saved("S", TagStatus.Sent));
            History.historyTags.TryAdd("M", Saved("M", TagStatus.Mark));
            var read = new RFIDMessageTagData { RfidTag = "E2" };

            // The history is looked up by the third argument. In Marking mode a Sent entry keeps
            // its status, while a Mark entry comes back as New with a fresh time but its old KIZ.
            // In Reading mode the Mark entry keeps both its status and its time, and a key that is
            // not in the history gives a New tag.
            Assert.Equal(TagStatus.Sent, History.GetNewTag(read, AppStatus.Marking, "S").Status);
            MessageTagData marked = History.GetNewTag(read, AppStatus.Marking, "M");
            Assert.Equal(TagStatus.New, marked.Status);
            Assert.NotEqual(new DateTime(2020, 1, 1), marked.Time);
            Assert.Equal("kiz-M", marked.KIZ);
            MessageTagData reread = History.GetNewTag(read, AppStatus.Reading, "M");
            Assert.Equal(TagStatus.Mark, reread.Status);
            Assert.Equal(new DateTime(2020, 1, 1), reread.Time);
            Assert.Equal(TagStatus.New, History.GetNewTag(read, AppStatus.Reading, "X").Status);
            History.historyTags.Clear();
        }

        [Fact]
        public void EpcIsDecoded()
        {
            // Partition 5 means a 7-digit company prefix and a 6-digit item reference, indicator
            // "0" first. The GTIN is therefore 0 + 4601234 + 56789 + check digit 3 (weighted sum
            // 117, and (10 − 7) % 10 = 3). Appending serial 12345 gives the expected GS1sgtin.
            string hex = UniTag.EPCConstructor.SGTIN96("1", "5", "4601234", "056789", "12345").Hex;
            MessageTagData tag = new MessageTagData(new RFIDMessageTagData { RfidTag = hex, Antenna = "2" });
            Assert.Equal("urn:epc:id:sgtin:4601234.056789.12345", tag.URN);
            Assert.Equal("12345", tag.Serial);
            Assert.Equal("0460123456789312345", tag.GS1sgtin);
            Assert.Equal("12345", new MessageTagData(tag).Serial);

            // This hex does not start with the SGTIN-96 header 0x30, so URN and Serial must become
            // empty strings rather than the setter throwing.
            tag.EPC = "E20000000000000000000001";
            Assert.Equal("", tag.URN);
            Assert.Equal("", tag.Serial);
        }

        [Fact]
        public void ProductNamesMapBackToCodes()
        {
            var codes = new List<GS1ItemRef> { new GS1ItemRef { Name = "Куртка", Number = "04601234567893" }, new GS1ItemRef { Name = "Шапка", Number = "04601234567909" } };
            // As the assertions show, ToString gives "Name (Number)", and both lookups match on
            // that form. A bare name gives "" and a blank string gives null. An item whose Number
            // is "-1" prints its name alone.
            Assert.Equal("04601234567909", Constants.ToGTINCode(codes[1].ToString(), codes));
            Assert.Same(codes[0], Constants.ToGS1ItemRef("Куртка (04601234567893)", codes));
            Assert.Equal("", Constants.ToGTINCode("Куртка", codes));
            Assert.Null(Constants.ToGS1ItemRef(" ", codes));
            Assert.Equal("Все товары", new GS1ItemRef { Name = "Все товары", Number = "-1" }.ToString());
        }

        [Fact]
        public void StatusFilterTexts()
        {
            Assert.Equal("Отправленная", TagStatus.Sent.ToDescription());
            Assert.Equal(TagStatus.Mark, "Индивидуализированная".ToTagStatus());
            // "Все" matches no status, so ToTagStatus returns null.
            Assert.Null("Все".ToTagStatus());
        }
    }

    public class LicenseAndFilesTests
    {
        [Fact]
        public void LicenceCheckRefusesWithoutLicence()
        {
            string org = null;
            // Both overloads refuse here. The list overload also clears the list passed by ref, so
            // the "old" entry is gone.
            Assert.False(LabelArm.License.Checker.IsValidUse("4601234567893", ref org));
            var orgs = new List<string> { "old" };
            Assert.False(LabelArm.License.Checker.IsValidUse("4601234000005", ref orgs));
            Assert.Empty(orgs);
        }

        [Fact]
        public void Report30IsReadBack()
        {
            var report = new IndividualizationKiz { Participant_Inn = "7700000000", Individualization_Date = new DateTime(2026, 1, 2) };
            report.Products_List.Add(new IndividualizationKizProducts_ListProduct { Cis_Code = "KIZ1", Sgtin = "0460123456789312345" });
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            File.WriteAllText(file, LabelArm.Utils.Serializer.SerializeToString(report));

            IndividualizationKiz read = LabelArm.Sender.KIZ3.GetOldFileData(file);
            File.Delete(file);
            Assert.Equal("7700000000", read.Participant_Inn);
            Assert.Equal("KIZ1", read.Products_List[0].Cis_Code);
            // GetOldFileData gives null once the file has been deleted.
            Assert.Null(LabelArm.Sender.KIZ3.GetOldFileData(file));
        }

        [Fact]
        public void Report241IsReadBack()
        {
            var signs = new MELMERO.nalog.kiz.unify_common_signs { sender_gln = "4601234000005", unify_date = DateTime.Now, unifies = new List<MELMERO.nalog.kiz.unify_common_signsBy_gtin>() };
            signs.unifies.Add(new MELMERO.nalog.kiz.unify_common_signsBy_gtin { sign_gtin = "04601234567893", union = new List<MELMERO.nalog.kiz.unify_common_signsBy_gtinUnion> { new MELMERO.nalog.kiz.unify_common_signsBy_gtinUnion { gs1_sgtin = "0460123456789312345", Item = "E280", ItemElementName = MELMERO.nalog.kiz.ItemChoiceType3.Item, product_type = 1 } } });
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            File.WriteAllText(file, LabelArm.Utils.Serializer.SerializeToString(new MELMERO.nalog.kiz.query { Item = signs }));

            // LoadFromFile returns an object, so the test casts it to query and its Item to the
            // report type.
            var read = (MELMERO.nalog.kiz.unify_common_signs)((MELMERO.nalog.kiz.query)LabelArm.XML.Common.LoadFromFile(file)).Item;
            File.Delete(file);
            Assert.Equal("4601234000005", read.sender_gln);
            Assert.Equal("E280", read.unifies[0].union[0].Item);
            Assert.Equal(1, read.unifies[0].union[0].product_type);
        }

        [Fact]
        public void ConfigurationAndProductCacheAreSavedAndReadBack()
        {
            string stored = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Constants.configCommonConfiguration);
            // The stored configuration is deleted first, so reading it must give null.
            File.Delete(stored);
            Assert.Null(LabelArm.Common.ReadCommonConfiguration());
            var config = new CommonConfiguration { Organization = "4601234", ReaderAddress = "192.0.2.1" };
            config.Organizations.Add("4601234");
            LabelArm.Common.SaveConfig(config);
            CommonConfiguration read = LabelArm.Common.ReadCommonConfiguration();
            File.Delete(stored);
            Assert.Equal("4601234", read.Organization);
            Assert.Equal(new List<string> { "4601234" }, read.Organizations);
            // WorkingPath is never set on the saved object, yet the configuration read back holds
            // the program's base directory.
            Assert.Equal(AppDomain.CurrentDomain.BaseDirectory, read.WorkingPath);

            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            // The product cache is a dictionary from GLN to products, saved and read back through
            // SaveObject and ReadObject.
            LabelArm.Common.SaveObject(new Dictionary<string, List<GS1ItemRef>> { { "4601234000005", new List<GS1ItemRef> { new GS1ItemRef { Name = "Куртка", Number = "04601234567893" } } } }, file);
            Dictionary<string, List<GS1ItemRef>> cache = LabelArm.Common.ReadObject(file);
            File.Delete(file);
            Assert.Equal("Куртка", cache["4601234000005"][0].Name);
            Assert.Null(LabelArm.Common.ReadObject(file));
        }
    }
}
