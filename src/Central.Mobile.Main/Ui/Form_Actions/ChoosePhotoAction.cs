/*
 * Foreground action for adding an attachment from the camera roll. The class is abstract;
 * AnalyticsEvent reports a chosen file's size as a bucket.
 */
using System.Collections.Generic;
using Central.Mobile.Main.Utilities;

namespace Central.Mobile.Main.Ui.Form_Actions
{
    public abstract class ChoosePhotoAction : FormAction
    {
        public override bool IsBackgroundTask()
        {
            return false;
        }

        public override string GetDisplayText()
        {
            return "Add Attachment - Camera Roll";
        }

        public void AnalyticsEvent(string filename, int filesizeBytes)
        {
            double filesizeKb = filesizeBytes / 1024.0;
            string filesizeRange;

            // Lower bounds are inclusive, with KB taken as bytes/1024: 700000 bytes is about 683.6
            // KB, giving "500kb - 1mb", while 1048576 bytes is exactly 1024 KB, giving "1mb -
            // 2mb".
            if (filesizeKb < 100.0)
                filesizeRange = "< 100kb";
            else if (filesizeKb < 500.0)
                filesizeRange = "100kb - 500kb";
            else if (filesizeKb < 1024.0)
                filesizeRange = "500kb - 1mb";
            else if (filesizeKb < 2048.0)
                filesizeRange = "1mb - 2mb";
            else if (filesizeKb < 5120.0)
                filesizeRange = "2mb - 5mb";
            else if (filesizeKb < 10240.0)
                filesizeRange = "5mb - 10mb";
            else
                filesizeRange = ">= 10mb";

            Services.Log.Debug("ChoosePhotoAction", $"Post Analytics Event, name: \"{filename}\", size: {filesizeBytes} bytes / {filesizeBytes / 1024.0}kb, range: {filesizeRange}");

            // Only the size bucket goes to analytics; the file name appears just in the debug log.
            Services.Analytics.PostEvent(Analytics.Event.AddAttachmentChoosePhoto, new Dictionary<string, string>()
            {
                { "Size", filesizeRange }
            });
        }
    }
}
