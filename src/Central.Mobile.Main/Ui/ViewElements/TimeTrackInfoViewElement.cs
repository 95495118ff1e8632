using Central.Mobile.Main.Ui.ViewElementBehaviours;
using Central.Mobile.Main.Utilities;
using Xamarin.Forms;

namespace Central.Mobile.Main.Ui.ViewElements
{
    // The token's current state: since when, and for how long rounded up to the billing increment.
    public class TimeTrackInfoViewElement : TitledViewElement<TimeTrackInfoViewElementBehaviour>
    {
        protected override void RefreshViews()
        {
            TitleLabel.Text = Descriptor.Name;
            TextLabel.Text = $"{Behaviour.GetCurrentState()} since {Behaviour.GetCurrentPeriodStart().ToUserLocalTime():g}: {Behaviour.GetCurrentPeriodDuration()}";
        }
    }
}
