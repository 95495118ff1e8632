/*
 * Two pickers show the behaviour's group and user names with their selected indexes. A group pick
 * goes through EditAsync to SetSelectedGroupIndex, and a user pick goes through Edit to
 * SetSelectedUserIndex. If the behaviour has no workflow once the page is up, the context object's
 * workflow is assigned on a worker thread and a refresh is requested afterwards.
 */
using System.Collections.Generic;
using System.Linq;
using Central.Mobile.Main.Ui.ViewElementBehaviours;
using Xamarin.Forms;

namespace Central.Mobile.Main.Ui.ViewElements
{
    // A user group of the token's workflow, then one of its members; the lists come from the server.
    public class GroupUserViewElement : InputViewElement<GroupUserViewElementBehaviour>
    {
        private readonly Picker _groups = new Picker();
        private readonly Picker _users = new Picker();

        protected override View CreateView()
        {
            _groups.SelectedIndexChanged += (s, e) =>
            {
                var index = _groups.SelectedIndex;
                // The index is read before the asynchronous edit starts, because the picker can
                // change in the meantime.
                EditAsync(() => Behaviour.SetSelectedGroupIndex(index));
            };
            _users.SelectedIndexChanged += (s, e) => Edit(() => Behaviour.SetSelectedUserIndex(_users.SelectedIndex));
            // the groups load once the page is built (a restored page has loaded its behaviour's workflow by then)
            Device.BeginInvokeOnMainThread(() =>
            {
                if (string.IsNullOrEmpty(Behaviour.Workflow))
                {
                    var workflow = Context.GetWorkflowObject().GetWorkflow();
                    // Workflow is set off the UI thread, and the refresh follows whether or not
                    // that assignment threw.
                    System.Threading.Tasks.Task.Run(() => Behaviour.Workflow = workflow).ContinueWith(t => RefreshLater());
                }
            });
            return new StackLayout { Children = { TitleLabel, _groups, _users } };
        }

        protected override void Fill()
        {
            Show(_groups, "Group", Behaviour.Groups, Behaviour.GetSelectedGroupIndex());
            Show(_users, "User", Behaviour.Users, Behaviour.GetSelectedUserIndex());
        }

        private void Show(Picker picker, string title, List<GroupUserViewElementBehaviour.RefNameItem> items, int selected)
        {
            var names = items.ToList().Select(i => i.Name).ToList();
            if (!names.SequenceEqual(picker.Items))
            {
                picker.Items.Clear();
                names.ForEach(picker.Items.Add);
            }
            picker.SelectedIndex = selected;
            picker.Title = title;
            // An empty list leaves its picker disabled even when the behaviour is editable.
            picker.IsEnabled = Behaviour.IsEditable && names.Count > 0;
        }
    }
}
