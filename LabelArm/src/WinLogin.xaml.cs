using System;
using System.Windows.Controls;
using System.IO;
using System.Windows;
using System.Net;
using System.Net.Security;
using System.Net.NetworkInformation;
using System.Windows.Threading;
using NalogTools;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Forms;


namespace LabelArm
{
    /// <summary>
    /// Логика взаимодействия для WinLogin.xaml
    /// </summary>
    public partial class WinLogin : Window
    {
        CommonConfiguration config = null;
        private static String gln = null;
        private volatile bool isPBarUpdate = false;

        /// <summary>
        /// Конструктор окна 
        /// </summary>
        public WinLogin()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Конструктор окна
        /// </summary>
        /// <param name="config"></param>
        public WinLogin(CommonConfiguration config)
        {
            InitializeComponent();
            this.config = config;
        }

        //Обработка событий

        #region

        /// <summary>
        /// Загрузка окна
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WinOptions.settings = new SettingsOptions();
            WinOptions.settings.Load();

            MainWindow.config = Common.ReadCommonConfiguration();
            config = MainWindow.config;

            //Обработка сообщений об ошибке
            tbInfologin.DataContext = MainWindow.notifyMessage;
            // The password box shares the notification object so its bindings see the same
            // messages as the info box.
            tbPass.DataContext = MainWindow.notifyMessage;

            //Загружаем историю GTIN с GS1
            WinOptions.LoadGS1ItemHistory();

            // Without a stored configuration, the fields stay empty and Button_Click creates one.
            if (config == null) return;
            MainWindow.config.WorkingPath = WinOptions.settings.WorkingPath;

            tbLogin.Text = config.GLN;
            tbGS1Login.Text = config.GS1OrgLogin;
            tbPass.Password = config.GS1Password;
        }

        /// <summary>
        /// Кнопка подтверждения
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // config is null when ReadCommonConfiguration returned nothing at load time. A
                // fresh configuration is created so the entered values can be saved.
                if (config == null)
                {
                    MainWindow.config = new CommonConfiguration();
                    config = MainWindow.config;
                }
                    
                config.GS1GLN = tbLogin.Text;
                // gln is static so the background load tasks and the licence checks read the same
                // value the user typed.
                gln = tbLogin.Text;
                config.GS1OrgLogin = tbGS1Login.Text;
                config.GS1Password = tbPass.Password;

                MainWindow.config.GS1GLN = tbLogin.Text;
                MainWindow.config.GS1OrgLogin = tbGS1Login.Text;
                MainWindow.config.GS1Password = tbPass.Password;

                // The GLN is checked only after the form values have been copied into the
                // configuration. A rejected attempt still leaves them in MainWindow.config.
                if (String.IsNullOrWhiteSpace(config.GS1GLN))
                {
                    Message.Show("Не указан логин (GLN).", AlarmStatus.Error);
                    // Unchecking raises cbxReloadGTINFromFile_Unchecked, which sets LoadGTINMode
                    // back to Local.
                    this.cbxReloadGTINFromFile.IsChecked = false;

                    return;
                }

                //Использовать GTIN с сервера GS1
                if (MainWindow.notifyMessage.LoadGTINMode == LoadGTINMode.GS1Server)
                    if (String.IsNullOrWhiteSpace(config.GS1Password))
                    {
                        Message.Show("Не указан пароль для входа в GS1.", AlarmStatus.Error);
                        return;
                    }

