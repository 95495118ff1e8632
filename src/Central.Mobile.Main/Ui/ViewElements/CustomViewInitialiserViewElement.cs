using System.Threading.Tasks;
using Central.Mobile.Main.Ui.ViewElementBehaviours;
using Xamarin.Forms;

namespace Central.Mobile.Main.Ui.ViewElements
{
    // CustomViewInitialiser: the custom view's title and its detail text (e.g. how many attachments), loaded in the background;
    // a tap opens the custom view.
    public class CustomViewInitialiserViewElement : TitledViewElement<CustomViewInitialiserViewElementBehaviour>
    {
        protected override void RefreshViews()
        {
            TitleLabel.Text = Behaviour.GetTitleText();
            TextLabel.Text = Behaviour.GetDetailText(() => Device.BeginInvokeOnMainThread(RefreshViews));
        }

        protected override async Task OnClick()
        {
            if (await Behaviour.GetCustomView() is Page page)
            {
                await Controller.Navigation.PushAsync(page);
                await ((ICustomView)page).Initialise();
            }
        }
    }
}
