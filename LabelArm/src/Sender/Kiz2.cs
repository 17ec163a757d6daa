/*
 * Builds an XML unload of tag data grouped by GTIN, asks where to save it, and then writes a new
 * file, overwrites an existing one, or merges into it. UnloadNalogFile drives the whole flow. It
 * calls GetOldFileData to read an existing file through Common.LoadFromFile, and CombineNalogFile
 * to merge the new groups into the old ones. Every write path then marks each passed message as
 * Sent, stores it in History.historyTags and saves the whole history. Cancelling at any prompt
 * returns false and leaves statuses unchanged.
 */
using MELMERO.nalog.kiz;
using LabelArm.KIZ;
using LabelArm.XML;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.IO;
using System.Windows.Forms;

namespace LabelArm.Sender
{
    static class KIZ2
    {
        /// <summary>
        /// Получить файл из локального хранилища
        /// </summary>
        /// <returns></returns>
        private static MELMERO.nalog.kiz.unify_common_signs GetOldFileData(string path)
        {
            // Any failure returns null, which the caller treats as "cannot merge" and offers only
            // an overwrite. Failures include a missing or malformed file, or a payload of another
            // type.
            try
            {
                object obj = LabelArm.XML.Common.LoadFromFile(path, typeof( MELMERO.nalog.kiz.query));



                if (obj == null) return null;

                MELMERO.nalog.kiz.query newQuery = (MELMERO.nalog.kiz.query)obj;
                

                // The query root's Item must hold a unify_common_signs; any other payload makes
                // this cast throw, and the catch below absorbs it.
                MELMERO.nalog.kiz.unify_common_signs oldQuery = (MELMERO.nalog.kiz.unify_common_signs)newQuery.Item;

                return oldQuery;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Объединить новую и старую выгрузку в одну
        /// </summary>
        /// <param name="oldUnifySelfSigns"></param>
        /// <param name="newUnifySelfSigns"></param>
        /// <param name="allCount"></param>
        /// <param name="newCount"></param>
        private static void CombineNalogFile(MELMERO.nalog.kiz.unify_common_signs oldUnifySelfSigns, ref MELMERO.nalog.kiz.unify_common_signs newUnifySelfSigns, out int allCount, out int newCount)
        {
            // newCount is taken before merging, so it counts entries later skipped as duplicates:
            // 3 new unions of which 1 already exists give newCount 3 while the file grows by 2.
            newCount = newUnifySelfSigns.unifies.Sum(x => x.union.Count);
            allCount = newCount;

            // With no old data both counts equal the new count and the caller's object is left
            // unchanged.
            if (oldUnifySelfSigns == null) return;

            if (!oldUnifySelfSigns.sender_gln.Equals(newUnifySelfSigns.sender_gln)) throw new Exception("GLN не совпадают");

            // The merged result is the old object, so its date is refreshed to the time of this
            // unload.
            oldUnifySelfSigns.unify_date = DateTime.Now;
            oldUnifySelfSigns.unifies = oldUnifySelfSigns.unifies ?? new List<unify_common_signsBy_gtin>();

            //Объединянем файлы
            var list = newUnifySelfSigns.unifies.GroupBy(x => x.sign_gtin); //Группируем новые данные по gtin

            // Grouping first matters because the new data may hold several entries with the same
            // GTIN.
            foreach (var uCs in list)
            {
                if (oldUnifySelfSigns.unifies.Any(x => x.sign_gtin.Equals(uCs.Key)))
                {
                    // Find returns the first old group with this GTIN; any later group with the
                    // same GTIN is never merged into.
                    var oldUnifies = oldUnifySelfSigns.unifies.Find(x => x.sign_gtin.Equals(uCs.Key));

                    foreach (unify_common_signsBy_gtin sign in uCs)
                    {
                        foreach (unify_common_signsBy_gtinUnion union in sign.union)
                        {
                            // A union is skipped only when both gs1_sgtin and Item match an
                            // existing one. Added unions join oldUnifies.union, so repeats within
                            // the new data are also dropped.
                            if (oldUnifies.union.Any(x => x.gs1_sgtin.Equals(union.gs1_sgtin) && x.Item.Equals(union.Item))) continue;

                            oldUnifies.union.Add(union);
                        }
                    }
                }
                else
                {
                    // For a GTIN absent from the old data, every union of the group is copied
                    // without any duplicate check.
                    unify_common_signsBy_gtin uCsNew = new unify_common_signsBy_gtin() { sign_gtin = uCs.Key, union = new List<unify_common_signsBy_gtinUnion>() };

                    foreach (unify_common_signsBy_gtin sign in uCs)
                    {
                        uCsNew.union.AddRange(sign.union);
                    }

                    oldUnifySelfSigns.unifies.Add(uCsNew);
                }

            }

            // Through ref, the caller's query now points at the merged old object, so allCount is
            // recomputed over everything.
            newUnifySelfSigns = oldUnifySelfSigns;
            allCount = newUnifySelfSigns.unifies.Sum(x => x.union.Count);
        }


        public static bool UnloadNalogFile(List<MessageTagData> filteredData)
        {
            // Empty or null input shows a message and returns before any dialog opens.
            if (filteredData == null || filteredData.Count == 0)
            {
                Message.Show( "Нет данных для выгрузки");
                return false;
            }

            var query = new MELMERO.nalog.kiz.unify_common_signs();
            // The configured GLN is also used for the default file name and to decide whether an
            // existing file may be merged.
            query.sender_gln = MainWindow.config.GLNReport;
            query.unify_date = DateTime.Now;
            query.unifies = new List<unify_common_signsBy_gtin>();
            var gtinGroups = filteredData.GroupBy(x => x.GTIN);

            foreach (var item in gtinGroups)
            {
                var unions = new List<MELMERO.nalog.kiz.unify_common_signsBy_gtinUnion>();

                foreach (var msg in item)
                {
                    var union = new MELMERO.nalog.kiz.unify_common_signsBy_gtinUnion();

                    union.gs1_sgtin = msg.GS1sgtin;
                    union.ItemElementName = MELMERO.nalog.kiz.ItemChoiceType3.Item;
                    union.Item = msg.TID;


                    // product_type is set only when ProductType parses to the Commisia or Vozvrat
                    // value. Any other value leaves it untouched, and a serialized 0 is later
                    // removed by the regex.
                    if (!String.IsNullOrWhiteSpace(msg.ProductType))
                    {
                        int prType;

                        if (int.TryParse(msg.ProductType, out prType))
                        {
                            switch (prType)
                            {
                                case (int)ProductTypes.Commisia: union.product_type = 1; break;
                                case (int)ProductTypes.Vozvrat: union.product_type = 2; break;
                            }
                        }
                        
                    }

                    unions.Add(union);
                }


                //теперь создаем новый объект в список БЫО!!!
                query.unifies.Add(new MELMERO.nalog.kiz.unify_common_signsBy_gtin() { sign_gtin = item.Key, union = unions });
            }


            var sfd = new SaveFileDialog();
            // The built-in overwrite prompt is off because the method asks its own merge or
            // overwrite question below.
            sfd.OverwritePrompt = false;
            sfd.InitialDirectory = Directory.GetCurrentDirectory();
            sfd.Filter = "xml files (*.xml)|*.xml|All files (*.*)|*.*";
            // Default name is Nalog_<GLN>.xml in the current directory, so repeated unloads for
            // one GLN offer the same file.
            sfd.FileName = System.IO.Path.Combine(sfd.InitialDirectory, string.Format("Nalog_{0}.xml", MainWindow.config.GLNReport));

            if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string path = sfd.FileName;

                // The payload is wrapped in a query root, the same shape GetOldFileData expects
                // when it reads the file back.
                var tempQuery = new MELMERO.nalog.kiz.query(){Item = query};
                
                string text = LabelArm.Utils.Serializer.SerializeToString(tempQuery);
                // Removes each <product_type>0</product_type> line, together with up to five
                // leading tabs and its line break. This matches the tab indentation and newline
                // settings of Serializer.
                Regex regex = new Regex("[\t]{0,5}<product_type>0</product_type>[\r]{0,1}[\n]{0,1}");
                text = regex.Replace(text, string.Empty);

                if (File.Exists(path))
                {
                    // A merge is offered only when the existing file parses and its GLN equals the
                    // configured one; otherwise only an overwrite is offered.
                    var oldUnifySelfSigns = GetOldFileData(path);

                    if (oldUnifySelfSigns != null && oldUnifySelfSigns.sender_gln.Equals(MainWindow.config.GLNReport))
                    {
                        var opUnion = System.Windows.MessageBox.Show(String.Format("Файл {0} существует. Объединить данные?", path), "Маркировка RFID",
                            System.Windows.MessageBoxButton.YesNoCancel);

                        // No writes only the new data, Yes merges, and Cancel returns false
                        // without marking anything.
                        if (opUnion == System.Windows.MessageBoxResult.No)
                        {
                            File.WriteAllText(path, text);
                            Message.Show(string.Format("Выгружено меток: {0}.", query.unifies.Sum(x => x.union.Count)));
                        }
                        else if (opUnion == System.Windows.MessageBoxResult.Yes)
                        {
                            int totalCount, countNew;
                            // query is replaced by the merged object, so it must be wrapped,
                            // serialized and cleaned again before writing.
                            CombineNalogFile(oldUnifySelfSigns, ref query, out totalCount, out countNew);
                            tempQuery = new MELMERO.nalog.kiz.query() { Item = query};
                            text = LabelArm.Utils.Serializer.SerializeToString(tempQuery);
                            text = regex.Replace(text, string.Empty);
                            File.WriteAllText(path, text);
                            // The first figure is the pre-merge count from CombineNalogFile, so it
                            // can exceed the number of unions actually added.
                            Message.Show(string.Format("Выгружено меток: {0}.", countNew) + Environment.NewLine + string.Format("Всего меток в файле {0}.", totalCount));
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        var opRewrite = System.Windows.MessageBox.Show(String.Format("Файл {0} существует. Перезаписать данные?", path), "Маркировка RFID",
                            System.Windows.MessageBoxButton.OKCancel);

                        if (opRewrite == System.Windows.MessageBoxResult.OK)
                        {
                            File.WriteAllText(path, text);
                            Message.Show(string.Format("Выгружено меток: {0}.", query.unifies.Sum(x => x.union.Count)));
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    File.WriteAllText(path, text);
                    Message.Show(string.Format("Выгружено меток: {0}.", query.unifies.Sum(x => x.union.Count)));
                }

                // Every input message is marked Sent, including those skipped as duplicates during
                // a merge.
                foreach (var msg in filteredData)
                {
                    msg.Status = TagStatus.Sent;

                    // The history entry for this TID is replaced by the current message object.
                    XML.History.historyTags.AddOrUpdate(msg.TID, msg, (k, v) => msg);
                }

                XML.History.AddHistoryTag();
                return true;
            }

            // Reached when the save dialog is cancelled.
            return false;
        }



       

        
    }
}
