/*
 * Each call creates a new page, so no state set on one view, such as its workflow object or its
 * context, carries over to the next opening of the same view.
 */
using Central.Mobile.Main.Ui.Checklists;

namespace Central.Mobile.Main.Ui.CustomViewInitialisers
{
    // The custom views, each a page pushed over the one that opened it.
    public class PageCustomViewFactory : CustomViewFactory
    {
        public override ICustomView GetAttachmentView()
        {
            return new Main.Forms.Attachments();
        }

        public override IChecklistCustomView GetChecklistView()
        {
            return new Main.Forms.TaskChecklists();
        }

        public override ICustomView GetWorkLogsView()
        {
            return new Main.Forms.WorkLogs();
        }

        public override ICustomView GetInspectionsView()
        {
            return new Main.Forms.TaskInspections();
        }
    }
}
