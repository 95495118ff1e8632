/*
 * Lets the user pick a workflow object by name: a tap prompts for search text, searches off the UI
 * thread, offers the hits as a numbered action sheet and writes the query and the choice back to
 * the behaviour, which Fill then shows on the button.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Central.Mobile.Main.Ui.ViewElementBehaviours;
using Xamarin.Forms;

namespace Central.Mobile.Main.Ui.ViewElements
{
    // A token of the behaviour's workflow (a contact, a company): a tap asks for a name to search, then lists what it finds.
    public class WorkflowObjectPickerViewElement : InputViewElement<WorkflowObjectPickerViewElementBehaviour>
    {
        private const string Clear = "(clear)";
        private readonly Button _button = new Button();

        protected override View CreateView()
        {
            _button.Clicked += async (s, e) => await Pick();
            return new StackLayout { Children = { TitleLabel, _button } };
        }

        protected override void Fill()
        {
            var selected = Behaviour.SelectedWorkflowObject;
            _button.Text = selected == null ? "[Select]" : Name(selected);
            _button.IsEnabled = Behaviour.IsEditable;
        }

        private async Task Pick()
        {
            // Starts from the last stored query; a null answer changes nothing.
            var query = await Controller.DisplayPromptAsync(TitleText, "Name to search for", initialValue: Behaviour.SearchQuery);
            if (query == null)
            {
                return;
            }
            var source = new WorklistWorkflowObjectGroupSource(Behaviour.Workflow, false, 50, true, WorklistWorkflowObjectGroupSource.UnfilteredReturnType.Full)
            {
                CompanySupplierOnly = Behaviour.CompanySupplierOnly,
                ContactCompanyRef = Behaviour.ContactCompanyRef
            };
            // The search and the waits on token loading run on a pool thread, keeping the UI
            // thread free.
            var found = await Task.Run(() =>
            {
                var objects = source.GetList(query.Trim()).Objects.ToList();
                objects.ForEach(o => o.GetTokenLoadingTask()?.Wait());
                return objects;
            });
            // Numbers keep the entries distinct for IndexOf and apart from Clear: two Smiths
            // become "1. Smith" and "2. Smith", and the second maps back to found[1].
            var names = found.Select((o, i) => $"{i + 1}. {Name(o)}").ToArray();
            var answer = await Controller.DisplayActionSheet(found.Count == 0 ? $"Nothing found for \"{query}\"" : TitleText, "Cancel",
                Behaviour.SelectedWorkflowObject == null ? null : Clear, names);
            var index = Array.IndexOf(names, answer);
            // Cancel or any other answer gives -1 and changes nothing; Clear stores a null
            // selection.
            if (index >= 0 || answer == Clear)
            {
                Edit(() =>
                {
                    Behaviour.SearchQuery = query;
                    Behaviour.SelectedWorkflowObject = index >= 0 ? found[index] : null;
                });
            }
        }

        private static string Name(IWorkflowObject workflowObject)
        {
            // Prefix plus ref when there is no token display name.
            return workflowObject.GetToken()?.DisplayName ?? workflowObject.GetPrefix() + workflowObject.GetRef();
        }
    }
}
