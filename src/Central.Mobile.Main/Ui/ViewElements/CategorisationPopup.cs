/*
 * A popup listing the non-deleted categorisation items of one type, built into Category objects
 * and sorted by path. Unselectable categories appear as plain labels, and the rest as buttons
 * marked by whether their id is in the local selected set. Each Check updates that set and raises
 * ItemChecked, then either closes (a Single pick) or redraws the whole list. Listeners map
 * Position back through Categories, so its order must stay fixed after construction.
 */
using System.Collections.Generic;
using System.Linq;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Central.Mobile.Main.Ui.ViewElements
{
    // Lists the categories of a categorisation type by path: in Single mode a tap picks one and closes, in Multiple mode
    // a tap checks or unchecks one; each change is raised as ItemChecked (Position in Categories).
    public class CategorisationPopup : PopupPage
    {
        private readonly Categorisation.Mode _mode;
        /// <summary>
        /// Ids, not positions, of the checked categories. It is seeded from the caller and used to
        /// draw the marks and to decide toggles.
        /// </summary>
        private readonly HashSet<int> _selected;
        private readonly StackLayout _list = new StackLayout();

        public CategorisationPopup(string title, int categoryType, Categorisation.Mode mode, IEnumerable<int> selected)
        {
            Title = title;
            _mode = mode;
            _selected = new HashSet<int>(selected);
            var items = Services.CategorisationItems;
            Categories = items.Where(i => i.CategorisationTypeId == categoryType && !i.Deleted).Select(i => Category.CreateCategory(i, items)).OrderBy(c => c.Path).ToList();
            var clear = new Button { Text = "Clear" };
            clear.Clicked += (s, e) =>
            {
                // Each selected position is unchecked through Check, so a listener gets one
                // ItemChecked per removed id before the popup closes.
                foreach (var position in Enumerable.Range(0, Categories.Count).Where(p => _selected.Contains(Categories[p].Id)))
                {
                    Check(position, false);
                }
                Close();
            };
            // In Single mode this leaves without picking. In Multiple mode every check has already
            // been raised, so it only closes.
            var close = new Button { Text = mode == Categorisation.Mode.Multiple ? "Done" : "Cancel" };
            close.Clicked += (s, e) => Close();
            Content = new ScrollView { Content = new StackLayout { Children = { _list, clear, close } } };
            ShowList();
        }

        public List<Category> Categories { get; }

        public event Categorisation.ItemCheckedEventHandler ItemChecked;

        private void ShowList()
        {
            _list.Children.Clear();
            for (var i = 0; i < Categories.Count; i++)
            {
                var category = Categories[i];
                if (!category.Selectable)
                {
                    _list.Children.Add(new Label { Text = category.ToString() });
                    continue;
                }
                var isSelected = _selected.Contains(category.Id);
                // Copied so each button's handler keeps its own index rather than the loop's last
                // value.
                var position = i;
                var button = new Button { Text = (_mode == Categorisation.Mode.Multiple ? (isSelected ? "[x] " : "[ ] ") : isSelected ? "* " : "") + category };
                // Single mode always passes true, so tapping the current pick raises it again and
                // closes. Multiple mode flips the current state.
                button.Clicked += (s, e) => Check(position, _mode == Categorisation.Mode.Single || !_selected.Contains(Categories[position].Id));
                _list.Children.Add(button);
            }
            if (Categories.Count == 0)
            {
                _list.Children.Add(new Label { Text = "No categories" });
            }
        }

        private void Check(int position, bool selected)
        {
            // Single mode empties the set first, so at most one id stays selected, also on an
            // uncheck.
            if (_mode == Categorisation.Mode.Single)
            {
                _selected.Clear();
            }
            if (selected)
            {
                _selected.Add(Categories[position].Id);
            }
            else
            {
                _selected.Remove(Categories[position].Id);
            }
            // Raised after the set has changed and before the list is redrawn or the page removed.
            ItemChecked?.Invoke(this, new CategorySelectionEventArgs { Position = position, Selected = selected });
            if (_mode == Categorisation.Mode.Single && selected)
            {
                Close();
            }
            else
            {
                ShowList();
            }
        }

        private void Close()
        {
            // The removal task isn't awaited, so Check and the button handlers return straight
            // after starting it.
            PopupNavigation.Instance.RemovePageAsync(this);
        }
    }
}
