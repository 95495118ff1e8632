namespace Central.Mobile.Main.Ui
{
    /// <summary>
    /// Platform hooks used by view element behaviours to open the device's email, phone and maps
    /// apps.
    /// </summary>
    public interface IViewElementBehaviourServices
    {
        /// <summary>
        /// Invokes email with specified parameters
        /// </summary>
        /// <param name="addresses">Array containing email addresses</param>
        /// <param name="subject">The subject to fill the email with</param>
        /// <param name="body">The body to fill the email with</param>
        void InvokeEmail(string[] addresses, string subject, string body);
        /// <summary>
        /// Invokes phone app with specfied number
        /// </summary>
        /// <param name="number">Phone number to appear in phone application</param>
        void InvokePhone(string number);

        /// <summary>
        /// Invokes maps app to locate the specified address
        /// </summary>
        /// <param name="address">Address to appear in maps application</param>
        void InvokeMap(string address);
    }
}
