/*
 * Shows the related search's detail text. A tap builds the list of related tokens off the UI
 * thread and asks the dashboard to open it as a worklist.
 */
using System.Threading.Tasks;
using Central.Mobile.Main.Forms;
using Central.Mobile.Main.Ui.ViewElementBehaviours;
using Xamarin.Forms;

namespace Central.Mobile.Main.Ui.ViewElements
{
    // RelatedSearch: how many tokens the related search finds; a tap lists them in a worklist.
    public class RelatedSearchViewElement : TitledViewElement<RelatedSearchViewElementBehaviour>
    {
        protected override void RefreshViews()
        {
            TitleLabel.Text = Descriptor.Name;
            // GetDetailText receives a callback that runs RefreshViews again on the main thread,
            // so the label can change after the behaviour has new text.
            TextLabel.Text = Behaviour.GetDetailText(() => Device.BeginInvokeOnMainThread(RefreshViews));
        }

        protected override async Task OnClick()
        {
            var from = Context.GetWorkflowObject();
            // Uses the current object's workflow and token id with the behaviour's search id and
            // sort settings; GetList runs on a worker thread.
            var group = await Task.Run(() => new RelatedWorkflowObjectGroupSource(from.GetWorkflow(), Behaviour.RelatedSearchId, from.GetTokenId(),
                Behaviour.SortColumn, Behaviour.SortOrder).GetList(null));
            MessagingCenter.Send(Dashboard.Messages.Sender, Dashboard.Messages.OpenWorklist,
                new Dashboard.WorklistArgs { WorkflowId = group.Workflow, WorkflowObjects = group });
        }
    }
}
