using System;

namespace Central.Mobile.Main.Utilities
{
    /// <summary>
    /// Payload for a timer tick. It does not derive from EventArgs.
    /// </summary>
    public class TimerEventArgs
    {
        public TimerEventArgs(DateTime st)
        {
            SignalTime = st;
        }

        /// <summary>
        /// This is set only in the constructor and is read-only afterwards. Handlers get the signal
        /// time recorded when the args were built, not the time they run.
        /// </summary>
        public DateTime SignalTime { get; }
    }

    /// <summary>
    /// General timer class 
    /// </summary>
    public abstract class Timer
    {
        /// <summary>
        /// The interval at which the event fires (in milliseconds)
        /// </summary>
        public abstract double Interval { get; set; }

        /// <summary>
        /// The handler that is called when the timer goes off
        /// </summary>
        public ElapsedEventHandler Elapsed;

        /// <summary>
        /// Start the timer
        /// </summary>
        public abstract void Start();

        /// <summary>
        /// Stop the timer
        /// </summary>
        public abstract void Stop();
    }

    /// <summary>
    /// Abstract factory for new Timers
    /// </summary>
    public abstract class TimerFactory
    {
        /// <summary>
        /// Create a new timer
        /// </summary>
        public abstract Timer CreateTimer();

        /// <summary>
        /// Create a new timer with the given interval
        /// </summary>
        /// <param name="interval">Time interval in milliseconds</param>
        public abstract Timer CreateTimer(double interval);
    }
}
