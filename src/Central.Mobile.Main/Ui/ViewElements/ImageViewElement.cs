/*
 * Shows one image from the local database under its title and text: each refresh looks up the row
 * with the behaviour's ImageId, then shows that row's name, filename and decoded base64 data.
 */
using System;
using System.IO;
using Central.Mobile.Main.Ui.ViewElementBehaviours;
using Xamarin.Forms;
using static Central.Mobile.Main.Database.DbClasses;

namespace Central.Mobile.Main.Ui.ViewElements
{
    // Image: a picture from the local central_images table, with its name.
    public class ImageViewElement : TitledViewElement<ImageViewElementBehaviour>
    {
        private readonly Image _image = new Image { Aspect = Aspect.AspectFit };

        protected override View CreateView()
        {
            // Added before base.CreateView, which inserts the title and text at positions 0 and 1,
            // so the picture ends up below them.
            Stack.Children.Add(_image);
            return base.CreateView();
        }

        protected override void RefreshViews()
        {
            var id = Behaviour.ImageId;
            CentralImages image;
            using (var connection = Services.Database.GetConnection())
            {
                // FirstOrDefault gives null when no row matches, which shows "(no image)" and
                // clears the picture.
                image = connection.Table<CentralImages>().Where(i => i.Id == id).FirstOrDefault();
            }
            TitleLabel.Text = Descriptor.Name;
            TextLabel.Text = image == null ? "(no image)" : $"{image.Name} ({image.Filename})";
            _image.Source = image == null ? null : ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(image.ImageData)));
        }
    }
}
