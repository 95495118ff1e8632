/*
 * Builds a list of a task's work logs from the task's cached content data and pushes a
 * WorkLogDetail page when one is tapped. SetWorkflowObject must be called before Initialise, since
 * Initialise uses the task to load the data and to format times. Each log becomes one label: its
 * start time, its plain text and, when the log has a signature, who signed it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Central.Mobile.Main.Ui;
using Central.Mobile.Main.Webservices.Data;
using Xamarin.Forms;

namespace Central.Mobile.Main.Forms
{
    // The "work_logs" custom view: the task's work logs, latest first; a tap opens one read-only (WorkLogDetail).
    public class WorkLogs : ContentPage, ICustomView
    {
        private readonly StackLayout _rows = new StackLayout();
        private IWorkflowObject _task;
        private IViewElementContext _context;

        public WorkLogs()
        {
            Title = "Work Logs";
            Content = new ScrollView { Content = _rows };
        }

        public void SetWorkflowObject(IWorkflowObject workflowObj) => _task = workflowObj;

        public void SetViewContext(IViewElementContext viewContext) => _context = viewContext;

        public IViewElementContext GetViewContext() => _context;

        public async Task Initialise()
        {
            IsBusy = true;
            var data = await Task.Run(() => _task.GetCachedContentData());
            // A row whose start_time is not a DateTime sorts as null, which comes last in
            // descending order; a missing or empty table gives null.
            var logs = data != null && data.TableHasRows("task_work_log") ? data["task_work_log"].Rows.OrderByDescending(r => r["start_time"] as DateTime?).ToList() : null;
            foreach (var log in logs ?? Enumerable.Empty<DataRowMobile>())
            {
                var signedBy = string.IsNullOrEmpty(log["signature"] as string) ? "" : $" (signed by {log["signature_of"]})";
                var row = new Label { Text = $"{ViewTransformUtil.GetTransform("datetime").ConvertTo(log["start_time"], _task)}: {log["log_plain"]}{signedBy}" };
                var id = log["id"].ToString();
                row.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await Navigation.PushAsync(new WorkLogDetail(_task, id))) });
                _rows.Children.Add(row);
            }
            // This shows only when the table is missing or empty, since any rows give a non-null
            // list.
            if (logs == null)
            {
                _rows.Children.Add(new Label { Text = "No work logs" });
            }
            IsBusy = false;
        }
    }
}
