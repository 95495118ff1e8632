using System.Threading.Tasks;

namespace Central.Mobile.Main.Ui.ViewElementBehaviours
{
    public class LocationViewElementBehaviour : TitleAndTextViewElementBehaviour
    {
        #region Overrides
        public override bool HasClick()
        {
            return true;
        }
        public override Task Click()
        {
            // There is only one field so FIELDNAME must be used.
            BehaviourServices.InvokeMap(GetText(Prefix.FieldName));
            return null;
        }
        #endregion
    }
}
