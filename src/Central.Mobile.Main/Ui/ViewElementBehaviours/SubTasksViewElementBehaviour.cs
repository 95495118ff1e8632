/*
 * Lists the sub-task token ids of the current task and keeps only those owned as a person by the
 * logged-in user. The element is shown only when at least one remains.
 */
using System.Collections.Generic;
using Central.Mobile.Main.Webservices;
using Central.Mobile.Main.Webservices.Data;
using Central.Mobile.Main.Webservices.WorkflowEngine;

namespace Central.Mobile.Main.Ui.ViewElementBehaviours
{
    public class SubTasksViewElementBehaviour : ViewElementBehaviour
    {
        public List<int> SubTaskTokenIds { get; } = new List<int>();

        protected override void PreInitialise()
        {
            // The list is rebuilt from scratch on each initialise, so ids from an earlier pass are
            // never kept.
            SubTaskTokenIds.Clear();
            var dataSet = Context.GetWorkflowObject().GetContentData();
            if (dataSet != null && dataSet.TableHasRows("task_sub_task"))
            {
                foreach (DataRowMobile row in dataSet["task_sub_task"].Rows)
                {
                    SubTaskTokenIds.Add((int) row["sub_token_id"]);
                }

                // Filter out child tasks not assigned to user.

                var tokenResults = Services.WorkflowEngine.GetManyTokensByIds(SubTaskTokenIds.ToArray());
                // Any failure fetching the tokens empties the list, so the element is hidden
                // rather than showing unfiltered sub-tasks.
                if (tokenResults == null || tokenResults.HasErrors())
                {
                    Services.Log.Info(nameof(SubTasksViewElementBehaviour), "Error getting sub task tokens");
                    SubTaskTokenIds.Clear();
                    return;
                }

                foreach (var tokenMobile in tokenResults.GetValue())
                {
                    // Tokens with another ownership type, or owned by another person, are removed.
                    // For example, ids 5 and 6, where only 6 is the user's personal token, leave
                    // just 6.
                    if (tokenMobile.CurrentOwnershipType == TokenMobile.OwnershipType.Person &&
                        tokenMobile.Owner == Services.CentralInstance.LoggedInUser.Ref)
                    {
                        continue;
                    }

                    SubTaskTokenIds.Remove(tokenMobile.TokenId);
                }
            }
        }

        public override bool ShouldShow()
        {
            return SubTaskTokenIds.Count > 0;
        }

        public override bool HasClick()
        {
            return true;
        }
    }
}
