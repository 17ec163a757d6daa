/*
 * Edits and applies the organisation, GS1 and RFID reader settings. UpdateSettings reads the
 * stored CommonConfiguration into the static SettingsOptions that the controls are bound to, and
 * SaveSettings copies the edited values back into both this window's config and MainWindow.config
 * before writing them out. Product lists (GTIN plus name) come from the GS1 web service, from an
 * Excel sheet or from GSgtins.xml; they are merged per GLN into MainWindow.codesGS1ItemRef, which
 * is saved back to that file. Reader work sends commands through the shared Interactor.client and
 * records in ReaderReadyDic whether each address was initialised. Slow steps run on thread-pool
 * tasks, so their UI changes go through Dispatcher.Invoke, and progress travels through the static
 * StatusNum.
 */
namespace LabelArm
{
    using LabelArm.License;
    using LabelArm.RFID;
    using DocumentFormat.OpenXml.Packaging;
    using DocumentFormat.OpenXml.Spreadsheet;
    using NalogTools.org.gs1ru.gs46;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web.Services.Protocols;
    using System.Windows;
    using System.Windows.Controls;
    using WinForms = System.Windows.Forms;

    public partial class WinOptions : Window
    {
        /// <summary>
        /// Share of the progress bar, out of 100, that LoadGSGtinDataRecords spreads across its GS1
        /// requests; the bar reaches this value when the last batch has arrived.
        /// </summary>
        private const int StatusNumLoadData = 70;
        private const int StatusNumSaveToDb = 95;
        /// <summary>
        /// Progress value from 0 to 100. Loading code writes it on a worker thread and
        /// StartProgresBarUpdate reads it every 200 ms; it is volatile so the poller sees the
        /// latest write.
        /// </summary>
        internal volatile static int StatusNum = 0;
        /// <summary>
        /// Static, so it outlives the window; the constructor overwrites it with the object passed
        /// in.
        /// </summary>
        public static CommonConfiguration config = null;
        public static SettingsOptions settings;
        /// <summary>
        /// Source of the product list: Local, GS1Server or File. The two check boxes switch it, and
        /// it is reset to Local when the window loads.
        /// </summary>
        private static LoadGTINMode loadGTINMode = LoadGTINMode.Local;
        /// <summary>
        /// Path of the last Excel file chosen, or the working folder before any file has been
        /// picked. It is static so the next window opens its dialog there, and LoadGSItemsFromFile
        /// reads it as the file to parse.
        /// </summary>
        internal static  string lastGTINFile = null;
        /// <summary>
        /// Maps a reader address to whether its last init command succeeded. Entries are written
        /// after init and removed on failure or removal. The dictionary is concurrent because the
        /// reader tasks write it from pool threads.
        /// </summary>
        internal static ConcurrentDictionary<string, bool> ReaderReadyDic = new ConcurrentDictionary<string, bool>();
        /// <summary>
        /// Snapshot of the reader and GS1 values as they were when the window opened; AllCommands
        /// and TestReader compare against it to decide which reader commands to send again.
        /// </summary>
        private CommonConfiguration oldConfig = new CommonConfiguration();
        /// <summary>
        /// Becomes true once Apply is pressed and false on load or Exit, for the caller to read
        /// after the window closes.
        /// </summary>
        public static bool IsExitOK = false;
        private const double HeightOrgMode = 545;
        private const double HeightReaderMode = 545;
        private OptionsMode mode = OptionsMode.Organization;
        /// <summary>
        /// Keeps the progress poller loop running; StopProgresBarUpdate clears it.
        /// </summary>
        private volatile bool isPBarUpdate = false;

