namespace DorviLia.Appliance.Core.Library.BLHelpers
{
    public class TimebasedLimiter
    {
        /// <summary>
        /// This takes a timespan for how often it can say yes.
        /// </summary>
        /// <param name="interval"></param>
        public TimebasedLimiter(TimeSpan interval)
        {
            Interval = interval;
            LastRun = DateTime.UtcNow.AddSeconds(-1.0 * Interval.TotalSeconds);
        }

        private double _IntervalSeconds;

        /// <summary>
        /// This is the time between when the fuction IsDue() returns true. If it is called every processing loop then every xxx seconds it will fire.
        /// Make sure to set it to a value that does make sense before use.
        /// </summary>
        public TimeSpan Interval
        {
            get
            {
                return TimeSpan.FromSeconds(_IntervalSeconds);
            }
            set
            {
                lock (LockObject)
                {
                    _IntervalSeconds = value.TotalSeconds;
                    OverrideDue();
                }
            }
        }

        readonly object LockObject = new();
        DateTime LastRun;
        volatile bool Override = false;
        bool IsRunning = true;

        /// <summary>
        /// The returns true if the given timespan has passed since the last time it returned true
        /// </summary>
        public bool IsDue()
        {
            if (!IsRunning) { return false; }
            lock (LockObject)
            {
                if ((LastRun.Add(Interval) < DateTime.UtcNow) || (Override))
                {
                    Override = false;
                    LastRun = DateTime.UtcNow;
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// This resets the timer, so that it returns True the next time it is asked.
        /// </summary>
        public void OverrideDue()
        {
            lock (LockObject)
            {
                Override = true;
            }
        }

        /// <summary>
        /// Turns off the limit, so all calls to the IsDue() returns False until you call Resume()
        /// </summary>
        public void Suspend()
        {
            IsRunning = false;
        }

        /// <summary>
        /// Turns the limit back on, so all calls to IsDue return True, at the interval of this timers setting)
        /// </summary>
        public void Resume()
        {
            IsRunning = true;
        }
    }
}
