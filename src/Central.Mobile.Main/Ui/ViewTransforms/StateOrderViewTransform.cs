/*
 * Looks up the sort order of a place id within the given object's workflow in the local
 * WorkflowPlaceSortOrder table. It returns null when no row matches or the query fails.
 */
using System;

namespace Central.Mobile.Main.Ui.ViewTransforms
{
    class StateOrderViewTransform : IViewTransform
    {
        public string GetTransformName()
        {
            return "stateorder";
        }
        public object ConvertTo(object input, IWorkflowObject wfObject)
        {
            using (var db = Services.Database.GetConnection())
            {
                var pidLower = input.ToString().ToLower();
                var widLower = wfObject.GetWorkflow().ToLower();
                // Both sides are lower-cased, so "Open" matches a stored "open".
                var sortOrders = db.Table<Database.DbClasses.WorkflowPlaceSortOrder>().Where(v => v.SortPlaceId.ToLower() == pidLower && v.SortWorkflow.ToLower() == widLower);
                Database.DbClasses.WorkflowPlaceSortOrder place = null;
                try
                {
                    // The query runs here. Any exception is swallowed and leaves place null.
                    place = sortOrders.FirstOrDefault();
                }
                catch (Exception) { }
                return place?.SortOrder;
            }
        }
        public bool EnforceStringReturn()
        {
            return false;
        }
    }
}
