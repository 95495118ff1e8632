using System.Threading.Tasks;
using Xamarin.Forms;

namespace Central.Mobile.Main.Forms
{
    // One work log, read-only: the custom_view rows of context "work_log_view" over the log (with its signature).
    public class WorkLogDetail : ViewElementsPage
    {
        public WorkLogDetail(IWorkflowObject task, string workLogId) : base(task)
        {
            Title = "Work Log";
            Content = new ScrollView { Content = ElementsLayout };
            Load(workLogId);
        }

        private async void Load(string workLogId)
        {
            var descriptors = await Task.Run(() => new ViewDescriptorSubcontextSource("work_log_view", WorkflowObject.GetWorkflow()).GetDescriptors());
            AddBehaviours(descriptors, new TaskWorkLogDataSource(WorkflowObject.GetTokenId(), workLogId));
            ShowViewElements();
        }
    }
}
