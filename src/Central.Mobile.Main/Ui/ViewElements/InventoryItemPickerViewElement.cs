/*
 * Shows the line's selected inventory item and lets the user replace it by searching the server. A
 * tap on the search button pushes the inv_search form page and adds a Search toolbar item to that
 * page. Running the search queries inventory off the UI thread and offers the matches in an action
 * sheet. A pick pops the page and writes the item and the form's location into the behaviour
 * through Edit, which refreshes the page's elements. Failures are logged and shown on the pushed
 * page.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Central.Mobile.Main.Forms;
using Central.Mobile.Main.Model;
using Central.Mobile.Main.Ui.Forms;
using Central.Mobile.Main.Ui.ViewElementBehaviours;
using Xamarin.Forms;

namespace Central.Mobile.Main.Ui.ViewElements
{
    // The inventory item of a line, found with the inventory search form (inv_search): the server's matches are offered to pick from.
    public class InventoryItemPickerViewElement : InputViewElement<InventoryItemPickerViewElementBehaviour>
    {
        private readonly Label _item = new Label();
        private readonly Button _search = new Button { Text = "Search Inventory", StyleId = "InventorySearch" };

        protected override View CreateView()
        {
            _search.Clicked += async (s, e) => await Search();
            return new StackLayout { Children = { TitleLabel, _item, _search } };
        }

        protected override void Fill()
        {
            var item = Behaviour.SelectedItem;
            // An item is shown as its name and external reference, the same text the action sheet
            // offers for each match.
            _item.Text = item == null ? "[No item selected]" : $"{item.Name} ({item.ExternalRef})";
            // A read-only behaviour disables the button, so no search can start from it.
            _search.IsEnabled = Behaviour.IsEditable;
        }

        private async Task Search()
        {
            var form = (InventorySearchForm)FormHelper.GetNewForm("inv_search");
            var page = await FormPage.Push(Controller, Context.GetWorkflowObject(), form);
            var run = new ToolbarItem { Text = "Search", StyleId = "InventorySearchRun" };
            // The handler catches every exception below, so a failure is reported on the search
            // page instead of escaping the event handler.
            run.Clicked += async (s, e) =>
            {
                try
                {
                    var fields = form.GetSearchFields();
                    // The query runs on a thread-pool thread; only the form's search fields vary,
                    // and the remaining arguments are fixed.
                    var found = await Task.Run(() => Services.DataAccess.SearchInventory(fields.Name, fields.SupplierRef, fields.LocationId, fields.TypeId, fields.IdType, fields.IdValue,
                        "", 0, fields.InUse, fields.InStock, false, false, false));
                    var rows = found["inv_item"].Rows.ToList();
                    if (rows.Count == 0)
                    {
                        await page.DisplayAlert(form.GetUiName(), "No inventory items match the search.", "OK");
                        return;
                    }
                    var names = rows.Select(r => $"{r["name"]} ({r["external_ref"]})").ToArray();
                    // DisplayActionSheet returns the chosen text, or Cancel or null when
                    // dismissed; neither matches a name, so IndexOf gives -1 and nothing changes.
                    // Two matches with the same name and external ref both resolve to the first.
                    var index = Array.IndexOf(names, await page.DisplayActionSheet("Select an Item", "Cancel", null, names));
                    if (index < 0)
                    {
                        return;
                    }
                    // The item is built from the whole result set and the picked row's id, with
                    // the searched location attached.
                    var item = new InventoryItem(found, (int)rows[index]["id"]) { LocationId = fields.LocationId };
                    await page.Navigation.PopAsync();
                    Edit(() =>
                    {
                        Behaviour.SelectedItem = item;
                        Behaviour.SelectedLocationId = fields.LocationId;
                    });
                }
                catch (Exception ex)
                {
                    Services.Log.Error(nameof(InventoryItemPickerViewElement), "Inventory search failed: " + ex);
                    await page.DisplayAlert(form.GetUiName(), "The search failed: " + ex.Message, "OK");
                }
            };
            page.ToolbarItems.Add(run);
            page.InvalidateAndRefresh();
        }
    }
}
