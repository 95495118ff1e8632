/*
 * Shows the behaviour's options in a picker and rebuilds its items only when their texts change.
 * The picked index goes straight to SelectedIndex through Edit.
 */
using System.Linq;
using Central.Mobile.Main.Ui.ViewElementBehaviours;
using Xamarin.Forms;

namespace Central.Mobile.Main.Ui.ViewElements
{
    // One of the behaviour's options (a form fills them).
    public class OptionViewElement : InputViewElement<OptionViewElementBehaviour>
    {
        private readonly Picker _picker = new Picker();

        protected override View CreateView()
        {
            // Every index is passed on, including -1 from a cleared picker.
            _picker.SelectedIndexChanged += (s, e) => Edit(() => Behaviour.SelectedIndex = _picker.SelectedIndex);
            return _picker;
        }

        protected override void Fill()
        {
            var texts = Behaviour.Options.Select(o => o.Text).ToList();
            if (!texts.SequenceEqual(_picker.Items))
            {
                _picker.Items.Clear();
                texts.ForEach(_picker.Items.Add);
            }
            _picker.SelectedIndex = Behaviour.SelectedIndex;
            _picker.Title = TitleText;
            _picker.IsEnabled = Behaviour.IsEditable;
        }
    }
}
