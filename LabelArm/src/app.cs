/*
 * Catches exceptions left unhandled on the UI dispatcher and shows their message in a box. It
 * marks them handled so the application keeps running. It also holds a static main window
 * reference.
 */
using System;
using System.Windows;
using MELMERO.nalog.kiz;
using System.Windows.Threading;
using ERFID.CommunicationClient.Interfaces;
using System.ServiceProcess;
using LabelArm.XML;
namespace LabelArm
{
    /// <summary>
    /// App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Process unhandled exception
            if (e == null) return;
            if (e.Exception == null) return;
            MessageBox.Show(e.Exception.Message, "Маркировка RFID");
            // Prevent default unhandled exception processing
            e.Handled = true;
        }
        public static MainWindow Window = null;
    }
}
