/*
 * Abstract source of the views that each custom view initialiser returns through
 * Services.CustomViewFactory; checklist views use their own interface.
 */
using Central.Mobile.Main.Ui.Checklists;

namespace Central.Mobile.Main.Ui.CustomViewInitialisers
{
    public abstract class CustomViewFactory
    {
        public abstract ICustomView GetAttachmentView();

        public abstract IChecklistCustomView GetChecklistView();

        public abstract ICustomView GetWorkLogsView();
        
        public abstract ICustomView GetInspectionsView();
    }
}
