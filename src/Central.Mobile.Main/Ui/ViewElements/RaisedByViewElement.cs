using System.Linq;
using Central.Mobile.Main.Ui.ViewElementBehaviours;

namespace Central.Mobile.Main.Ui.ViewElements
{
    // RaisedBy: the primary contact and company who raised the task, and how many others did.
    public class RaisedByViewElement : TitledViewElement<RaisedByViewElementBehaviour>
    {
        protected override void RefreshViews()
        {
            var others = Behaviour.GetRaisedByCount() - 1;
            TitleLabel.Text = Behaviour.GetTitle();
            TextLabel.Text = string.Join(", ", new[] { Behaviour.GetContactName(), Behaviour.GetCompanyName() }.Where(n => n != ""))
                + (others > 0 ? $" (+{others} more)" : "");
        }
    }
}
