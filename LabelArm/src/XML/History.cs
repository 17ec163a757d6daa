/*
 * Keeps an in-memory map from TID to tag record, persisted as a list in HistoryData.xml under the
 * configured working path. ReadHistoryTag loads the file and replaces the map. AddHistoryTag
 * writes the full map back, and GetNewTag builds a record for a read tag, carrying over stored
 * fields. KIZ2.UnloadNalogFile updates entries and then calls AddHistoryTag.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace LabelArm.XML
{
    public static class History
    {
      
        /// <summary>
        /// Shared static map keyed by TID; the file holds only its values, so keys are rebuilt from
        /// each record's TID when loading.
        /// </summary>
        public static ConcurrentDictionary<string, MessageTagData> historyTags = new ConcurrentDictionary<string, MessageTagData>();

        internal static void AddHistoryTag()
        {
            string fileName = System.IO.Path.Combine(MainWindow.config.WorkingPath, "HistoryData.xml");
            var serializer = new XmlSerializer(typeof(List<MessageTagData>));

            // StreamWriter replaces the file each time with a full snapshot of the map.
            using (TextWriter tw = new StreamWriter(fileName))
            {
                serializer.Serialize(tw, historyTags.Values.ToList());
                tw.Close();
            }
        }

        internal static MessageTagData GetNewTag(ERFID.CommunicationClient.Interfaces.RFIDMessageTagData tag, AppStatus appStatus, string tid)
        {
            MessageTagData tagData = new MessageTagData(tag) { Time = DateTime.Now, Status = TagStatus.New, TID = tid };

            // In Marking mode, stored time and status are carried over only for tags already Sent;
            // any other stored status starts again as New.
            if (appStatus == AppStatus.Marking)
            {
                if (historyTags.ContainsKey(tid) && historyTags[tid].Status == TagStatus.Sent)
                {
                    tagData.Time = historyTags[tid].Time;
                    tagData.Status = historyTags[tid].Status;
                }
            }
            else
            {
                // Outside Marking mode, any stored time and status are kept.
                if (historyTags.ContainsKey(tid))
                {
                    tagData.Time = historyTags[tid].Time;
                    tagData.Status = historyTags[tid].Status;
                }
            }
            
            // KIZ, Price and Comment are copied whenever the TID is known, whatever the mode.
            if(historyTags.ContainsKey(tid))
            {
                tagData.KIZ = historyTags[tid].KIZ;
                tagData.Price = historyTags[tid].Price;
                tagData.Comment = historyTags[tid].Comment;
            }

            return tagData;
        }

        internal static void ReadHistoryTag()
        {
            string fileName = System.IO.Path.Combine(MainWindow.config.WorkingPath, "HistoryData.xml");
            // A missing file leaves the current map unchanged.
            if (!System.IO.File.Exists(fileName)) return;

            List<MessageTagData> data = new List<MessageTagData>();

            using (FileStream fStream = new FileStream(fileName, FileMode.Open))
            {
                XmlReader reader = XmlReader.Create(fStream);
                XmlSerializer ser = new XmlSerializer(typeof(List<MessageTagData>));
                object obj = ser.Deserialize(reader);
                reader.Close(); ser = null;
                data = obj as List<MessageTagData>;

            };

            // Clearing and then calling TryAdd means that when the file repeats a TID, the first
            // record wins.
            historyTags.Clear();

            foreach (MessageTagData msg in data)
            {
                historyTags.TryAdd(msg.TID, msg);
            };
            
        }

        

    }
}
