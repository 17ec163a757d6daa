/*
 * Asks the user for the GLN used by a report and whether tags should be sent with it, and hands
 * the answer back through static fields on MainWindow. The constructor clears both flags, so the
 * report counts as started only if the OK handler runs. OK stores the typed GLN in the shared
 * config, saves it, sets the flags and closes.
 */
using System.ServiceModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace LabelArm
{
    /// <summary>
    /// Логика взаимодействия для WinGLNReport.xaml
    /// </summary>
    public partial class WinGLNReport : Window
    {
        public WinGLNReport()
        {
            InitializeComponent();
            MainWindow.isReportStart = false;
            MainWindow.IsSentTagsToRep = false;

            // An empty or whitespace GLNReport falls back to config.GLN. This value goes into the
            // shared config straight away but is written to disk only on OK.
            MainWindow.config.GLNReport = string.IsNullOrWhiteSpace(MainWindow.config.GLNReport) ? MainWindow.config.GLN : MainWindow.config.GLNReport;
            this.tbGlnRep.Text = MainWindow.config.GLNReport;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

        }


        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.config.GLNReport = this.tbGlnRep.Text;
            Common.SaveConfig(MainWindow.config);
            // A null IsChecked, the indeterminate state, counts as not sending tags.
            MainWindow.IsSentTagsToRep = this.cbxSentTags.IsChecked.HasValue ? this.cbxSentTags.IsChecked.Value : false;
            MainWindow.isReportStart = true;
            this.Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.isReportStart = false;
            this.Close();
        }
    }
}
