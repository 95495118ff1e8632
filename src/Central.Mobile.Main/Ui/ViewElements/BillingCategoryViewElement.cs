/*
 * Lists, in Services order, the billing categories whose ids the behaviour allows, each named by
 * its path with " (group)" after unselectable ones. Picking a selectable entry sets the
 * behaviour's category through Edit. Picking a group changes nothing, and the next Fill moves the
 * picker back to the behaviour's selected category.
 */
using System.Collections.Generic;
using System.Linq;
using Central.Mobile.Main.Ui.ViewElementBehaviours;
using Xamarin.Forms;
using static Central.Mobile.Main.Database.DbClasses;

namespace Central.Mobile.Main.Ui.ViewElements
{
    // A billing category from those the behaviour allows; a parent that only groups others can't be picked.
    public class BillingCategoryViewElement : InputViewElement<BillingCategoryViewElementBehaviour>
    {
        private readonly Picker _picker = new Picker();
        /// <summary>
        /// Kept parallel to the picker's items: picker index i is _categories[i], so Fill rebuilds
        /// both together.
        /// </summary>
        private List<BillingCategories> _categories = new List<BillingCategories>();

        protected override View CreateView()
        {
            _picker.SelectedIndexChanged += (s, e) =>
            {
                var category = _picker.SelectedIndex >= 0 ? _categories[_picker.SelectedIndex] : null;
                Edit(() =>
                {
                    if (category != null && !Behaviour.UnselectableCategories.Contains(category.Id))
                    {
                        Behaviour.SetCategory(category.Id);
                    }
                });
            };
            // the form sets the workflow and state (so the allowed categories) once the element is shown
            Device.BeginInvokeOnMainThread(Context.InvalidateAndRefresh);
            return _picker;
        }

        protected override void Fill()
        {
            var allowed = Behaviour.AllowedCategories;
            _categories = Services.BillingCategories.Where(c => allowed.Contains(c.Id)).ToList();
            var names = _categories.Select(c => c.Path.Replace("   ", " > ") + (Behaviour.UnselectableCategories.Contains(c.Id) ? " (group)" : "")).ToList();
            // Rebuilt only when a name differs, so a refresh with the same list leaves the
            // picker's items alone.
            if (!names.SequenceEqual(_picker.Items))
            {
                _picker.Items.Clear();
                names.ForEach(_picker.Items.Add);
            }
            // No selected category, or one that isn't allowed, gives FindIndex -1, which leaves
            // the picker with no selection.
            _picker.SelectedIndex = _categories.FindIndex(c => c.Id == Behaviour.SelectedCategory?.Id);
            _picker.Title = TitleText;
            _picker.IsEnabled = Behaviour.IsEditable;
        }
    }
}
