namespace Central.Mobile.Main.Utilities {
    /// <summary>
    /// This interface specifies the decleration of loading pop up for locking the UI
    /// </summary>
    public interface IModalLoadingDisplay {
        /// <summary>
        /// Show the blocking modal loading pop up
        /// </summary>
        void Show();

        /// <summary>
        /// Hide the blocking modal loading pop up
        /// </summary>
        void Hide();

        /// <summary>
        /// Sets the text to be displayed on the blocking modal loading pop up
        /// </summary>
        /// <param name="text">The text to be displayed</param>
        void SetText(string text);
    }
}
