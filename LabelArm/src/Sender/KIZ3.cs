/*
 * Builds an IndividualizationKiz XML report from the given tag data and saves it through a
 * save-file dialog. When the chosen file already holds a report with the same participant INN, the
 * user may merge into it; otherwise the user may overwrite it. Missing KIZ codes are asked for
 * before the report is built. After a successful write, every tag is marked Sent and the history
 * is saved.
 */
using LabelArm.RFID;
using LabelArm.Utils;
using LabelArm.XML;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace LabelArm.Sender
{
    internal static class KIZ3
    {

        /// <summary>
        /// Returns null when the file cannot be loaded, is not an IndividualizationKiz, has an
        /// empty product list or throws. The caller then offers an overwrite instead of a merge.
        /// </summary>
        internal static IndividualizationKiz GetOldFileData(string path)
        {
            try
            {
                object res = XML.Common.LoadFromFile(path, typeof(IndividualizationKiz));
                if (res == null) return null;

                IndividualizationKiz old = (IndividualizationKiz)res;

                if (old.Products_List.Count == 0)
                {
                    return null;
                }

                return old;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns true only when a file was written; false for empty input, a cancelled dialog or
        /// a declined overwrite or merge prompt.
        /// </summary>
        public static bool UnloadNalogFile(List<MessageTagData> filteredData)
        {
            if (filteredData == null || filteredData.Count == 0)
            {
                Message.Show("Нет данных для выгрузки");
                return false;
            }

            IndividualizationKiz newRequest = new IndividualizationKiz();

            // The participant INN comes from MainWindow.config.INNReport, and the suggested file
            // name uses GLNReport.
            newRequest.Participant_Inn = GetParticipantINN();

            newRequest.Individualization_Date = DateTime.Now;
            newRequest.Products_List = new List<IndividualizationKizProducts_ListProduct>();

            foreach (MessageTagData item in filteredData)
            {

                // Prompts for the KIZ when it is blank; item.KIZ is read afterwards with whatever
                // the prompt left in it.
                if (string.IsNullOrWhiteSpace(item.KIZ))
                    KIZ.Win.AskKIZ(item);

                // A leading "0" is added to the GTIN, so a 13-digit code is stored as 14 digits.
                newRequest.Products_List.Add(new IndividualizationKizProducts_ListProduct
                                            {
                                                Sgtin = item.GS1sgtin,
                                                Gtin = "0" + item.GTIN,
                                                Cis_Code = item.KIZ
                                            });
            }

            System.Windows.Forms.SaveFileDialog sfd = new System.Windows.Forms.SaveFileDialog();
            // The dialog's own overwrite prompt is off because the branches below ask their own
            // merge or overwrite questions.
            sfd.OverwritePrompt = false;

            sfd.InitialDirectory = Directory.GetCurrentDirectory();
            sfd.Filter = "xml files (*.xml)|*.xml|All files (*.*)|*.*";
            sfd.FileName = Path.Combine(sfd.InitialDirectory, string.Format("Nalog_{0}.xml", MainWindow.config.GLNReport));

            if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string pathNalog = sfd.FileName;
                // Serialized once up front for the plain-write paths; the merge path serializes
                // again after combining.
                string request = Serializer.SerializeToString(newRequest);
                if (File.Exists(pathNalog))
                {
                    IndividualizationKiz oldRequest = GetOldFileData(pathNalog);
                    if (oldRequest != null && oldRequest.Participant_Inn.Equals(GetParticipantINN()))
                    {
                        // No overwrites with only the new data, Yes merges, and Cancel returns
                        // false without touching the file or the tags.
                        var res = MessageBox.Show(string.Format("Файл {0} существует. Объединить данные?", pathNalog), "Маркировка RFID", MessageBoxButton.YesNoCancel);
                        if (res == MessageBoxResult.No)
                        {
                            File.WriteAllText(pathNalog, request);
                            Message.Show(string.Format("Выгружено меток: {0}.", newRequest.Products_List.Count));
                        }
                        else if (res == MessageBoxResult.Yes)
                        {
                            int allCount;
                            int newCount;
                            CombineNalogFile(oldRequest, ref newRequest, out allCount, out newCount);
                            request = Serializer.SerializeToString(newRequest);
                            File.WriteAllText(pathNalog, request);
                            Message.Show(string.Format("Выгружено меток: {0}.", newCount) + Environment.NewLine +
                                         string.Format("Всего меток в файле {0}.", allCount));
                        }
                        else
                            return false;
                    }
                    else
                    {
                        var res = MessageBox.Show(string.Format("Файл {0} существует. Перезаписать данные?", pathNalog), "Маркировка RFID", MessageBoxButton.OKCancel);
                        if (res == MessageBoxResult.OK)
                        {
                            File.WriteAllText(pathNalog, request);
                            Message.Show(string.Format("Выгружено меток: {0}.", newRequest.Products_List.Count));
                        }
                        else
                            return false;
                    }
                }
                else
                {
                    File.WriteAllText(pathNalog, request);
                    Message.Show(string.Format("Выгружено меток: {0}.", newRequest.Products_List.Count));
                }

                // Runs after each of the three kinds of successful write. Every tag is set to Sent
                // and upserted into the history by TID before the history is saved.
                foreach (MessageTagData msg in filteredData)
                {
                    msg.Status = TagStatus.Sent;
                    History.historyTags.AddOrUpdate(msg.TID, msg, (k, v) => msg);
                }

                History.AddHistoryTag();
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Appends each new product that the old list lacks, matching on Sgtin, Gtin and Cis_Code
        /// together, then makes newRequest refer to the old object. With 3 old products and 2 new
        /// ones of which 1 is a duplicate, newCount is 2 and allCount is 4. Early returns leave
        /// newRequest as it was.
        /// </summary>
        static void CombineNalogFile(IndividualizationKiz oldRequest, ref IndividualizationKiz newRequest, out int allCount, out int newCount)
        {
            newCount = newRequest.Products_List.Count;
            allCount = newCount;

            if (oldRequest == null) return;
            if (oldRequest.Products_List == null) return;
            if (oldRequest.Products_List.Count == 0) return;
            // An INN mismatch throws instead of merging two participants' data.
            if (!oldRequest.Participant_Inn.Equals(newRequest.Participant_Inn)) throw new Exception("GLN не совпадают");

            foreach (IndividualizationKizProducts_ListProduct newProduct in newRequest.Products_List)
            {
                if (oldRequest.Products_List.
                    Any(x=>x.Sgtin.Equals(newProduct.Sgtin) && 
                            x.Gtin.Equals(newProduct.Gtin) && 
                            x.Cis_Code.Equals(newProduct.Cis_Code))) continue;

                oldRequest.Products_List.Add(newProduct);
            }

            newRequest = oldRequest;
            allCount = newRequest.Products_List.Count;
        }

        private static string GetParticipantINN()
        {
            return MainWindow.config.INNReport;
        }

    }
}
