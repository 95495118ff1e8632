using Central.Mobile.Main.Forms;
using Central.Mobile.Main.Ui.ViewElementBehaviours;
using Xamarin.Forms;

namespace Central.Mobile.Main.Ui.ViewElements
{
    // The foot of a checklist section: back to the previous section (or the checklists) and on to the next (or done).
    public class ChecklistSectionButtonViewElement : FormsViewElement<ChecklistSectionButtonViewElementBehaviour>
    {
        private readonly Button _prev = new Button();
        private readonly Button _next = new Button();

        protected override View CreateView()
        {
            _prev.Clicked += async (s, e) => await ((ChecklistSection)Controller).Open(Behaviour.PrevSectionId);
            _next.Clicked += async (s, e) => await ((ChecklistSection)Controller).Open(Behaviour.NextSectionId);
            return new StackLayout { Orientation = StackOrientation.Horizontal, Children = { _prev, _next } };
        }

        protected override void RefreshViews()
        {
            _prev.Text = "< " + Behaviour.PrevSectionName;
            _prev.IsVisible = Behaviour.PrevSectionId != -2;
            _next.Text = Behaviour.NextSectionName + " >";
        }
    }
}
