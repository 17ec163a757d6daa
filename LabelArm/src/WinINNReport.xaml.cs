/*
 * Asks the user for the INN used by a report and whether tags should be sent, returning the choice
 * through MainWindow's static flags. The flags are cleared when the window is built, and only OK
 * sets isReportStart to true after saving the INN into the config.
 */
using System.ServiceModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace LabelArm
{
    /// <summary>
    /// Логика взаимодействия для WinINNReport.xaml
    /// </summary>
    public partial class WinINNReport : Window
    {
        public WinINNReport()
        {
            InitializeComponent();
            // Clearing the flag here means closing the window by any route other than OK leaves
            // the report unstarted.
            MainWindow.isReportStart = false;
            MainWindow.IsSentTagsToRep = false;


            // Unlike the GLN dialog, there is no fallback, so an empty INNReport shows an empty
            // box.
            this.tbGlnRep.Text = MainWindow.config.INNReport;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

        }


        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.config.INNReport = this.tbGlnRep.Text;
            Common.SaveConfig(MainWindow.config);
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
