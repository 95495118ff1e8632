/*
 * Clickable behaviour that always shows and collects the ids of survey response detail rows that
 * are tied to a task.
 */
using System.Collections.Generic;
using Central.Mobile.Main.Utilities;
using Central.Mobile.Main.Webservices.Data;

namespace Central.Mobile.Main.Ui.ViewElementBehaviours
{
    public class AssetInspectionHistoryViewElementBehaviour : ViewElementBehaviour
    {
        public List<long> InspectionDetailIds { get; } = new List<long>();

        protected override void PreInitialise()
        {
            // Runs through Initialise and adds ids only when the data source is a workflow object.
            // Only rows with task_token_id above 0 count, so rows with token ids 0 and 7 add just
            // the second row's id.
            if (GetDataSource() is IWorkflowObject wfo)
            {
                foreach (DataRowMobile response in wfo.GetContentData()["survey_response_detail"].Rows)
                {
                    if ((int)response["task_token_id"] > 0)
                    {
                        InspectionDetailIds.Add((long) response["id"]);
                    }
                }
            }
        }

        public override bool HasClick()
        {
            return true;
        }
        public override bool ShouldShow()
        {
            return true;
        }
    }
}
