/*
 * Always-shown behaviour that counts a workflow's visible attachments, optionally limited to one
 * locked attachment type, and the new attachments listed in the context's persistent data.
 */
using System.Collections.Generic;
using Central.Mobile.Main.Ui.Attachments;
using Central.Mobile.Main.Utilities;
using Central.Mobile.Main.Webservices.Data;

namespace Central.Mobile.Main.Ui.ViewElementBehaviours
{
    public class AttachmentControlsViewElementBehaviour : ViewElementBehaviour
    {
        public override bool HasClick()
        {
            return false;
        }

        public override bool ShouldShow()
        {
            return true;
        }

        /// <summary>
        /// When the locked type is nonzero, only attachments whose id appears in attachment_type
        /// rows of that type are counted. When it is 0, every visible attachment counts.
        /// </summary>
        public int AttachmentsCount()
        {
            var dataSet = Context.GetWorkflowObject().GetAttachments();
            var attachmentIds = new List<int>();

            int lockedType = Attachment.LockedAttachmentType();
            if (lockedType != 0)
            {
                foreach (DataRowMobile row in dataSet["attachment_type"].Rows)
                {
                    if (lockedType == 0 || (int)row["type_id"] == lockedType)
                    {
                        attachmentIds.Add((int)row["attachment_id"]);
                    }
                }
            }

            int count = 0;
            foreach (DataRowMobile row in dataSet["attachment"].Rows)
            {
                // Rows with a null hidden value are excluded; only rows explicitly marked not
                // hidden are counted.
                if ((row["hidden"] != null) && (!(bool)row["hidden"]))
                {
                    // For example, with locked type 3 and attachment_type rows (10, 3) and (11,
                    // 5), only attachment 10 can count.
                    if (lockedType == 0 || attachmentIds.Contains((int)row["id"]))
                    {
                        count++;
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// The entry is a semicolon-separated list with empty entries skipped, so "a;b;" counts 2.
        /// A missing key gives 0.
        /// </summary>
        public int NewAttachmentsCount()
        {
            int newAttachmentsCount = 0;
            if (Context.GetPersistantData().ContainsKey("newAttachments"))
            {
                string[] newAttachments = Context.GetPersistantData()["newAttachments"].Split(new[]{";"}, System.StringSplitOptions.None);
                foreach (string newAttachment in newAttachments)
                {
                    if (newAttachment != "")
                    {
                        newAttachmentsCount++;
                    }
                }
            }

            return newAttachmentsCount;
        }
    }
}
