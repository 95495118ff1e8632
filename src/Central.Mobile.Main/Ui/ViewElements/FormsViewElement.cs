using Xamarin.Forms;

namespace Central.Mobile.Main.Ui.ViewElements
{
    // A view element on a Xamarin.Forms page: shows its behaviour in plain controls.
    public abstract class FormsViewElement<TBehaviour> : ViewElement<TBehaviour, Page>, IViewElement<Page>
        where TBehaviour : ViewElementBehaviour
    {
        public Page Controller { get; set; }
        public IViewElementContext Context { get; set; }
        public View View { get; protected set; }

        public ViewElementBehaviour GetBehaviour()
        {
            return Behaviour;
        }

        public void OnValueChanged()
        {
            if (Context != null && Context.HasForm())
            {
                Context.GetForm().OnViewElementValueChanged(Behaviour);
            }
        }
    }
}
