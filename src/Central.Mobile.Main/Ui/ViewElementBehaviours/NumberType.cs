namespace Central.Mobile.Main.Ui.ViewElementBehaviours {
    /// <summary>
    /// Represents the type numder of a variable. Unknown is the default for when no behaviour has been 
    /// applied or when a Width-Xml-Property has not been filled.
    /// </summary>
    public enum NumberType {
        /// <summary>
        /// Represents the type numder of a variable. Unknown is the default for when no behaviour has been 
        /// applied or when the Width-Xml-Property has not been filled.
        /// </summary>
        Unknown,

        /// <summary>
        /// The number is an Integer
        /// </summary>
        Integer,

        /// <summary>
        /// The number has floating point place value
        /// </summary>
        FloatingPoint
    }
}
