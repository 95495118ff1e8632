/*
 * Shows the token's existing attachment count, read off the UI thread, beside the behaviour's
 * count of attachments added on this form.
 */
using System.Threading.Tasks;
using Central.Mobile.Main.Ui.ViewElementBehaviours;
using Xamarin.Forms;

namespace Central.Mobile.Main.Ui.ViewElements
{
    // AttachmentControls: how many attachments the token has (counted in the background) and how many the form adds.
    public class AttachmentControlsViewElement : TitledViewElement<AttachmentControlsViewElementBehaviour>
    {
        /// <summary>
        /// Set on the first refresh and never reset, so the stored count is read once. Its
        /// continuation reruns RefreshViews on the main thread, where the finished task shows its
        /// number, or "?" if the count threw.
        /// </summary>
        private Task<int> _count;

        protected override void RefreshViews()
        {
            if (_count == null)
            {
                _count = Task.Run(() => Behaviour.AttachmentsCount());
                _count.ContinueWith(t => Device.BeginInvokeOnMainThread(RefreshViews));
            }
            TitleLabel.Text = Descriptor.Name;
            var count = _count.Status == TaskStatus.RanToCompletion ? _count.Result.ToString() : _count.IsFaulted ? "?" : "...";
            TextLabel.Text = $"{count} attached, {Behaviour.NewAttachmentsCount()} new";
        }
    }
}
