using System.Linq;

namespace Central.Mobile.Main.Utilities
{
    /// <summary>
    /// Platform specific logging methods
    /// </summary>
    public abstract class Log
    {
        // The number of messages of each type that should be kept in memory
        public static int LAST_MESSAGES_COUNT = 50;

        /// <summary>
        /// Debug log. This is essential output that is used to trace code flows. Exceptions
        /// should not be logged here, as no Exceptions should be expected in the execution
        /// flow (try/catch exists for a reason). Coming out of catch blocks should return a 
        /// class to a default state and regular execution should be able to continue. Expected
        /// errors coming from device actions are OK here. Basically, Debug is like
        /// Warning but for really detailed, cumbersome info targeted at an application Dev
        /// (not a support dev). You don't want this on in production, because it's really CPU
        /// load.
        /// </summary>
        public abstract void Debug(string origin, object message);

        /// <summary>
        /// Information log. All calls, flows within conditionals, etc. This is valid data for logging 
        /// should any issues arise
        /// </summary>
        public abstract void Info(string origin, object message);

        /// <summary>
        /// Warning log. This typically denotes a significant issue has occurred, but execution should
        /// be able to continue unhindered.
        /// </summary>
        public abstract void Warning(string origin, object message);

        /// <summary>
        /// Error log. This typically denotes a failure of typical execution, resulting in broken UI interactions
        /// and leaving the user with no recourse for completing their task.
        /// </summary>
        public abstract void Error(string origin, object message);

        /// <summary>
        /// Event log. This enables a client to log custom events, for client system usage.
        /// </summary>
        public abstract void Event(string origin, object message);
        
        /// <summary>
        /// Gets the last n messages used for display.
        /// </summary>
        public abstract string[] GetLastMessages();

        /// <summary>
        /// Gets the logged data for any device.
        /// </summary>
        public abstract string GetLogFileContent(bool previous = false);
    }
}
