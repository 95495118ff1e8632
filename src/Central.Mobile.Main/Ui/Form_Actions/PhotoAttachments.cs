/*
 * Runs the whole add-a-photo flow for both photo actions, which differ only in the pick delegate
 * and the name they pass. The picked photo is copied, thumbnailed off the UI thread, registered as
 * temp files, appended to the form's persistent data and reported to analytics, and only then is
 * the action completed. Any exception along the way is logged and shown to the user instead.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Central.Mobile.Main.Ui.Form_Actions
{
    // A photo from the camera or the photo picker as a new attachment of the form: copied to the temp file "<uploadId>--<name>"
    // with a JPEG thumbnail beside it, both registered with TempFileManager and listed in the context's newAttachments and
    // newAttachmentsThumb (";"-separated, in step); the form's action is then completed.
    public static class PhotoAttachments
    {
        public static async Task Add(IViewElementContext context, FormAction action, Func<Task<FileResult>> pick, Func<FileResult, string> name,
            Action<string, int> analytics)
        {
            string file = null;
            try
            {
                var photo = await pick();
                // A null result means the picker or camera was cancelled: nothing is written and
                // no alert is shown.
                if (photo == null)
                {
                    return;
                }
                var folder = Path.Combine(App.DataFolder, "temp");
                Directory.CreateDirectory(folder);
                // The unique id prefix keeps two photos with the same name from overwriting each
                // other.
                file = Path.Combine(folder, $"{Services.Util.GetUniqueId()}--{name(photo)}");
                // This strips the extension and adds a suffix: "x--IMG_1.png" gives
                // "x--IMG_1_thumb.jpg".
                var thumb = Path.ChangeExtension(file, null) + "_thumb.jpg";
                using (var source = await photo.OpenReadAsync())
                using (var target = File.Create(file))
                {
                    await source.CopyToAsync(target);
                }
                await Task.Run(() =>
                {
                    using (var image = SixLabors.ImageSharp.Image.Load(file))
                    {
                        // Max mode fits the image inside 200 by 200 and keeps its aspect ratio, so
                        // 4000 by 3000 becomes 200 by 150.
                        image.Mutate(i => i.Resize(new ResizeOptions { Size = new Size(200, 200), Mode = ResizeMode.Max }));
                        image.SaveAsJpeg(thumb);
                    }
                });
                using (var connection = Services.Database.GetConnection())
                {
                    TempFileManager.AddTempFile(connection, file, file);
                    TempFileManager.AddTempFile(connection, thumb, thumb);
                }
                var data = context.GetPersistantData();
                data["newAttachments"] = Join(data, "newAttachments", file);
                data["newAttachmentsThumb"] = Join(data, "newAttachmentsThumb", thumb);
                analytics(Path.GetFileName(file), (int)new FileInfo(file).Length);
                context.GetForm().FormActionCompleted(action);
            }
            catch (Exception e)
            {
                Services.Log.Error(nameof(PhotoAttachments), "Adding a photo failed: " + e);
                if (file != null && File.Exists(file))
                {
                    File.Delete(file);
                }
                await ((Page)context).DisplayAlert(action.GetDisplayText(), "The photo could not be added: " + (e is UnknownImageFormatException ? "it is not a picture." : e.Message), "OK");
            }
        }

        private static string Join(System.Collections.Generic.Dictionary<string, string> data, string key, string value)
        {
            // Appends with a ";" separator, or starts the list when the key is missing or empty:
            // "a.jpg" plus "b.jpg" gives "a.jpg;b.jpg".
            return data.TryGetValue(key, out var list) && !string.IsNullOrEmpty(list) ? list + ";" + value : value;
        }
    }
}
