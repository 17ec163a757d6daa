// Replacement for the ERFID tag converter library, which no package registry serves.
// Written from its callers in this repository: it encodes and decodes SGTIN-96 EPC codes
// (GS1 EPC Tag Data Standard) and takes a serial number from a tag's TID.
using System;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text;

namespace ERFID.TagConverter
{
    /// <summary>
    /// An SGTIN-96 tag, built from its 24-digit hex EPC or from an SGTIN URN
    /// (urn:epc:id:sgtin:Prefix.Item.Serial or urn:epc:tag:sgtin-96:Filter.Prefix.Item.Serial).
    /// </summary>
    public class UniTag
    {
        private const int Header = 0x30;
        private static readonly int[] PrefixBits = { 40, 37, 34, 30, 27, 24, 20 };
        private static readonly int[] PrefixDigits = { 12, 11, 10, 9, 8, 7, 6 };
        private const int SerialBits = 38;

        public int Filter { get; private set; }
        public int Partition { get; private set; }
        public string CompanyPrefix { get; private set; }
        public string ItemReference { get; private set; }
        public string Serial { get; private set; }

        /// <summary>
        /// The 96-bit code as 24 upper-case hex digits.
        /// </summary>
        public string Hex
        {
            get
            {
                BigInteger value = Header;
                value = (value << 3) | Filter;
                value = (value << 3) | Partition;
                value = (value << PrefixBits[Partition]) | BigInteger.Parse(CompanyPrefix);
                value = (value << (44 - PrefixBits[Partition])) | BigInteger.Parse(ItemReference);
                value = (value << SerialBits) | BigInteger.Parse(Serial);
                return value.ToString("X25").Substring(1);
            }
        }

        private UniTag() { }

        public UniTag(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) throw new ArgumentException("Пустой код метки");
            code = code.Trim();
            if (code.StartsWith("urn:", StringComparison.OrdinalIgnoreCase))
                ParseUrn(code);
            else
                ParseHex(code);
        }

        private void ParseHex(string hex)
        {
            if (hex.Length != 24 || !hex.All(Uri.IsHexDigit)) throw new FormatException("Не SGTIN-96: " + hex);
            BigInteger value = BigInteger.Parse("0" + hex, NumberStyles.HexNumber);
            if ((int)(value >> 88) != Header) throw new FormatException("Не SGTIN-96: " + hex);
            Filter = (int)((value >> 85) & 7);
            Partition = (int)((value >> 82) & 7);
            if (Partition > 6) throw new FormatException("Неверное разбиение SGTIN-96: " + hex);
            int prefixBits = PrefixBits[Partition];
            BigInteger prefix = (value >> (82 - prefixBits)) & ((BigInteger.One << prefixBits) - 1);
            BigInteger item = (value >> SerialBits) & ((BigInteger.One << (44 - prefixBits)) - 1);
            CompanyPrefix = prefix.ToString().PadLeft(PrefixDigits[Partition], '0');
            ItemReference = item.ToString().PadLeft(13 - PrefixDigits[Partition], '0');
            Serial = (value & ((BigInteger.One << SerialBits) - 1)).ToString();
            Validate();
        }

        private void ParseUrn(string urn)
        {
            string[] parts = urn.Split(':');
            string[] fields = parts[parts.Length - 1].Split('.');
            if (urn.StartsWith("urn:epc:tag:sgtin-96:", StringComparison.OrdinalIgnoreCase) && fields.Length == 4)
            {
                Filter = int.Parse(fields[0]);
                fields = fields.Skip(1).ToArray();
            }
            else if (!urn.StartsWith("urn:epc:id:sgtin:", StringComparison.OrdinalIgnoreCase) || fields.Length != 3)
                throw new FormatException("Не SGTIN URN: " + urn);
            CompanyPrefix = fields[0];
            ItemReference = fields[1];
            Serial = fields[2];
            Partition = Array.IndexOf(PrefixDigits, CompanyPrefix.Length);
            Validate();
        }

        private void Validate()
        {
            if (Filter < 0 || Filter > 7) throw new FormatException("Фильтр SGTIN-96 вне 0..7");
            if (Partition < 0 || Partition > 6) throw new FormatException("Разбиение SGTIN-96 вне 0..6");
            if (CompanyPrefix.Length != PrefixDigits[Partition] || ItemReference.Length != 13 - PrefixDigits[Partition])
                throw new FormatException("Длины префикса и кода товара не соответствуют разбиению " + Partition);
            if (!(CompanyPrefix + ItemReference + Serial).All(char.IsDigit) || Serial.Length == 0)
                throw new FormatException("SGTIN-96 содержит не цифры");
            if (BigInteger.Parse(Serial) >= (BigInteger.One << SerialBits) || (Serial.Length > 1 && Serial[0] == '0'))
                throw new FormatException("Серийный номер не помещается в SGTIN-96: " + Serial);
        }

        public string getHEX()
        {
            return Hex;
        }

        /// <summary>
        /// The pure identity URN: urn:epc:id:sgtin:CompanyPrefix.ItemReference.Serial
        /// </summary>
        public string getEPC()
        {
            return "urn:epc:id:sgtin:" + CompanyPrefix + "." + ItemReference + "." + Serial;
        }

        /// <summary>
        /// The GTIN-14 of the tag: indicator, company prefix, the rest of the item reference and
        /// the check digit.
        /// </summary>
        public string GTIN
        {
            get
            {
                string digits = ItemReference.Substring(0, 1) + CompanyPrefix + ItemReference.Substring(1);
                int sum = 0;
                for (int i = 0; i < digits.Length; i++)
                    sum += (digits[digits.Length - 1 - i] - '0') * (i % 2 == 0 ? 3 : 1);
                return digits + ((10 - sum % 10) % 10).ToString();
            }
        }

        public static class EPCConstructor
        {
            /// <summary>
            /// Builds an SGTIN-96 tag. partition is the SGTIN-96 partition value (0..6), which
            /// sets the lengths of the company prefix and of the item reference (indicator first).
            /// </summary>
            public static UniTag SGTIN96(string filter, string partition, string companyPrefix, string itemReference, string serial)
            {
                UniTag tag = new UniTag
                {
                    Filter = int.Parse(filter),
                    Partition = int.Parse(partition),
                    CompanyPrefix = companyPrefix,
                    ItemReference = itemReference,
                    Serial = serial
                };
                tag.Validate();
                return tag;
            }
        }
    }

    /// <summary>
    /// Takes a tag's serial number from its TID.
    /// </summary>
    public static class TIDSerializator
    {
        /// <summary>
        /// The low 38 bits of the TID (the bits of its unique serial), as a decimal number that
        /// fits the serial field of SGTIN-96.
        /// </summary>
        public static string GetSerialDec(string tidHex)
        {
            if (string.IsNullOrWhiteSpace(tidHex) || !tidHex.Trim().All(Uri.IsHexDigit)) throw new FormatException("Неверный TID: " + tidHex);
            BigInteger value = BigInteger.Parse("0" + tidHex.Trim(), NumberStyles.HexNumber);
            return (value & ((BigInteger.One << 38) - 1)).ToString();
        }
    }
}
