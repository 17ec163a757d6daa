/*
 * Checks product codes and GLNs against a license file named license.key, which sits in the
 * directory of the running assembly. CheckLicense verifies the file's RSA signature and returns
 * the signed text. Both IsValidUse overloads split that text into NUL-separated key/value pairs
 * and match the caller's code against the '@'-separated ClientCompanyPrefix and ClientGLN values.
 * GetOrganizationFromLicense and IsGtinOwner use the list overload to find the licensed prefix
 * that a product code starts with. IsGtinOwner shows an error message when no licensed prefix
 * matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Collections;
using System.Security.Cryptography;

namespace LabelArm.License
{
    internal static class Checker
    {
        const char licDelimeter = ',';

        /// <summary>
        /// Returns true when serial starts with any company prefix, or else with any GLN, and sets
        /// organization to the entry that matched. Prefixes are tried first, so a serial that
        /// matches both reports the prefix.
        /// </summary>
        public static bool IsValidUse(string serial, ref string organization)
        {
            Hashtable licAttributes = new Hashtable();
            // GetDirectoryName on the CodeBase URI leaves the scheme in front of the local
            // directory, and Substring(6) cuts those first six characters off to get a file path.
            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase) + @"\license.key";
            path = path.Substring(6);

            if (File.Exists(path))
            {
                string licRes = CheckLicense(LicenseKey, path);

                // Both failure texts from CheckLicense, for a bad file layout and for a bad
                // signature, contain this substring, so this one check rejects either case.
                if (licRes.Contains("is not valid"))
                {
                    return false;
                }

                // The signed text alternates keys and values separated by NUL, so "A\0x\0B\0y"
                // becomes the pairs A→x and B→y.
                string[] lst = licRes.Split('\0');

                if (lst != null && lst.Length > 0)
                {
                    for (int i = 0; i < lst.Length; i++)
                    {
                        // The index moves two steps per pass: once for the key and once through
                        // ++i for its value.
                        licAttributes.Add(lst[i], lst[++i]);
                    }

                    string curPrefix = licAttributes["ClientCompanyPrefix"].ToString();
                    // '@' separates alternatives; a value of "111@222" gives two prefixes, and
                    // each is tried with StartsWith.
                    string[] companyPrefixes = curPrefix.Split('@');

                    for (int i = 0; i < companyPrefixes.Length; i++)
                    {
                        if (serial.StartsWith(companyPrefixes[i]))
                        {
                            organization = companyPrefixes[i];
                            return true;
                        }
                    }

                    string curGLN = licAttributes["ClientGLN"].ToString();
                    string[] curGLNs = curGLN.Split('@');

                    for (int i = 0; i < curGLNs.Length; i++)
                    {
                        if (serial.StartsWith(curGLNs[i]))
                        {
                            organization = curGLNs[i];
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Succeeds when serial equals a ClientGLN entry exactly or starts with a company prefix
        /// entry, and at least one organization was collected. Any exception makes the result
        /// false.
        /// </summary>
        public static bool IsValidUse(string serial, ref List<string> organizations)
        {
            try
            {
                // Cleared first so the caller's list holds only prefixes from this call and stays
                // empty on the early returns before any are added.
                organizations.Clear();

                Hashtable licAttributes = new Hashtable();
                string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase) + @"\license.key";
                path = path.Substring(6);

                if (File.Exists(path))
                {
                    string licRes = CheckLicense(LicenseKey, path);

                    if (licRes.Contains("is not valid"))
                    {
                        return false;
                    }

                    string[] lst = licRes.Split('\0');

                    if (lst != null && lst.Length > 0)
                    {
                        for (int i = 0; i < lst.Length; i++)
                        {
                            licAttributes.Add(lst[i], lst[++i]);
                        }

                        string curGLN = licAttributes["ClientGLN"].ToString();
                        // A blank ClientGLN field rejects the license outright, and the same holds
                        // for ClientCompanyPrefix below.
                        if (string.IsNullOrWhiteSpace(curGLN)) return false;

                        string[] curGLNs = curGLN.Split('@');
                        bool fGLNFound = false;

                        foreach (string code in curGLNs)
                        {
                            if (code.Equals(serial)) { fGLNFound = true; break; }
                        }

                        string curPrefix = licAttributes["ClientCompanyPrefix"].ToString();
                        if (string.IsNullOrWhiteSpace(curPrefix)) return false;

                        string[] companyPrefixes = curPrefix.Split('@');

                        foreach (string prefixes in companyPrefixes)
                        {
                            // A prefix match sets the same flag as an exact GLN match.
                            if (serial.StartsWith(prefixes))
                                fGLNFound = true;

                            if (!string.IsNullOrWhiteSpace(prefixes))
                            {
                                // Each '@' group may hold ','-separated prefixes:
                                // "46001,46002@47000" adds 46001, 46002 and 47000.
                                string[] cPrefixes = prefixes.Split(',');
                                organizations.AddRange(cPrefixes);
                            }
                        }

                        if (fGLNFound && organizations.Count > 0)
                            return true;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// The license file must have exactly two lines, a Base64 payload and a Base64 signature;
        /// any other line count leaves the "license file is not valid" result. With a valid SHA1
        /// signature the payload is returned as UTF-8 text.
        /// </summary>
        static string CheckLicense(byte[] pubKey, string fullPathToLicenseFile)
        {
            string result = "license file is not valid";

            byte[] key = new byte[pubKey.Length];
            Array.Copy(pubKey, key, key.Length);

            using (RSACryptoServiceProvider provider = new RSACryptoServiceProvider())
            {
                provider.ImportCspBlob(key);
                List<string> data = new List<string>();
                using (StreamReader licenseReader = new StreamReader(fullPathToLicenseFile))
                {
                    string curLine;
                    while ((curLine = licenseReader.ReadLine()) != null)
                    {
                        data.Add(curLine);
                    }
                }

                if (data.Count == 2)
                {
                    byte[] licenseData = Convert.FromBase64String(data[0]);

                    result = provider.VerifyData(
                                                    licenseData,
                                                    new SHA1CryptoServiceProvider(),
                                                    Convert.FromBase64String(data[1]))
                                                     ? System.Text.Encoding.UTF8.GetString(licenseData, 0, licenseData.Length)
                                                     : "license signature is not valid";
                }
            }
            return result;
        }

        /// <summary>
        /// Decodes the embedded Base64 key blob on each read, so every caller gets a new array.
        /// </summary>
        internal static byte[] LicenseKey
        {
            get
            {
                byte[] resPublicKey = Convert.FromBase64String(@"LICENSE_KEY_BLOB_PLACEHOLDER");
                return resPublicKey;
            }
        }

        /// <summary>
        /// Returns the first licensed organization prefix that curAssort starts with. Returns null
        /// when the license check for gln fails or no prefix matches.
        /// </summary>
        public static string GetOrganizationFromLicense(string curAssort, string gln)
        {
            string res = null;
            List<string> organizations = new List<string>();
            if (IsValidUse(gln, ref organizations))
            {
                if (organizations.Any(x => curAssort.StartsWith(x)))
                    res = organizations.First(x => curAssort.StartsWith(x));
            }

            return res;
        }

        /// <summary>
        /// Sets orgLic to the matching prefix. When there is none, it shows the "GTIN not allowed"
        /// error and returns false, which callers use to refuse writing the tag.
        /// </summary>
        public static bool IsGtinOwner(string curAssort, string gln, ref string orgLic)
        {
            orgLic = GetOrganizationFromLicense(curAssort, gln);

            if (string.IsNullOrWhiteSpace(orgLic))
            {
                Message.Show("Запись метки запрещена. Код товара (gtin) не разрешен в лицензии", AlarmStatus.Error);
                return false;
            }

            return true;
        }
    }
}
