/*
 * Offers "[No Selection]" followed by the behaviour's locations. Picker index 0 stands for
 * location id 0, and index n stands for Locations[n - 1].
 */
using System.Linq;
using Central.Mobile.Main.Ui.ViewElementBehaviours;
using Xamarin.Forms;

namespace Central.Mobile.Main.Ui.ViewElements
{
    // An inventory location, or none.
    public class InventoryLocationViewElement : InputViewElement<InventoryLocationViewElementBehaviour>
    {
        private readonly Picker _picker = new Picker();

        protected override View CreateView()
        {
            _picker.SelectedIndexChanged += (s, e) =>
            {
                var index = _picker.SelectedIndex;
                if (index >= 0)
                {
                    // With locations A (id 7) and B (id 9), picking index 2 stores 9 and picking
                    // index 0 stores 0.
                    Edit(() => Behaviour.SelectedLocationId = index == 0 ? 0 : Behaviour.Locations[index - 1].Id);
                }
            };
            return _picker;
        }

        protected override void Fill()
        {
            var names = new[] { "[No Selection]" }.Concat(Behaviour.Locations.Select(l => l.Name)).ToList();
            if (!names.SequenceEqual(_picker.Items))
            {
                _picker.Items.Clear();
                names.ForEach(_picker.Items.Add);
            }
            // FindIndex gives -1 when no location has the selected id, so the +1 selects "[No
            // Selection]"; a match at position 1 selects picker index 2.
            _picker.SelectedIndex = Behaviour.Locations.FindIndex(l => l.Id == Behaviour.SelectedLocationId) + 1;
            _picker.Title = TitleText;
            _picker.IsEnabled = Behaviour.IsEditable;
        }
    }
}
