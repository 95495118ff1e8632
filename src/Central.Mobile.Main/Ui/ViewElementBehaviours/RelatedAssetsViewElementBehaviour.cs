/*
 * Collects the asset token ids from the task_related_asset rows of the current workflow object.
 * The element is shown only when at least one id was found.
 */
using System.Collections.Generic;
using Central.Mobile.Main.Webservices.Data;

namespace Central.Mobile.Main.Ui.ViewElementBehaviours
{
    public class RelatedAssetsViewElementBehaviour : ViewElementBehaviour
    {
        public List<int> RelatedAssetTokenIds { get; } = new List<int>();

        protected override void PreInitialise()
        {
            // The list is cleared first so that a repeated initialise rebuilds it instead of
            // adding the earlier rows a second time.
            RelatedAssetTokenIds.Clear();
            IDataSetMobile dataSet = Context.GetWorkflowObject().GetContentData();
            if (dataSet != null && dataSet.TableHasRows("task_related_asset"))
            {
                foreach (DataRowMobile row in dataSet["task_related_asset"].Rows)
                {
                    RelatedAssetTokenIds.Add((int) row["asset_token_id"]);
                }
            }
        }

        public override bool ShouldShow()
        {
            return RelatedAssetTokenIds.Count > 0;
        }

        public override bool HasClick()
        {
            return true;
        }
    }
}
