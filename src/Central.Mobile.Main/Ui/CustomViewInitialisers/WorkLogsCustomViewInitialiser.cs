/*
 * Work Logs entry, always shown and needing no setup, whose detail text is the number of work log
 * rows in the object's cached content data.
 */
using Central.Mobile.Main.Ui.Checklists;
using Central.Mobile.Main.Webservices.Data;

namespace Central.Mobile.Main.Ui.CustomViewInitialisers
{
    public class WorkLogsCustomViewInitialiser : CustomViewInitialiser
    {
        public override ICustomView GetCustomView()
        {
            return Services.CustomViewFactory.GetWorkLogsView();
        }

        public override string GetDetailText(IWorkflowObject wfObject, IViewElementContext context)
        {
            IDataSetMobile ds = wfObject.GetCachedContentData();
            // When TableHasRows reports no rows for task_work_log, "0" is returned without reading
            // the table.
            if (ds.TableHasRows("task_work_log"))
                return ds["task_work_log"].Rows.Count.ToString();
            else return "0";
        }

        public override string GetTitleText()
        {
            return "Work Logs";
        }

        public override void Initialise(IWorkflowObject wfObject, IViewElementContext context)
        { }

        public override bool ShouldShow(IViewElementContext context)
        {
            return true;
        }
    }
}
