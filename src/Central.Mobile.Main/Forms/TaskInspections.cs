using System.Collections.Generic;
using System.Threading.Tasks;
using Central.Mobile.Main.Ui;
using Central.Mobile.Main.Ui.Checklists;
using Central.Mobile.Main.Ui.Forms;

namespace Central.Mobile.Main.Forms
{
    // The inspections custom view: the asset inspections of the work log's task (its related assets whose type has an
    // inspection for the task's nature). A tapped inspection opens through AssetInspections.Messages.OpenInspection.
    public class TaskInspections : AssetInspections, ICustomView
    {
        private IViewElementContext _context;

        public TaskInspections()
        {
            Title = "Inspections";
        }

        public void SetWorkflowObject(IWorkflowObject workflowObj)
        {
        }

        public void SetViewContext(IViewElementContext viewContext)
        {
            _context = viewContext;
        }

        public IViewElementContext GetViewContext()
        {
            return _context;
        }

        public Task Initialise()
        {
            Inspections = (_context?.GetForm() as Worklog)?.Checklists.Inspections ?? new List<AssetInspection>();
            UpdateFilteredList(resetPage: true);
            return Task.CompletedTask;
        }
    }
}
