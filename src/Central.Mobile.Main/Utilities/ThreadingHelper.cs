using System;

namespace Central.Mobile.Main.Utilities
{
    /// <summary>
    /// Platform-specific solutions for using threading operations.
    /// </summary>
    public abstract class ThreadingHelper
    {
        /// <summary>
        /// Execute an action on the UI thread.
        /// </summary>
        public abstract void InvokeOnUiThread(Action command);
    }
}
