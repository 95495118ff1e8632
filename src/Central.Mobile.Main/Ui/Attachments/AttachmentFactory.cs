/*
 * Makes empty attachments; a subclass can override it to return a derived type.
 */
namespace Central.Mobile.Main.Ui.Attachments
{
    public class AttachmentFactory
    {
        public virtual Attachment GetNewAttachment()
        {
            return new Attachment();
        }
    }
}
