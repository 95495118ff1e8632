/*
 * Shows a workflow's tokens, either the user's own list or search results, grouped by an order
 * option. The constructor reads the workflow's display name and order options from the local
 * database and settles the sort option, which is shared through Services.CentralInstance so it
 * carries across worklists of the same workflow. It then either shows the objects it was given or
 * calls Load. Load queries the source off the UI thread, and ShowRows rebuilds every row from
 * _objects. On later appearances the list reloads only when a token or the group asks for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Central.Mobile.Main.Ui;
using Xamarin.Forms;
using static Central.Mobile.Main.Database.DbClasses;

namespace Central.Mobile.Main.Forms
{
    // The tokens of a workflow (the user's own, or the ones a search finds), grouped by the chosen order option.
    public class Worklist : ContentPage
    {
        private const int MaxCount = 200;

        private readonly WorkflowObjectGroupSource _source;
        private readonly Entry _searchEntry = new Entry { Placeholder = "Search" };
        private readonly Picker _orderPicker = new Picker { Title = "Order by" };
        private readonly StackLayout _rows = new StackLayout();
        private readonly List<WorkflowOrderOption> _orderOptions;
        private WorkflowObjectGroup _objects;
        private bool _shown;

        public Worklist(Dashboard.WorklistArgs args)
        {
            // In search mode an empty filter returns nothing, which is why ShowRows then shows
            // "Type to search"; the user's own list returns everything.
            _source = new WorklistWorkflowObjectGroupSource(args.WorkflowId, !args.Search, MaxCount, args.Search,
                args.Search ? WorklistWorkflowObjectGroupSource.UnfilteredReturnType.Empty : WorklistWorkflowObjectGroupSource.UnfilteredReturnType.Full);
            _orderOptions = new List<WorkflowOrderOption>();
            using (var connection = Services.Database.GetConnection())
            {
                // When no Workflow row matches, the title falls back to the raw workflow id, for
                // example "My " plus the id.
                Title = (args.Search ? "Search " : "My ") + (connection.Table<Workflow>().Where(w => w.WorkflowId == args.WorkflowId).FirstOrDefault()?.DisplayName ?? args.WorkflowId);
                foreach (var option in connection.Table<WorkflowOrderOption>().Where(o => o.WorkflowId == args.WorkflowId))
                {
                    _orderOptions.Add(option);
                }
            }
            var current = Services.CentralInstance.CurrentSortOption;
            // The shared option is replaced only when it is unset or belongs to another workflow:
            // the first option with IsDefault > 0, else the first option, else null, which means
            // no grouping.
            if (current == null || current.WorkflowId != args.WorkflowId)
            {
                Services.CentralInstance.CurrentSortOption = _orderOptions.FirstOrDefault(o => o.IsDefault > 0) ?? _orderOptions.FirstOrDefault();
            }
            foreach (var option in _orderOptions)
            {
                _orderPicker.Items.Add(option.Name);
            }
            // FindIndex gives -1 when there is no current option, which leaves the picker with
            // nothing selected.
            _orderPicker.SelectedIndex = _orderOptions.FindIndex(o => o.Name == Services.CentralInstance.CurrentSortOption?.Name);
            _orderPicker.SelectedIndexChanged += (s, e) =>
            {
                Services.CentralInstance.CurrentSortOption = _orderOptions[_orderPicker.SelectedIndex];
                if (_objects != null)
                {
                    ShowRows();
                }
            };
            _searchEntry.IsVisible = _source.IsSearchable;
            // Each keystroke starts its own Load; the check after the query drops results that are
            // out of date.
            _searchEntry.TextChanged += (s, e) => Load();
            _orderPicker.IsVisible = _orderOptions.Count > 0;
            Content = new ScrollView { Content = new StackLayout { Children = { _searchEntry, _orderPicker, _rows } } };
            Appearing += async (s, e) =>
            {
                // _shown skips the first appearance, because the constructor has already loaded;
                // the cheap per-token check runs before NeedsRefresh, which runs off the UI
                // thread.
                if (_shown && _objects != null && (_objects.Objects.Any(o => o.ShouldRefreshInListview()) || await Task.Run(() => _objects.NeedsRefresh())))
                {
                    Load();
                }
                _shown = true;
            };
            // Given objects are shown as they are, with no search box and no initial query.
            if (args.WorkflowObjects != null)
            {
                _objects = args.WorkflowObjects;
                _searchEntry.IsVisible = false;
                ShowRows();
                return;
            }
            Load();
        }

        private async void Load()
        {
            IsBusy = true;
            var filter = _searchEntry.Text;
            var objects = await Task.Run(() =>
            {
                var list = _source.GetList(filter);
                foreach (var workflowObject in list.Objects)
                {
                    // Waiting for each token to finish loading lets ShowRows read GetToken without
                    // blocking the UI.
                    workflowObject.GetTokenLoadingTask()?.Wait();
                }
                return list;
            });
            // If the text changed while the query ran, for example from "a" to "ab", the older
            // results are discarded.
            if (filter == _searchEntry.Text)
            {
                _objects = objects;
                ShowRows();
            }
            IsBusy = false;
        }

        private void ShowRows()
        {
            _rows.Children.Clear();
            var option = Services.CentralInstance.CurrentSortOption;
            // With no option there is a single group of all objects and no header label.
            var groups = option == null ? new List<WorkflowObjectGroup> { _objects } : new Grouping().GroupObjects(option, _objects);
            foreach (var group in groups)
            {
                if (option != null)
                {
                    // Date headers use the short date format; a null header becomes an empty
                    // label.
                    _rows.Children.Add(new Label { Text = group.DisplayObject is DateTime date ? date.ToString("d") : group.DisplayObject?.ToString() ?? "" });
                }
                foreach (var workflowObject in group.Objects)
                {
                    var token = workflowObject.GetToken();
                    // A row reads, for example, "T42: Pump repair (In Progress)", and the raw
                    // place is shown when there is no place display name.
                    var row = new Label { Text = $"{workflowObject.GetPrefix()}{workflowObject.GetRef()}: {token?.DisplayName} ({token?.CurrentPlaceDisplayName ?? token?.CurrentPlace})" };
                    row.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await TokenDetail.Open(this, workflowObject)) });
                    _rows.Children.Add(row);
                }
            }
            if (_objects.Count == 0)
            {
                _rows.Children.Add(new Label { Text = _source.IsSearchable && string.IsNullOrEmpty(_searchEntry.Text) ? "Type to search" : "Nothing to show" });
            }
        }
    }
}
