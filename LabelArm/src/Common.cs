/*
 * Keeps the program's settings and product cache as XML files in a working folder, reads the
 * reader model list once from ReaderOptions.xml beside the program, and drives the RFID service
 * through the shared client in Interactor. Configuration, cache and reader options are read and
 * written with XmlSerializer or XElement. The WorkingPath app setting chooses the folder that
 * ReadCommonConfiguration looks in, while SaveConfig writes to the folder named in the config
 * object itself. The reader commands take the reader address from MainWindow.config and rely on
 * PreStartCommands having created Interactor.client, recorded readiness in
 * WinOptions.ReaderReadyDic and subscribed to tag messages. Every reader call returns an error
 * text, or an empty string on success, instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;
using System.Xml.Serialization;
using ERFID.CommunicationClient;
using ERFID.CommunicationClient.Interfaces;
using LabelArm.RFID;

namespace LabelArm
{
    /// <summary>
    /// Shared helpers: stored settings, the product cache, the reader commands and the window helpers.
    /// </summary>
    public static class Common
    {
        /// <summary>
        /// Resolved against the program's base directory, not the working folder, so it ships
        /// beside the executable.
        /// </summary>
        private const string readerOptionsFile = "ReaderOptions.xml";
        /// <summary>
        /// Filled on the first read of ReadersOptionsStore and never cleared here, so edits to
        /// ReaderOptions.xml are seen only after a restart.
        /// </summary>
        private static List<SettingsOptions> readersOptionsStore = null;

        #region Settings

        /// <summary>
        /// The working folder: the WorkingPath app setting, else the program's folder.
        /// </summary>
        internal static string WorkingFolder()
        {
            // AppSettings returns null for a missing key, which the whitespace test below also
            // covers.
            string path = ConfigurationManager.AppSettings["WorkingPath"];
            // A setting of only spaces counts as missing and falls back to the base directory.
            return string.IsNullOrWhiteSpace(path) ? AppDomain.CurrentDomain.BaseDirectory : path;
        }

        /// <summary>
        /// Reads CommonConfiguration.xml from the working folder; null when there is none.
        /// </summary>
        public static CommonConfiguration ReadCommonConfiguration()
        {
            string file = Path.Combine(WorkingFolder(), Constants.configCommonConfiguration);
            // Callers must handle null, for example on the first run before any settings were
            // saved.
            if (!File.Exists(file)) return null;
            // Malformed XML makes XmlSerializer throw InvalidOperationException, which is not
            // caught here.
            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read))
                return (CommonConfiguration)new XmlSerializer(typeof(CommonConfiguration)).Deserialize(stream);
        }

        /// <summary>
        /// Writes the settings to CommonConfiguration.xml in their working folder.
        /// </summary>
        public static void SaveConfig(CommonConfiguration config)
        {
            // Filling WorkingPath changes the caller's object, so after saving it carries the
            // folder actually used.
            if (string.IsNullOrWhiteSpace(config.WorkingPath)) config.WorkingPath = WorkingFolder();
            // Does nothing when the folder already exists.
            Directory.CreateDirectory(config.WorkingPath);
            // StreamWriter replaces any existing file rather than appending.
            using (StreamWriter writer = new StreamWriter(Path.Combine(config.WorkingPath, Constants.configCommonConfiguration)))
                new XmlSerializer(typeof(CommonConfiguration)).Serialize(writer, config);
        }

        /// <summary>
        /// Saves the product cache (GSgtins.xml), one entry per GLN.
        /// </summary>
        public static void SaveObject(Dictionary<string, List<GS1ItemRef>> codes, string file)
        {
            // XmlSerializer cannot serialize a Dictionary, so each key and list pair is turned
            // into an itemGSgtin list item.
            using (StreamWriter writer = new StreamWriter(file))
                new XmlSerializer(typeof(List<itemGSgtin>)).Serialize(writer, codes.Select(x => new itemGSgtin { id = x.Key, value = x.Value }).ToList());
        }

        /// <summary>
        /// Reads the product cache; null when the file is missing.
        /// </summary>
        public static Dictionary<string, List<GS1ItemRef>> ReadObject(string file)
        {
            if (!File.Exists(file)) return null;
            // Duplicate ids in the file make ToDictionary throw, and an entry with no product list
            // gets an empty list instead of null.
            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read))
                return ((List<itemGSgtin>)new XmlSerializer(typeof(List<itemGSgtin>)).Deserialize(stream)).ToDictionary(x => x.id, x => x.value ?? new List<GS1ItemRef>());
        }

        /// <summary>
        /// Adds or changes one key in the executable's own .config file and reloads it, so later
        /// reads such as WorkingFolder() see the new value.
        /// </summary>
        public static void UpdateValueAppSettings(string key, string value)
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // The indexer returns null for an absent key, which is why Add is used then.
            if (config.AppSettings.Settings[key] == null)
                config.AppSettings.Settings.Add(key, value);
            else
                config.AppSettings.Settings[key].Value = value;
            // Modified mode writes only the settings that changed.
            config.Save(ConfigurationSaveMode.Modified);
            // Without this refresh ConfigurationManager.AppSettings would keep returning the
            // cached old value until a restart.
            ConfigurationManager.RefreshSection("appSettings");
        }

        internal static XElement ReadReaderOptions()
        {
            // Loaded anew on each call; a missing file throws rather than returning null.
            return XElement.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, readerOptionsFile));
        }

        internal static List<string> Values(XElement options, string name)
        {
            // Text of each direct child with that element name in document order; no matches give
            // an empty list.
            return options.Elements(name).Select(x => x.Value).ToList();
        }

        /// <summary>
        /// The reader models with their type, default power and RSSI.
        /// </summary>
        public static List<SettingsOptions> ReadersOptionsStore
        {
            get
            {
                // Each reader element becomes one entry; an absent attribute reads as null through
                // the explicit string cast.
                if (readersOptionsStore == null)
                    readersOptionsStore = ReadReaderOptions().Elements("reader").Select(x => new SettingsOptions
                    {
                        ReaderModelStr = (string)x.Attribute("model"),
                        ReaderType = (string)x.Attribute("type"),
                        ReaderPowerStr = (string)x.Attribute("power"),
                        ReaderRSSIDbmStr = (string)x.Attribute("rssi")
                    }).ToList();
                return readersOptionsStore;
            }
        }

        public static string GetReaderType(string readerModel)
        {
            // Exact, case-sensitive match, and the first match wins.
            SettingsOptions options = ReadersOptionsStore.Find(x => x.ReaderModelStr.Equals(readerModel));
            // An unknown model yields an empty type, which PreStartCommands then passes to the
            // service as is.
            return options == null ? string.Empty : options.ReaderType;
        }

        /// <summary>
        /// True when the RFID communication service is installed on this computer.
        /// </summary>
        public static bool GetIsLocal()
        {
            try
            {
                // A substring match, so any installed service whose name contains this text
                // counts.
                return ServiceController.GetServices().Any(x => x.ServiceName.Contains("CommunicationServer"));
            }
            catch
            {
                // Any failure while listing services is reported as no local service.
                return false;
            }
        }

        #endregion

        #region Reader commands

        /// <summary>
        /// Sets up the configured reader on the RFID service, marks it ready and subscribes the
        /// client, whose tag messages go to Interactor's queue. Returns an error text or empty.
        /// </summary>
        public static string PreStartCommands()
        {
            // MainWindow.config must already be loaded before this runs.
            CommonConfiguration config = MainWindow.config;
            // Both address and model are required; the check happens before any client is created.
            if (string.IsNullOrWhiteSpace(config.ReaderAddress) || string.IsNullOrWhiteSpace(config.ReaderModel))
                return "Считыватель не настроен";
            try
            {
                // The client is created once and reused by every later reader command.
                if (Interactor.client == null)
                    Interactor.client = new Client(ProtocolType.InTime);
                // The init command goes to the management service, naming the reader by its
                // address and the type looked up from the model.
                RFIDCommandResult res = Interactor.client.ExecCommand(new object(), new RFIDCommandInitPhysicalReader
                {
                    ComandReceiver = RFIDComandReceiver.ManagementService,
                    Name = config.ReaderAddress,
                    Type = GetReaderType(config.ReaderModel)
                });
                // Readiness is written on failure as well as success, overwriting any earlier
                // value for that address.
                WinOptions.ReaderReadyDic.AddOrUpdate(config.ReaderAddress, res.IsOK, (k, v) => res.IsOK);
                // On failure nothing is subscribed, and the service status follows the message on
                // a new line.
                if (!res.IsOK) return "Не удалось запустить считыватель" + Environment.NewLine + res.Status;
                // Removing first and then adding keeps a single handler however many times this
                // method runs; removing an absent handler does nothing.
                Interactor.client.OnMessageEvent -= Interactor.Client_OnMessageEvent;
                Interactor.client.OnMessageEvent += Interactor.Client_OnMessageEvent;
                // Tag messages for this address start arriving at the handler only after this
                // call.
                Interactor.client.Subscribe(config.ReaderAddress);
                return string.Empty;
            }
            catch (Exception ex)
            {
                // An exception before the readiness line leaves no readiness entry for the
                // address.
                return ex.Message;
            }
        }

        /// <summary>
        /// Makes the reader report the tags in its field. Returns an error text or empty.
        /// </summary>
        public static string StartReadCommand()
        {
            // Sent to the physical reader at the configured address through ReaderCommand, which
            // supplies the error text.
            return ReaderCommand(new RFIDCommandStartRead { ComandReceiver = RFIDComandReceiver.PhysicalReader, ReceiverName = MainWindow.config.ReaderAddress });
        }

        public static string StopReadCommand()
        {
            // Counterpart of StartReadCommand; stops the reader at the configured address from
            // reporting tags.
            return ReaderCommand(new RFIDCommandStopRead { ComandReceiver = RFIDComandReceiver.PhysicalReader, ReceiverName = MainWindow.config.ReaderAddress });
        }

        /// <summary>
        /// Removes the reader from the RFID service and drops its readiness mark.
        /// </summary>
        public static string DeleteReader(string readerAddress)
        {
            bool ready;
            // The ?? keeps a null address from being used as a dictionary key; the readiness mark
            // goes before the command, so it is dropped even when removal fails.
            WinOptions.ReaderReadyDic.TryRemove(readerAddress ?? string.Empty, out ready);
            return ReaderCommand(new RFIDCommandRemovePhysicalReader { ComandReceiver = RFIDComandReceiver.PhysicalReader, ReceiverName = readerAddress });
        }

        /// <summary>
        /// Shared path for the commands sent after PreStartCommands: needs the client, and turns a
        /// failed result or an exception into text.
        /// </summary>
        private static string ReaderCommand(RFIDCommand command)
        {
            // Without PreStartCommands having created the client, commands fail with this text
            // instead of a NullReferenceException.
            if (Interactor.client == null) return "Служба RFID недоступна";
            try
            {
                RFIDCommandResult res = Interactor.client.ExecCommand(new object(), command);
                // Empty on success; otherwise the service's own status text.
                return res.IsOK ? string.Empty : res.Status;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        #endregion

        #region Window helpers

        public static void WaitBar(Window window, bool isWait)
        {
            // Dispatcher.Invoke runs the change on the window's UI thread and waits for it, so
            // worker threads can call this.
            window.Dispatcher.Invoke(new Action(() =>
            {
                // OverrideCursor applies to the whole application, not just this window; null
                // restores normal cursors.
                Mouse.OverrideCursor = isWait ? Cursors.Wait : null;
                // Disabling the window blocks input while the wait cursor shows.
                window.IsEnabled = !isWait;
            }));
        }

        public static void Sort(ListView listView, string sortBy, ListSortDirection direction)
        {
            // Clearing first leaves exactly one sort key, replacing any earlier column sort.
            listView.Items.SortDescriptions.Clear();
            // sortBy is a property path on the bound items, for example a column's property name.
            listView.Items.SortDescriptions.Add(new SortDescription(sortBy, direction));
            listView.Items.Refresh();
        }

        /// <summary>
        /// Walks up the visual tree from the element's parent, so the element itself is never
        /// returned.
        /// </summary>
        public static T FindParent<T>(this DependencyObject child) where T : DependencyObject
        {
            DependencyObject parent = VisualTreeHelper.GetParent(child);
            // Stops at the first ancestor of type T, or at the root when GetParent returns null.
            while (parent != null && !(parent is T))
                parent = VisualTreeHelper.GetParent(parent);
            // Null when no ancestor of type T exists.
            return parent as T;
        }

        #endregion

        #region Tag status

        public static string ToDescription(this TagStatus status)
        {
            // Reads the Description attribute from the enum member that has this value's name.
            DescriptionAttribute attribute = (DescriptionAttribute)typeof(TagStatus).GetField(status.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false).FirstOrDefault();
            // A member without a Description shows its enum name instead.
            return attribute == null ? status.ToString() : attribute.Description;
        }

        /// <summary>
        /// The status whose description is the filter text; «Все» (all) and unknown texts give null.
        /// </summary>
        public static TagStatus? ToTagStatus(this string text)
        {
            // Linear scan comparing each status's description, including the name fallback, with
            // the exact text.
            foreach (TagStatus status in Enum.GetValues(typeof(TagStatus)))
                if (status.ToDescription() == text) return status;
            // Text that matches no description, such as the all-statuses entry, gives null,
            // meaning no status filter.
            return null;
        }

        #endregion
    }

    /// <summary>
    /// Shows a text on the message line of the windows.
    /// </summary>
    public static class Message
    {
        /// <summary>
        /// Writes to the one shared message object in MainWindow, so the latest call replaces any
        /// earlier message.
        /// </summary>
        public static void Show(string text, AlarmStatus status = AlarmStatus.Information)
        {
            // The Text setter turns null into an empty string and also announces ShowText.
            MainWindow.notifyMessage.Text = text;
            MainWindow.notifyMessage.Status = status;
        }
    }
}
