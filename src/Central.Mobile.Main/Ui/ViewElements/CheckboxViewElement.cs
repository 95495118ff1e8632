/*
 * A check box bound to the behaviour's Checked value, with the title label beside it. Fill copies
 * in Checked and editability, and swaps the two views when their order disagrees with RightAlign.
 */
using Xamarin.Forms;
using CheckboxViewElementBehaviour = Central.Mobile.Main.Ui.ViewElementBehaviours.CheckboxViewElementBehaviour;

namespace Central.Mobile.Main.Ui.ViewElements
{
    // A plain yes or no: a check box with its name (on its left when the behaviour right-aligns the box).
    public class CheckboxViewElement : InputViewElement<CheckboxViewElementBehaviour>
    {
        private readonly CheckBox _box = new CheckBox();
        private StackLayout _row;

        protected override View CreateView()
        {
            _box.CheckedChanged += (s, e) => Edit(() => Behaviour.Checked = e.Value);
            return _row = Row(_box, TitleLabel);
        }

        protected override void Fill()
        {
            _box.IsChecked = Behaviour.Checked;
            _box.IsEnabled = Behaviour.IsEditable;
            // A title in first place means the box is on the right. The row is rebuilt only when
            // that differs from RightAlign.
            if (Behaviour.RightAlign != (_row.Children[0] == TitleLabel))
            {
                _row.Children.Clear();
                _row.Children.Add(Behaviour.RightAlign ? (View)TitleLabel : _box);
                _row.Children.Add(Behaviour.RightAlign ? (View)_box : TitleLabel);
            }
        }
    }
}
