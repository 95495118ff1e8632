namespace Central.Mobile.Main.Ui.ViewElementBehaviours {
    /// <summary>
    /// If a a variable is required and cannot be saved without a value
    /// this behaviour must be added to mark su
    /// </summary>
    public enum Optional {
        /// <summary>
        /// The variable is required. It cannot be saved without a vale
        /// </summary>
        Required,

        /// <summary>
        /// The variable is optinal. It can be saved without a none-empty value
        /// </summary>
        Optional
    }
}
