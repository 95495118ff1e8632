using System.Linq;
using Central.Mobile.Main.Ui.ViewElementBehaviours;
using Xamarin.Forms;

namespace Central.Mobile.Main.Ui.ViewElements
{
    // One of the behaviour's options. A form fills the options; where none did, a hard_text binding "A;B;C" gives them.
    public class OptionViewElement : InputViewElement<OptionViewElementBehaviour>
    {
        private readonly Picker _picker = new Picker();

        protected override View CreateView()
        {
            if (Behaviour.Options.Count == 0 && Descriptor.Bindings.TryGetValue(ViewDescriptor.BindingType.HardText, out var binding) && !string.IsNullOrEmpty(binding.Element))
            {
                Behaviour.Options = binding.Element.Split(';').Select(o => new OptionViewElementBehaviour.Option(o.Trim(), o.Trim())).ToList();
            }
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
