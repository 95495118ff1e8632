using Central.Mobile.Main.Ui.ViewElementBehaviours;
using Xamarin.Forms;

namespace Central.Mobile.Main.Ui.ViewElements
{
    // CustomViewInitialiser: the custom view's title and its detail text (e.g. how many attachments), loaded in the background.
    public class CustomViewInitialiserViewElement : TitledViewElement<CustomViewInitialiserViewElementBehaviour>
    {
        protected override void RefreshViews()
        {
            TitleLabel.Text = Behaviour.GetTitleText();
            TextLabel.Text = Behaviour.GetDetailText(() => Device.BeginInvokeOnMainThread(RefreshViews));
        }
    }
}
