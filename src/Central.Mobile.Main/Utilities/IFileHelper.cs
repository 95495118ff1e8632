namespace Central.Mobile.Main.Utilities {
    /// <summary>
    /// This interface defines several file and storage management operations that are
    /// used throughout the app.
    /// </summary>
    public interface IFileHelper {
        /// <summary>
        /// Determines if a file or folder exists.
        /// </summary>
        /// <param name="filename">The path to check.</param>
        /// <returns>Whether the path exists.</returns>
        bool FileExists(string filename);

        /// <summary>
        /// Gets the size of a file.
        /// </summary>
        /// <param name="filename">The path of the file.</param>
        /// <returns>The file size in bytes.</returns>
        long GetFilesize(string filename);

        /// <summary>
        /// Used to delete a file.
        /// </summary>
        /// <param name="filename">The path to the file.</param>
        void DeleteFile(string filename);
    }
}
