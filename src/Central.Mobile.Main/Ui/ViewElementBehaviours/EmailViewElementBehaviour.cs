/*
 * Shows an email address as a clickable text element that opens an email to that address.
 */
using System.Threading.Tasks;

namespace Central.Mobile.Main.Ui.ViewElementBehaviours
{
    public class EmailViewElementBehaviour : TitleAndTextViewElementBehaviour
    {
        #region Overrides
        public override bool HasClick()
        {
            return true;
        }
        /// <summary>
        /// Passes the single field's text as the only recipient and returns null rather than a
        /// task.
        /// </summary>
        public override Task Click()
        {
            // There is only one field so FIELDNAME must be used.
            BehaviourServices.InvokeEmail(new string[1] { GetText(Prefix.FieldName) }, null, "");
            return null;
        }
        #endregion
    }
}
