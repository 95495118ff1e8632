/*
 * Lists the tokens of a sub-task or related-asset behaviour. Each refresh loads a workflow object
 * per id off the UI thread and drops ids without a token. It then replaces every row after the
 * title and text with one tappable label per object.
 */
using System.Linq;
using System.Threading.Tasks;
using Central.Mobile.Main.Forms;
using Central.Mobile.Main.Ui.ViewElementBehaviours;
using Xamarin.Forms;

namespace Central.Mobile.Main.Ui.ViewElements
{
    // SubTasks and RelatedAssets: their tokens under the title, a row each (reference, name, place); a tap on a row opens it.
    public class TokenListViewElement : TitledViewElement<ViewElementBehaviour>
    {
        protected override async void RefreshViews()
        {
            TitleLabel.Text = Descriptor.Name;
            var subTasks = Behaviour as SubTasksViewElementBehaviour;
            // Only the two behaviour types the factory maps here are handled. Sub-tasks use the
            // current object's workflow, and related assets use AssetManagement.
            var ids = (subTasks?.SubTaskTokenIds ?? ((RelatedAssetsViewElementBehaviour)Behaviour).RelatedAssetTokenIds).ToList();
            var workflow = subTasks != null ? Context.GetWorkflowObject().GetWorkflow() : "AssetManagement";
            var objects = await Task.Run(() => ids.Select(id => Services.WorkflowObjectFactory.GetNewFromTokenId(id, workflow))
                .Where(o => o.GetToken() != null).ToList());
            // Children 0 and 1 are the title and text labels from TitledViewElement.CreateView;
            // everything after them is a row from the previous refresh.
            while (Stack.Children.Count > 2)
            {
                Stack.Children.RemoveAt(2);
            }
            foreach (var workflowObject in objects)
            {
                var token = workflowObject.GetToken();
                // The place falls back to CurrentPlace when it has no display name.
                var row = new Label { Text = $"{workflowObject.GetPrefix()}{workflowObject.GetRef()}: {token.DisplayName} ({token.CurrentPlaceDisplayName ?? token.CurrentPlace})" };
                row.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await TokenDetail.Open(Controller, workflowObject)) });
                Stack.Children.Add(row);
            }
        }
    }
}
