/*
 * Tracks progress of one named update task, with RecordComponentInfo pairing a component's
 * installed and new version. A TaskItem starts without a start time; UpdateProgress moves its
 * state forward, stamps the start time on leaving Pending and recomputes Percentage. When no
 * percentage is passed, it is estimated from elapsed time against SecondsPredicted.
 */
using System;
using System.Threading.Tasks;
using static Evritra.Server.Honolulu.Common.PsmUpdateTask;
namespace Evritra.Server.Honolulu.IBMgmt.Mod
{
    [Serializable()]
    public class RecordComponentInfo
    {
        public String Name { get; set; }
        public String InstalledVersion { get; set; }
        public String NewVersion { get; set; }
        public RecordComponentInfo(String name, String installedVersion, String newVersion)
        {
            Name = name;
            InstalledVersion = installedVersion;
            NewVersion = newVersion;
        }
    }

    [Serializable()]
    public class TaskItem
    {
        public String Task { get; set; }
        public UpdateInstallationState State { get; set; }
        public int Percentage { get; set; }
        internal int SecondsPredicted { get; set; }
        public String Message { get; set; }
        public bool RebootRequired { get; set; }
        public string AdditionalData { get; set; }
        private DateTime? _startTime;
        public DateTime StartTime
        {
            get
            {
                // Before the task leaves Pending, the current time is reported, so the start time
                // keeps moving until it is stamped.
                if (_startTime == null)
                {
                    return DateTime.UtcNow;
                }
                return (DateTime)_startTime;
            }
            set
            {
                _startTime = value;
            }
        }

        public int ElapsedTime
        {
            get
            {
                // An unstarted task reports zero elapsed seconds.
                if (_startTime == null)
                {
                    return 0;
                }
                return (int)DateTime.UtcNow.Subtract((DateTime)_startTime).TotalSeconds;
            }
        }
        public TaskItem(String task, UpdateInstallationState state, int secondsPredicted = 0, int percentage = 0,
            bool rebootRequired = false, String message = null, String additionalData = "")
        {
            Task = task;
            State = state;
            SecondsPredicted = secondsPredicted;
            Percentage = percentage;
            Message = message;
            _startTime = null;
            RebootRequired = rebootRequired;
            AdditionalData = additionalData;
        }

        public void UpdateProgress(UpdateInstallationState state, int percentage = -1, String message = null, string additionalData = null)
        {
            // State moves only forward by enum order and freezes once finished, so late or
            // out-of-order updates cannot roll it back.
            if (!TaskItem.IsStateFinished(State) && State < state)
            {
                // The start time is stamped only on the first move out of Pending, so later
                // transitions keep the original start.
                if (State == UpdateInstallationState.Pending)
                {
                    StartTime = DateTime.UtcNow;
                }
                State = state;
            }
            if (TaskItem.IsStateFinished(State))
            {
                Percentage = 100;
            }
            else if (State == UpdateInstallationState.Pending)
            {
                Percentage = 0;
            }
            else if (percentage >= 0)
            {
                // An explicit value above 100 is capped at 100.
                Percentage = (percentage > 100 ? 100 : percentage);
            }
            else
            {
                // With SecondsPredicted 100: at 50 s the last branch gives 50; at 90 s the middle
                // branch gives (10*100/100/2)+80 = 85; past 95 s it holds at 95.
                double elapsed = (DateTime.UtcNow - StartTime).TotalSeconds;
                if (elapsed > SecondsPredicted * 0.95)
                {
                    Percentage = 95;
                }
                else if (elapsed > SecondsPredicted * 0.8)
                {
                    // Past 80% of the predicted time, progress runs at half speed, so an
                    // overrunning task does not reach 100.
                    Percentage = (int)((elapsed - SecondsPredicted * 0.8) * 100.0 / SecondsPredicted / 2.0) + 80;
                }
                else
                {
                    Percentage = (int)(100.0 / SecondsPredicted * elapsed);
                }
            }
            // A null message or additionalData leaves the previous value in place.
            if (message != null)
            {
                Message = message;
            }
            if (additionalData != null)
            {
                AdditionalData = additionalData;
            }
        }

        public static bool IsStateFinished(UpdateInstallationState st)
        {
            // Any state ordered after Installing counts as finished.
            return (st > UpdateInstallationState.Installing);
        }
    }
}
