/*
 * Loads, saves and queries an ERFIDConfig tree of TagParameter groups and ValueParameter entries
 * through XmlSerializer. The constructors fill ConfigurationObject from an XML string or file
 * using the static Deserialize overloads, which report failures in a status string. The
 * constructors then turn a non-empty status into an exception. Serialize and Save write the tree
 * back as tab-indented UTF-8 XML, and Save uses the path kept in FileName. GetItems walks a list
 * of names down the tree and skips inactive nodes; GetParameters, GetValues and the typed
 * GetSingleValue overloads filter and convert its result, while SetValue edits the same tree in
 * place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace RFIDTools
{
namespace XMLConfig
{
    
    /// <summary>
    /// Holds one configuration tree and the path it came from. The constructors and
    /// ClearConfigurationObject replace the whole tree, while SetValue changes it in place.
    /// </summary>
    public class XMLConfigParameters
    {
        
        /// <summary>
        /// Hidden from the debugger so the variables window shows the ConfigurationObject and
        /// FileName properties instead of their backing fields.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ERFIDConfig _configurationObject;    
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _fileName;        

        /// <summary>
        /// May be null after the string or file constructor gets empty input. Serialize, Save and
        /// GetItems check for that, but SetValue needs a non-null tree.
        /// </summary>
        public ERFIDConfig ConfigurationObject
        {
            get { return _configurationObject; }
            set { _configurationObject = value; }
        }

        /// <summary>
        /// The target path for Save. Only the file constructor sets it; otherwise it stays null
        /// until assigned, and Save then returns false.
        /// </summary>
        public string FileName
        {
            get { return _fileName; }
            set { _fileName = value; }
        }
        
        /// <summary>
        /// Конструктор по умолчанию
        /// </summary>
        public XMLConfigParameters()
        {            
            // Starts from an empty tree with no file, so SetValue can build parameters and
            // Serialize can produce XML right away.
            ConfigurationObject = new ERFIDConfig();
            FileName = null;
        }
        
        /// <summary>
        /// Конструктор по данным
        /// </summary>
        public XMLConfigParameters(string XMLSource)
        {
            string strStatus = "";
            // Cleared first, so blank input leaves the tree null rather than empty.
            ConfigurationObject = null;

            if (string.IsNullOrWhiteSpace(XMLSource)) return;

            // Deserialize reports errors through strStatus instead of throwing.
            ConfigurationObject = Deserialize(XMLSource,out strStatus);

            // A null result with an empty status leaves an empty ERFIDConfig. A null result with a
            // status message raises an exception carrying that status, so malformed XML makes
            // construction fail.
            if (ConfigurationObject == null)
            {
                ConfigurationObject = new ERFIDConfig();
                if (!string.IsNullOrWhiteSpace(strStatus))
                    throw new Exception("Deserialize as \"ERFIDConfig\" Exception:" + Environment.NewLine + strStatus);
            }

            
        }
            
        /// <summary>
        /// Конструктор по файлу
        /// </summary>
        public XMLConfigParameters(FileInfo XMLSource)
        {
            string strStatus = "";
            ConfigurationObject = null;
            if (XMLSource == null) return; 

            // Recorded before reading, so it is set even when the read fails, and a later Save
            // writes back to this same path.
            FileName = XMLSource.FullName;

            try
            {
                // Exceptions from opening the file, such as a missing file or denied access, are
                // caught below and turned into status text.
                FileStream fStream = XMLSource.Open(FileMode.Open, FileAccess.Read);                

                ConfigurationObject = Deserialize(fStream, out strStatus);

                fStream.Close();
                                
            }
            catch (Exception e)
            {
                // The status text joins the message, the inner exception's message and the stack
                // trace on separate lines; both Deserialize overloads use the same format.
                strStatus = e.Message + (e.InnerException == null ? "" : Environment.NewLine + e.InnerException.Message) + (e.StackTrace == null ? "" : Environment.NewLine + "StackTrace:" + Environment.NewLine + e.StackTrace);
            }

            // Same rule as the string constructor: any failure with a status becomes an exception,
            // including open errors caught above.
            if (ConfigurationObject == null)
            {
                ConfigurationObject = new ERFIDConfig();
                if (!string.IsNullOrWhiteSpace(strStatus))
                    throw new Exception("Deserialize as \"ERFIDConfig\" Exception:" + Environment.NewLine + strStatus);
            }
        }

        /// <summary>
        /// Десериализация
        /// </summary>
        public static ERFIDConfig Deserialize(String XMLSource,out String Status)
        {
            Status = "";
            ERFIDConfig c = null;

            if (string.IsNullOrWhiteSpace(XMLSource))
            {
                Status = "Данные отсутсвуют";
                return c;
            }

            
            MemoryStream mStream = null;
            
            
            try
            {

                mStream = new MemoryStream();


                // The StreamWriter is not disposed here, because disposing a StreamWriter also
                // closes the stream it wraps.
                var writer = new StreamWriter(mStream);

                


                writer.Write(XMLSource);

                // Pushes the buffered characters into mStream; without this the stream could still
                // be empty when it is read.
                writer.Flush();

                // Rewound so the deserializer starts at the first byte; the Stream overload
                // rewinds again.
                mStream.Position = 0;

                
            }
            catch (Exception e)
            {
                Status = e.Message + (e.InnerException == null ? "" : Environment.NewLine + e.InnerException.Message) + (e.StackTrace == null ? "" : Environment.NewLine + "StackTrace:" + Environment.NewLine + e.StackTrace);
                return null;
            }
            
            
            // Status is passed straight through, so on failure the caller sees the Stream
            // overload's message.
            c = Deserialize(mStream, out Status);

            try
            {
                // Close errors are ignored, so they cannot replace a result that has already been
                // computed.
                mStream.Close(); 
            }
            catch
            { }

            return c;
        }

        /// <summary>
        /// Десериализация
        /// </summary>
        public static ERFIDConfig Deserialize(Stream XMLSource, out String Status)
        {
            Status = "";
            Object o = null;
            
            if (XMLSource == null)
            {
                Status = "Данные отсутсвуют";
                return o as ERFIDConfig;
            }

            XmlSerializer xmlSerializer = new XmlSerializer(typeof(ERFIDConfig));
            
            try
            {
                // A stream that cannot be read returns null with a status message. Setting
                // Position needs a seekable stream; a non-seekable one throws
                // NotSupportedException, which the catch turns into status text.
                if (XMLSource.CanRead)
                {
                    XMLSource.Position = 0;

                    // XmlSerializer throws InvalidOperationException on malformed XML or an
                    // unexpected root element. The catch keeps that message and the inner
                    // exception's detail.
                    o = xmlSerializer.Deserialize(XMLSource);
                }
                else
                {
                    Status = "Не удалось прочитать данные";
                    return o as ERFIDConfig;
                }
                
                

            }
            catch (Exception e)
            {
                Status = e.Message + (e.InnerException == null ? "" : Environment.NewLine + e.InnerException.Message) + (e.StackTrace == null ? "" : Environment.NewLine + "StackTrace:" + Environment.NewLine + e.StackTrace);
                return null;
            }

            // The as cast gives null instead of an exception if the result is not an ERFIDConfig.
            return o as ERFIDConfig;

        }

        /// <summary>
        /// Сериализация
        /// </summary>
        public string Serialize()
        {
            string strXMLData = string.Empty;
            if (ConfigurationObject == null) return "";

            try
            {

                // Built from the runtime type, so a subclass assigned to ConfigurationObject is
                // written as that type.
                var xmlSerializer = new XmlSerializer(ConfigurationObject.GetType());

                var xmlWriterSettings = new XmlWriterSettings();

                // With a TextWriter target, the XML declaration takes its encoding from the writer
                // rather than from this setting, which is why StringWriterUtf8 is used below.
                xmlWriterSettings.Encoding = Encoding.UTF8;

                xmlWriterSettings.Indent = true;
                xmlWriterSettings.IndentChars = "\t";
                xmlWriterSettings.NewLineChars = System.Environment.NewLine;
                xmlWriterSettings.ConformanceLevel = ConformanceLevel.Document;
                
                using (var stringWriter = new StringWriterUtf8())
                {
                    // The serializer gets an empty XmlSerializerNamespaces, which drops the
                    // default xsi and xsd declarations from the root element.
                    var xmlWriter = XmlWriter.Create(stringWriter, xmlWriterSettings);

                    // A serialization error gives null.
                    xmlSerializer.Serialize(xmlWriter, ConfigurationObject, new XmlSerializerNamespaces()); 

                    // Closing the XmlWriter flushes its buffer into stringWriter; calling ToString
                    // before this could return truncated text.
                    xmlWriter.Close();

                    strXMLData = stringWriter.ToString();
                }

                return strXMLData;
            }
            catch
            { return null; }

        }    

        /// <summary>
        /// Сериализация
        /// </summary>
        public Boolean Serialize(System.IO.FileInfo FileOutput)
        {
            Boolean bResult = ConfigurationObject != null;

            if (!bResult) bResult = false; 
            else if (FileOutput == null) bResult = false;
            else
            {

                try
                {

                    var xmlSerializer = new XmlSerializer(ConfigurationObject.GetType());                         

                    var xmlWriterSettings = new XmlWriterSettings();

                    xmlWriterSettings.Encoding = Encoding.UTF8;

                    xmlWriterSettings.Indent = true;
                    xmlWriterSettings.IndentChars = "\t";
                    xmlWriterSettings.NewLineChars = System.Environment.NewLine;
                    xmlWriterSettings.ConformanceLevel = ConformanceLevel.Document;

                    // Creates the file at FullName or truncates an existing one. Here the writer
                    // encodes directly to the file, so the declaration says UTF-8.
                    XmlWriter xmlWriter = XmlWriter.Create(FileOutput.FullName, xmlWriterSettings);

                    // A serialization error closes the writer and gives false.
                    try
                    {
                        xmlSerializer.Serialize(xmlWriter, ConfigurationObject, new XmlSerializerNamespaces()); 
                    }
                    finally { xmlWriter.Close(); }

                }
                catch
                {
                    return false;
                }

                bResult = true;
            }

            return bResult;
        }

        /// <summary>
        /// Сохранить
        /// </summary>  
        /// <returns>true when the file was written</returns>
        public Boolean Save()
        {
            // FileName comes from the file constructor or the property; without it there is no
            // target to save to.
            if (string.IsNullOrWhiteSpace(FileName)) return false; 
            if (ConfigurationObject == null) return false;

            FileInfo flInfo = new FileInfo(FileName);

            // When FileName came from the file constructor, this overwrites the file that was
            // loaded.
            return Serialize(flInfo);
            
        }
        
        /// <summary>
        /// Получить коллекцию параметров(объекты)
        /// </summary>
        public List<object> GetItems(TagParameter root, List<string> TagHierarchy)
        {
            List<object> ListItems = new List<object>();

            List<object> Result = new List<object>();

            // Returns empty whenever the tree has no top-level Parameter array, even if root is
            // given.
            if (ConfigurationObject == null) return ListItems; 
            if (ConfigurationObject.Parameter == null) return ListItems;
                        
            if (root != null)
            {
                if (root.Items != null)
                    ListItems.AddRange(root.Items.ToList());
            }
            else
            {
                if (ConfigurationObject.Parameter != null)
                    ListItems.AddRange(ConfigurationObject.Parameter.ToList());
            }
            
            // These early returns give back the unfiltered starting list, not Result, so a null or
            // empty path yields all starting items.
            if (ListItems.Count == 0) return ListItems;
            if (TagHierarchy == null) return ListItems;
            if (TagHierarchy.Count == 0) return ListItems;
            
            List<String> TagFormat = new List<string>();

            Boolean IsFind = false;

            // Each pass scans the current list for TagHierarchy[i]. The foreach keeps going
            // through the list it started with even after ListItems is reassigned inside it, so
            // when several groups share a name, the last one with Items supplies the next level.
            for (int i = 0; i < TagHierarchy.Count; i++)
            {
                IsFind = false;
                foreach (object item in ListItems)
                {
                    if (item == null) continue;

                    if (item is TagParameter)
                    {
                        if ((item as TagParameter).Name != TagHierarchy[i]) continue; 

                        // An item counts as inactive only when ActiveSpecified is true and Active
                        // is false; an item with no Active setting is treated as active.
                        if ((item as TagParameter).ActiveSpecified && !((item as TagParameter).Active)) continue;

                        // A matching group with no Items is found only at the last path level;
                        // above it the walk stops and the result stays empty.
                        if ((item as TagParameter).Items != null)
                        {
                            ListItems = (item as TagParameter).Items.ToList();
                            IsFind = true;
                        }
                        else if (i == TagHierarchy.Count - 1) IsFind = true;
                    }
                    else
                    {
                        // Items that are not TagParameter are read as ValueParameter. A matching
                        // value above the last level sets IsFind without changing ListItems, so
                        // the next name is looked up in the same list.
                        if ((item as ValueParameter).Name != TagHierarchy[i]) continue;

                        if ((item is ValueParameter) && ((item as ValueParameter).ActiveSpecified && !((item as ValueParameter).Active))) continue;
                   
                        IsFind = true;
                    }                  

                    if (IsFind)
                    {
                        // Only the last level adds to Result, so every matching item there, groups
                        // and values alike, is returned in list order.
                        if (i == TagHierarchy.Count - 1)
                        {
                            Result.Add(item);
                            IsFind = true;    
                        }
                    }
                }
                // A level with no match stops the walk, and Result stays empty.
                if (!IsFind)
                {
                    break;
                }
            }

            return Result;
            
        }

        /// <summary>
        /// Получить коллекцию параметров(TagParameter)
        /// </summary>
        public List<TagParameter> GetParameters(TagParameter root, List<string> TagHierarchy)
        {
            List<TagParameter> ListParameter = new List<TagParameter>();

            List<object> ListItems = GetItems(root, TagHierarchy);

            if (ListItems.Count == 0) return ListParameter;

            foreach (object item in ListItems)
            {
                if (item == null) continue;
                if (item is TagParameter)
                    ListParameter.Add(item as TagParameter);
            }
            

            return ListParameter;
            
        }

        /// <summary>
        /// Получить коллекцию параметров(ValueParameter)
        /// </summary>
        public List<ValueParameter> GetValues(TagParameter root, List<string> TagHierarchy)
        {
            List<ValueParameter> ListParameter = new List<ValueParameter>();

            List<object> ListItems = GetItems(root, TagHierarchy);

            if (ListItems.Count == 0) return ListParameter;

            foreach (object item in ListItems)
            {
                if (item == null) continue;
                if (item is ValueParameter)
                    ListParameter.Add(item as ValueParameter);
            }


            return ListParameter;

        }
        
        /// <summary>
        /// Установка значений параметров
        /// </summary>
        public void SetValue(List<string> TagHierarchy, ValueParameter ValParam, Boolean IsSingle)
        {

            TagParameter tParent = null;
            TagParameter tParam = null;
            List<Object> ListChild = null;
            List<TagParameter> ListChildParameter = null;

            if (TagHierarchy == null) return;
            if (TagHierarchy.Count == 0) return;            

            for (int i = 0; i < TagHierarchy.Count; i++)
            {
                // Each level asks GetParameters for a one-name path under tParent, so only the
                // direct children of the current group are searched. An inactive group of that
                // name is skipped, and a new sibling with the same name is created beside it.
                tParam = GetParameters(tParent, Enumerable.Range(i, 1).Select(item => TagHierarchy[item]).ToList()).Where(param => param.Name == TagHierarchy[i]).FirstOrDefault();                

                if (tParam == null)
                {
                    tParam = new TagParameter() { Name = TagHierarchy[i] };

                    if (tParent == null)
                    {
                        // Parameter and Items are arrays, so adding a child means copying to a
                        // list, appending and storing a new array.
                        if (ConfigurationObject.Parameter == null) ConfigurationObject.Parameter = new TagParameter[0];

                        ListChildParameter = ConfigurationObject.Parameter.ToList();
                        ListChildParameter.Add(tParam);
                        ConfigurationObject.Parameter = ListChildParameter.ToArray();
                    }
                    else
                    {
                        if (tParent.Items == null) tParent.Items = new object[0];

                        ListChild = tParent.Items.ToList();
                        ListChild.Add(tParam);

                        tParent.Items = ListChild.ToArray();
                    }
                }

                tParent = tParam;
               
            }


            if (tParent != null)
            {
                if (tParent.Items == null) ListChild = new List<Object>();
                else ListChild = tParent.Items.ToList();
            
                if (IsSingle)
                {
                    Boolean IsFind = true;

                    // Removing from ListChild inside its foreach would break the enumerator, so
                    // each removal leaves the loop and the scan restarts until a full pass finds
                    // no match. For example, children [x=1, group G, x=2] with ValParam x become
                    // [G, x new].
                    while (IsFind)
                    {
                        IsFind = false;

                        foreach (Object item in ListChild)
                        {
                            if (item == null) continue;

                            if (item is ValueParameter)
                            {
                                if ((item as ValueParameter).Name == ValParam.Name)
                                {
                                    ListChild.Remove(item);
                                    IsFind = true;
                                    break;
                                }
                            }
                        }
                    }

                    
                }

                // The new value always goes to the end of the group's Items, after any groups and
                // other values.
                ListChild.Add(ValParam);
                tParent.Items = ListChild.ToArray();
            }
        }

        /// <summary>
        /// Поиск очередного значения в последовательности
        /// </summary>
        private ValueParameter GetSingleValue(TagParameter root, List<string> FullPath)
        {
            var Result = default(ValueParameter);

            if (FullPath == null) return Result;
            if (FullPath.Count == 0) return Result;

            List<ValueParameter> ListVals = GetValues(root, FullPath);

            if (ListVals.Count == 0) return Result;

            // GetValues already matches the last name, so this picks the first such value in list
            // order.
            Result = ListVals.FirstOrDefault(item => item.Name == FullPath[FullPath.Count - 1]);

            return Result;
        }

        /// <summary>
        /// Получить значение типа string
        /// </summary>
        public string GetSingleValue(TagParameter root, List<string> FullPath, String Default)
        {
            ValueParameter val = GetSingleValue(root, FullPath);

            if (val == null) return Default;

            return val.Value;
            
        }

        /// <summary>
        /// Получить значение типа Boolean
        /// </summary>
        public Boolean GetSingleValue(TagParameter root, List<string> FullPath, Boolean Default)
        {
            ValueParameter val = GetSingleValue(root, FullPath);
            Boolean Result;

            if (val == null) Result = Default;
            else
            {
                try
                {
                    // Convert.ToBoolean accepts "True" or "False" in any case and ignores
                    // surrounding spaces. Text such as "1" or "yes" throws FormatException and
                    // yields Default, while a null Value gives false.
                    Result = Convert.ToBoolean(val.Value);
                }
                catch
                {
                    Result = Default;
                }
            }

            return Result;

        }

        /// <summary>
        /// Получить значение типа Int32
        /// </summary>
        public Int32 GetSingleValue(TagParameter root, List<string> FullPath, Int32 Default)
        {
            ValueParameter val = GetSingleValue(root, FullPath);
            Int32 Result;

            if (val == null) Result = Default;
            else
            {
                try
                {
                    // Parsed with the current culture. A null Value gives 0, while "abc", or
                    // "3000000000" (above Int32.MaxValue), throws and yields Default.
                    Result = Convert.ToInt32(val.Value);
                }
                catch
                {
                    Result = Default;
                }
            }

            return Result;

        }

        /// <summary>
        /// Получить значение типа decimal
        /// </summary>
        public decimal GetSingleValue(TagParameter root, List<string> FullPath, decimal Default)
        {
            ValueParameter val = GetSingleValue(root, FullPath);
            decimal Result;

            if (val == null) Result = Default;
            else
            {
                try
                {
                    // Parsed with the current culture's separators, so the same text can give a
                    // different number, or Default, under other regional settings; a null Value
                    // gives 0.
                    Result = Convert.ToDecimal(val.Value);
                }
                catch
                {
                    Result = Default;
                }
            }

            return Result;

        }

        /// <summary>
        /// Replaces the tree with an empty one but keeps FileName, so a following Save writes an
        /// empty configuration over the loaded file.
        /// </summary>
        public void ClearConfigurationObject()
        {
            ConfigurationObject = new ERFIDConfig();
        }

        /// <summary>
        /// StringWriter reports UTF-16 by default, which would put utf-16 in the XML declaration;
        /// overriding Encoding makes Serialize() declare UTF-8.
        /// </summary>
        protected class StringWriterUtf8 : StringWriter
        {
            public override Encoding Encoding
            {
                get { return Encoding.UTF8; }
            }
        };


    }

}
}
