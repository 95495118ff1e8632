using Xamarin.Essentials;

namespace Central.Mobile.Main.Ui.Form_Actions
{
    // Chooses a photo from the phone's photos and adds it, under its own name, to the form's new attachments.
    public class MediaPickerChoosePhotoAction : ChoosePhotoAction
    {
        protected override async void Execute(IViewElementContext context)
        {
            await PhotoAttachments.Add(context, this, () => MediaPicker.PickPhotoAsync(new MediaPickerOptions { Title = GetDisplayText() }),
                photo => photo.FileName, AnalyticsEvent);
        }
    }
}