                try
                {
                    //Загрузка GTIN
                    Common.WaitBar(this, true);

                    //Запрос с сервера GS1
                    if (MainWindow.notifyMessage.LoadGTINMode == LoadGTINMode.GS1Server)
                        try
                        {
                            // Модуль загрузки данных
                            NalogTools.org.gs1ru.gs46.GS1RU_Operations gs1RU_Operations = new NalogTools.org.gs1ru.gs46.GS1RU_Operations();

                            // Укажите пароль и логин для доступа к веб-сервису
                            gs1RU_Operations.Credentials = new System.Net.NetworkCredential(MainWindow.config.GS1OrgLogin, MainWindow.config.GS1Password);

                            // The returned list is used only as a credential check. A null list or
                            // a null GTINList means the registry accepted the call but gave
                            // nothing back, and the login stops here. The real load happens later
                            // in LoadGSItemsAsync.
                            NalogTools.org.gs1ru.gs46.gtinList gtinList = gs1RU_Operations.GetLastChangedGTINs(MainWindow.config.GS1GLN, DateTime.Now, false);
                            if (gtinList == null || gtinList.GTINList == null)
                            {
                                Message.Show("GS1 вернул пустой список товаров. Проверьте логин и пароль.");
                                return;
                            }

                            gs1RU_Operations = null;
                            gtinList = null;
                        }
                        catch
                        {
                            // Any failure of the web call, network or authentication, ends up here
                            // and aborts the login. The finally block below still hides the wait
                            // bar.
                            Message.Show("Не удалось соединиться с GS1", AlarmStatus.Error);
                            return;
                        }

                    // The poller runs on a pool thread while the load runs on another. It only
                    // ends when StatusNum reaches 100 or isPBarUpdate is cleared, so
                    // StopProgresBarUpdate must be called on every path that passes this point.
                    // The counter left at 100 by an earlier load is cleared first.
                    WinOptions.StatusNum = 0;
                    ThreadPool.QueueUserWorkItem(new WaitCallback(StartProgresBarUpdate));

                    //Асинхронная загрузка в отдельном потоке.
                    bool isLoaded;
                    try
                    {
                        isLoaded = await LoadGSItemsAsync();
                    }
                    finally
                    {
                        // Runs when the load throws too, before control goes to the outer catch.
                        await StopProgresBarUpdate();
                    }
                    if (!isLoaded)
                        return;
                }
                finally
                {
                    // This runs on every exit from the block above, including the early returns
                    // after the GS1 check. The wait bar is therefore never left shown.
                    Common.WaitBar(this, false);
                }

                //Учет организации в настройках клиента
                string org = "";
                //Проверка лицензии
                if (!WinOptions.IsCheckLoginLicense(gln, ref org))
                    System.Windows.MessageBox.Show("Указанный логин(GLN) отсутствует в лицензии. Работа в ограниченном режиме.");

                if (!WinOptions.IsCheckLoginLicense(gln, ref MainWindow.config.Organizations))
                {
                    this.cbxReloadGTINFromFile.IsChecked = false;
                    System.Windows.MessageBox.Show("Указанный логин(GLN) отсутствует в лицензии. Работа в ограниченном режиме.");
                    return;
                }


                //Сохранение настроек
                MainWindow.config.Organization = org;
                MainWindow.config.GLN = gln;
                MainWindow.config.GS1GLN = gln;

                // Settings are saved only after the load and both licence checks have succeeded.
                Common.SaveConfig(MainWindow.config);

                //мои настройки
                if (App.Window == null)
                    App.Window = new MainWindow();

