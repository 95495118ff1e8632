/*
 * Shows the behaviour's text as an 18-point title on each refresh.
 */
using Central.Mobile.Main.Ui.ViewElementBehaviours;

namespace Central.Mobile.Main.Ui.ViewElements
{
    // GroupSeparator: a heading between groups of elements.
    public class GroupSeparatorViewElement : TitledViewElement<GroupSeparatorViewElementBehaviour>
    {
        protected override void RefreshViews()
        {
            TitleLabel.FontSize = 18;
            TitleLabel.Text = Behaviour.GetText();
        }
    }
}
