/*
 * Static helpers for reading the local database. GetWorkflowPrefix looks up a workflow's prefix
 * row by its id and falls back to an empty string. GetDatabaseMinDate supplies a fixed earliest
 * date value.
 */
using System;
using static Central.Mobile.Main.Database.DbClasses;
using Central.Mobile.Main.Utilities;

namespace Central.Mobile.Main.Database
{
    public static class DbUtils
    {
        //////////////
        // GET data //
        //////////////
        public static string GetWorkflowPrefix(IDbConnection connection, string workflowId)
        {
            try
            {
                var wp = connection.Get<WorkflowPrefix>(workflowId);
                if (wp?.Prefix != null)
                {
                    return wp.Prefix;
                }
            }
            catch (Exception) { }

            return "";
        }

        public static DateTime GetDatabaseMinDate()
        {
            return new DateTime(1753, 1, 1, 1, 0, 0);
        }
    }
}
