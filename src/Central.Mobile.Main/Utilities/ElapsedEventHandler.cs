namespace Central.Mobile.Main.Utilities {
    /// <summary>
    /// Handles the elapsing of a timer.
    /// </summary>
    /// <param name="sender">The object raising the event.</param>
    /// <param name="args">The timer event arguments.</param>
    public delegate void ElapsedEventHandler(object sender, TimerEventArgs args);
}
