/*
 * Shows the behaviour's category text on a button. A tap opens a CategorisationPopup seeded with
 * the selected ids. Each ItemChecked is applied through Edit: a check adds the id via
 * SelectCategory, and an uncheck removes every selected category with that id.
 */
using System.Linq;
using Central.Mobile.Main.Ui.ViewElementBehaviours;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Central.Mobile.Main.Ui.ViewElements
{
    // The picked categories of the behaviour's categorisation type; a tap opens the categorisation popup in its mode.
    public class CategoryPickerViewElement : InputViewElement<CategoryPickerViewElementBehaviour>
    {
        private readonly Button _button = new Button();

        protected override View CreateView()
        {
            _button.Clicked += async (s, e) =>
            {
                // A new popup is built on each tap, so it always starts from the behaviour's
                // current selection.
                var popup = new CategorisationPopup(TitleText, Behaviour.CategoryType, Behaviour.CategoryMode, Behaviour.SelectedCategories.Select(c => c.Id));
                popup.ItemChecked += (p, args) => Edit(() =>
                {
                    // Position indexes the popup's own path-sorted Categories list, which is why
                    // the id is read from it.
                    var id = popup.Categories[args.Position].Id;
                    if (args.Selected)
                    {
                        Behaviour.SelectCategory(id);
                    }
                    else
                    {
                        Behaviour.SelectedCategories.RemoveAll(c => c.Id == id);
                    }
                });
                await PopupNavigation.Instance.PushAsync(popup);
            };
            return new StackLayout { Children = { TitleLabel, _button } };
        }

        protected override void Fill()
        {
            _button.Text = Behaviour.GetCategoryText();
            _button.IsEnabled = Behaviour.IsEditable;
        }
    }
}
