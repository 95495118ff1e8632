using Central.Mobile.Main.Ui.Checklists;

namespace Central.Mobile.Main.Ui.CustomViewInitialisers
{
    // The custom views, each a page pushed over the one that opened it.
    public class PageCustomViewFactory : CustomViewFactory
    {
        public override ICustomView GetAttachmentView()
        {
            return null;
        }

        public override IChecklistCustomView GetChecklistView()
        {
            return null;
        }

        public override ICustomView GetWorkLogsView()
        {
            return null;
        }

        public override ICustomView GetInspectionsView()
        {
            return null;
        }
    }
}
