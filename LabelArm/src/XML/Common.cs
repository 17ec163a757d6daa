/*
 * Deserializes an XML file into an object and returns it untyped. The one-argument overload always
 * uses MELMERO.nalog.kiz.query, while the two-argument overload takes the type from the caller.
 * Both open the file read-only, and their catch simply rethrows, so errors reach the caller.
 * KIZ2.GetOldFileData catches them.
 */
using System;
using System.Xml.Serialization;
using System.IO;


namespace LabelArm.XML
{
    public static class Common
    {
        /// <summary>
        /// Чтение из файла
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static object LoadFromFile(string fileName)
        {
            try
            {
                using (FileStream sr = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    using (var str = new StreamReader(sr))
                    {
                        var serializer = new XmlSerializer(typeof(MELMERO.nalog.kiz.query));
                        return serializer.Deserialize(str);
                    }
                }
            }
            catch
            {
                throw;
            }
        }

        public static object LoadFromFile(string fileName, Type type)
        {
            try
            {
                using (FileStream sr = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    using (var str = new StreamReader(sr))
                    {
                        var serializer = new XmlSerializer(type);
                        // XmlSerializer throws InvalidOperationException when the file's root does
                        // not match the given type.
                        return serializer.Deserialize(str);
                    }
                }
            }
            catch
            {
                throw;
            }
        }

    }

}
