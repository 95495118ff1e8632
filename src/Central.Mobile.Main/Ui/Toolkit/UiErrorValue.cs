/*
 * Carries one error reported to the UI: a numeric code, a short name and a readable message.
 */
namespace Central.Mobile.Main.Ui.Toolkit
{
    public class UiErrorValue
    {
        public UiErrorValue(int errorCode, string errorName, string errorMessage)
        {
            ErrorCode = errorCode;
            ErrorName = errorName;
            ErrorMessage = errorMessage;
        }
        
        
        /// <summary>
        /// All three values stay mutable after construction.
        /// </summary>
        public int ErrorCode { get; set; }
        public string ErrorName { get; set; }
        public string ErrorMessage { get; set; }
    }
}
