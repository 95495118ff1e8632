namespace Central.Mobile.Main.Utilities {
    /// <summary>
    /// This interface defines methods that can 
    /// be used to show and hide an offline indicator.
    /// </summary>
    public interface IOfflineIndicator {
        /// <summary>
        /// This function will show the offline indicator.
        /// </summary>
        void Show(bool doesFade);

        /// <summary>
        /// This function will hide the offline indicator.
        /// </summary>
        void Hide();
    }
}
