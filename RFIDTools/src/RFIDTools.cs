/*
 * Static helpers for RFID tag work: conversions between hex strings, bytes and bit arrays,
 * byte-wise XOR, two-byte day-count dates, EAN check digits and index-based picking of characters
 * from a string. The file also covers SQL Server access, running external programs and network
 * lookups. The database methods all read RFIDEnvironment.DBConnectionString, which must be set
 * before use. Each of them opens its own connection and returns a string equal to
 * RFIDEnvironment.CommonStatusOK on success and an error message otherwise. When the connection
 * string holds the {LOCAL_DB} token, reading it calls GetLocalDbPipe, which runs sqllocaldb
 * through RunBatch to find the LocalDB pipe name. The MAC lookups first ping the host through
 * IsHostAccessible, then use either nbtstat output or the Windows ARP call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace RFIDTools
{
    /// <summary>
    /// Holds process-wide static settings shared by every CommonTools database method: the
    /// connection string they all read and the status text they return on success.
    /// </summary>
    public class RFIDEnvironment
    {
        /// <summary>
        /// Stored exactly as assigned, and empty until set, in which case every database method
        /// returns its configuration message. The LocalDB token is resolved only on read, so the
        /// text read back can differ from the text assigned.
        /// </summary>
        private static string dBConnectionString = "";
        private static string commonStatusOK = "OK";


        public static string DBConnectionString
        {
            get
            {
                // When the string contains the {LOCAL_DB} token or the default instance name, the
                // token is replaced with the result of GetLocalDbPipe, which starts an external
                // sqllocaldb process. This happens on every read, and each execSQL method reads
                // the property twice. A string holding only the instance name still triggers the
                // lookup but passes through Replace unchanged.
                if (!string.IsNullOrWhiteSpace(dBConnectionString))
                    if (dBConnectionString.Contains("{LOCAL_DB}") || dBConnectionString.Contains(".\\DbErfid"))
                        return dBConnectionString.Replace("{LOCAL_DB}", CommonTools.GetLocalDbPipe(".\\DbErfid"));
                return dBConnectionString;
            }
            set
            {
                dBConnectionString = value;
            }
        }

        /// <summary>
        /// Every status-returning method returns this exact text on success, and any other text is
        /// an error message, so callers must test for equality with it.
        /// </summary>
        public static string CommonStatusOK
        {
            get
            {
                return commonStatusOK;
            }
        }
    }


    /// <summary>
    /// Содержит общие функции, необходимые при работе с RFID-метками
    /// </summary>
    public class CommonTools
    {
        private const int PING_TIMEOUT = 1000;

        /// <summary>
        /// Производит преобразование строки HEX
        /// </summary>
        /// <param name="hex">Входящая строка с HEX - не предусмотрен частный случай проверки</param>
        /// <returns>Бинарный массив информации</returns>
        public static byte[] HexStringToByteArray(string hex)
        {
            // Takes every even index and parses the two characters there as one base-16 byte, so
            // "0a1F" gives {0x0A, 0x1F}. Both letter cases parse. An odd length makes the last
            // Substring run past the end and throw, and a non-hex pair throws a FormatException.
            return Enumerable.Range(0, hex.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(hex.Substring(x, 2), 16)).ToArray();
        }

        /// <summary>
        /// Производит преобразование массива байт HEX в строку
        /// </summary>
        /// <param name="byteArray">Входящий массив информации</param>
        /// <returns>Строка HEX</returns>
        public static string ByteArrayToHexString(byte[] byteArray)
        {
            // Each byte becomes two lower-case hex digits with no separator, so {0x0A, 0x1F} gives
            // "0a1f" and the output always has twice as many characters as the input has bytes.
            return String.Join("", byteArray.ToArray().Select(x => string.Format("{0:x2}", x)));

        }

        /// <summary>
        /// Возвращает входную дату в виде массива байт
        /// </summary>
        /// <param name="oprDate">Входная дата</param>
        /// <returns>Массив байт</returns>
        public static byte[] GetDateAsBytes(DateTime oprDate)
        {
            string sBuf = "0000";

            // Dates are encoded as whole days since 01.01.2006, with the time of day dropped by
            // the int cast below.
            TimeSpan ts = oprDate - new DateTime(2006, 1, 1);
            // The count must fit in two bytes, so dates more than 65535 days after the base are
            // refused with an exception.
            if ((int)ts.TotalDays > 65535)
                throw new Exception(String.Format("Количество дней для указанной даты \"{0:dd.MM.yyyy}\" после 01.01.2006 больше 65535", oprDate));

            // The day count is written as hex, padded to four digits and turned into two
            // big-endian bytes: 11.01.2006 is 10 days, "000a", {0x00, 0x0A}.
            sBuf = String.Format("{0:x}", (int)ts.TotalDays).PadLeft(4, '0');

            return HexStringToByteArray(sBuf);
        }

        /// <summary>
        /// Возвращает входной байт в виде массива бинарных данных
        /// </summary>
        /// <param name="oprParam">Входной байт</param>
        /// <returns>Массив бинарных данных</returns>
        public static bool[] ByteAsBinaryArray(byte oprParam)
        {
            // Builds the eight bits of the byte, most significant first, by mapping each of its
            // two hex digits to four bools; 0xA5 gives true, false, true, false, false, true,
            // false, true.
            List<bool> retval = new List<bool>();
            String hexString = String.Format("{0:x2}", oprParam);
            // Upper-casing makes the letters match the upper-case case labels below; the x2 format
            // always yields exactly two digits, so the result always has eight entries.
            char[] hexDigits = hexString.ToUpper().ToArray();
            for (int i = 0; i < hexDigits.Length; i++)
            {
                char x = hexDigits[i];
                switch (x)
                {
                    case '0':
                        for (int j = 0; j < 4; j++)
                            retval.Add(false);
                        break;

                    case '1':
                        retval.AddRange(new bool[] { false, false, false, true });
                        break;

                    case '2':
                        retval.AddRange(new bool[] { false, false, true, false });
                        break;

                    case '3':
                        retval.AddRange(new bool[] { false, false, true, true });
                        break;

                    case '4':
                        retval.AddRange(new bool[] { false, true, false, false });
                        break;

                    case '5':
                        retval.AddRange(new bool[] { false, true, false, true });
                        break;

                    case '6':
                        retval.AddRange(new bool[] { false, true, true, false });
                        break;

                    case '7':
                        retval.AddRange(new bool[] { false, true, true, true });
                        break;

                    case '8':
                        retval.AddRange(new bool[] { true, false, false, false });
                        break;

                    case '9':
                        retval.AddRange(new bool[] { true, false, false, true });
                        break;

                    case 'A':
                        retval.AddRange(new bool[] { true, false, true, false });
                        break;

                    case 'B':
                        retval.AddRange(new bool[] { true, false, true, true });
                        break;

                    case 'C':
                        retval.AddRange(new bool[] { true, true, false, false });
                        break;

                    case 'D':
                        retval.AddRange(new bool[] { true, true, false, true });
                        break;

                    case 'E':
                        retval.AddRange(new bool[] { true, true, true, false });
                        break;

                    case 'F':
                        retval.AddRange(new bool[] { true, true, true, true });
                        break;

                    default:
                        throw new Exception("Не удается преобразовать из HEX в BOOL значение \"" + x + "\"");
                }
            }
            return retval.ToArray();
        }

        /// <summary>
        /// Производит побитовую операцию XOR
        /// </summary>
        /// <param name="orpLeft">Байт слева</param>
        /// <param name="orpRight">Байт справа</param>
        /// <returns>Результат</returns>
        public static byte XOR(byte orpLeft, byte orpRight)
        {
            // Both bytes are expanded to eight-entry arrays of the same bit order, XORed position
            // by position, written back as a binary string and parsed with base 2; 0x0F and 0x3C
            // give "00110011", which is 0x33.
            bool[] arrRet = ByteAsBinaryArray(orpLeft);
            bool[] arrRight = ByteAsBinaryArray(orpRight);

            string s = "";
            arrRet = Enumerable.Range(0, arrRet.Length).Select(x => arrRet[x] ^ arrRight[x]).ToArray();
            // s is still empty here, so it serves as an empty separator and the bits are joined
            // directly.
            s = string.Join(s, arrRet.Select(x => x ? "1" : "0").ToArray());

            return Convert.ToByte(s, 2);
        }

        /// <summary>
        /// Производит побитовую операцию XOR для нескольких входящих массивов данных
        /// </summary>
        /// <param name="oprParam">Входящие данные</param>
        /// <returns>Результат</returns>
        public static Byte[] XOR(Byte[][] oprParam)
        {
            // Folds all arrays into one accumulator with the byte XOR above. An empty outer array
            // means the loop never runs and null is returned, and a null inner array throws.
            Byte[] saCommonXOR = null;
            bool firstRun = true;
            int lenCount = 0;

            foreach (var curOpr in oprParam)
            {
                if (firstRun)
                {
                    // The first array fixes the length every later array must have; the
                    // accumulator starts as the zeros of a new array, and XOR with zero leaves the
                    // first array's values.
                    lenCount = curOpr.Length;
                    saCommonXOR = new Byte[lenCount];
                    Enumerable.Range(0, curOpr.Length).Select(x => saCommonXOR[x] = 0);
                }

                // A length mismatch throws after the earlier arrays are already folded in, so no
                // partial result reaches the caller.
                if (curOpr.Length != lenCount) throw new Exception("Все передаваемые массивы данных должны быть одинаковой длины");

                // ToArray forces the projection, so each position is computed at once; {1,2} then
                // {3,4} gives {1^3, 2^4} = {2,6}.
                saCommonXOR = Enumerable.Range(0, curOpr.Length).Select(x => saCommonXOR[x]=XOR(curOpr[x], saCommonXOR[x])).ToArray();
                
                firstRun = false;
            }

            return saCommonXOR;
        }

        /// <summary>
        /// Форматирует строку с данными по заданному формату
        /// </summary>
        /// <param name="strFormat">Формат строки</param>
        /// <param name="srcStr">Исходная строка</param>
        public static string FormatString(string strFormat, string srcStr)
        {
            // The format is a semicolon-separated list of zero-based character indices and
            // inclusive ranges "a-b". Selected characters are joined in list order and may repeat.
            // On "abcdefg", "0-2;5" gives "abcf" and "3-1" gives "dcb".
            strFormat = strFormat.Trim();
            // An empty format yields one empty part, which fails to parse and throws.
            List<string> lstTemp = strFormat.Split(';').ToList<string>();
            List<int> inds = new List<int>();
            try
            {
                foreach (var item in lstTemp)
                {
                    if (item.Contains('-'))
                    {
                        int indBegin = 0;
                        int indEnd = 0;
                        string[] curItems = item.Split('-');
                        // A part with more than one dash, such as "1-2-3", is not accepted as a
                        // range and throws.
                        if (curItems.Length != 2)
                            throw new Exception("Неверное определение диапазона \"" + item + "\"");
                        // Non-numeric bounds make Convert.ToInt32 throw a FormatException, which
                        // the catch below passes on unchanged.
                        indBegin = Convert.ToInt32(curItems[0]);
                        indEnd = Convert.ToInt32(curItems[1]);

                        // A start above the end walks backwards, producing the characters in
                        // reverse order.
                        if (indBegin > indEnd)
                            for (int i = indBegin; i >= indEnd; --i)
                            {
                                // In a descending range, an index past the end of the source
                                // abandons the whole format and returns an empty string,
                                // discarding parts already collected.
                                if (i >= srcStr.Length)
                                    return "";
                                inds.Add(i);
                            }
                        else
                            for (int i = indBegin; i <= indEnd; ++i)
                            {
                                // In an ascending range the walk stops at the end of the source
                                // and keeps what it has, so "4-20" on "abcdefg" gives "efg".
                                if (i >= srcStr.Length)
                                    break;
                                inds.Add(i);
                            }
                    }
                    else
                    {
                        // A single index past the end returns an empty string for the whole
                        // result, as the descending range does.
                        if (Convert.ToInt32(item) >= srcStr.Length)
                            return "";
                        inds.Add(Convert.ToInt32(item));
                    }
                }

                char[] arrSrc = srcStr.ToCharArray();
                // Every collected index was checked against the source length and none can be
                // negative, since a dash always splits the part as a range.
                return string.Join("", inds.Select(x => arrSrc[x].ToString()).ToArray<string>());
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Encodes bytes as Base64 text; a null array makes Convert throw, and that is turned into
        /// a null result.
        /// </summary>
        public static string BytsAsString(byte[] input)
        {
            try
            {
                return Convert.ToBase64String(input);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reverses BytsAsString by turning Base64 text back into bytes; null input and text that
        /// is not valid Base64 both give null instead of an exception.
        /// </summary>
        public static byte[] StringAsBytes(string StrToProcess)
        {
            byte[] inputBytes = null;

            if (StrToProcess == null) return inputBytes;

            try
            {
                inputBytes = Convert.FromBase64String(StrToProcess);
            }
            catch
            {
                inputBytes = null;
            }
            return inputBytes;
        }

        /// <summary>
        /// Check digit for a 12-digit EAN-13 body; the calculation it delegates to does not depend
        /// on the length.
        /// </summary>
        public static string GetEAN13CRC(string EAN12)
        {
            return GetEANCRC(EAN12);
        }

        /// <summary>
        /// Computes the modulo-10 check digit used by EAN codes and returns it as a one-character
        /// string. Blank input, or any non-digit character after trimming, gives an empty string.
        /// </summary>
        public static string GetEANCRC(string EANWithoutCheckDigit)
        {
            string ProcVal;
            string retVal = "0";
            int Summ = 0;
            int weight = 0;
            int Val = 0;
            char[] digitChars = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };


            if (string.IsNullOrWhiteSpace(EANWithoutCheckDigit)) return "";

            ProcVal = EANWithoutCheckDigit.Trim();
            // Digits are weighted from the right, so the sequence is reversed before weighting.
            char[] reversedDigits = ProcVal.Select(item => item).Reverse().ToArray();


            if (reversedDigits.Any(item => !digitChars.Contains(item))) return "";

            for (int i = 1; i <= reversedDigits.Length; ++i)
            {
                // The rightmost digit (i = 1) gets weight 3 and the next weight 1, alternating;
                // for "123" the sum is 3*3 + 2*1 + 1*3 = 14.
                weight = i % 2 == 0 ? 1 : 3;

                try
                {
                    Val = Convert.ToInt16(reversedDigits[i - 1].ToString());
                    Summ = Summ + Val * weight;
                }
                catch { }
            }

            // The check digit brings the sum up to the next multiple of ten, so 14 gives 10 - 4 =
            // 6; a sum already divisible by ten keeps the initial "0".
            if (Summ % 10 > 0)
            {
                Summ = 10 - Summ % 10;
                retVal = Convert.ToString(Summ);
            }

            return retVal;
        }

        /// <summary>
        /// Runs a text query and refills the caller's table with every column typed as string. Each
        /// value is taken with ToString, so database nulls become empty strings. Returns the
        /// success sentinel, the configuration message when no connection string is set, or the
        /// message of any exception.
        /// </summary>
        public static string execSQL(string sqlCommand, ref DataTable SQLResult)
        {
            // Clear runs before the try, so a null table throws to the caller; it removes the old
            // rows but keeps the old columns.
            SQLResult.Clear();
            if (string.IsNullOrWhiteSpace(RFIDEnvironment.DBConnectionString)) return "Необходимо определить параметры подключения к базе данных RFID";

            try
            {
                using (SqlConnection conn = new SqlConnection(RFIDEnvironment.DBConnectionString))
                {
                    conn.Open();
                    using (SqlCommand cmd1 = new SqlCommand())
                    {
                        cmd1.Connection = conn;
                        cmd1.CommandType = CommandType.Text;
                        cmd1.CommandText = sqlCommand;
                        using (SqlDataReader dr1 = cmd1.ExecuteReader())
                        {
                            /// инициализация результирующей таблицы
                            /// если был результат запроса
                            bool bFirstRun = true;

                            // выполняется построчный перебор
                            while (dr1.Read())
                            {
                                // Columns are rebuilt from the reader only once a first row
                                // arrives, so a query that returns no rows leaves the previous
                                // column set in place with no rows.
                                if (bFirstRun)
                                {
                                    SQLResult.Rows.Clear();
                                    SQLResult.Columns.Clear();
                                    for (int i = 0; i < dr1.FieldCount; ++i)
                                    {
                                        // Two result columns with the same name make Columns.Add
                                        // throw, and that message is returned instead of the
                                        // sentinel.
                                        SQLResult.Columns.Add(dr1.GetName(i),typeof(string));
                                    }
                                    bFirstRun = false;
                                }
                                DataRow dr = SQLResult.NewRow();
                                for (int i = 0; i < dr1.FieldCount; ++i)
                                {
                                    dr[dr1.GetName(i)] = dr1[i].ToString();
                                }
                                SQLResult.Rows.Add(dr);
                            }
                            dr1.Close();
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception e)
            {
                return e.Message;
            }
            return RFIDEnvironment.CommonStatusOK;
        }

        /// <summary>
        /// Like the DataTable overload, but each row becomes a name-to-value dictionary of the raw
        /// provider values, so database nulls stay DBNull.Value and numbers keep their types.
        /// </summary>
        public static string execSQL(string sqlCommand, ref List<Dictionary<string, object>> SQLResult)
        {
            // The list is emptied before any other check, so it never carries rows from an earlier
            // call; a null list throws here, outside the try.
            SQLResult.Clear();
            if (string.IsNullOrWhiteSpace(RFIDEnvironment.DBConnectionString)) return "Необходимо определить параметры подключения к базе данных RFID";

            try
            {
                using (SqlConnection conn = new SqlConnection(RFIDEnvironment.DBConnectionString))
                {
                    conn.Open();
                    using (SqlCommand cmd1 = new SqlCommand())
                    {
                        cmd1.Connection = conn;
                        cmd1.CommandType = CommandType.Text;
                        cmd1.CommandText = sqlCommand;
                        using (SqlDataReader dr1 = cmd1.ExecuteReader())
                        {
                            while (dr1.Read())
                            {
                                Dictionary<string, object> dr = new Dictionary<string, object>();
                                for (int i = 0; i < dr1.FieldCount; ++i)
                                {
                                    // Dictionary.Add throws on a repeated column name; the
                                    // exception comes back as text, and rows read before it stay
                                    // in the list.
                                    dr.Add(dr1.GetName(i), dr1[i]);
                                }
                                SQLResult.Add(dr);
                            }
                            dr1.Close();
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception e)
            {
                return e.Message;
            }
            return RFIDEnvironment.CommonStatusOK;
        }

        public static string execSQL(string sqlCommand, Dictionary<string, object> QueryParams, ref List<Dictionary<string, object>> SQLResult)
        {
            SQLResult.Clear();
            if (string.IsNullOrWhiteSpace(RFIDEnvironment.DBConnectionString)) return "Необходимо определить параметры подключения к базе данных RFID";

            try
            {
                using (SqlConnection conn = new SqlConnection(RFIDEnvironment.DBConnectionString))
                {
                    conn.Open();
                    using (SqlCommand cmd1 = new SqlCommand())
                    {
                        cmd1.Connection = conn;
                        cmd1.CommandType = CommandType.Text;
                        cmd1.CommandText = sqlCommand;
                        if (QueryParams != null)
                        {
                            if (QueryParams.Count > 0)
                            {
                                foreach (var item in QueryParams)
                                {
                                    // A null value is sent as DBNull.Value, the form ADO.NET uses
                                    // for an SQL NULL parameter.
                                    cmd1.Parameters.Add(new SqlParameter(item.Key, item.Value == null ? DBNull.Value : item.Value));
                                }
                            }
                        }
                        using (SqlDataReader dr1 = cmd1.ExecuteReader())
                        {
                            while (dr1.Read())
                            {
                                Dictionary<string, object> dr = new Dictionary<string, object>();
                                for (int i = 0; i < dr1.FieldCount; ++i)
                                {
                                    dr.Add(dr1.GetName(i), dr1[i]);
                                }
                                SQLResult.Add(dr);
                            }
                            dr1.Close();
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception e)
            {
                return e.Message;
            }
            return RFIDEnvironment.CommonStatusOK;
        }

        /// <summary>
        /// Runs a command only for its effects: the reader is opened and closed at once, so any
        /// rows are discarded and no row count is reported. QueryParams may be omitted or null.
        /// </summary>
        public static string execSQL(string sqlCommand, Dictionary<string, object> QueryParams = null)
        {
            if (string.IsNullOrWhiteSpace(RFIDEnvironment.DBConnectionString)) return "Необходимо определить параметры подключения к базе данных RFID";

            try
            {
                using (SqlConnection conn = new SqlConnection(RFIDEnvironment.DBConnectionString))
                {
                    conn.Open();
                    using (SqlCommand cmd1 = new SqlCommand())
                    {
                        cmd1.Connection = conn;
                        cmd1.CommandType = CommandType.Text;
                        cmd1.CommandText = sqlCommand;
                        if (QueryParams != null)
                        {
                            if (QueryParams.Count > 0)
                            {
                                foreach (var item in QueryParams)
                                {
                                    cmd1.Parameters.Add(new SqlParameter(item.Key, item.Value == null ? DBNull.Value : item.Value));
                                }
                            }
                        }
                        using (SqlDataReader dr1 = cmd1.ExecuteReader())
                        {
                            dr1.Close();
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception e)
            {
                return e.Message;
            }
            return RFIDEnvironment.CommonStatusOK;
        }

        /// <summary>
        /// Runs a statement with ExecuteNonQuery and reports its affected-row count through
        /// UpdatedRowNum, which stays 0 when the call fails before execution. For statements that
        /// affect no rows, ADO.NET reports -1.
        /// </summary>
        public static string execNonQuerySQL(string sqlCommand, Dictionary<string, object> QueryParams, out int UpdatedRowNum, int DBQueryTimeOut=30)
        {
            UpdatedRowNum = 0;

            if (string.IsNullOrWhiteSpace(RFIDEnvironment.DBConnectionString)) return "Необходимо определить параметры подключения к базе данных RFID";

            try
            {
                using (SqlConnection conn = new SqlConnection(RFIDEnvironment.DBConnectionString))
                {
                    conn.Open();
                    using (SqlCommand cmd1 = new SqlCommand())
                    {
                        cmd1.Connection = conn;
                        cmd1.CommandType = CommandType.Text;
                        cmd1.CommandText = sqlCommand;
                        try
                        {
                            // CommandTimeout is in seconds and zero means no limit; a negative
                            // value makes the setter throw, and the 30-second default is used
                            // instead.
                            cmd1.CommandTimeout = DBQueryTimeOut;
                        }
                        catch
                        {
                            cmd1.CommandTimeout = 30;
                        }

                        if (QueryParams != null)
                        {
                            if (QueryParams.Count > 0)
                            {
                                foreach (var item in QueryParams)
                                {
                                    cmd1.Parameters.Add(new SqlParameter(item.Key, item.Value == null ? DBNull.Value : item.Value));
                                }
                            }
                        }
                        UpdatedRowNum=cmd1.ExecuteNonQuery();
                    }
                    conn.Close();
                }
            }
            catch (Exception e)
            {
                return e.Message;
            }
            return RFIDEnvironment.CommonStatusOK;
        }

        /// <summary>
        /// Выполняет процедуру актуализации данных в выбранной базе
        /// </summary>
        /// <param name="ProcName">Имя процедуры</param>
        /// <param name="DBQueryTimeOut">Величина таймаута для выполнения запроса в секундах</param>
        /// <param name="ParamList">Список параметров процедуры</param>
        public static string execSQLProcedure(string ProcName, int DBQueryTimeOut, ref List<SqlParameter> ParamList)
        {
            // Starts as the success sentinel and is only replaced when an exception is caught.
            string bbRet = RFIDEnvironment.CommonStatusOK;


            if (string.IsNullOrWhiteSpace(RFIDEnvironment.DBConnectionString)) return "Необходимо определить параметры подключения к базе данных RFID";

            try
            {
                using (SqlConnection conn = new SqlConnection(RFIDEnvironment.DBConnectionString))
                {
                    conn.Open();
                    // The command text is the procedure name, and CommandType.StoredProcedure
                    // makes the provider call it by name.
                    using (SqlCommand cmd1 = new SqlCommand(ProcName, conn))
                    {
                        cmd1.CommandType = CommandType.StoredProcedure;
                        try
                        {
                            cmd1.CommandTimeout = DBQueryTimeOut;
                        }
                        catch
                        {
                            cmd1.CommandTimeout = 30;
                        }

                        // A null list throws inside the try and comes back as error text.
                        cmd1.Parameters.AddRange(ParamList.ToArray());

                                // The reader is closed before parameters are read back, since
                                // output and return values of a procedure are only filled in once
                                // its results are consumed.
                                using (SqlDataReader dr1 = cmd1.ExecuteReader())
                                {
                                    dr1.Close();
                                }

                        // The ref list is replaced by the command's parameters, the same objects
                        // that were passed in, so output and return-value parameters carry what
                        // the procedure set. On failure this line is skipped and the list stays as
                        // passed.
                        ParamList = cmd1.Parameters.Cast<SqlParameter>().ToList();
                    }
                    conn.Close();
                }
            }
            catch (Exception e)
            {
                // The error text joins the message, the inner exception's message and the stack
                // trace, separated by blank lines, leaving out the parts that are absent.
                bbRet = e.Message + (e.InnerException == null ? "" : Environment.NewLine + Environment.NewLine + e.InnerException.Message) + (string.IsNullOrWhiteSpace(e.StackTrace) ? "" : Environment.NewLine + Environment.NewLine + e.StackTrace);
            }
            return bbRet;
        }


        /// <summary>
        /// Windows IP Helper call that resolves an IPv4 address to a hardware address, filling
        /// pMacAddr and PhyAddrLen and returning 0 on success.
        /// </summary>
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        static extern int SendARP(int DestIP, int SrcIP, byte[] pMacAddr, ref uint PhyAddrLen);

        /// <summary>
        /// Returns null when the host does not answer the ping. Otherwise it runs nbtstat -a and
        /// returns, trimmed, the first output line containing "mac address" in any letter case, as
        /// the whole line rather than the bare address.
        /// </summary>
        public static string GetMacAddress(string ipAddress)
        {
            string macAddress = string.Empty;

            // IsHostAccessible runs outside the try, so a ping failure such as an unknown host
            // name reaches the caller as an exception.
            if (!IsHostAccessible(ipAddress)) return null;

            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();
                Process proc = new Process();
                startInfo.FileName = "nbtstat";
                startInfo.RedirectStandardInput = false;
                startInfo.RedirectStandardOutput = true;
                startInfo.Arguments = "-a " + ipAddress;
                startInfo.UseShellExecute = false;
                proc = System.Diagnostics.Process.Start(startInfo);
                int index = -1;
                // The loop tests the previous line before reading the next, so the first pass
                // checks the empty start value and at least one line is always read.
                while (index == -1)
                {
                    index = macAddress.Trim().ToLower().IndexOf("mac address", 0);
                    if (index > -1)
                    {
                        break;
                    }
                    macAddress = proc.StandardOutput.ReadLine();
                }
                proc.WaitForExit();
                macAddress = macAddress.Trim();

            }
            catch (Exception err)
            {
                // After any failure the error goes to the console, and whatever line was last read
                // is returned.
                Console.WriteLine("Failed because:" + err.ToString());
            }
            return macAddress;
        }

        /// <summary>
        /// Resolves the name or address through DNS, asks Windows ARP about its first IPv4 address
        /// and formats the six bytes as lower-case colon-separated hex, such as
        /// "00:1a:2b:3c:4d:5e". Returns null when the ping gets no answer, there is no IPv4
        /// address, or SendARP fails.
        /// </summary>
        public static string GetMACAddressFromARP(string hostNameOrAddress)
        {
            if (!IsHostAccessible(hostNameOrAddress)) return null;

            IPHostEntry hostEntry = Dns.GetHostEntry(hostNameOrAddress);

            // SendARP takes an IPv4 address, so the first IPv4 address of the host is used.
            IPAddress address = hostEntry.AddressList.FirstOrDefault(item => item.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
            if (address == null)
                return null;

            byte[] macAddr = new byte[6];
            uint macAddrLen = (uint)macAddr.Length;

            // A nonzero return from SendARP is an error code, and it yields null.
            if (SendARP((int)address.Address, 0, macAddr, ref macAddrLen) != 0)
                return null;

            StringBuilder macAddressString = new StringBuilder();
            // All six bytes are printed, whatever length SendARP reports back in macAddrLen.
            for (int i = 0; i < macAddr.Length; i++)
            {
                if (macAddressString.Length > 0)
                    macAddressString.Append(":");
                macAddressString.AppendFormat("{0:x2}", macAddr[i]);
            }

            return macAddressString.ToString();
        }

        /// <summary>
        /// Запускает внешнюю программу с указанными параметрами
        /// </summary>
        /// <param name="fileName">Имя файла</param>
        /// <param name="arguments">Передаваемые параметры</param>
        /// <param name="outputData">Данные, которые были выведены</param>
        /// <returns>Статус обработки</returns>
        public static string RunBatch(string fileName, string arguments, out List<string> outputData)
        {
            // Collects output lines from the event handler; it is handed out through outputData on
            // success and on failure, so the caller always gets a list.
            List<string> retVal = new List<string>();

            try
            {
                // Standard output is redirected and decoded as Windows code page 1251, so Cyrillic
                // console text reads correctly; standard error is not captured.
                ProcessStartInfo processInfo = new ProcessStartInfo(fileName, arguments)
                {
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.GetEncoding(1251)
                };

                using (Process newProcess = new Process { StartInfo = processInfo })
                {
                    newProcess.OutputDataReceived += (sender, e) =>
                    {
                        // Blank and whitespace-only lines are dropped, so positions in outputData
                        // do not match line numbers in the program's output.
                        if (!string.IsNullOrWhiteSpace(e.Data))
                            retVal.Add(e.Data);
                    };

                    newProcess.Start();
                    newProcess.BeginOutputReadLine();
                    // The parameterless WaitForExit also waits for the asynchronous output events
                    // to finish, so retVal is complete once it returns.
                    newProcess.WaitForExit();
                    newProcess.Close();
                }

                Thread.Sleep(100);

                outputData = retVal;
            }
            catch (Exception e)
            {
                outputData = retVal;
                // The error text names the program, its arguments and the exception message. The
                // program's exit code is not examined, so a program that runs and reports failure
                // still yields the success sentinel.
                return string.Format("Обращение к внешнему модулю \"{0}\"\r\nПараметры: \"{1}\"\r\nОшибка: {2}", fileName, arguments, e.Message);
            }

            return RFIDEnvironment.CommonStatusOK;
        }

        /// <summary>
        /// Определяет имя pipe-имени для подключения к LocalDB
        /// </summary>
        /// <param name="instanseName">Имя экземпляра БД</param>
        /// <returns>Строка с именем экземпляра или pipe наименованием</returns>
        public static string GetLocalDbPipe(string instanseName)
        {
            List<string> lst = new List<string>();

            if (string.IsNullOrWhiteSpace(instanseName)) return instanseName;

            // The {LOCAL_DB} token on its own stands for the default instance name that
            // RFIDEnvironment also uses.
            if (instanseName.Trim().ToUpper() == "{LOCAL_DB}")
                instanseName = ".\\DbErfid";

            // The name is pasted into a cmd.exe command line, so names containing shell control
            // characters or line breaks are returned unchanged without running anything.
            if (instanseName.IndexOfAny(new char[] { '&', '|', '<', '>', '^', '"', '%', '\r', '\n' }) >= 0) return instanseName;

            // Any failure to run the command returns the name as given, so callers fall back to
            // using it directly.
            if (RunBatch("cmd.exe", string.Format("/c sqllocaldb info {0}", instanseName), out lst) != RFIDEnvironment.CommonStatusOK) return instanseName;

            // обработка результата
            string sLocalDbRes = lst.FirstOrDefault(item => item.Contains("np:\\\\.\\pipe\\LOCALDB"));
            // The pipe name comes from the first output line containing the LocalDB pipe prefix;
            // when no such line exists, the name as given is returned.
            if (string.IsNullOrWhiteSpace(sLocalDbRes)) return instanseName;
            // Text before the prefix, such as a label, is cut off, and the trimmed rest is
            // returned as the server name to connect to.
            return sLocalDbRes.Substring(sLocalDbRes.IndexOf("np:\\\\.\\pipe\\LOCALDB")).Trim();
        }

        /// <summary>
        /// True only for a reply with status Success within PING_TIMEOUT; other statuses give
        /// false, while exceptions from Send, for example on an unresolvable name, are not caught
        /// here.
        /// </summary>
        private static bool IsHostAccessible(string hostNameOrAddress)
        {
            using (Ping ping = new Ping())
            {
                PingReply reply = ping.Send(hostNameOrAddress, PING_TIMEOUT); // 1 second timeOut

                return (reply.Status == IPStatus.Success);
            }
        }




        /// <summary>
        /// Picks four settings out of a connection string into a dictionary keyed by
        /// DbConnectionStringElement: data source, initial catalog, user id and password. Keys
        /// match regardless of case and surrounding spaces, and other keys such as Server are
        /// ignored. "Data Source=srv;Initial Catalog=db;Password=a=b" gives DBServer srv, DBName
        /// db, DBPassword a=b.
        /// </summary>
        public static Dictionary<DbConnectionStringElement, string> ParseDbConnectionString(string dbConnectionString)
        {
            Dictionary<DbConnectionStringElement, string> retVal = new Dictionary<DbConnectionStringElement, string>();

            // A null string throws here, since nothing checks it first.
            string[] allElements = dbConnectionString.Split(';');
            if (allElements.Length > 0)
            {
                foreach (var item in allElements)
                {
                    // Only the first '=' separates the key, so a value may contain '='.
                    string[] param = item.Split(new char[] { '=' }, 2);
                    // Parts without '=', such as the empty tail after a final ';', are skipped.
                    if (param.Length <= 1) continue;

                    string curKey = param[0];
                    if (string.IsNullOrWhiteSpace(curKey)) continue;

                    // Only the value is trimmed for storage; the key is trimmed just for matching.
                    string curName = param[1].Trim();
                    switch (curKey.ToLower().Trim())
                    {
                        case "data source":

                            // Dictionary.Add throws if the same recognised key appears twice in
                            // the string, and nothing in this method catches it.
                            retVal.Add(DbConnectionStringElement.DBServer, curName);
                            break;
                        case "initial catalog":
                            retVal.Add(DbConnectionStringElement.DBName, curName);
                            break;
                        case "user id":
                            retVal.Add(DbConnectionStringElement.DBUser, curName);
                            break;
                        case "password":
                            retVal.Add(DbConnectionStringElement.DBPassword, curName);
                            break;
                    }
                }
            }

            return retVal;
        }
    }
}
