/*
 * Watches a Windows service whose name contains one of two fixed strings and publishes its state
 * to bindings and to StatusEvent. StartCheck runs one check at once, then a timer repeats it every
 * 200 ms on a pool thread. Each check lists the installed services, picks the match, reads its
 * status by name and raises notifications only when the status differs from the last one seen. The
 * status fields and the lock are static, so all instances share one last-seen state.
 */
using System;
using System.Linq;

using System.ServiceProcess;
using System.ComponentModel;
using System.Timers;

namespace LabelArm
{
    public class ServiceManager : IDisposable, INotifyPropertyChanged
    {
        private const string serviceNameSeek1 = "CommunicationServer(ERFID)";
        private const string serviceNameSeek2 = "CommunicationServer";

        /// <summary>
        /// Static, so it is shared by every instance: a change seen by one manager is not reported
        /// again by another.
        /// </summary>
        static ServiceControllerStatus? status_ = null;
        static ServiceControllerStatus? oldStatus_ = null;

        public string Name = null;

        #region Bindings
        private bool isInstalled = false;
        public bool IsInstalled
        {
            get { return isInstalled; }
            set { isInstalled = value; OnPropertyChanged("IsInstalled"); }
        }

        public ServiceControllerStatus? Status
        {
            get
            {
                return status_;
            }
            set
            {
                status_ = value;
                OnPropertyChanged("Status");
                // IsStart and IsStop are computed from Status, so they are announced here too.
                OnPropertyChanged("IsStart");
                OnPropertyChanged("IsStop");
            }
        }
        #endregion Bindings
        
        public delegate void StatusEventHandler(object sender, bool isRunning);
        public event StatusEventHandler StatusEvent;
        public event PropertyChangedEventHandler PropertyChanged;
        #region Notification
        //реализация INotifyPropertyChanged
        private void OnPropertyChanged(string info)
        {
            if (null != PropertyChanged)
                PropertyChanged(this, new PropertyChangedEventArgs(info));
        }
        #endregion Notification

        /// <summary>
        /// Milliseconds between timer checks.
        /// </summary>
        double interval = 200;
        Timer timer = null;
        static readonly object lockCheck = new object();
        TimeSpan waitTimeSpan = new TimeSpan(0, 0, 30);

        public ServiceManager()
        {
        }

        public void StartCheck()
        {
            // Runs synchronously first, so IsInstalled, Name and Status are filled before the
            // first tick.
            CheckState();
            InitPeriodicCheck();
        }

        // see http://msdn.microsoft.com/ru-ru/library/system.timers.timer(v=vs.80).aspx
        private void InitPeriodicCheck()
        {
            timer = new Timer( interval );
            timer.Elapsed += new ElapsedEventHandler( CheckStateProc );
            timer.Start();
        }

        private void CheckStateProc(object sender, ElapsedEventArgs e)
        {
            // A tick that comes while the previous check still runs is skipped, so checks never
            // overlap on the shared status fields.
            if (!System.Threading.Monitor.TryEnter(lockCheck)) return;
            try { CheckState(); }
            finally { System.Threading.Monitor.Exit(lockCheck); }
        }

        private void CheckState()
        {
            ServiceController[] services =
                ServiceController.GetServices();
            ServiceController scController = null;

            // Substring match. seek1 is tried first because any name containing it also contains
            // seek2, so this order prefers the longer name.
            IsInstalled = services.Any(x => x.ServiceName.Contains(serviceNameSeek1));
            if (IsInstalled) scController = services.First(x => x.ServiceName.Contains(serviceNameSeek1));
            else
            {
                // ищем вторую службу для обратной совместимости
                // (на випе была установлена узкая версия второй службы и для нее нужно искать дальше)
                IsInstalled = services.Any(x => x.ServiceName.Contains(serviceNameSeek2));
                if (IsInstalled) scController = services.First(x => x.ServiceName.Contains(serviceNameSeek2));
            }
            // With no matching service, false is raised on every check, not only on change, and
            // Status keeps its last value.
            if (scController == null)
            {
                if (null != StatusEvent) StatusEvent(this, false);
            }
            else
            {
                Name = scController.ServiceName;
                // Example: when the service goes from Running to Stopped, StatusEvent(false) fires
                // once; later ticks see equal values and raise nothing.
                status_ = GetServiceState(Name);

                {
                    if (status_ != oldStatus_)
                    {
                        // Reassigned through the property only to raise the change notifications;
                        // status_ already holds the value.
                        Status = status_;

                        oldStatus_ = status_;
                        if (Status == ServiceControllerStatus.Running)
                        {
                            if (null != StatusEvent) StatusEvent(this, true);
                        }
                        else
                        {
                            if (null != StatusEvent) StatusEvent(this, false);
                        }
                    }
                }
            }
            // scController is among these, so it is released here as well.
            foreach (ServiceController service in services) service.Dispose();
        }

        public bool IsStart
        {
            get
            {
                return Status == ServiceControllerStatus.Running;
            }
        }

        public bool IsStop
        {
            get
            {
                return Status == ServiceControllerStatus.Stopped;
            }
        }

        public static ServiceControllerStatus? GetServiceState(string svcName)
        {
            // A blank name or an ArgumentException gives null, meaning the state is unknown.
            if (string.IsNullOrWhiteSpace(svcName)) return null;
            try
            {
                using (ServiceController sc = new ServiceController(svcName))
                {
                    return sc.Status;
                }
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        #region IDisposable implementation
        public void Dispose()
        {
            // Only the timer is released; calling Dispose before StartCheck finds timer null and
            // does nothing.
            if (timer != null) timer.Dispose();
        }
        #endregion IDisposable implementation
    }
}
