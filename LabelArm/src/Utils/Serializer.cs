using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace LabelArm.Utils
{
    /// <summary>
    /// Serializes objects to indented UTF-8 XML text with no namespace declarations.
    /// </summary>
    public static class Serializer
    {
        /// <summary>
        /// Сериализация объекта в строку
        /// </summary>
        /// <param name="SerializedObject"></param>
        /// <returns></returns>
        public static String SerializeToString(Object SerializedObject)
        {
            String szXMLString = String.Empty; 
            // A null object gives an empty string instead of an exception. A serialization
            // failure reaches the caller as an exception.
            if (SerializedObject == null) return "";
            //создаем объект который будет управлять пространствами имен
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            //добавляем в него новое выражение с пустыми выражениями
            ns.Add("", "");
            XmlSerializer xmlSer = new XmlSerializer(SerializedObject.GetType());

            XmlWriterSettings settings = new XmlWriterSettings();

            settings.Encoding = Encoding.UTF8;
            settings.Indent = true;
            settings.IndentChars = "\t";
            settings.NewLineChars = Environment.NewLine;
            settings.ConformanceLevel = ConformanceLevel.Document;
            settings.NamespaceHandling = NamespaceHandling.OmitDuplicates;


            //создаем поток. Хотя мы его и назвали StringWriter, 
            //но в принципе это просто класс с помощью которого можно создать поток в памяти
  
           
                using (StringWriter streamWriter = new StringWriterUtf8())
                {
                    //создаем объект записи в поток 
                    XmlWriter xmlTextWriter = XmlWriter.Create(streamWriter, settings);

                    //уходит на запись в поток с пространствами имен
                    xmlSer.Serialize(xmlTextWriter, SerializedObject, ns);
                xmlTextWriter.Close();
                //вытягиваем готовый результат
                szXMLString = streamWriter.ToString();
            };

            return szXMLString;
        }



    }




    /// <summary>
    /// StringWriter reports UTF-16 by default, and XmlWriter copies that into the declaration. This
    /// override makes the declaration say UTF-8.
    /// </summary>
    class StringWriterUtf8 : StringWriter
    {
        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }
    }



}
