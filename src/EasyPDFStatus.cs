/*
 * Collects progress from several kinds of process and turns it into one combined report. Each call
 * to either UpdateProcesStatus overload overwrites one entry per process type and records it as
 * the latest update. All access to the entries takes a lock on the dictionary. GetProgressReport
 * sums the entries into one report. SubmitProgressReport hands that report to the ProgressReporter
 * delegate and the ProgressUpdate event, either when called directly or every 200 ms once
 * SubmitPeriodic is set to true.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel; // For INotifyPropertyChanged

using System.Runtime.CompilerServices; // For system based property change notification (CallerMemberName)
using EasyPDF.Reporting; // For progress reporting
using System.Timers; // For Timer (Periodic submitter)


namespace EasyPDF
{
    internal class EasyPDFStatus : INotifyPropertyChanged
    {

        /// <summary>
        /// Snapshot for one process. Because it is a struct, every read from the dictionary yields
        /// a copy, so each update edits a local copy and then stores it back.
        /// </summary>
        private struct ProgressInfo
        {
            public int CurrentCompleted;
            public int Total;

            public EasyPDFStatusMessage StatusMessage;
            public EasyPDFErrorMessage ErrorMessage;
            public string ExtraMessage;
            internal EasyProcessType ProcessType;
        }

        /// <summary>
        /// Copy of the most recent update from any process. GetProgressReport takes its messages
        /// and process type when no entry is both unfinished and has a positive total.
        /// </summary>
        ProgressInfo _latestProgressInfo;

        // Lock object for thread synchronization with reporter.
        object _reportlock;

        internal event EventHandler ErrorOccured;

        #region "Progress Reporting helpers"

        /// <summary>
        /// Holds one entry per process type, created by the first update for that type. The
        /// dictionary itself is the lock object for every read and write here.
        /// </summary>
        private Dictionary<EasyPDF.Reporting.EasyProcessType, ProgressInfo> Status { get; set; }

        public EasyPDFStatus()
        {
            Status = new Dictionary<Reporting.EasyProcessType, ProgressInfo>();
        }

        /// <summary>
        /// Copies every value from the report as given, including zeros and nulls, and clears any
        /// error stored earlier for that process.
        /// </summary>
        internal void UpdateProcesStatus(EasyProgressReport report)
        {
            lock (Status)
            {
                if (!Status.ContainsKey(report.ProcessType))
                {
                    Status.Add(report.ProcessType, new ProgressInfo());
                }
                ProgressInfo current = Status[report.ProcessType];
                current.CurrentCompleted = report.CurrentProgressAmount;
                current.Total = report.TotalProgressAmount;
                current.StatusMessage = report.StatusMessage;
                current.ErrorMessage = EasyPDFErrorMessage.None;
                current.ExtraMessage = report.CurrentProgressMessage;
                current.ProcessType = report.ProcessType;
                _latestProgressInfo = current;
                // Writing the edited copy back is what keeps the change; without it the dictionary
                // would still hold the old struct.
                Status[report.ProcessType] = current;
            }
        }

        /// <summary>
        /// A partial update: completed is always replaced, while each other argument left null
        /// keeps its stored value. For an entry at 2 of 10, a call with only completed 4 gives 4 of
        /// 10 with the messages unchanged. A new entry starts with total 0 and default messages.
        /// </summary>
        internal void UpdateProcesStatus(EasyProcessType processType, int completed, int? total = null, EasyPDFStatusMessage? statusMessage = null, EasyPDFErrorMessage? errorMessage = null, string extraMessage = null)
        {
            lock (Status)
            {
                if (!Status.ContainsKey(processType))
                {
                    Status.Add(processType, new ProgressInfo());
                }
                ProgressInfo current = Status[processType];
                current.CurrentCompleted = completed;
                current.Total = total ?? current.Total;

                current.StatusMessage = statusMessage ?? current.StatusMessage;
                current.ErrorMessage = errorMessage ?? current.ErrorMessage;
                current.ExtraMessage = extraMessage ?? current.ExtraMessage;
                current.ProcessType = processType;

                _latestProgressInfo = current;
                Status[processType] = current;
            }
        } // UpdateProcesStatus

        /// <summary>
        /// Removes all entries but keeps the latest-update copy, so a report made right after still
        /// carries its messages, with amounts of 0 of 0.
        /// </summary>
        internal void Reset()
        {
            lock (Status)
            {
                Status.Clear();
            }
        }

        /// <summary>
        /// Sums completed and total over all entries. Messages and process type start from the
        /// latest update and are then replaced by each entry with a positive total that is not
        /// complete; the last such entry in enumeration order wins. Example: A at 5 of 10 and B at
        /// 3 of 3 give 8 of 13 with A's messages, since B is done.
        /// </summary>
        public EasyProgressReport GetProgressReport()
        {
            EasyProgressReport easyProgressReport = new EasyProgressReport();
            easyProgressReport.CurrentProgressAmount = 0;
            easyProgressReport.TotalProgressAmount = 0;
            lock (Status)
            {
                // The latest update is read under the lock its writers hold, so its fields belong
                // to one update.
                easyProgressReport.StatusMessage = _latestProgressInfo.StatusMessage;
                easyProgressReport.CurrentProgressMessage = _latestProgressInfo.ExtraMessage;
                easyProgressReport.ProcessType = _latestProgressInfo.ProcessType;
                foreach (var item in Status)
                {
                    easyProgressReport.CurrentProgressAmount += item.Value.CurrentCompleted;
                    easyProgressReport.TotalProgressAmount += item.Value.Total;
                    if((item.Value.CurrentCompleted != item.Value.Total)&&(item.Value.Total>0))
                    {
                        easyProgressReport.StatusMessage = item.Value.StatusMessage;
                        easyProgressReport.CurrentProgressMessage = item.Value.ExtraMessage;
                        easyProgressReport.ProcessType = item.Key;
                    }
                }
            }
            return easyProgressReport;
        }

        public EasyProgressEvent ProgressReporter { private get; set; }

        public event EasyProgressEvent ProgressUpdate;

        /// <summary>
        /// Reports go out one at a time under a separate lock, so a timer tick and a direct call
        /// cannot run the handlers together. Each of the two receivers gets its own snapshot, and
        /// the two can differ if an update lands between them.
        /// </summary>
        public void SubmitProgressReport()
        {
            if (_reportlock == null)
            {
                // Only the first of threads arriving together stores its lock object.
                System.Threading.Interlocked.CompareExchange(ref _reportlock, new object(), null);
            }

            lock (_reportlock)
            {
                ProgressReporter?.Invoke(GetProgressReport());
                ProgressUpdate?.Invoke(this.GetProgressReport());
            }
        }

        private Timer _timer;
        private bool _periodicsubmit;
        /// <summary>
        /// When true, a report is sent every 200 ms on a timer thread; false stops it. The timer is
        /// created on the first set and reused afterwards. Its handler holds this object only
        /// weakly, so a running timer does not keep a dropped object alive, and the finalizer
        /// stops the timer.
        /// </summary>
        public bool SubmitPeriodic
        {
            get
            {
                return this._periodicsubmit;
            }
            set
            {
                // Timer setup runs only once. The timer starts disabled and non-repeating, and
                // stays that way until a value of true turns on AutoReset and Enabled.
                if (_timer == null)
                {
                    this._timer = new Timer(200);
                    lock (this._timer)
                    {
                        this._timer.AutoReset = false;
                        this._timer.Enabled = false;
                        WeakReference<EasyPDFStatus> weakThis = new WeakReference<EasyPDFStatus>(this);
                        this._timer.Elapsed += (sender, e) => { if (weakThis.TryGetTarget(out EasyPDFStatus status)) status._timer_Elapsed(sender, e); };
                    }
                }
                _periodicsubmit = value;
                if (value == true)
                {
                    lock (this._timer)
                    {
                        this._timer.AutoReset = true;
                        this._timer.Enabled = true;
                    }
                }
                else
                {
                    lock (this._timer)
                    {
                        this._timer.AutoReset = false;
                        this._timer.Enabled = false;
                    }
                }
            }
        }
        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            this.SubmitProgressReport();
        }
        /// <summary>
        /// Turns periodic submission off through the property setter, which disables the timer.
        /// </summary>
        ~EasyPDFStatus()
        {
            this.SubmitPeriodic = false;
        }

        #endregion
        #region "PropertyChanged operations"

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The handler is copied to a local first, so a subscriber leaving between the null check
        /// and the call cannot leave a null delegate to invoke.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if (propertyChanged != null)
            {
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// When called without an argument, the compiler fills in the calling member's name, so a
        /// property setter reports its own name.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

    }
}