                App.Window.Show();
                this.Close();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "Маркировка RFID");
            }
        }



        /// <summary>
        /// Запуск обновления ProgresBar
        /// </summary>
        private void StartProgresBarUpdate(object obj)
        {
            // Controls belong to the UI thread, so every change from this pool thread has to go
            // through the dispatcher.
            pbar.Dispatcher.Invoke(new Action(() =>
            {
                pbar.Visibility = System.Windows.Visibility.Visible;
                pbar.Value = 0;
            }));

            isPBarUpdate = true;
            // Dispatcher.Invoke blocks this pool thread until the UI thread has applied each
            // value. Updates therefore never pile up in the queue.
            while (isPBarUpdate)
            {
                pbar.Dispatcher.Invoke(new Action(() =>
                {
                    pbar.Value = WinOptions.StatusNum;
                }));

                if (WinOptions.StatusNum == 100) break;
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Остановка ProgresBar
        /// </summary>
        private async Task StopProgresBarUpdate()
        {
            // Forcing StatusNum to 100 makes the poller take its break even if the load never
            // reported completion. The 200 ms wait matches the poll interval and leaves the UI
            // thread free, so the last Invoke can run before the bar is hidden.
            WinOptions.StatusNum = 100;
            await Task.Delay(200);

            isPBarUpdate = false;
            pbar.Dispatcher.Invoke(new Action(() =>
            {
                pbar.Visibility = System.Windows.Visibility.Collapsed;
                pbar.Value = 0;
            }));
        }


        /// <summary>
        /// Загрузка GTIN c GS1
        /// </summary>
        private async Task<bool> LoadGSItemsAsync()
        {
            //Асинхронный запрос
            Task<bool> tsk = new Task<bool>(() =>
            {
                // The lambda always returns true. A failed load shows up only as an exception,
                // which the await rethrows into Button_Click's catch.
                WinOptions.LoadGSItems(MainWindow.notifyMessage.LoadGTINMode, gln);
                return true;
            });
            tsk.Start();
            return await tsk;
        }

        /// <summary>
        /// Кнопка отмены
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Использовать GTIN с сервера  GS1
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cbxReloadGTINList_Checked(object sender, RoutedEventArgs e)
        {
            MainWindow.notifyMessage.LoadGTINMode = LoadGTINMode.GS1Server;
        }

        /// <summary>
        /// Использовать GTIN из локального кеша
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cbxReloadGTINList_Unchecked(object sender, RoutedEventArgs e)
        {
            MainWindow.notifyMessage.LoadGTINMode = LoadGTINMode.Local;
        }

        /// <summary>
        /// ввод текста в поле пароля
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tbPass_TextInput(object sender, TextCompositionEventArgs e)
        {
            // Once the password holds any non-blank character, the earlier error text is replaced
            // with an empty information message.
            if (!String.IsNullOrWhiteSpace(tbPass.Password.Trim()))
                Message.Show(String.Empty, AlarmStatus.Information);
        }

        /// <summary>
        /// Использовать GTIN из файла
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void cbxReloadGTINFromFile_Checked(object sender, RoutedEventArgs e)
        {
            gln = tbLogin.Text;
            if (String.IsNullOrWhiteSpace(gln))
            {
                // Unchecking the box here also resets LoadGTINMode to Local through the Unchecked
                // handler. The same happens at every other unchecking in this method.
                this.cbxReloadGTINFromFile.IsChecked = false;
                Message.Show("Не указан логин (GLN)", AlarmStatus.Error);
                return;
            }

            //Учет организации в настройках клиента
            string org = "";
            //Проверка лицензии
            if (!WinOptions.IsCheckLoginLicense(gln, ref org))
            {
                this.cbxReloadGTINFromFile.IsChecked = false;
                System.Windows.MessageBox.Show("Указанный логин(GLN) отсутствует в лицензии. Работа в ограниченном режиме.");
                return;
            }
            MainWindow.config.Organization = org;


            if (!WinOptions.IsCheckLoginLicense(gln, ref MainWindow.config.Organizations))
            {
                this.cbxReloadGTINFromFile.IsChecked = false;
                System.Windows.MessageBox.Show("Указанный логин(GLN) отсутствует в лицензии. Работа в ограниченном режиме.");
                return;
            }

            // The mode is set to File only after the GLN and licence checks pass. A refused
            // licence keeps the previous mode.
            MainWindow.notifyMessage.LoadGTINMode = LoadGTINMode.File;

            try
            {
                // On the first use the dialog opens in the working folder. After that it opens in
                // the folder of the last chosen file.
                if (String.IsNullOrWhiteSpace(WinOptions.lastGTINFile))
                {
                    WinOptions.lastGTINFile = MainWindow.config.WorkingPath;
                }

                //Параметры стандартного окна
                OpenFileDialog openFileDialog = new OpenFileDialog()
                {
                    InitialDirectory = File.Exists(WinOptions.lastGTINFile) ? Path.GetDirectoryName(WinOptions.lastGTINFile) : WinOptions.lastGTINFile,
                    Filter = "Excel files (*.xlsx)|*.xlsx|All files (*.*)|*.*",
                    FilterIndex = 1,
                    RestoreDirectory = true,
                    ShowHelp = false,
                    Title = "Укажите местоположение файла справочника товаров GS(GTIN)"
                };

                //Запрос пути формирования файла
                System.Windows.Forms.DialogResult dialogResult = openFileDialog.ShowDialog();

                if (dialogResult != System.Windows.Forms.DialogResult.OK)
                {
                    // Cancelling the dialog reverts the checkbox, and with it the mode, so a file
                    // load is never requested without a file.
                    this.cbxReloadGTINFromFile.IsChecked = false;
                    return;
                }

                WinOptions.lastGTINFile = openFileDialog.FileName;

                Common.WaitBar(this, true);

                //Асинхронное
                await LoadGSItemsFromFileAsync();

                openFileDialog = null;
            }
            catch (Exception ex)
            {
                // If the file load fails, the mode drops back to Local and the error text is shown
                // in the message area.
                this.cbxReloadGTINFromFile.IsChecked = false;
                Message.Show(ex.Message);
            }
            finally
            {
                Common.WaitBar(this, false);
            }
        }

        /// <summary>
        /// Не использовать GTIN из файла
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cbxReloadGTINFromFile_Unchecked(object sender, RoutedEventArgs e)
        {
            MainWindow.notifyMessage.LoadGTINMode = LoadGTINMode.Local;
        }

        /// <summary>
        /// Загрузка GTIN из файла
        /// </summary>
        private async Task<bool> LoadGSItemsFromFileAsync()
        {
            //Асинхронный запрос
            Task<bool> tsk = new Task<bool>(() =>
            {
                // This runs on a pool thread and reads the static gln set at the top of the
                // handler.
                WinOptions.LoadGSItemsFromFile(gln);
                return true;
            });
            tsk.Start();
            return await tsk;
        }

        #endregion


        private void tbInfologin_MouseRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
         
        }
    }
}
