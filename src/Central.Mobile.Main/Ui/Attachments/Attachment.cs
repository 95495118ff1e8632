/*
 * Holds one attachment's name, data row, local and thumbnail file paths, and flags for thumbnail
 * loading and for being new. LockedType is static, so every attachment view shares one limit, and
 * LockedAttachmentType just returns it.
 */
using System.Collections.Generic;
using Central.Mobile.Main.Webservices.Data;

namespace Central.Mobile.Main.Ui.Attachments
{
    public class Attachment
    {
        // The attachment type that the attachment views are limited to (0: every type).
        public static int LockedType { get; set; }

        public string Name { get; set; }
        public DataRowMobile Row { get; set; }
        public string LocalLocation { get; set; }
        public string ThumbLocation { get; set; }
        public object ThumbLock { get; } = new object();
        public bool IsURL { get; set; }
        public bool LoadingThumb { get; set; }
        public bool LoadingOrHasLoadedThumb { get; set; }
        public List<int> Category { get; set; }
        public bool New { get; set; }

        public static int LockedAttachmentType()
        {
            return LockedType;
        }
    }
}