        public WinOptions()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Takes the configuration object to edit and the mode that decides which group of controls
        /// is shown.
        /// </summary>
        public WinOptions(CommonConfiguration config, OptionsMode mode)
        {
            InitializeComponent();
            this.mode = mode;
            WinOptions.config = config;
            // The GLN falls back to GS1GLN when blank, the same rule UpdateSettings uses for the
            // GLN box, so the snapshot matches what the user first sees.
            this.oldConfig = new CommonConfiguration()
            {
                GLN = string.IsNullOrWhiteSpace(config.GLN) ? config.GS1GLN : config.GLN,
                Partition = config.Partition,
                Filter = config.Filter,
                Organization = config.Organization,
                ReaderAddress = config.ReaderAddress,
                ReaderModel = config.ReaderModel,
                ReaderPower = config.ReaderPower,
                ReaderRSSI = config.ReaderRSSI,
                ReaderTimeout = config.ReaderTimeout,
                GS1Password = config.GS1Password,
                GS1GLN = config.GS1GLN,
                GS1OrgLogin = config.GS1OrgLogin
            };  
            
            // Organization mode collapses the reader and program rows to zero height and hides
            // their grids; Reader mode collapses only the organisation row. Both modes set the
            // same window height.
            switch (mode)
            {
                case OptionsMode.Organization:
                    rowReader.Height = new GridLength(0);
                    rowProgram.Height = new GridLength(0);
                    gridReader.Visibility = Visibility.Collapsed;
                    gridProgram.Visibility = Visibility.Collapsed;
                    Height = HeightOrgMode;
                    Title = "Настройки организации";
                    loadGTINMode = LoadGTINMode.Local;
                    break;
                case OptionsMode.Reader:
                    rowOrg.Height = new GridLength(0);
                    gridOrg.Visibility = Visibility.Collapsed;
                    Height = HeightReaderMode;
                    Title = "Настройки приложения";
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Runs once the controls exist. It clears IsExitOK, resets both copies of the load mode to
        /// Local, binds the controls through UpdateSettings, then refills the product cache from
        /// GSgtins.xml.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            IsExitOK = false;
            MainWindow.notifyMessage.LoadGTINMode = LoadGTINMode.Local;
            loadGTINMode = LoadGTINMode.Local;
            this.UpdateSettings();  
            //загрузка истории номенклатур
            LoadGS1ItemHistory();
        }

        /// <summary>
        /// Rereads the stored configuration into MainWindow.config, fills the SettingsOptions
        /// fields from it and rebinds the controls. For each list-backed field, the stored value is
        /// used only if it appears among the choices; otherwise the first choice or a per-model
        /// default is taken. It is also called from worker threads, which is why the rebinding
        /// block goes through Dispatcher.Invoke.
        /// </summary>
        private void UpdateSettings()
        {
            // MainWindow.config is replaced by a fresh read here, so a caller that changed it must
            // save it first; btnGetFolder_Click does so before calling this method.
            MainWindow.config = Common.ReadCommonConfiguration();
            CommonConfiguration config = MainWindow.config;

            settings.Load();

            // A blank or missing working folder falls back to the folder of the application
            // configuration file, and the chosen path is written back to config so both agree.
            if (string.IsNullOrWhiteSpace(config.WorkingPath) || !Directory.Exists(config.WorkingPath))
            {
                string path = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
                settings.WorkingPathStr = Path.GetDirectoryName(path);
            }
            else
            {
                settings.WorkingPathStr = config.WorkingPath;
            }
            config.WorkingPath = settings.WorkingPathStr;

            // Exact match of the stored model among the model choices; null when the stored model
            // is not offered.
            string readerModel = settings.ReaderModel.FirstOrDefault
                (
                    x => x.Equals(config.ReaderModel)
                );

            // Falls back to the first model, or to an empty string when the list is empty.
            settings.ReaderModelStr = readerModel != null ? readerModel : (settings.ReaderModel.Count > 0 ? settings.ReaderModel[0] : string.Empty);

            // Only for a recognised model, the stored power and RSSI are pushed into that model's
            // entry in Common.ReadersOptionsStore, so the fallbacks below and
            // cmbReaderModel_SelectionChanged pick them up.
            if(!string.IsNullOrWhiteSpace(readerModel))
            {
                if(!string.IsNullOrWhiteSpace(config.ReaderPower))
                    Common.ReadersOptionsStore.Find(x => x.ReaderModelStr.Equals(settings.ReaderModelStr)).ReaderPowerStr = config.ReaderPower;
                if (!string.IsNullOrWhiteSpace(config.ReaderRSSI))
                    Common.ReadersOptionsStore.Find(x => x.ReaderModelStr.Equals(settings.ReaderModelStr)).ReaderRSSIDbmStr = config.ReaderRSSI;
            }

            // Uses the stored power if it is among the power choices, else the per-model default
            // from ReadersOptionsStore, else an empty string when no model is selected.
            settings.ReaderPowerStr = settings.ReaderPower.FirstOrDefault
            (
                x => x.Equals(config.ReaderPower)
            ) ?? (string.IsNullOrWhiteSpace(settings.ReaderModelStr)? string.Empty : Common.ReadersOptionsStore.Find(x => x.ReaderModelStr.Equals(settings.ReaderModelStr)).ReaderPowerStr );

            settings.ReaderRSSIDbmStr = settings.ReaderRSSIDbm.FirstOrDefault
            (
                x => x.Equals(config.ReaderRSSI)
            ) ?? (string.IsNullOrWhiteSpace(settings.ReaderModelStr)? string.Empty : Common.ReadersOptionsStore.Find(x => x.ReaderModelStr.Equals(settings.ReaderModelStr)).ReaderRSSIDbmStr);

            // Timeout has no per-model default, so an unknown stored value falls back to the first
            // choice.
            settings.ReaderTimeoutSecondsStr = settings.ReaderTimeoutSeconds.FirstOrDefault
            (
                x => x.Equals(config.ReaderTimeout)
            ) ?? (settings.ReaderTimeoutSeconds.Count > 0 ? settings.ReaderTimeoutSeconds[0] : string.Empty);

            // Filter choices begin with a number in parentheses and config.Filter holds that
            // number, so a stored "2" selects the entry starting with "(2)". SaveSettings writes
            // back the list index, so the two agree when entry i starts with "(i)".
            settings.FilterStr = settings.Filter.FirstOrDefault
            (
                x => x.StartsWith(string.Format("({0})", config.Filter))
            ) ?? (settings.Filter.Count > 0 ? settings.Filter[0] : string.Empty);


            settings.OrganizationStr = config.Organization;
            settings.ReaderAddressStr = config.ReaderAddress;
            // A blank GLN falls back to GS1GLN, a blank report GLN to that GLN, and a blank login
            // to GS1GLN. A blank report INN keeps whatever the settings object already holds.
            settings.GLNStr = string.IsNullOrWhiteSpace(config.GLN) ? config.GS1GLN : config.GLN;
            settings.GLNReportStr = string.IsNullOrWhiteSpace(config.GLNReport) ? settings.GLNStr : config.GLNReport;
            settings.INNStr = string.IsNullOrWhiteSpace(config.INNReport) ? settings.INNStr : config.INNReport;
            settings.GS1LoginStr = string.IsNullOrWhiteSpace(config.GS1OrgLogin) ? config.GS1GLN : config.GS1OrgLogin;
            
            MainWindow.config.GLNReport = settings.GLNReportStr;

            // Each DataContext is set to null and back to the same settings object so every
            // binding reads the fields again. The password box has no binding, so its value is set
            // directly.
            Dispatcher.Invoke(new Action(() =>
            {
                cmbReaderModel.DataContext = null;
                cmbReaderPower.DataContext = null;
                cmbReaderRSSI.DataContext = null;                
                cmbReaderTimeout.DataContext = null;
                cmbFilterItems.DataContext = null;
                tbReaderAddress.DataContext = null;
                tbOrganization.DataContext = null;
                tbOrgGLN.DataContext = null; 
                tbOrgINN.DataContext = null;
                tbWorkingPath.DataContext = null;
                tbOrgGLNReport.DataContext = null;
                
                cmbReaderModel.DataContext = settings;
                cmbReaderPower.DataContext = settings;
                cmbReaderRSSI.DataContext = settings;
                cmbReaderTimeout.DataContext = settings;
                cmbFilterItems.DataContext = settings;
                tbReaderAddress.DataContext = settings;
                tbOrganization.DataContext = settings;
                tbOrgGLN.DataContext = settings;
                tbOrgINN.DataContext = settings;
                tbWorkingPath.DataContext = settings;
                tbOrgGLNReport.DataContext = settings;
                
                tbTestReader.DataContext = null;
                tbTestReader.DataContext = MainWindow.notifyMessage;
                tbPassGS1.Password = config.GS1Password;
            }));
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            IsExitOK = false;
            Close();
        }

        /// <summary>
        /// Runs TestReader off the UI thread while the wait bar is shown. Only an unlicensed reader
        /// needs action here: its serial number, which TestReader has already put in
        /// curReaderLicense, can be appended to a text file. TestReader has already reported every
        /// other status.
        /// </summary>
        private async void btnTest_Click(object sender, RoutedEventArgs e)
        {
            Common.WaitBar(this, true);
            try
            {
                 AsyncStatus status = await TestReaderAsync();

                switch (status)
                {
                    case AsyncStatus.NoError:
                    case AsyncStatus.ServerFailed:
                    case AsyncStatus.ReaderFailed:
                        break;

                    case AsyncStatus.ReaderNoLicensed:

                        // An empty serial means the licence query returned nothing usable.
                        if (string.IsNullOrWhiteSpace(MainWindow.curReaderLicense.Serial))
                        {
                            Message.Show("Не удалось получить данные для лицензии", AlarmStatus.Error);
                        }
                        else
                        {
                            MessageBoxResult answer = MessageBox.Show("Сохранить данные для лицензии в файл?", "Маркировка RFID", MessageBoxButton.YesNo);                            

                            if (answer == MessageBoxResult.Yes)
                            {
                                var dialog = new WinForms.SaveFileDialog();
                                dialog.InitialDirectory = Directory.GetCurrentDirectory();
                                dialog.Filter = "txt files (*.txt)|*.txt|All files (*.*)|*.*";
                                dialog.FileName = Path.Combine(dialog.InitialDirectory, "SerialNumbersRFID.txt");

                                if (dialog.ShowDialog() == WinForms.DialogResult.OK)
                                {
                                    string fileName = dialog.FileName;

                                    // Appends, so repeated saves to the same file add one
                                    // "Serial:" line each, separated by new lines.
                                    File.AppendAllText(fileName, Environment.NewLine);
                                    File.AppendAllText(fileName, string.Format("Serial:{0}", MainWindow.curReaderLicense.Serial));
                                }
                            }    
                        }
                        break;

                    default:
                        break;   

                }

            }
            catch
            { 
            }
            finally
            {
                // Exceptions are swallowed above; the wait bar is hidden in every case.
                Common.WaitBar(this, false);
            }
   
        }

        /// <summary>
        /// Saves the edited values and then acts by mode: Organization mode reloads the product
        /// list and rechecks the licence, Reader mode restarts the reader. Then the window closes.
        /// </summary>
        private async void btnApply_Click(object sender, RoutedEventArgs e)
        {
            // Set before any work, so it stays true even when the password check below returns
            // early and leaves the window open.
            IsExitOK = true;
            Common.WaitBar(this, true);

            try
            {
                // Saved first because the loaders and reader commands read config and
                // MainWindow.config, not the controls.
                SaveSettings();
                if (mode == OptionsMode.Organization)
                {
                    // This test guards only the password check; the loading and licence steps that
                    // follow run in Organization mode whatever the load mode is.
                    if (WinOptions.loadGTINMode == LoadGTINMode.GS1Server)
                        if (string.IsNullOrWhiteSpace(config.GS1Password))
                        {
                            Message.Show("Не указан пароль для входа в GS1.", AlarmStatus.Error);
                            // Returning here skips Close, so the window stays open for the
                            // password to be entered; the finally block still hides the wait bar.
                            return;
                        }

                        await LoadGSItemsAsync();

                        // Progress restarts from zero, and a pool thread copies StatusNum into the
                        // bar until StopProgresBarUpdate sets 100.
                        StatusNum = 0;
                        ThreadPool.QueueUserWorkItem(new WaitCallback(StartProgresBarUpdate));

                        await LoadGSItemsAsync();

                        await StopProgresBarUpdate();

                        // Each check also sets MainWindow.IsDemo, so the second call decides the
                        // final demo flag. Passing by ref lets the licence checker write back the
                        // organisation code or list.
                        if (!IsCheckLoginLicense(config.GLN, ref MainWindow.config.Organization))
                        {
                            Message.Show("Указанный логин(GLN) отсутствует в лицензии. Работа в ограниченном режиме.", AlarmStatus.Error);
                        }

                        if (!IsCheckLoginLicense(config.GLN, ref MainWindow.config.Organizations))
                        {
                            Message.Show("Указанный логин(GLN) отсутствует в лицензии. Работа в ограниченном режиме.", AlarmStatus.Error);
                        }

                        // Saved and rebound again so that an organisation changed by the licence
                        // checks reaches both the stored file and the controls; SaveSettings first
                        // copies MainWindow.config.Organization into the settings.
                        SaveSettings();
                        this.UpdateSettings();                  
                }
                if (mode == OptionsMode.Reader)
                {
                    // Sends the reader commands on a pool thread. AllCommands catches and reports
                    // failures of its reader commands itself, so Close still runs.
                    await StartReaderAsync();
                }

            }
            finally
            {
                Common.WaitBar(this, false);
            }         

            Close();
        }

        /// <summary>
        /// Runs on a thread-pool thread. It shows the bar at zero, then every 200 ms copies
        /// StatusNum into it through the dispatcher. The loop ends once it has shown 100 or when
        /// isPBarUpdate is cleared; StopProgresBarUpdate hides the bar.
        /// </summary>
        private void StartProgresBarUpdate(object obj)
        {
            pbar.Dispatcher.Invoke(new Action(() =>
            {
                pbar.Visibility = Visibility.Visible;
                pbar.Value = 0;
            }));

            // Set after the bar is visible; StopProgresBarUpdate clears it after its one-second
            // wait.
            isPBarUpdate = true;

            while (isPBarUpdate)
            {
                pbar.Dispatcher.Invoke(new Action(() =>
                {
                    pbar.Value = StatusNum;
                }));
                
                if(StatusNum == 100)
                    return; 
     
                Thread.Sleep(200);
            }  
            
        }

        /// <summary>
        /// Sets 100 and waits one second, without holding the UI thread, so the poller can show a
        /// full bar before it is hidden.
        /// </summary>
        private async Task StopProgresBarUpdate()
        {
            StatusNum = 100;

            await Task.Delay(1000);
            isPBarUpdate = false;

            pbar.Dispatcher.Invoke(new Action(() =>
            {
                pbar.Visibility = Visibility.Collapsed;
                pbar.Value = 0;
            }));
        }

        /// <summary>
        /// Loads the product list with the current GLN and password without saving the other
        /// settings. A password is required only when the GS1 server box is ticked; the local path
        /// only reads GSgtins.xml.
        /// </summary>
        private async void btnDownloadOrgNomenc_Click(object sender, RoutedEventArgs e)
        {
            Common.WaitBar(this, true);
            try
            {
                // LoadGSItemsAsync passes config.GS1GLN as the GLN for the local path; the server
                // path reads its credentials from MainWindow.config.
                config.GS1GLN = settings.GLNStr;
                config.GS1Password = tbPassGS1.Password;

                if (cbxReloadGTIN.IsChecked.HasValue && cbxReloadGTIN.IsChecked.Value)
                {
                    if (string.IsNullOrWhiteSpace(config.GS1Password))
                    {
                        Message.Show("Не указан пароль для входа в GS1.", AlarmStatus.Error);
                        return;
                    }    
                }

                StatusNum = 0;
                ThreadPool.QueueUserWorkItem(new WaitCallback(StartProgresBarUpdate));

                await LoadGSItemsAsync();

                await StopProgresBarUpdate();   

            }
            finally
            {
                Common.WaitBar(this, false);
            }
        }

        /// <summary>
        /// Copies the reader fields from the settings object into both configuration objects and
        /// into the selected model's entry in ReadersOptionsStore, so the next model switch shows
        /// the values just saved. Find picks the entry whose model string equals
        /// config.ReaderModel.
        /// </summary>
        private void SaveReaderSettings()
        {
            config.ReaderAddress = settings.ReaderAddressStr;
            config.ReaderModel = settings.ReaderModelStr;
            config.ReaderPower = settings.ReaderPowerStr;
            config.ReaderRSSI = settings.ReaderRSSIDbmStr;
            config.ReaderTimeout = settings.ReaderTimeoutSecondsStr;
            // INNReport is copied into config here; SaveSettings copies it into MainWindow.config.
            config.INNReport = settings.INNStr;

            MainWindow.config.ReaderAddress = settings.ReaderAddressStr;
            MainWindow.config.ReaderModel = settings.ReaderModelStr;
            MainWindow.config.ReaderPower = settings.ReaderPowerStr;
            MainWindow.config.ReaderRSSI = settings.ReaderRSSIDbmStr;
            MainWindow.config.ReaderTimeout = settings.ReaderTimeoutSecondsStr;

            SettingsOptions readerOptions = Common.ReadersOptionsStore.Find(x => x.ReaderModelStr.Equals(config.ReaderModel));
            readerOptions.ReaderPowerStr = config.ReaderPower;
            readerOptions.ReaderRSSIDbmStr = config.ReaderRSSI;
        }

        /// <summary>
        /// Writes every edited value into config and MainWindow.config, then saves. Both are
        /// written because UpdateSettings reassigns MainWindow.config from
        /// Common.ReadCommonConfiguration, so the two references need not point to the same object.
        /// The password and login boxes are read through the dispatcher because this method is also
        /// called from worker threads.
        /// </summary>
        private void SaveSettings()
        {
            SaveReaderSettings();

            Dispatcher.Invoke(new Action(() =>
            {
                config.GS1Password = tbPassGS1.Password;
                config.GLN = string.IsNullOrWhiteSpace(settings.GLNStr) ? config.GS1GLN : settings.GLNStr;
                config.GS1GLN = settings.GLNStr;
                // The organisation is taken from MainWindow.config, not from the text box, so a
                // value written there by the licence check wins over the box.
                settings.OrganizationStr = MainWindow.config.Organization;
                config.Organization = settings.OrganizationStr;
                // Stores the index of the chosen entry; when FilterStr is not in the list, IndexOf
                // gives -1, stored as "-1".
                config.Filter = settings.Filter.IndexOf(settings.FilterStr).ToString();
                config.GS1OrgLogin = tbGS1Login.Text;

                MainWindow.config.GS1Password = tbPassGS1.Password;
                MainWindow.config.GLN = string.IsNullOrWhiteSpace(settings.GLNStr) ? config.GS1GLN : settings.GLNStr;
                MainWindow.config.GS1GLN = settings.GLNStr;
                MainWindow.config.INNReport = settings.INNStr;
                MainWindow.config.GS1OrgLogin = tbGS1Login.Text;
                MainWindow.config.Filter = settings.Filter.IndexOf(settings.FilterStr).ToString();
            }));

            // The path is checked again at save time because the path box is bound and may hold a
            // folder that was deleted or never existed.
            if (string.IsNullOrWhiteSpace(settings.WorkingPathStr) || !Directory.Exists(settings.WorkingPathStr))
            {
                MessageBox.Show("Каталог отсутствует! Будет установлен каталог программы.", "Маркировка RFID");

                string path = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
                settings.WorkingPathStr = Path.GetDirectoryName(path);
            }

            config.WorkingPath = settings.WorkingPathStr;
            MainWindow.config.WorkingPath = settings.WorkingPathStr;

            // Writes the configuration, then the WorkingPath entry of the application settings, so
            // both places hold the same folder.
            Common.SaveConfig(config);
            Common.UpdateValueAppSettings("WorkingPath", settings.WorkingPathStr);
        }

        /// <summary>
        /// Turns a decimal filter number into at least three binary digits: "5" gives "101", "2"
        /// gives "010". Blank or non-numeric text gives "0". Values of 8 and up give four or more
        /// digits, since PadLeft never truncates.
        /// </summary>
        private string GetFilter(string filter)
        {
            if (string.IsNullOrWhiteSpace(filter))
                return "0";

            int filterNum;
            if (!int.TryParse(filter, out filterNum))
                return "0";

            string binary = Convert.ToString(filterNum, 2);
            return binary.PadLeft(3, '0');
        }

        /// <summary>
        /// Returns 12 minus the organisation code length for codes of 6 to 12 characters: a
        /// 7-character code gives "5", a 12-character code gives "0". Blank codes and lengths
        /// outside that range also give "0".
        /// </summary>
        private string GetPartition(string organization)
        {
            if (string.IsNullOrWhiteSpace(organization))
                return "0";

            if (organization.Length > 12 || organization.Length < 6)
                return "0";

            return (12 - organization.Length).ToString();
        }

        /// <summary>
        /// Wraps LoadGSItems in a started Task so the GS1 web calls or the file read run on the
        /// thread pool. The load mode comes from MainWindow.notifyMessage, which the check boxes
        /// keep in step with loadGTINMode.
        /// </summary>
        private async Task<bool> LoadGSItemsAsync()
        {
            Task<bool> task = new Task<bool>(() =>
            {
                LoadGSItems(MainWindow.notifyMessage.LoadGTINMode, config.GS1GLN);
                return true;
            });

            task.Start();

            return await task;
        }

        /// <summary>
        /// Server mode fetches fresh data and, unless the fetch failed, saves the whole cache to
        /// GSgtins.xml; any other mode reloads the cache from that file. A null list marks a
        /// failure that was already reported, so the file is left untouched.
        /// </summary>
        internal static void LoadGSItems(LoadGTINMode loadGTINMode, string gln)
        {
            if (loadGTINMode == LoadGTINMode.GS1Server)
            {
                List<GS1ItemRef> itemRefs = LoadItemsGSgtin();

                if (itemRefs == null)
                    return;

                Common.SaveObject(MainWindow.codesGS1ItemRef, "GSgtins.xml");
            }
            else
                LoadItemsGSgtinFromFile("GSgtins.xml", gln);
        }        
                
        /// <summary>
        /// Fetches the GTINs recently changed for MainWindow.config.GS1GLN, then their data in
        /// batches, and merges them into the cache. Returns the new list, or null after any error;
        /// callers read null as "nothing to save".
        /// </summary>
        private static List<GS1ItemRef> LoadItemsGSgtin()
        {
            List<GS1ItemRef> bufList = null;

            // Reports missing credentials but does not stop; the request below still runs, and its
            // failure is caught.
            if (string.IsNullOrWhiteSpace(MainWindow.config.GS1GLN) || string.IsNullOrWhiteSpace(MainWindow.config.GS1Password))
                Message.Show("Не заданы параметры входа в GS1", AlarmStatus.Error);

            try
            {
                Message.Show("Загрузка данных сервера GS1...", AlarmStatus.Information);

                GS1RU_Operations gs1Req = new GS1RU_Operations();
                // The login sent to GS1 is GS1OrgLogin while the GLN queried is GS1GLN;
                // UpdateSettings fills the login from GS1GLN when it was blank.
                gs1Req.Credentials = new NetworkCredential(MainWindow.config.GS1OrgLogin, MainWindow.config.GS1Password);
                gtinList gsGtins = gs1Req.GetLastChangedGTINs(MainWindow.config.GS1GLN, DateTime.Now, false);

                if (gsGtins == null || gsGtins.GTINList == null)
                {
                    Message.Show("GS1 вернул пустой список товаров. Проверьте логин и пароль.");
                    return bufList;
                }

                List<dataObjectRecord> gsItemsData = LoadGSGtinDataRecords(gs1Req, gsGtins.GTINList);

                bufList = new List<GS1ItemRef>();

                Dictionary<string, string> dataGTINs = new Dictionary<string, string>();

                // The first request value is used as the GTIN. The manufacturer code goes in front
                // of the full description unless it is blank or parses as a date: code "ACME" and
                // name "Juice" give "ACME Juice", while a code that parses as a date leaves
                // "Juice".
                foreach (dataObjectRecord item in gsItemsData)
                {
                    baseAttrValue colVal = item.BaseAttributeValues.FirstOrDefault(nameFld => nameFld.baseAttrId == "MANUFACTURER_CODE");

                    baseAttrValue nameVal = item.BaseAttributeValues.FirstOrDefault(nameFld => nameFld.baseAttrId == "PROD_DESC_FULL");
                    string nameRes = nameVal == null ? string.Empty : nameVal.value;

                    DateTime result;

                    nameRes = ((colVal != null && !string.IsNullOrWhiteSpace(colVal.value) && !DateTime.TryParse(colVal.value, out result)) ? string.Format("{0} {1}", colVal.value, nameRes) : nameRes);

                    // Dictionary.Add throws on a GTIN seen twice; the general catch turns that
                    // into an error message and a null result, so nothing more is merged.
                    dataGTINs.Add(item.ReqValues[0], nameRes);
                    bufList.Add(new GS1ItemRef() { Number = item.ReqValues[0], Name = nameRes });
                }

                // The merge happens before the success message; LoadGSItems, not this method,
                // writes the cache to disk.
                UpdateCodesGS1ItemRefDic(MainWindow.config.GS1GLN, bufList);
                                
                Message.Show(dataGTINs.Count == 0 ? "Список товаров обновлен." : string.Format("Список товаров обновлен. Загружено товаров: {0}.", dataGTINs.Count.ToString()), AlarmStatus.Information);

            }
            catch (WebException webEx)
            {
                // A 401 in the exception text gets its own access-denied message.
                if (webEx.Message.Contains("401"))
                    Message.Show("Не удалось соединиться с GS1. Отказано в доступе.", AlarmStatus.Error);
                else
                    Message.Show("Не удалось соединиться с GS1", AlarmStatus.Error);

                return null;
            }
            catch(Exception ex)
            {
                Message.Show("Не удалось загрузить данные сервера GS1" + Environment.NewLine + ex.Message, AlarmStatus.Error);
                return null;
            }

            return bufList;
        }

        /// <summary>
        /// Merges a list into the cache entry for one GLN. For a known GLN, only items whose Number
        /// is not already present are appended, so existing names are never replaced. For a new
        /// GLN, the passed list itself becomes the entry. Example: the cache holds GTINs A and B,
        /// the input holds B and C, and the result holds A, B and C, with B keeping its old name.
        /// </summary>
        public static void UpdateCodesGS1ItemRefDic(string gln, List<GS1ItemRef> itemRefs)
        {
            if (MainWindow.codesGS1ItemRef.ContainsKey(gln))
            {
                List<GS1ItemRef> olds = MainWindow.codesGS1ItemRef[gln];
                IEnumerable<GS1ItemRef> results = itemRefs.Where(x => olds.Exists(y => y.Number.Equals(x.Number)) == false);
                MainWindow.codesGS1ItemRef[gln].AddRange(results);
            }
            else
            {
                //сохраняем в кеше
                MainWindow.codesGS1ItemRef.Add(gln, itemRefs);
            }       
        }

        /// <summary>
        /// Requests item data 50 GTINs at a time, adding each batch's share of StatusNumLoadData to
        /// StatusNum. With 120 GTINs the share per GTIN is 70/120, so each full batch adds
        /// (int)(0.583*50) = 29. The requests cover GTINs 0-49 (StatusNum 29), then 50-99 (58),
        /// then 100-119 as the final batch, which sets StatusNum to 70.
        /// </summary>
        private static List<dataObjectRecord> LoadGSGtinDataRecords(GS1RU_Operations gs1Req, string[] GTINList)
        {
            List<dataObjectRecord> bufList = new List<dataObjectRecord>();          
            int maxInterval = 50;
            // With an empty list the division is done in double and gives infinity without
            // throwing. The ratio then goes unused, because the first batch has length zero and
            // takes the final branch.
            double statusPartNum = (double)StatusNumLoadData / GTINList.Length;
            int batchIndex = 0;
            bool isLoop = true;
            while (isLoop)
            {
                // Takes everything from the current batch onwards; when at most 50 GTINs remain,
                // they are sent in one request and the loop ends.
                string[] batch = GTINList.Skip(maxInterval*batchIndex).ToArray();

                if(batch.Length <= maxInterval)
                {
                    getDataOperationReturn items = gs1Req.GetItemByGTIN(batch, "RU", false, false, false, false, false);

                    // A null reply stops the loop and returns the records gathered so far.
                    if (items == null || items.DataRecord == null)
                    {
                        break;
                    }

                    bufList.AddRange(items.DataRecord);

                    isLoop = false; 
                    StatusNum = StatusNumLoadData;

                    break;
                }

                // More than 50 remain, so only the next 50 are sent and the loop continues with
                // the following batch.
                batch = batch.Take(maxInterval).ToArray();
                getDataOperationReturn itemsGS = gs1Req.GetItemByGTIN(batch, "RU", false, false, false, false, false);
                
                if (itemsGS == null || itemsGS.DataRecord == null)
                {
                    break;
                }

                bufList.AddRange(itemsGS.DataRecord);

                batchIndex++;
                StatusNum = StatusNum +(int)(statusPartNum * maxInterval);  
            }

            return bufList;      
        }

        /// <summary>
        /// Reloads the cache from the given file and reports either how many items are cached for
        /// the GLN or that its list is empty; errors are shown, not thrown.
        /// </summary>
        private static void LoadItemsGSgtinFromFile(string file, string gln)
        {
            try
            {
                Dictionary<string, List<GS1ItemRef>> codesGS1ItemRef = LoadGS1ItemHistory(file);
                string result = (MainWindow.codesGS1ItemRef.ContainsKey(gln) && MainWindow.codesGS1ItemRef[gln].Count != 0) ? string.Format("Список товаров загружен. Загружено товаров: {0}.", MainWindow.codesGS1ItemRef[gln].Count.ToString()) : string.Format("Список товаров (GLN: {0}) пуст.", gln);

                Message.Show(result, AlarmStatus.Information);
            }
            catch(Exception ex)
            {
                Message.Show(ex.Message, AlarmStatus.Error);
            }
        }

        /// <summary>
        /// Reads the saved cache with Common.ReadObject and installs it as
        /// MainWindow.codesGS1ItemRef, or installs an empty dictionary when nothing was read. Read
        /// errors are swallowed and leave the current cache unchanged. The returned dictionary is
        /// the empty one created at the top; the loaded data is reached through
        /// MainWindow.codesGS1ItemRef.
        /// </summary>
        public static Dictionary<string, List<GS1ItemRef>> LoadGS1ItemHistory(string file)
        {
            Dictionary<string, List<GS1ItemRef>> codesGS1ItemRef = new Dictionary<string, List<GS1ItemRef>>();
            try
            {
                Dictionary<string, List<GS1ItemRef>> result = Common.ReadObject(file);

                if (result == null)
                {
                    MainWindow.codesGS1ItemRef = new Dictionary<string, List<GS1ItemRef>>();
                }
                else
                {
                    MainWindow.codesGS1ItemRef = result;
                }
            }
            catch 
            { 
            }

            return codesGS1ItemRef;
        }

        /// <summary>
        /// Same as the overload above, for the default GSgtins.xml file.
        /// </summary>
        public static Dictionary<string, List<GS1ItemRef>> LoadGS1ItemHistory()
        {
            string file = "GSgtins.xml";
            return LoadGS1ItemHistory(file);
        }

        /// <summary>
        /// Single-request form of the GS1 load. It logs in with GS1GLN as the user name, asks for
        /// all GTINs in one GetItemByGTIN call without progress updates, names items by the full
        /// description only, and merges them into the cache for config.GS1GLN. Only WebException is
        /// caught here.
        /// </summary>
        private void LoadGSItems()
        {
            if (string.IsNullOrWhiteSpace(config.GS1GLN) || string.IsNullOrWhiteSpace(config.GS1Password))
            {
                Message.Show("Не заданы параметры входа в GS1", AlarmStatus.Error);
                return;
            }

            try
            {
                GS1RU_Operations gs1Req = new GS1RU_Operations();
                gs1Req.Credentials = new NetworkCredential(config.GS1GLN, config.GS1Password);
                gtinList gsGtins = gs1Req.GetLastChangedGTINs(config.GS1GLN, DateTime.Now, false);

                if (gsGtins == null || gsGtins.GTINList == null)
                {
                    Message.Show("Данные отсутствуют");
                    return;
                }

                getDataOperationReturn gsItems = gs1Req.GetItemByGTIN(gsGtins.GTINList, "RU", false, false, false, false, false);
                if (gsItems == null || gsItems.DataRecord == null)
                {
                    Message.Show("Данные отсутствуют");
                    return;
                }

                List<dataObjectRecord> itemsData = gsItems.DataRecord.ToList();

                var bufList = new List<GS1ItemRef>();

                Dictionary<string, string> dataGTINs = new Dictionary<string, string>();

                foreach (dataObjectRecord item in itemsData)
                {
                    baseAttrValue nameVal = item.BaseAttributeValues.FirstOrDefault(nameFld => nameFld.baseAttrId == "PROD_DESC_FULL");
                    string nameRes = nameVal == null ? string.Empty : nameVal.value;
                    dataGTINs.Add(item.ReqValues[0], nameRes);

                    bufList.Add(new GS1ItemRef() { Number = item.ReqValues[0], Name = nameRes });
                }

                UpdateCodesGS1ItemRefDic(config.GS1GLN, bufList);

                Message.Show(string.Format("Список товаров обновлен. Загружено товаров: {0}.", dataGTINs.Count.ToString()), AlarmStatus.Information);             
            }            
            catch(WebException)
            {
                Message.Show("Не удалось соединиться с GS1");
            }
        }
   
        private string StartReader()
        {
            return AllCommands();
        }     
    
        /// <summary>
        /// Brings the configured reader into service on a new Interactor.client and subscribes that
        /// client to it. Init is sent when the model or address changed or the address is not
        /// marked ready. Power, RSSI and timeout are sent when the reader was not ready or that
        /// value differs from the snapshot taken when the window opened. Returns the status text
        /// shown to the user; after a failure it returns the error text, and the reader is stopped
        /// and deleted.
        /// </summary>
        private string AllCommands()
        {
            if(string.IsNullOrWhiteSpace(config.ReaderAddress))
                return "Не указан адрес считывателя.";

            if (string.IsNullOrWhiteSpace(config.ReaderModel))
                return "Не указана модель считывателя.";
   
            // An existing client is unsubscribed and closed before being replaced, so it stops
            // delivering tags.
            if (LabelArm.RFID.Interactor.client != null)
            {
                LabelArm.RFID.Interactor.client.UnSubscribe();
                LabelArm.RFID.Interactor.client.Close();
            }
            
            string result = string.Empty;
            try
            {
                ERFID.CommunicationClient.Interfaces.RFIDCommandResult res = null;

                LabelArm.RFID.Interactor.client = new ERFID.CommunicationClient.Client(ERFID.CommunicationClient.Interfaces.ProtocolType.InTime);

                if (!LabelArm.RFID.Interactor.IsServerOnline)
                    throw new Exception("Служба RFID недоступна");

                // Read before the init below can change the dictionary, so the power, RSSI and
                // timeout steps see the state from before this call.
                bool isReady = ReaderReadyDic.ContainsKey(config.ReaderAddress) ? ReaderReadyDic[config.ReaderAddress] : false;
                                   
                // The model is compared exactly and the address ignoring case, so "reader1" and
                // "READER1" count as the same reader.
                if (!oldConfig.ReaderModel.Equals(config.ReaderModel) || !oldConfig.ReaderAddress.ToUpper().Equals(config.ReaderAddress.ToUpper()) || (!ReaderReadyDic.ContainsKey(config.ReaderAddress) || !(ReaderReadyDic[config.ReaderAddress])))
                {
                    // The old registration is deleted unless the old address is blank, the model
                    // is unchanged and the addresses match ignoring case.
                    if (!(string.IsNullOrWhiteSpace(oldConfig.ReaderAddress) && oldConfig.ReaderModel.Equals(config.ReaderModel)) || !oldConfig.ReaderAddress.ToUpper().Equals(config.ReaderAddress.ToUpper()))
                        Common.DeleteReader(oldConfig.ReaderAddress);

                    string type = Common.GetReaderType(config.ReaderModel);
                                           
                    ERFID.CommunicationClient.Interfaces.RFIDCommandInitPhysicalReader cmd1 = new ERFID.CommunicationClient.Interfaces.RFIDCommandInitPhysicalReader();
                    cmd1.ComandReceiver = ERFID.CommunicationClient.Interfaces.RFIDComandReceiver.ManagementService;
                    cmd1.Name = config.ReaderAddress;
                    cmd1.Type = type;
                                           
                    res = LabelArm.RFID.Interactor.client.ExecCommand(this, cmd1);
                    // Keyed by MainWindow.config.ReaderAddress, which SaveReaderSettings set to
                    // the same value as config.ReaderAddress.
                    ReaderReadyDic.AddOrUpdate(MainWindow.config.ReaderAddress, res.IsOK, (k, v) => { return res.IsOK;});

                    if (!res.IsOK)
                        throw new Exception("Не удалось запустить считыватель");
                }

                if(!isReady || !oldConfig.ReaderPower.Equals(config.ReaderPower))
                {
                    ERFID.CommunicationClient.Interfaces.RFIDCommandGetMaxAntennas cmd2 = new ERFID.CommunicationClient.Interfaces.RFIDCommandGetMaxAntennas();
                    cmd2.ComandReceiver = ERFID.CommunicationClient.Interfaces.RFIDComandReceiver.PhysicalReader;
                    cmd2.ReceiverName = config.ReaderAddress;
                    
                    res = LabelArm.RFID.Interactor.client.ExecCommand(this, cmd2);

                    if (!res.IsOK)
                        throw new Exception("Не удалось запустить считыватель");

                    // Every antenna from 1 to the reported count gets the same transmit power: a
                    // count of 4 with power "30" sends antennas 1 to 4, each with Tx 30. int.Parse
                    // throws on non-numeric power, and the catch below reports it.
                    uint antCount = ((ERFID.CommunicationClient.Interfaces.RFIDCommandGetMaxAntennasResult)res).antennas;

                    ERFID.CommunicationClient.Interfaces.RFIDCommandSetAntennaPower cmd3 = new ERFID.CommunicationClient.Interfaces.RFIDCommandSetAntennaPower();
                    cmd3.ComandReceiver = ERFID.CommunicationClient.Interfaces.RFIDComandReceiver.PhysicalReader;
                    cmd3.ReceiverName = config.ReaderAddress;

                    List<ERFID.CommunicationClient.Interfaces.AntennaInfo> antennaSize = new List<ERFID.CommunicationClient.Interfaces.AntennaInfo>();

                    for (int i = 0; i < antCount; i++)
                    {
                        antennaSize.Add(new ERFID.CommunicationClient.Interfaces.AntennaInfo() { Antenna = i + 1, Tx = int.Parse(config.ReaderPower)});
                    }

                    cmd3.ConfigToSet = antennaSize;

                    res = LabelArm.RFID.Interactor.client.ExecCommand(this, cmd3);

                    if (!res.IsOK)
                        throw new Exception("Не удалось запустить считыватель");
                }
                
                if (!isReady || !oldConfig.ReaderRSSI.Equals(config.ReaderRSSI))
                {
                    // RSSI and timeout are not sent to the reader. They go to the management
                    // service as the MinRSSI and TimeOut options of the filter named
                    // AccumulateFilter, passed as the stored strings.
                    ERFID.CommunicationClient.Interfaces.RFIDCommandSetFiltersData cmd4 = new ERFID.CommunicationClient.Interfaces.RFIDCommandSetFiltersData();
                    cmd4.ComandReceiver = ERFID.CommunicationClient.Interfaces.RFIDComandReceiver.ManagementService;
                    cmd4.FilterName = "AccumulateFilter";
                    cmd4.OptionName = "MinRSSI";
                    cmd4.Data = config.ReaderRSSI;

                    res = LabelArm.RFID.Interactor.client.ExecCommand(this, cmd4);

                    if (!res.IsOK)
                        throw new Exception("Не удалось запустить считыватель");
                }


                if (!isReady || !oldConfig.ReaderTimeout.Equals(config.ReaderTimeout))
                {
                    ERFID.CommunicationClient.Interfaces.RFIDCommandSetFiltersData cmd5 = new ERFID.CommunicationClient.Interfaces.RFIDCommandSetFiltersData();
                    cmd5.ComandReceiver = ERFID.CommunicationClient.Interfaces.RFIDComandReceiver.ManagementService;
                    cmd5.FilterName = "AccumulateFilter";
                    cmd5.OptionName = "TimeOut";
                    cmd5.Data = config.ReaderTimeout;

                    res = LabelArm.RFID.Interactor.client.ExecCommand(this, cmd5);

                    if (!res.IsOK)
                        throw new Exception("Не удалось запустить считыватель");
                }
                                               
                string readerType = Common.GetReaderType(config.ReaderModel);

                // A reader of type TCPReader is not asked for a licence and counts as licensed
                // with no serial. Other types report their licence state and serial, and any other
                // result type counts as unlicensed.
                if (readerType.Equals("TCPReader"))
                {
                    MainWindow.curReaderLicense.Name = config.ReaderAddress;
                    MainWindow.curReaderLicense.IsLicensed = true;
                    MainWindow.curReaderLicense.Serial = string.Empty;                    
                }
                else
                {
                    ERFID.CommunicationClient.Interfaces.RFIDCommandGetPhysicalReaderLicenseStatus cmd7 = new ERFID.CommunicationClient.Interfaces.RFIDCommandGetPhysicalReaderLicenseStatus();
                    cmd7.ComandReceiver = ERFID.CommunicationClient.Interfaces.RFIDComandReceiver.PhysicalReader;
                    cmd7.ReceiverName = config.ReaderAddress;
                    res = LabelArm.RFID.Interactor.client.ExecCommand(this, cmd7);

                    if (res is ERFID.CommunicationClient.Interfaces.RFIDCommandGetPhysicalReaderLicenseStatusResult)
                    {
                        ERFID.CommunicationClient.Interfaces.RFIDCommandGetPhysicalReaderLicenseStatusResult res1 =
                            res as ERFID.CommunicationClient.Interfaces.RFIDCommandGetPhysicalReaderLicenseStatusResult;

                        MainWindow.curReaderLicense.Name = config.ReaderAddress;
                        MainWindow.curReaderLicense.IsLicensed = res1.IsOK;
                        MainWindow.curReaderLicense.Serial = res1.SerialNumber;
                    }
                    else
                    {
                        MainWindow.curReaderLicense.Name = config.ReaderAddress;
                        MainWindow.curReaderLicense.IsLicensed = false;
                        MainWindow.curReaderLicense.Serial = string.Empty;
                    }                    
                }

                // Licensed readers get a started message; others get a demo-mode message with the
                // reader name and serial.
                result = MainWindow.curReaderLicense.IsLicensed ? string.Format("Считыватель {0} запущен успешно.", config.ReaderAddress) : string.Format("Считыватель {0}: {1} работает в ДЕМОНСТРАЦИОННОМ режиме.", MainWindow.curReaderLicense.Name, MainWindow.curReaderLicense.Serial);

                // Subscription happens only after every setup command succeeded; the new client
                // hands its tags to the Interactor as PreStartCommands does.
                LabelArm.RFID.Interactor.client.OnMessageEvent += LabelArm.RFID.Interactor.Client_OnMessageEvent;
                LabelArm.RFID.Interactor.client.Subscribe(config.ReaderAddress);
      
                Common.StopReadCommand();    
            }

            catch(Exception ex)
            {
                // The address loses its ready mark, so the next call sends every setup command
                // again.
                if (ReaderReadyDic.ContainsKey(config.ReaderAddress))
                {
                    bool res = false;
                    ReaderReadyDic.TryRemove(config.ReaderAddress, out res);
                }

                Message.Show(ex.Message, AlarmStatus.Error);

                // Cleanup failures are ignored, so the caller gets the original error text.
                try
                {
                    Common.StopReadCommand();
                    Common.DeleteReader(config.ReaderAddress);                
                }
                catch
                { 
                }

                return ex.Message;
            }

            Message.Show(result, AlarmStatus.Information);
            
            return result;
        }

        /// <summary>
        /// Runs StartReader on the thread pool; its text result is dropped because AllCommands has
        /// already shown it.
        /// </summary>
        private async Task<bool> StartReaderAsync()
        {
            Task<bool> task = new Task<bool>(() =>
            {
                StartReader();
                return true;
            });
            
            task.Start();

            return await task;
        }

        /// <summary>
        /// Runs TestReader on the thread pool and returns the task without awaiting it, so the
        /// caller awaits the status.
        /// </summary>
        private Task<AsyncStatus> TestReaderAsync()
        {
            Task<AsyncStatus> task = new Task<AsyncStatus>(() =>
            {
                return TestReader();
            });

            task.Start();
            return task;
        }

        /// <summary>
        /// Same body as TestReaderAsync; TestReader itself decides whether the reader is removed
        /// afterwards, based on whether the address was ready beforehand.
        /// </summary>
        private Task<AsyncStatus> TestReaderNotRemoveAsync()
        {
            Task<AsyncStatus> task = new Task<AsyncStatus>(() =>
            {
                return TestReader();
            });

            task.Start();
            return task;
        }        

        private Task<bool> ReaderRemoveAsync()
        {
            Task<bool> task = new Task<bool>(() =>
            {
                ReaderRemove();
                return true;
            });

            task.Start();
            return task;
        }

        /// <summary>
        /// Removes the reader at the address in the settings box. If no client exists, a temporary
        /// one is created and closed again in the finally block; an existing client is left open.
        /// On success the ready mark for the address is dropped.
        /// </summary>
        private void ReaderRemove()
        {
            ERFID.CommunicationClient.Interfaces.RFIDCommandResult res = null;
            bool hadClient = LabelArm.RFID.Interactor.client != null;

            try
            {
                if (string.IsNullOrWhiteSpace(settings.ReaderAddressStr))
                    throw new Exception("Не указан адрес считывателя.");

                if(!hadClient)
                    LabelArm.RFID.Interactor.client = new ERFID.CommunicationClient.Client(ERFID.CommunicationClient.Interfaces.ProtocolType.InTime);

                if (!LabelArm.RFID.Interactor.IsServerOnline)
                    throw new Exception("Служба RFID недоступна");

                // The address and model from the boxes are copied into MainWindow.config before
                // the command, so the stored config points at the reader being removed.
                MainWindow.config.ReaderAddress = settings.ReaderAddressStr;
                MainWindow.config.ReaderModel = settings.ReaderModelStr;

                ERFID.CommunicationClient.Interfaces.RFIDCommandRemovePhysicalReader cmd6 = new ERFID.CommunicationClient.Interfaces.RFIDCommandRemovePhysicalReader();
                cmd6.ComandReceiver = ERFID.CommunicationClient.Interfaces.RFIDComandReceiver.PhysicalReader;
                cmd6.ReceiverName = MainWindow.config.ReaderAddress;

                res = LabelArm.RFID.Interactor.client.ExecCommand(new object(), cmd6);

                if (res.IsOK)
                {
                    if (ReaderReadyDic.ContainsKey(settings.ReaderAddressStr))
                    {
                        bool isRemove;
                        ReaderReadyDic.TryRemove(settings.ReaderAddressStr, out isRemove);
                    }
                    
                    Message.Show("Считыватель " + settings.ReaderAddressStr + " удален", AlarmStatus.Information);
                }
                else
                {
                    throw new Exception("Не удалось удалить считыватель " + settings.ReaderAddressStr);
                }
            }         
            catch (Exception ex)
            {
                Message.Show(ex.Message, AlarmStatus.Error);
            }          
            finally
            {
                if (!hadClient)
                {
                    if (LabelArm.RFID.Interactor.client != null)
                    {
                        LabelArm.RFID.Interactor.client.Close();
                        LabelArm.RFID.Interactor.client = null;
                    }
                }
          }
        }

        /// <summary>
        /// Checks that the reader at the entered address can be initialised and reads its licence
        /// state. Unlike AllCommands, it always sends init. When the address was not ready
        /// beforehand, it removes the reader again, so testing a new reader leaves nothing
        /// registered. The returned status says where the test failed: ServerFailed when the RFID
        /// service cannot be reached, ReaderFailed for any later step; otherwise it is NoError or
        /// ReaderNoLicensed, depending on the licence.
        /// </summary>
        private AsyncStatus TestReader()
        {
            // Cleared first so that a failed test leaves no serial from an earlier reader for
            // btnTest_Click to save.
            MainWindow.curReaderLicense.Clear();
            AsyncStatus result = AsyncStatus.ReaderFailed;
            ERFID.CommunicationClient.Interfaces.RFIDCommandResult res = null;
            bool hadClient = LabelArm.RFID.Interactor.client != null;
            // Read before anything changes the dictionary; TryRemove further down overwrites it.
            bool isReady = ReaderReadyDic.ContainsKey(settings.ReaderAddressStr) ? ReaderReadyDic[settings.ReaderAddressStr] : false;

            try
            {
                if (string.IsNullOrWhiteSpace(settings.ReaderAddressStr))
                    throw new Exception("Не указан адрес считывателя.");

                // result tracks the stage reached, and the catch returns it. A failure before the
                // server answers reports ServerFailed, a later one ReaderFailed, and a blank
                // address reports ReaderFailed from the initial value.
                if (!hadClient)
                {
                    result = AsyncStatus.ServerFailed;
                    LabelArm.RFID.Interactor.client = new ERFID.CommunicationClient.Client(ERFID.CommunicationClient.Interfaces.ProtocolType.InTime);
                }

                if (!LabelArm.RFID.Interactor.IsServerOnline)
                {
                    result = AsyncStatus.ServerFailed;
                    throw new Exception("Служба RFID недоступна");
                }

                result = AsyncStatus.ReaderFailed;
                MainWindow.config.ReaderAddress = settings.ReaderAddressStr;
                MainWindow.config.ReaderModel = settings.ReaderModelStr;

                // The old registration is deleted unless it has the same address (ignoring case)
                // and model and was ready; a blank old address deletes nothing.
                if(!string.IsNullOrWhiteSpace(oldConfig.ReaderAddress) && !(oldConfig.ReaderAddress.ToLower().Equals(MainWindow.config.ReaderAddress.ToLower()) && oldConfig.ReaderModel.Equals(MainWindow.config.ReaderModel) && isReady))
                    Common.DeleteReader(oldConfig.ReaderAddress);


                string type = Common.GetReaderType(MainWindow.config.ReaderModel);

                ERFID.CommunicationClient.Interfaces.RFIDCommandInitPhysicalReader cmd1 = new ERFID.CommunicationClient.Interfaces.RFIDCommandInitPhysicalReader();
                cmd1.ComandReceiver = ERFID.CommunicationClient.Interfaces.RFIDComandReceiver.ManagementService;
                cmd1.Name = MainWindow.config.ReaderAddress;
                cmd1.Type = type;

                res = LabelArm.RFID.Interactor.client.ExecCommand(this, cmd1);
                ReaderReadyDic.AddOrUpdate(MainWindow.config.ReaderAddress, res.IsOK, (k, v) => { return res.IsOK; });

                if (!res.IsOK)
                    throw new Exception("Не удалось запустить считыватель");

               
                if (type.Equals("TCPReader"))
                {
                    MainWindow.curReaderLicense.Name = config.ReaderAddress;
                    MainWindow.curReaderLicense.IsLicensed = true;
                    MainWindow.curReaderLicense.Serial = string.Empty;
                }
                else
                {
                    ERFID.CommunicationClient.Interfaces.RFIDCommandGetPhysicalReaderLicenseStatus cmd7 = new ERFID.CommunicationClient.Interfaces.RFIDCommandGetPhysicalReaderLicenseStatus();
                    cmd7.ComandReceiver = ERFID.CommunicationClient.Interfaces.RFIDComandReceiver.PhysicalReader;
                    cmd7.ReceiverName = MainWindow.config.ReaderAddress;
                    res = LabelArm.RFID.Interactor.client.ExecCommand(this, cmd7);

                    if (res is ERFID.CommunicationClient.Interfaces.RFIDCommandGetPhysicalReaderLicenseStatusResult)
                    {
                        ERFID.CommunicationClient.Interfaces.RFIDCommandGetPhysicalReaderLicenseStatusResult res1 =
                            res as ERFID.CommunicationClient.Interfaces.RFIDCommandGetPhysicalReaderLicenseStatusResult;

                        MainWindow.curReaderLicense.Name = MainWindow.config.ReaderAddress;
                        MainWindow.curReaderLicense.IsLicensed = res1.IsOK;
                        MainWindow.curReaderLicense.Serial = res1.SerialNumber;
                    }
                    else
                    {
                        MainWindow.curReaderLicense.Name = config.ReaderAddress;
                        MainWindow.curReaderLicense.IsLicensed = false;
                        MainWindow.curReaderLicense.Serial = string.Empty;
                    }
                }
                  
                // A reader that was not ready before the test is removed again; TryRemove
                // overwrites isReady through its out argument.
                if(!isReady)
                {
                    ERFID.CommunicationClient.Interfaces.RFIDCommandRemovePhysicalReader cmd6 = new ERFID.CommunicationClient.Interfaces.RFIDCommandRemovePhysicalReader();
                    cmd6.ComandReceiver = ERFID.CommunicationClient.Interfaces.RFIDComandReceiver.PhysicalReader;
                    cmd6.ReceiverName = MainWindow.config.ReaderAddress;

                    res = LabelArm.RFID.Interactor.client.ExecCommand(new object(), cmd6);

                    if (res.IsOK)
                    {
                        if (ReaderReadyDic.ContainsKey(settings.ReaderAddressStr))
                            ReaderReadyDic.TryRemove(settings.ReaderAddressStr, out isReady);

                        Message.Show("Считыватель " + settings.ReaderAddressStr + " удален", AlarmStatus.Information);
                    }
                    else
                    {
                        throw new Exception("Не удалось удалить считыватель " + settings.ReaderAddressStr);
                    }
                }               
            }
            catch (Exception ex)
            {
                Message.Show(ex.Message, AlarmStatus.Error);

                // The finally block still runs before this return, closing a client that was
                // created here.
                return result;
            }
            finally
            {
                if (!hadClient)
                {
                    if (LabelArm.RFID.Interactor.client != null)
                    {
                        LabelArm.RFID.Interactor.client.Close();
                        LabelArm.RFID.Interactor.client = null;
                    }
                }
            }

            // Reached only on success, after any temporary client has been closed.
            string resultText = MainWindow.curReaderLicense.IsLicensed ? string.Format("Проверка пройдена успешно.") : string.Format("Считыватель {0}: {1} работает в ДЕМОНСТРАЦИОННОМ режиме.", MainWindow.curReaderLicense.Name, MainWindow.curReaderLicense.Serial);
            Message.Show(resultText, AlarmStatus.Information);

            // For NordicReader models, the worker thread waits two seconds before the status is
            // returned.
            if (MainWindow.config != null && !string.IsNullOrWhiteSpace(MainWindow.config.ReaderModel) && Common.GetReaderType(MainWindow.config.ReaderModel).Equals("NordicReader"))
                Thread.Sleep(2000);

            return MainWindow.curReaderLicense.IsLicensed ? AsyncStatus.NoError : AsyncStatus.ReaderNoLicensed;
        }
 
        /// <summary>
        /// Lets the user pick a working folder. The program folder must be writable first, because
        /// it is the fallback. A chosen folder that is missing falls back to the program folder,
        /// and one that is not writable keeps the old path.
        /// </summary>
        private void btnGetFolder_Click(object sender, RoutedEventArgs e)
        {
            string filePath = Path.GetDirectoryName(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);

            if (!CanCreateFile(filePath))
            {
                MessageBox.Show(string.Format("Отказано в доступе к каталогу программы.{0}Путь: {1}", Environment.NewLine, filePath), "Маркировка RFID");
                return;
            }

            string pathOld = MainWindow.config.WorkingPath;

            WinForms.FolderBrowserDialog folderBrowserDialog1 = new WinForms.FolderBrowserDialog();
            folderBrowserDialog1.SelectedPath = MainWindow.config.WorkingPath;
            folderBrowserDialog1.Description = "Укажите местоположение рабочего каталога";
            folderBrowserDialog1.ShowNewFolderButton = true;
            WinForms.DialogResult result = folderBrowserDialog1.ShowDialog();

            if (result == WinForms.DialogResult.OK)
            {
                string pathNew = folderBrowserDialog1.SelectedPath;

                if (string.IsNullOrWhiteSpace(pathNew) || !Directory.Exists(pathNew))
                {
                    MessageBox.Show("Каталог отсутствует! Будет установлен каталог программы.");

                    string path = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
                    pathNew = Path.GetDirectoryName(path);
                }
                else
                {
                    if (!CanCreateFile(pathNew))
                    {
                        settings.WorkingPathStr = pathOld;
                        MessageBox.Show("Отказано в доступе к каталогу. Каталог не изменен.");
                        return;
                    }
                }

                // Saved to the app settings and config before UpdateSettings runs, because
                // UpdateSettings rereads the configuration and would otherwise show the old
                // folder.
                settings.WorkingPathStr = pathNew;
                Common.UpdateValueAppSettings("WorkingPath", settings.WorkingPathStr);

                MainWindow.config.WorkingPath = settings.WorkingPathStr;
                Common.SaveConfig(MainWindow.config);
                this.UpdateSettings();
            }
        }

        /// <summary>
        /// Tests write access by creating and closing an empty file with a GUID name in the folder.
        /// A failure to delete the file afterwards is ignored and still counts as writable; any
        /// failure to create it returns false.
        /// </summary>
        private bool CanCreateFile(string dir)
        {
            string fileName = Path.Combine(dir, Guid.NewGuid().ToString());

            try
            {
                var fs = new StreamWriter(fileName, false);

                if (fs != null)
                    fs.Close();

                try
                {
                    File.Delete(fileName);
                }
                catch
                {
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Both copies of the mode change together: loadGTINMode drives btnApply_Click, and
        /// notifyMessage.LoadGTINMode is what LoadGSItemsAsync reads.
        /// </summary>
        private void cbxReloadGTIN_Checked(object sender, RoutedEventArgs e)
        {
            loadGTINMode = LoadGTINMode.GS1Server;
            MainWindow.notifyMessage.LoadGTINMode = LoadGTINMode.GS1Server;
        }

        private void cbxReloadGTIN_Unchecked(object sender, RoutedEventArgs e)
        {
            loadGTINMode = LoadGTINMode.Local;
            MainWindow.notifyMessage.LoadGTINMode = LoadGTINMode.Local;
        }

        /// <summary>
        /// On a model change, the power and RSSI shown switch to that model's stored entry in
        /// ReadersOptionsStore; rebinding the two combo boxes makes them show the new values.
        /// </summary>
        private void cmbReaderModel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            settings.ReaderPowerStr = Common.ReadersOptionsStore.Find(x => x.ReaderModelStr.Equals(settings.ReaderModelStr)).ReaderPowerStr;
            settings.ReaderRSSIDbmStr = Common.ReadersOptionsStore.Find(x => x.ReaderModelStr.Equals(settings.ReaderModelStr)).ReaderRSSIDbmStr;
            cmbReaderPower.DataContext = null;
            cmbReaderRSSI.DataContext = null;
            cmbReaderPower.DataContext = settings;
            cmbReaderRSSI.DataContext = settings;
        }

        /// <summary>
        /// File load: the licence must cover the GLN, and the GLN must start with the organisation
        /// code before a file is chosen. A failed load unchecks the box and shows its error.
        /// </summary>
        private async void cbxReloadGTINFromFile_Checked(object sender, RoutedEventArgs e)
        {
            Common.WaitBar(this, true);
            loadGTINMode = LoadGTINMode.File;
            MainWindow.notifyMessage.LoadGTINMode = LoadGTINMode.File;
            
            try
            {
                // Runs on the thread pool. On failure CheckLicense has already shown the message
                // and unchecked the box, so this handler just returns.
                bool isLic = await CheckLicenseAsync();

                if (isLic == false)
                    return;

                // The GLN must begin with the organisation code: code "4601234" accepts GLN
                // "4601234000001".
                if (!settings.GLNStr.StartsWith(config.Organization))
                {
                    Message.Show("Код организации не соответствует логину(GLN)", AlarmStatus.Error);
                    cbxReloadGTINFromFile.IsChecked = false;
                    return;
                }
                
                // On first use the dialog opens in the working folder; later it starts in the
                // folder of the last file chosen.
                if (string.IsNullOrWhiteSpace(lastGTINFile))
                    lastGTINFile = MainWindow.config.WorkingPath;

                // RestoreDirectory puts the process's current folder back after the dialog closes.
                WinForms.OpenFileDialog dialog = new WinForms.OpenFileDialog()
                {
                    InitialDirectory = File.Exists(lastGTINFile) ? Path.GetDirectoryName(lastGTINFile) : lastGTINFile,
                    Filter = "Excel files (*.xlsx)|*.xlsx|All files (*.*)|*.*",
                    FilterIndex = 1,
                    RestoreDirectory = true,
                    ShowHelp = false,
                    Title = "Укажите местоположение файла справочника товаров GS(GTIN)"
                };

                WinForms.DialogResult result = dialog.ShowDialog();

                // Cancelling the dialog unchecks the box, and the Unchecked handler then sets the
                // mode back to Local.
                if (result != WinForms.DialogResult.OK)
                {
                    cbxReloadGTINFromFile.IsChecked = false;
                    return;
                }

                // Stored before the load because LoadGSItemsFromFile reads the static
                // lastGTINFile, not a parameter.
                lastGTINFile = dialog.FileName;
                await LoadGSItemsFromFileAsync();                
            }
            catch (Exception ex)
            {
                // Errors from parsing the file, including a missing sheet or column, arrive here
                // through the awaited task and uncheck the box.
                cbxReloadGTINFromFile.IsChecked = false;
                Message.Show(ex.Message, AlarmStatus.Error);
            }

            finally
            {
                Common.WaitBar(this, false);
            }   
        }

        private Task<bool> CheckLicenseAsync()
        {
            Task<bool> task = new Task<bool>(() =>
            {
                return CheckLicense();
            });

            task.Start();
            return task;
        }

        /// <summary>
        /// Runs on a worker thread, so the box is unchecked through the dispatcher. The GLN must
        /// pass both the organisation-code check and the organisations-list check. On success the
        /// settings are saved and rebound so the organisation values written back by the checker
        /// take effect.
        /// </summary>
        private bool CheckLicense()
        {
            if (!IsCheckLoginLicense(settings.GLNStr, ref MainWindow.config.Organization))
            {
                Message.Show("Указанный логин(GLN) отсутствует в лицензии. Работа в ограниченном режиме.", AlarmStatus.Error);
                MessageBox.Show("Указанный логин(GLN) отсутствует в лицензии. Работа в ограниченном режиме.");
                cbxReloadGTINFromFile.Dispatcher.Invoke(new Action(() =>
                {
                    this.cbxReloadGTINFromFile.IsChecked = false;
                }));
                return false;
            }

            if (!IsCheckLoginLicense(settings.GLNStr, ref MainWindow.config.Organizations))
            {
                Message.Show("Указанный логин(GLN) отсутствует в лицензии. Работа в ограниченном режиме.", AlarmStatus.Error);
                MessageBox.Show("Указанный логин(GLN) отсутствует в лицензии. Работа в ограниченном режиме.");
                cbxReloadGTINFromFile.Dispatcher.Invoke(new Action(() =>
                {
                    this.cbxReloadGTINFromFile.IsChecked = false;
                }));
                return false;
            }

            SaveSettings();
            this.UpdateSettings();
            return true;
        }

        private async Task<bool> LoadGSItemsFromFileAsync()
        {
            Task<bool> task = new Task<bool>(() =>
            {
                LoadGSItemsFromFile(null);
                return true;
            });

            task.Start();

            return await task;
        }

        /// <summary>
        /// Asks the licence checker whether the GLN may be used; any exception counts as not
        /// licensed. Each call also sets MainWindow.IsDemo to the opposite of its result.
        /// </summary>
        internal static bool IsCheckLoginLicense(string gln, ref string org)
        {
            bool res = false; 

            try
            {
                res = LabelArm.License.Checker.IsValidUse(gln, ref org);
            }
            catch
            { }

            MainWindow.IsDemo = !res; 

            return res;
        }

        /// <summary>
        /// List overload of the check above, with the same demo-flag side effect.
        /// </summary>
        internal static bool IsCheckLoginLicense(string gln, ref List<string> org)
        {
            bool res = false;

            try
            {
                res = LabelArm.License.Checker.IsValidUse(gln, ref org);
            }
            catch
            { }

            MainWindow.IsDemo = !res;

            return res;
        }

        /// <summary>
        /// Parses the Excel file at lastGTINFile, keeping only GTINs that start with one of the
        /// organisation codes. The result is merged into the cache under the settings GLN (or gln
        /// when that is blank), and the cache is saved. An IOException is rethrown with a hint that
        /// the file may be open elsewhere, a COMException is reported as a bad format, and other
        /// errors go to the caller.
        /// </summary>
        internal static void LoadGSItemsFromFile(string gln)
        {
            if (string.IsNullOrWhiteSpace(settings.GLNStr) && string.IsNullOrWhiteSpace(gln))
            {
                Message.Show("Не указан логин(GLN)", AlarmStatus.Error);
                return;
            }

            if (MainWindow.config.Organizations == null || MainWindow.config.Organizations.Count == 0)
            {
                Message.Show("Не указан код организации", AlarmStatus.Error);
                return;
            }

            string result = "Данные справочника товаров GS(GTIN) загружены.";
            AlarmStatus status = AlarmStatus.Information;

            itemGSgtin bufItem = new itemGSgtin();
            int recCount = 0;
            
            try
            { 
                recCount = TryParseProductsFile(gln, MainWindow.config.Organizations, lastGTINFile, ref bufItem, ref result, ref status);
            }
            catch (IOException ex)
            {
                throw new Exception(string.Format("{0}{1}{2}", ex.Message, Environment.NewLine, string.IsNullOrWhiteSpace(lastGTINFile) ? string.Empty : "Возможно файл открыт в другом приложении.") );
            }
            catch(COMException)
            {
                Message.Show("Некорректный формат файла", AlarmStatus.Error);
                return;
            }

            // Runs even when nothing matched; it then merges an empty list and still rewrites
            // GSgtins.xml.
            UpdateCodesGS1ItemRefDic(bufItem.id, bufItem.value);

            Common.SaveObject(MainWindow.codesGS1ItemRef, "GSgtins.xml");

            // recCount is the cell count of the header row, not the number of loaded items, so
            // this message appears only for a file whose first row is empty.
            if (recCount == 0)
            {
                Message.Show("Данные справочника товаров GS(GTIN) отсутствуют", AlarmStatus.Information);
            }
            else 
                Message.Show(result, status);
        }


        /// <summary>
        /// Single-prefix form of TryParseProductsFile: GTINs are matched against
        /// MainWindow.config.Organization instead of a list.
        /// </summary>
        private static int TryPullFileV1(string gln, string lastGTINFile, ref itemGSgtin itemGSgtin, ref string resultStr, ref AlarmStatus resultStatus)
        {
            int recCount = 0; 

            using (FileStream fs = new FileStream(lastGTINFile, FileMode.Open, FileAccess.Read))
            {
                using (DocumentFormat.OpenXml.Packaging.SpreadsheetDocument document = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Open(fs, false))
                {
                    var workbookPart = document.WorkbookPart;
                    Sheet theSheet = workbookPart.Workbook.Descendants<Sheet>().First(sheet => sheet.Name.InnerText.ToLower().Equals("данные"));
                    WorksheetPart worksheetPart = (WorksheetPart)workbookPart.GetPartById(theSheet.Id);
                    Worksheet workSheet = worksheetPart.Worksheet;

                    SheetData sheetData = workSheet.Elements<SheetData>().First();
                    int maxRowNum = sheetData.Elements<Row>().Count();

                    Row firstRow = sheetData.Elements<Row>().ElementAt(0);
                    recCount = firstRow.Elements<Cell>().Count();

                    Dictionary<string, string> propList = new Dictionary<string, string>();
                    //инициализация параметров
                    for (int i = 0; i < recCount; i++)
                    {
                        Cell cellFirst = firstRow.Elements<Cell>().ElementAt(i);
                        propList.Add(GetColumnName(cellFirst.CellReference), ReadExcelCell(cellFirst, workbookPart).Trim());
                    }

                    string V_PROD_COVER_GTINRes = GetColumnName(propList.First(y => y.Value.Equals("V_PROD_COVER_GTIN")).Key); // GTIN
                    string V_PROD_DESC_RURes = GetColumnName(propList.First(y => y.Value.Equals("V_PROD_DESC_RU")).Key); //наименование
                    string V_PROD_DESC_FULL_RURes = GetColumnName(propList.First(y => y.Value.Equals("V_PROD_DESC_FULL_RU")).Key); //полное наименование
                    SharedStringTablePart stringTable = workbookPart.GetPartsOfType<SharedStringTablePart>().FirstOrDefault();

                    itemGSgtin.id = string.IsNullOrWhiteSpace(settings.GLNStr) ? gln : settings.GLNStr;
                    itemGSgtin.value = new List<GS1ItemRef>();

                    for (int i = 7; i <= maxRowNum; i++)
                    {
                        string nomenclature = GetCellValueString(stringTable, sheetData, i, V_PROD_COVER_GTINRes);

                        if (string.IsNullOrWhiteSpace(nomenclature))
                            continue;

                        if (!isGtinMatchGLN(nomenclature, MainWindow.config.Organization))
                        {
                            resultStr = "Загружены не все номенклатуры. Имеются номенклатуры другого GLN.";
                            resultStatus = AlarmStatus.Error;
                            continue;
                        }

                        string itemName = GetCellValueString(stringTable, sheetData, i, V_PROD_DESC_RURes);

                        if (string.IsNullOrWhiteSpace(itemName))
                        {
                            itemName = GetCellValueString(stringTable, sheetData, i, V_PROD_DESC_FULL_RURes);
                        }

                        itemGSgtin.value.Add(new GS1ItemRef() { Name = itemName ?? string.Empty, Number = nomenclature });
                    }
                }
            }

            return recCount;
        }

        /// <summary>
        /// Reads the sheet named "данные", compared in lower case. The first row holds column
        /// codes, and the columns headed V_PROD_COVER_GTIN, V_PROD_DESC_RU and V_PROD_DESC_FULL_RU
        /// must all exist, or First throws. Data is read from row 7 up to the row count, giving one
        /// GS1ItemRef per non-blank GTIN that matches a company prefix. A non-matching GTIN is
        /// skipped and switches the result to an error message. Returns the header cell count.
        /// </summary>
        private static int TryParseProductsFile(string gln, List<string> companyPrefixes, string lastGTINFile, ref itemGSgtin itemGSgtin, ref string resultStr, ref AlarmStatus resultStatus)
        {
            int recCount = 0;
            using (FileStream fs = new FileStream(lastGTINFile, FileMode.Open, FileAccess.Read))
            {
                using (DocumentFormat.OpenXml.Packaging.SpreadsheetDocument document = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Open(fs, false))
                {
                    var workbookPart = document.WorkbookPart;
                    Sheet theSheet = workbookPart.Workbook.Descendants<Sheet>().First(sheet => sheet.Name.InnerText.ToLower().Equals("данные"));
                    WorksheetPart worksheetPart = (WorksheetPart)workbookPart.GetPartById(theSheet.Id);
                    Worksheet workSheet = worksheetPart.Worksheet;

                    SheetData sheetData = workSheet.Elements<SheetData>().First();
                    int maxRowNum = sheetData.Elements<Row>().Count();

                    Row firstRow = sheetData.Elements<Row>().ElementAt(0);
                    recCount = firstRow.Elements<Cell>().Count();

                    Dictionary<string, string> propList = new Dictionary<string, string>();
                    //инициализация параметров
                    for (int i = 0; i < recCount; i++)
                    {
                        Cell cellFirst = firstRow.Elements<Cell>().ElementAt(i);
                        // Maps each column letter to its header text, for example "C" to
                        // "V_PROD_COVER_GTIN"; a duplicate column letter would make Add throw.
                        propList.Add(GetColumnName(cellFirst.CellReference), ReadExcelCell(cellFirst, workbookPart).Trim());
                    }

                    string V_PROD_COVER_GTINRes = GetColumnName( propList.First(y => y.Value.Equals("V_PROD_COVER_GTIN")).Key); // GTIN
                    string V_PROD_DESC_RURes = GetColumnName(propList.First(y => y.Value.Equals("V_PROD_DESC_RU")).Key);//наименование
                    string V_PROD_DESC_FULL_RURes = GetColumnName(propList.First(y => y.Value.Equals("V_PROD_DESC_FULL_RU")).Key); //полное наименование
                    SharedStringTablePart stringTable = workbookPart.GetPartsOfType<SharedStringTablePart>().FirstOrDefault();

                    itemGSgtin.id = string.IsNullOrWhiteSpace(settings.GLNStr) ? gln : settings.GLNStr;
                    itemGSgtin.value = new List<GS1ItemRef>();

                    // Rows are looked up by RowIndex, so i is a sheet row number; the loop stops
                    // at the count of row elements.
                    for (int i = 7; i <= maxRowNum; i++)
                    {
                        string nomenclature = GetCellValueString(stringTable, sheetData, i, V_PROD_COVER_GTINRes);

                        if (string.IsNullOrWhiteSpace(nomenclature))
                            continue;

                        if (!isGtinMatchGLN(nomenclature, companyPrefixes))  
                        {
                            resultStr = "Загружены не все номенклатуры. Имеются номенклатуры другого GLN.";
                            resultStatus = AlarmStatus.Error;
                            continue;
                        }

                        // The short description is used first, and the full description when the
                        // short one is blank; a missing name becomes an empty string.
                        string itemName = GetCellValueString(stringTable, sheetData, i, V_PROD_DESC_RURes);

                        if (string.IsNullOrWhiteSpace(itemName))
                        {
                            itemName = GetCellValueString(stringTable, sheetData, i, V_PROD_DESC_FULL_RURes);
                        }

                        itemGSgtin.value.Add(new GS1ItemRef() { Name = itemName ?? string.Empty, Number = nomenclature });
                    }
                }
            }

            return recCount;
        }

        /// <summary>
        /// True when the GTIN starts with any non-blank prefix in the list: "4601234" matches GTIN
        /// "46012340001". Blank prefixes are skipped, and an empty list or a blank GTIN gives
        /// false.
        /// </summary>
        private static bool  isGtinMatchGLN(string gtinNum, List<string> companyPrefixes)
        {
            if (companyPrefixes.Count == 0)
                return false;

            if (string.IsNullOrWhiteSpace(gtinNum))
                return false;

            foreach(string loggedCompanyPrefix in companyPrefixes)
            {
                if (string.IsNullOrWhiteSpace(loggedCompanyPrefix))
                    continue;

                if (gtinNum.StartsWith(loggedCompanyPrefix))
                    return true;
            }

            return false; 
        }

        /// <summary>
        /// Single-prefix form: a blank code or a blank GTIN gives false.
        /// </summary>
        private static bool isGtinMatchGLN(string gtinNum, string orgNum)
        {            
            if (string.IsNullOrWhiteSpace(orgNum))
                return false;

            if (string.IsNullOrWhiteSpace(gtinNum))
                return false;

            if (gtinNum.StartsWith(orgNum))
                return true;

            return false;
        }

        private void cbxReloadGTINFromFile_Unchecked(object sender, RoutedEventArgs e)
        {
            loadGTINMode = LoadGTINMode.Local;
            MainWindow.notifyMessage.LoadGTINMode = LoadGTINMode.Local;
        }                   
        
   
        //===========ExcelRead========
        private static string GetColumnName(string cellReference)
        {
            // Keeps the first run of letters in a cell reference: "AB12" gives "AB", and a
            // reference with no letters gives an empty string.
            Regex regex = new Regex("[A-Za-z]+");
            Match match = regex.Match(cellReference);
            return match.Value;
        }

        /// <summary>
        /// Turns column letters into a zero-based index in base 26: "A" gives 0, "Z" 25, "AA" 26 (0
        /// + 1*26) and "AB" 27. Only upper-case letters are accepted; anything else throws
        /// ArgumentException.
        /// </summary>
        private static int ConvertColumnNameToNumber(string columnName)
        {
            Regex alpha = new Regex("^[A-Z]+$");
            if (!alpha.IsMatch(columnName)) throw new ArgumentException();

            char[] colLetters = columnName.ToCharArray();
            Array.Reverse(colLetters);

            int convertedValue = 0;
            for (int i = 0; i < colLetters.Length; i++)
            {
                char letter = colLetters[i];
                int current = i == 0 ? letter - 65 : letter - 64; // ASCII 'A' = 65
                convertedValue += current * (int)Math.Pow(26, i);
            }

            return convertedValue;
        }

        /// <summary>
        /// Yields the cells of a row, filling skipped columns with empty placeholder cells so that
        /// the n-th item is column n. With cells in A and C it yields A, a blank, then C.
        /// </summary>
        private static IEnumerator<DocumentFormat.OpenXml.Spreadsheet.Cell> GetExcelCellEnumerator(Row row)
        {
            int currentCount = 0;
            foreach (DocumentFormat.OpenXml.Spreadsheet.Cell cell in row.Descendants<DocumentFormat.OpenXml.Spreadsheet.Cell>())
            {
                string columnName = GetColumnName(cell.CellReference);

                int currentColumnIndex = ConvertColumnNameToNumber(columnName);

                for (; currentCount < currentColumnIndex; currentCount++)
                {
                    yield return new DocumentFormat.OpenXml.Spreadsheet.Cell() { DataType = null, CellValue = new CellValue(string.Empty) };
                }

                yield return cell;
                currentCount++;
            }
        }      

        /// <summary>
        /// Returns a cell's trimmed text. For a shared-string cell, the stored value is an index
        /// into the shared string table, and that entry's text is returned.
        /// </summary>
        private static string ReadExcelCell(Cell cell, WorkbookPart workbookPart)
        {
            var cellValue = cell.CellValue;
            var text = (cellValue == null) ? cell.InnerText : cellValue.Text;
            if ((cell.DataType != null) && (cell.DataType == CellValues.SharedString))
            {
                text = workbookPart.SharedStringTablePart.SharedStringTable.Elements<SharedStringItem>().ElementAt(Convert.ToInt32(cell.CellValue.Text)).InnerText;
            }

            return (text ?? string.Empty).Trim();
        }

        /// <summary>
        /// ElementAt throws when the id is past the end of the table.
        /// </summary>
        public static DocumentFormat.OpenXml.Spreadsheet.SharedStringItem GetSharedStringItemById(DocumentFormat.OpenXml.Packaging.WorkbookPart workbookPart, int id)
        {
            return workbookPart.SharedStringTablePart.SharedStringTable.Elements<SharedStringItem>().ElementAt(id);
        }

        /// <summary>
        /// Finds the row with the given RowIndex and, within it, the cell whose column letters
        /// match cellRef ignoring case. Inline strings return their text, shared strings return
        /// their table entry, and other cells return their raw value. Null means no such row or
        /// cell, no value, or a blank inline string.
        /// </summary>
        private static string GetCellValueString(SharedStringTablePart stringTable, SheetData sheetData, int rowIndex, string cellRef)
        {
            string result = null; 

            Row row = sheetData.Elements<Row>().Where(r => r.RowIndex == rowIndex).FirstOrDefault();

            if (row == null)
                return null;

            foreach (Cell cell in row.Elements<Cell>())
            {
                string refCell = GetColumnName(cell.CellReference);

                if (!refCell.ToLower().Equals(cellRef.ToLower()))
                    continue;

                if (cell.DataType != null && cell.DataType == CellValues.InlineString)
                {
                    string res = cell.InnerText;

                    if (string.IsNullOrWhiteSpace(res))
                        return null;

                   return res;    
                }

                int ssid;

                if (cell.DataType != null && cell.DataType == CellValues.SharedString)
                {
                    if (cell.CellValue == null)
                        return null;

                    ssid = -1;
                    if (!int.TryParse(cell.CellValue.InnerText, out ssid))
                        return null;

                    // A non-numeric shared-string index already gave null above; an index past the
                    // end of the table makes ElementAt throw.
                    result = stringTable.SharedStringTable.ElementAt(ssid).InnerText;

                    return result;
                }             

                if (cell.CellValue == null)
                    return null;

                string resultVal = cell.CellValue.InnerText;

                        //15.02.17 для того чтобы правильно показать GTIN
                        try
                        {
                            if (!string.IsNullOrWhiteSpace(resultVal))
                            {
                                // Numbers stored in exponent form are cut at the E and stripped of
                                // separators: "4.60123456789E+12" gives "460123456789". Any
                                // failure leaves the raw text.
                                if (resultVal.ToUpper().Contains("E"))
                                {
                                    resultVal = resultVal.ToUpper();
                                    resultVal = resultVal.Remove(resultVal.IndexOf('E'));
                                    resultVal = resultVal.Replace(".", "");
                                    resultVal = resultVal.Replace(",", "");
                                }
                            }
                        }   
                        catch
                        { 
                        }

                return resultVal;

            }

            return null;
        }
        //===========ExcelRead========

        private async void btnGetLicData_Click(object sender, RoutedEventArgs e)
        {
            // Fetches licence serial numbers. When the reader is not marked ready, TestReader
            // brings it up first, and the reader is removed again afterwards if it is then marked
            // ready.
            if (string.IsNullOrWhiteSpace(settings.ReaderAddressStr))
            {
                Message.Show("Не указан адрес считывателя.", AlarmStatus.Error);
                return;
            }

            bool isReady = ReaderReadyDic.ContainsKey(settings.ReaderAddressStr) && ReaderReadyDic[settings.ReaderAddressStr];

            try
            {
                Common.WaitBar(this, true);

                if (!isReady)
                    await TestReaderNotRemoveAsync();
            }
            catch
            {
            }
            finally
            {
                Common.WaitBar(this, false);
            }

            // Reports failure when the address has no ready mark after the attempt; the serial
            // request below is sent regardless.
            if (!ReaderReadyDic.ContainsKey(settings.ReaderAddressStr) || !ReaderReadyDic[settings.ReaderAddressStr])
                Message.Show("Не удалось запустить считыватель " + settings.ReaderAddressStr, AlarmStatus.Error);

            try
            {
                Common.WaitBar(this, true);
                // GetLicData is async void, so this call returns at its first await, and the wait
                // bar is hidden while the request may still be running.
                GetLicData();
            }
            catch
            {
            }
            finally
            {
                Common.WaitBar(this, false);
            }

            // A reader that was ready before this handler stays registered; otherwise it is
            // removed if it is now marked ready.
            if (isReady)
                return;

            try
            {
                Common.WaitBar(this, true);

                if (ReaderReadyDic.ContainsKey(settings.ReaderAddressStr) && ReaderReadyDic[settings.ReaderAddressStr])
                    await ReaderRemoveAsync();
            }
            catch
            {
            }
            finally
            {
                Common.WaitBar(this, false);
            }
        }

        /// <summary>
        /// Offers to append the serial numbers to a text file under a header line. Declining shows
        /// them in a TextWin, one per line, with an empty serial shown as a no-data line. A null or
        /// empty list gives an error message.
        /// </summary>
        private async void GetLicData()
        {
            List<string> serialNumbers = await GetSerialNumbersData();

            if (serialNumbers != null && serialNumbers.Count > 0)
            {
                MessageBoxResult answer = MessageBox.Show("Сохранить данные для лицензии в файл?", "Маркировка RFID", MessageBoxButton.YesNo);

                if (answer == MessageBoxResult.Yes)
                {
                    var dialog = new WinForms.SaveFileDialog();
                    dialog.InitialDirectory = Directory.GetCurrentDirectory();
                    dialog.Filter = "txt files (*.txt)|*.txt|All files (*.*)|*.*";
                    dialog.FileName = Path.Combine(dialog.InitialDirectory, "SerialNumbersRFID.txt");

                    if (dialog.ShowDialog() == WinForms.DialogResult.OK)
                    {
                        string fileName = dialog.FileName;

                        File.AppendAllText(fileName, "SerialData:" + Environment.NewLine);
                        File.AppendAllLines(fileName, serialNumbers);
                    }
                }
                else
                {
                    StringBuilder text = new StringBuilder();

                    foreach (string serial in serialNumbers)
                    {
                        if (string.IsNullOrWhiteSpace(serial))
                            text.AppendLine("Нет данных.");
                        else
                            text.AppendLine(serial);
                    }

                    TextWin win = new TextWin(text.ToString(), "Маркировка RFID");
                    win.ShowDialog();
                }
            }
            else
            {
                Message.Show("Не удалось получить данные для лицензии.", AlarmStatus.Error);
            }
        }

        /// <summary>
        /// Runs the licence data command on a pool thread, using a temporary client when none
        /// exists and closing it afterwards. Returns the serial numbers, or null when the command
        /// fails, returns another result type or throws; only a non-OK result is reported to the
        /// user.
        /// </summary>
        public async Task<List<string>> GetSerialNumbersData()
        {
            Task<List<string>> task = new Task<List<string>>(() =>
            {
                bool hadClient = LabelArm.RFID.Interactor.client != null;

                try
                {
                    if (string.IsNullOrWhiteSpace(settings.ReaderAddressStr))
                        throw new Exception("Не указан адрес считывателя.");

                    if (!hadClient)
                        LabelArm.RFID.Interactor.client = new ERFID.CommunicationClient.Client(ERFID.CommunicationClient.Interfaces.ProtocolType.InTime);

                    if (!LabelArm.RFID.Interactor.IsServerOnline)
                        throw new Exception("Служба RFID недоступна");

                    ERFID.CommunicationClient.Interfaces.RFIDCommandGetLicenseData cmd1 = new ERFID.CommunicationClient.Interfaces.RFIDCommandGetLicenseData();
                    cmd1.ComandReceiver = ERFID.CommunicationClient.Interfaces.RFIDComandReceiver.ManagementService;
                    ERFID.CommunicationClient.Interfaces.RFIDCommandResult res = LabelArm.RFID.Interactor.client.ExecCommand(this, cmd1);

                    if (res.IsOK)
                    {
                        if (res is ERFID.CommunicationClient.Interfaces.RFIDCommandGetLicenseDataResult)
                        {
                            ERFID.CommunicationClient.Interfaces.RFIDCommandGetLicenseDataResult res1 = res as ERFID.CommunicationClient.Interfaces.RFIDCommandGetLicenseDataResult;
                            return res1.SerialNumbers;
                        }

                        return null;
                    }

                    Message.Show("Ошибка получения данных для лицензии." + Environment.NewLine + res.Status, AlarmStatus.Error);
                    return null;
                }
                catch
                {
                    return null;
                }
                finally
                {
                    if (!hadClient)
                    {
                        if (LabelArm.RFID.Interactor.client != null)
                        {
                            LabelArm.RFID.Interactor.client.Close();
                            LabelArm.RFID.Interactor.client = null;
                        }
                    }
                }
            });

            task.Start();

            return await task;
        }

        private void cmbReaderPower_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }
    }
}
