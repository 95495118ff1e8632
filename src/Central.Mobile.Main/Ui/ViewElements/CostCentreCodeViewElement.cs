/*
 * Lists "[None]" followed by the cost centre codes from Services, and keeps the behaviour's
 * selected code in step with the picker. Index 0 sets code 0, and index n selects entry n-1
 * through SetSelectionFromIndex.
 */
using System.Linq;
using Central.Mobile.Main.Ui.ViewElementBehaviours;
using Xamarin.Forms;

namespace Central.Mobile.Main.Ui.ViewElements
{
    // A cost centre code, or none.
    public class CostCentreCodeViewElement : InputViewElement<CostCentreCodeViewElementBehaviour>
    {
        private readonly Picker _picker = new Picker();

        protected override View CreateView()
        {
            _picker.SelectedIndexChanged += (s, e) =>
            {
                var index = _picker.SelectedIndex;
                // SelectedIndex is -1 when the picker has no selection, and that case is ignored.
                if (index >= 0)
                {
                    Edit(() =>
                    {
                        if (index == 0)
                        {
                            Behaviour.SelectedCostCentreCode = 0;
                        }
                        else
                        {
                            Behaviour.SetSelectionFromIndex(index - 1);
                        }
                    });
                }
            };
            return _picker;
        }

        protected override void Fill()
        {
            var names = new[] { "[None]" }.Concat(Services.CostCentreCodes.Select(c => c.Name)).ToList();
            if (!names.SequenceEqual(_picker.Items))
            {
                _picker.Items.Clear();
                names.ForEach(_picker.Items.Add);
            }
            // A code missing from the list gives FindIndex -1, so +1 lands on "[None]". For
            // example, the code at list index 2 shows at picker position 3.
            _picker.SelectedIndex = Services.CostCentreCodes.FindIndex(c => c.Id == Behaviour.SelectedCostCentreCode) + 1;
            _picker.Title = TitleText;
            _picker.IsEnabled = Behaviour.IsEditable;
        }
    }
}
