/*
 * Edits free text in an Editor or a single-line Entry, chosen once from the behaviour. Typing
 * writes through Edit, and Fill writes the behaviour's Text back only when it differs.
 */
using Central.Mobile.Main.Ui.ViewElementBehaviours;
using Xamarin.Forms;

namespace Central.Mobile.Main.Ui.ViewElements
{
    // Free text: an Editor for multi-line input, an Entry for a single line.
    public class TextInputViewElement : InputViewElement<TextInputViewElementBehaviour>
    {
        private InputView _input;

        protected override View CreateView()
        {
            _input = Behaviour.IsMultiline() ? new Editor() : (InputView)new Entry { Placeholder = Descriptor.Name };
            _input.TextChanged += (s, e) => Edit(() => Behaviour.SetText(e.NewTextValue ?? ""));
            return new StackLayout { Children = { TitleLabel, _input } };
        }

        protected override void Fill()
        {
            _input.IsEnabled = Behaviour.IsEditable;
            // Null text counts as empty, so an empty control is not rewritten for an empty value.
            if ((_input.Text ?? "") != Behaviour.Text)
            {
                _input.Text = Behaviour.Text;
            }
        }
    }
}
