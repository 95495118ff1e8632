// Stand-in for Microsoft.AppCenter (+ .Analytics, .Crashes): nothing leaves the machine; events and errors go to stderr.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        /// <summary>
        /// Empty body: unlike App Center, nothing is started and the secret is unused.
        /// </summary>
        public static void Start(string appSecret, params Type[] services)
        {
        }
    }

    public class Device
    {
        public string Model { get; set; }
        public string OemName { get; set; }
        public string OsName { get; set; }
        public string OsVersion { get; set; }
        public string OsBuild { get; set; }
        public int? OsApiLevel { get; set; }
        public string ScreenSize { get; set; }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            Console.Error.WriteLine("[analytics] " + name + (properties == null ? "" : " " + string.Join(", ", properties.Select(p => p.Key + "=" + p.Value))));
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
        public static void TrackError(Exception exception, IDictionary<string, string> properties = null, params ErrorAttachmentLog[] attachments)
        {
            // Properties and attachments are dropped; only the exception text reaches stderr.
            Console.Error.WriteLine("[error] " + exception);
        }
    }

    public class ErrorAttachmentLog
    {
        public string Text { get; private set; }
        public string FileName { get; private set; }
        public static ErrorAttachmentLog AttachmentWithText(string text, string fileName) => new ErrorAttachmentLog { Text = text, FileName = fileName };
    }

    public class ErrorReport
    {
        public string Id { get; set; }
        public Device Device { get; set; }
        public string StackTrace { get; set; }
    }
}
