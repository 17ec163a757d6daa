/*
 * A window for editing one MessageTagData in place. The constructor keeps a second instance built
 * from the object. Exit copies GTIN, OrgNum, KIZ, Price and Comment back from it. Save trims the
 * comment, merges the tag into XML.History.historyTags by TID, then calls AddHistoryTag.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Net.NetworkInformation;
using System.Media;
using Microsoft.Win32;
using DocumentFormat.OpenXml.Wordprocessing;


namespace LabelArm
{
    /// <summary>
    /// Логика взаимодействия для WinTagCard.xaml
    /// </summary>
    public partial class WinTagCard : Window
    {
        public WinTagCard()
        {
            InitializeComponent();
        }
        private MessageTagData oldObj;
        private MessageTagData curObj;

        public WinTagCard(MessageTagData obj)
        {
            InitializeComponent();
            curObj = obj;
            // Taken before any editing, so btnExit_Click can undo changes made to curObj.
            oldObj = new MessageTagData(obj);
            Dispatcher.Invoke(new Action(() =>
            {
                tbKIZ.Focus();
            }));
        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            curObj.GTIN = oldObj.GTIN;
            curObj.OrgNum = oldObj.OrgNum;
            curObj.KIZ = oldObj.KIZ;
            curObj.Price = oldObj.Price;
            curObj.Comment = oldObj.Comment;
            Close();
        }

        private void btnSaveReader_Click(object sender, RoutedEventArgs e)
        {
            // Trimming comes first, so whichever entry ends up in the history holds at most
            // Constants.MaxCommentLength characters.
            if (curObj.Comment.Length > Constants.MaxCommentLength)
                curObj.Comment = curObj.Comment.Substring(0, Constants.MaxCommentLength);
            // An existing entry with the same TID keeps its own GTIN and OrgNum; only Price,
            // Comment and KIZ come from curObj.
            if (XML.History.historyTags.ContainsKey(curObj.TID))
            {
                var obj = XML.History.historyTags[curObj.TID];
                obj.Price = curObj.Price;
                obj.Comment = curObj.Comment;
                obj.KIZ = curObj.KIZ;
            }
            else
            {
                XML.History.historyTags.TryAdd(curObj.TID, curObj);
            }
            // Runs in both branches, after the dictionary already holds the new values.
            XML.History.AddHistoryTag();
            Close();
        }
    }
}
