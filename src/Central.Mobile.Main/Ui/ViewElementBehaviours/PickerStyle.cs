namespace Central.Mobile.Main.Ui.ViewElementBehaviours {
    /// <summary>
    /// Represents the style in which the TimePicker will work 
    /// - Picks a whole date
    /// - Picks only a date (year, month, day)
    /// - Picks only a time (hour, minute)
    /// </summary>
    public enum PickerStyle {
        /// <summary>
        /// Time AND Date
        /// </summary>
        DateTime,

        /// <summary>
        /// Date only: (year, month, day)
        /// </summary>
        Date,

        /// <summary>
        /// Time only: (hour, minute)
        /// </summary>
        Time
    };
}
