using System;
using System.IO;
using Xamarin.Essentials;

namespace Central.Mobile.Main.Ui.Form_Actions
{
    // Takes a photo with the camera and adds it to the form's new attachments.
    public class MediaPickerTakePhotoAction : TakePhotoAction
    {
        public override string AttachmentFileName()
        {
            return $"Photo_{DateTime.Now:yyyyMMdd_HHmmss}";
        }

        protected override async void Execute(IViewElementContext context)
        {
            await PhotoAttachments.Add(context, this, () => MediaPicker.CapturePhotoAsync(new MediaPickerOptions { Title = GetDisplayText() }),
                photo => AttachmentFileName() + Path.GetExtension(photo.FileName), AnalyticsEvent);
        }
    }
}
