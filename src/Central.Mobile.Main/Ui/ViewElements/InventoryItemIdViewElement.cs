/*
 * Lets the user pick an identifier kind and type its value. Both controls write to the behaviour
 * through Edit, and Fill copies the behaviour's kind names, selected kind and value back into the
 * controls.
 */
using System.Linq;
using Central.Mobile.Main.Ui.ViewElementBehaviours;
using Xamarin.Forms;

namespace Central.Mobile.Main.Ui.ViewElements
{
    // An inventory identifier to search by: its kind (barcode, part no., ...) and its value.
    public class InventoryItemIdViewElement : InputViewElement<InventoryItemIdViewElementBehaviour>
    {
        private readonly Picker _type = new Picker();
        private readonly Entry _value = new Entry();

        protected override View CreateView()
        {
            _type.SelectedIndexChanged += (s, e) =>
            {
                // A cleared picker reports index -1, which is not passed on as a kind.
                if (_type.SelectedIndex >= 0)
                {
                    Edit(() => Behaviour.SetSelectedIdType(_type.SelectedIndex));
                }
            };
            _value.TextChanged += (s, e) => Edit(() => Behaviour.IdValue = e.NewTextValue ?? "");
            return new StackLayout { Children = { TitleLabel, _type, _value } };
        }

        protected override void Fill()
        {
            // The items are rebuilt only when the names differ from what the picker already holds,
            // so an ordinary refresh keeps the list as it is.
            if (!Behaviour.IdTypeNames.SequenceEqual(_type.Items))
            {
                _type.Items.Clear();
                Behaviour.IdTypeNames.ToList().ForEach(_type.Items.Add);
            }
            _type.SelectedIndex = (int)Behaviour.SelectedIdType;
            _type.Title = "Type";
            _value.Placeholder = Behaviour.SelectedIdTypeName();
            // The text is set only when it differs from the behaviour's value, so an unchanged
            // entry keeps what is typed.
            if (_value.Text != Behaviour.IdValue)
            {
                _value.Text = Behaviour.IdValue;
            }
        }
    }
}
