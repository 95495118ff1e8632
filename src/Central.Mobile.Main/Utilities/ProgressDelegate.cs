namespace Central.Mobile.Main.Utilities {
    /// <summary>
    /// This delegate performs actions (such as updating an upload progress bar)
    /// based on the progress of a transfer.
    /// </summary>
    /// <param name="contentSize">The total size of the content to be downloaded,
    /// in bytes.</param>
    /// <param name="progress">The current progress in downloading, in bytes.</param>
    public delegate void ProgressDelegate(long contentSize, long progress);
}
