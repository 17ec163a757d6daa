/*
 * Unit tests, run with xUnit, that fix the observable behaviour of the RFIDTools library. They
 * cover the byte, EAN and position-string helpers, running a shell batch, and parsing connection
 * strings. They also cover the XML configuration store and reading, writing and answering EFID XML
 * messages. Two tests set the static RFIDEnvironment.DBConnectionString to an empty string and
 * expect database-backed calls to be refused rather than attempted. Temporary files get GUID names
 * under the system temp directory and are deleted once read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RFIDTools;
using RFIDTools.DBObjects;
using RFIDTools.SerializedObjects;
using RFIDTools.XMLConfig;
using RFIDTools.XMLTools;
using Xunit;

namespace Tests
{
    public class CommonToolsTests
    {
        [Fact]
        public void HexConversionsRoundTrip()
        {
            // The parser accepts mixed-case hex digits, but the formatter emits lower case, so the
            // round trip matches bytes, not the original text.
            Assert.Equal(new byte[] { 0x00, 0x0A, 0xFF }, CommonTools.HexStringToByteArray("000aFF"));
            Assert.Equal("000aff", CommonTools.ByteArrayToHexString(new byte[] { 0x00, 0x0A, 0xFF }));
            // 0x0F ^ 0xF5 = 0000 1111 ^ 1111 0101 = 1111 1010 = 0xFA.
            Assert.Equal((byte)0xFA, CommonTools.XOR(0x0F, 0xF5));
            // The arrays are combined position by position: 0x01 ^ 0x03 = 0x02 and 0x02 ^ 0x01 =
            // 0x03.
            Assert.Equal(new byte[] { 0x02, 0x03 }, CommonTools.XOR(new[] { new byte[] { 0x01, 0x02 }, new byte[] { 0x03, 0x01 } }));
            Assert.Equal(new byte[] { 0x00, 0x0A }, CommonTools.GetDateAsBytes(new DateTime(2006, 1, 11, 15, 0, 0)));
        }

        [Fact]
        public void XorOfArraysOfDifferentLengthThrows()
        {
            // Assert.Throws needs the exact type, so the length mismatch must raise the base
            // Exception and not a subclass such as ArgumentException.
            Assert.Throws<Exception>(() => CommonTools.XOR(new[] { new byte[] { 1, 2 }, new byte[] { 3 } }));
        }

        [Fact]
        public void EanCheckDigit()
        {
            // The standard EAN weighting is applied from the rightmost digit, alternating 3 and 1.
            // For "123" that gives 3*3 + 2*1 + 1*3 = 14, and (10 - 4) gives 6. For the 12-digit
            // code the weighted sum is 117, so the check digit is 3.
            Assert.Equal("6", CommonTools.GetEANCRC("123"));
            Assert.Equal("3", CommonTools.GetEAN13CRC("460123456789"));
            // A non-digit character gives an empty string rather than an exception.
            Assert.Equal("", CommonTools.GetEANCRC("12a"));
        }

        [Fact]
        public void FormatStringPicksPositionsAndRanges()
        {
            // Positions are zero-based, ';' separates items and ranges are inclusive, so 0-2 gives
            // "ABC" and 5 gives "F".
            Assert.Equal("ABCF", CommonTools.FormatString("0-2;5", "ABCDEFG"));
            // A descending range is walked backwards: indexes 3, 2, 1 give "DCB".
            Assert.Equal("DCB", CommonTools.FormatString("3-1", "ABCDEFG"));
            // A position past the end of the source contributes nothing.
            Assert.Equal("", CommonTools.FormatString("9", "ABCDEFG"));
            Assert.Throws<Exception>(() => CommonTools.FormatString("1-2-3", "ABCDEFG"));
        }

        [Fact]
        public void RunBatchRunsOnceAndReturnsItsOutput()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            // The test needs /bin/sh. The shell appends one line to the file, prints an empty
            // line, then prints "done". The expected output shows that empty lines are dropped,
            // and the single file line shows the batch ran exactly once.
            Assert.Equal(RFIDEnvironment.CommonStatusOK, CommonTools.RunBatch("/bin/sh", "-c \"echo run >> " + file + "; echo; echo done\"", out List<string> output));
            Assert.Equal(new[] { "done" }, output);
            Assert.Single(File.ReadAllLines(file));
            File.Delete(file);
        }

        [Fact]
        public void ConnectionStringIsParsed()
        {
            // The space after the semicolon is tolerated and the backslash in the server name is
            // kept.
            var parts = CommonTools.ParseDbConnectionString("Data Source=srv\\SQL; Initial Catalog=RFID;User ID=sa;Password=p;Timeout=5");
            Assert.Equal("srv\\SQL", parts[DbConnectionStringElement.DBServer]);
            Assert.Equal("RFID", parts[DbConnectionStringElement.DBName]);
            Assert.Equal("sa", parts[DbConnectionStringElement.DBUser]);
            Assert.Equal("p", parts[DbConnectionStringElement.DBPassword]);
            // Only the four recognised keys are returned; Timeout is not in the result.
            Assert.Equal(4, parts.Count);
        }

        [Fact]
        public void SqlWithoutConnectionStringIsRefused()
        {
            // With an empty connection string, execSQL returns this message instead of querying,
            // GetObjectList reports a non-OK status and GetExisted throws.
            RFIDEnvironment.DBConnectionString = "";
            var rows = new List<Dictionary<string, object>>();
            Assert.Equal("Необходимо определить параметры подключения к базе данных RFID", CommonTools.execSQL("select 1", null, ref rows));
            Assert.NotEqual(RFIDEnvironment.CommonStatusOK, InfoRFID.GetObjectList(typeof(InfoProduct), "[NAME]='x'", out List<InfoRFID> list));
            Assert.Throws<Exception>(() => InfoDocument.GetExisted("INVOICE", "Приход", "1"));
        }
    }

    public class XMLConfigParametersTests
    {
        [Fact]
        public void ValuesAreSetSavedAndReadBack()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            var cfg = new XMLConfigParameters { FileName = file };
            // Setting Port a second time under the same path replaces the value, which is why 2 is
            // read back.
            cfg.SetValue(new List<string> { "Reader" }, new ValueParameter { Name = "Port", Value = "1" }, true);
            cfg.SetValue(new List<string> { "Reader" }, new ValueParameter { Name = "Port", Value = "2" }, true);
            cfg.SetValue(new List<string> { "Reader" }, new ValueParameter { Name = "Enabled", Value = "True" }, true);
            cfg.SetValue(new List<string> { "Reader" }, new ValueParameter { Name = "Power", Value = "30", Active = false, ActiveSpecified = true }, true);
            cfg.Save();

            // The file is deleted right after construction, so every later read must come from
            // memory loaded here.
            var read = new XMLConfigParameters(new FileInfo(file));
            File.Delete(file);
            // GetSingleValue converts the stored text to the type of the default, so "2" becomes
            // an int and "True" a bool.
            Assert.Equal(2, read.GetSingleValue(null, new List<string> { "Reader", "Port" }, 0));
            Assert.True(read.GetSingleValue(null, new List<string> { "Reader", "Enabled" }, false));
            // Power was saved with Active = false, so the getter ignores its value and returns the
            // default.
            Assert.Equal("none", read.GetSingleValue(null, new List<string> { "Reader", "Power" }, "none"));
            Assert.Equal(1.5m, read.GetSingleValue(null, new List<string> { "Reader", "Missing" }, 1.5m));
            // The test expects GetParameters on the Reader path to yield exactly one entry.
            Assert.Single(read.GetParameters(null, new List<string> { "Reader" }));

            // U+0001 is not allowed in XML 1.0. Serialize must report this by returning false
            // rather than throwing.
            cfg.SetValue(new List<string> { "Reader" }, new ValueParameter { Name = "Name", Value = "A\u0001" }, true);
            Assert.False(cfg.Serialize(new FileInfo(file)));
            File.Delete(file);
        }

        [Fact]
        public void UnreadableXmlThrows()
        {
            // The string constructor parses XML text and throws when the markup is malformed.
            Assert.Throws<Exception>(() => new XMLConfigParameters("<ERFIDConfig><broken"));
            // A document with a different root gives null from Deserialize, with the reason in
            // status.
            Assert.Null(XMLConfigParameters.Deserialize("<other/>", out string status));
            Assert.NotEmpty(status);
        }
    }

    public class EfidMessageTests
    {
        /// <summary>
        /// The Cyrillic element names bind to properties of the same names. The message holds one
        /// line carrying one tracking object.
        /// </summary>
        const string Message = @"<?xml version=""1.0"" encoding=""utf-8""?>
<Сообщение>
  <ВидСообщения>RFIDDOC</ВидСообщения>
  <НомерСообщения>42</НомерСообщения>
  <ВидДокумента>Документ</ВидДокумента>
  <КлассДокумента>Зачисление</КлассДокумента>
  <НомерДокумента>П-1</НомерДокумента>
  <СтрокиДокумента>
    <Строка>
      <Номенклатура><ID>P1</ID><GTIN>04601234567893</GTIN></Номенклатура>
      <Количество>2</Количество>
      <ОбъектУчета>
        <ОбъектУчета><Метка><Hex>30340001</Hex></Метка><Статус>FOUND</Статус></ОбъектУчета>
      </ОбъектУчета>
    </Строка>
  </СтрокиДокумента>
</Сообщение>";

        [Fact]
        public void MessageIsReadAndWrittenBack()
        {
            // GetRootElement picks the result type from the content, and a single message yields
            // XMLCommandInfo. ВидДокументаSpecified is set because the element is present.
            var info = Assert.IsType<XMLCommandInfo>(SerializedEfidObject.GetRootElement(Message, out string status));
            Assert.Equal("RFIDDOC", info.MessageType);
            Assert.Equal("42", info.MessageNumber);
            Assert.True(info.CommandData.ВидДокументаSpecified);
            Assert.Equal(КлассДокумента.Зачисление, info.CommandData.КлассДокумента);
            Assert.Equal(СтатусОУ.FOUND, info.CommandData.СтрокиДокумента[0].ОбъектУчета[0].Статус);

            // Serializing and parsing again must keep both the document number and the nested tag
            // hex.
            var again = (XMLCommandInfo)SerializedEfidObject.GetRootElement(info.Serialize(), out status);
            Assert.Equal("П-1", again.CommandData.НомерДокумента);
            Assert.Equal("30340001", again.CommandData.СтрокиДокумента[0].ОбъектУчета[0].Метка.Hex);
        }

        [Fact]
        public void ContainerIsReadFromFileAndWrittenBack()
        {
            var container = new XMLCommandContainer();
            // AddObject() with no argument appends and returns a new message. With an argument it
            // appends the given one. Order is kept, so the file yields "A" then "B".
            container.AddObject().ВидСообщения = "A";
            container.AddObject(new типСообщение { ВидСообщения = "B" });
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            Assert.True(container.Serialize(new FileInfo(file)));

            var read = Assert.IsType<XMLCommandContainer>(SerializedEfidObject.GetRootElement(new FileInfo(file), out string status));
            File.Delete(file);
            Assert.Equal(new[] { "A", "B" }, Array.ConvertAll(read.CommandContainer.Сообщение, m => m.ВидСообщения));
        }

        [Fact]
        public void UnreadableMessageGivesNullAndBothErrors()
        {
            // When neither root type fits, null is returned and status names both types, so both
            // were tried.
            Assert.Null(SerializedEfidObject.GetRootElement("<Другое/>", out string status));
            Assert.Contains("XMLCommandInfo", status);
            Assert.Contains("XMLCommandContainer", status);
            // A missing file also gives null with a reason, not an exception.
            Assert.Null(SerializedEfidObject.GetRootElement(new FileInfo("/nonexistent/file.xml"), out status));
            Assert.NotEmpty(status);
        }

        [Fact]
        public void StatusAndClassMappings()
        {
            // The string and numeric codes are not mirror images: "3" reads as DRAFT, yet DRAFT
            // maps to 1, and GetStatusByCode(3) finds no name.
            Assert.Equal(СтатусДокумента.DRAFT, XMLCommandInfo.GetDocStatusByID("3"));
            Assert.Equal(1, XMLCommandInfo.GetDocStatusByID(СтатусДокумента.DRAFT));
            Assert.Equal(СтатусОУ.FOUND, XMLCommandInfo.GetUnitStatusByID("6"));
            // An unrecognised unit status id falls back to a status whose number is 5.
            Assert.Equal(5, XMLCommandInfo.GetUnitStatusByID(XMLCommandInfo.GetUnitStatusByID("x")));
            Assert.Equal(КлассДокумента.Списание, SerializedEfidObject.GetDocClassByName("ORDER"));
            Assert.Equal("STATUS", SerializedEfidObject.GetDocClassName(КлассДокумента.Инвентаризация));
            Assert.Equal("INVENT", SerializedEfidObject.GetDocTypeName(КлассДокумента.Инвентаризация));
            Assert.Equal(СтатусДокумента.DRAFT, SerializedEfidObject.GetDocStatus("filled"));
            Assert.Equal(СтатусДокумента.VERIFIED, SerializedEfidObject.GetDocStatus(DocumentStatus.Verified));
            Assert.Equal("FILLED", InfoDocument.GetStatusByCode(XMLCommandInfo.GetDocStatusByID(СтатусДокумента.FILLED)));
            Assert.Null(InfoDocument.GetStatusByCode(3));
        }

        [Fact]
        public void UnknownCommandIsAnsweredWithoutDatabase()
        {
            // A command with an unknown message kind is answered with a single OperationStatus
            // message naming it. It still returns true and needs no database.
            var info = new XMLCommandInfo(new типСообщение { ВидДокумента = ВидыДокументов.Команда, ВидСообщения = "PING", НомерДокумента = "7" });
            Assert.True(info.SaveObjectInfo(out XMLCommandContainer reply, out string status));
            var answer = Assert.Single(reply.CommandContainer.Сообщение);
            Assert.Equal("OperationStatus", answer.ВидСообщения);
            Assert.Equal("Неизвестная команда \"PING\"", answer.Комментарий);
        }

        [Fact]
        public void DocumentWithoutConnectionStringIsRefusedForEachMessage()
        {
            RFIDEnvironment.DBConnectionString = "";
            var container = new XMLCommandContainer();
            container.AddObject(new типСообщение { ВидДокумента = ВидыДокументов.Документ, ВидДокументаSpecified = true, НомерДокумента = "1" });
            container.AddObject(new типСообщение { ВидДокумента = ВидыДокументов.Команда, ВидСообщения = "PING" });

            // Each input message gets its own answer in the same order. The failed document makes
            // the overall result false, while the command is still answered.
            Assert.False(container.SaveObjectInfo(out XMLCommandContainer reply, out string status));
            Assert.Equal(2, reply.CommandContainer.Сообщение.Length);
            Assert.Equal("Не определены настройки подключения к БД RFID", reply.CommandContainer.Сообщение[0].Комментарий);
            Assert.StartsWith("Неизвестная команда", reply.CommandContainer.Сообщение[1].Комментарий);
        }
    }
}
