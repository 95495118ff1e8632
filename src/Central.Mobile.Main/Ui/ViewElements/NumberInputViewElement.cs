/*
 * Edits a number shown between the prefix and postfix labels. Each keystroke passes the trimmed
 * text to SetValue, and Fill writes the GetValue text back only when it parses to a different
 * number.
 */
using System.Globalization;
using Central.Mobile.Main.Ui.ViewElementBehaviours;
using Xamarin.Forms;

namespace Central.Mobile.Main.Ui.ViewElements
{
    // A whole or decimal number between the behaviour's prefix (e.g. "$" for currency) and postfix.
    public class NumberInputViewElement : InputViewElement<NumberInputViewElementBehaviour>
    {
        private readonly Label _prefix = new Label();
        private readonly Label _postfix = new Label();
        private readonly Entry _entry = new Entry { Keyboard = Keyboard.Numeric };

        protected override string Title()
        {
            return Behaviour.GetTitle();
        }

        protected override View CreateView()
        {
            // The placeholder hints at the format: "0" for integers, "0.00" otherwise.
            _entry.Placeholder = Behaviour.NumberType == NumberType.Integer ? "0" : "0.00";
            _entry.TextChanged += (s, e) => Edit(() => Behaviour.SetValue((e.NewTextValue ?? "").Trim()));
            return new StackLayout { Children = { TitleLabel, Row(_prefix, _entry, _postfix) } };
        }

        protected override void Fill()
        {
            _prefix.Text = Behaviour.Prefix;
            _postfix.Text = Behaviour.Postfix;
            _entry.IsEnabled = Behaviour.IsEditable;
            var value = Behaviour.GetValue();
            // only a different number replaces what is typed ("1." stays while "1.5" is being typed)
            if (Parse(_entry.Text) != Parse(value))
            {
                _entry.Text = value;
            }
        }

        /// <summary>
        /// Parses with the current culture's separators. Null, empty or unparseable text gives
        /// null, so two unparseable texts count as equal and the entry is left alone.
        /// </summary>
        private static double? Parse(string text)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var number) ? number : (double?)null;
        }
    }
}
