/*
 * Supplies the Attachments entry of a view: a fixed title and a detail text giving how many
 * visible attachments a workflow object has, plus new ones not yet saved. The attachment data set
 * comes from the object's cache, or is downloaded once and cached on it. When a locked attachment
 * type is set, only attachments of that type are counted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Central.Mobile.Main.Ui.Attachments;
using Central.Mobile.Main.Webservices.Data;

namespace Central.Mobile.Main.Ui.CustomViewInitialisers
{
    public class AttachmentCustomViewInitialiser : CustomViewInitialiser
    {
        public override string GetTitleText()
        {
            return "Attachments";
        }
        
        public override void Initialise(IWorkflowObject wfObject, IViewElementContext context)
        { }

        public override bool ShouldShow(IViewElementContext context)
        {
            return true;
        }

        public override string GetDetailText(IWorkflowObject wfObject, IViewElementContext context)
        {
            IDataSetMobile ds = wfObject.GetAttachments();

            // Download only when nothing is cached. A successful result is stored on the object so
            // later calls skip the download; a failure is logged and leaves ds null.
            if (ds == null)
            {
                var attachmentContent = Services.DataAccess.GetAttachments(wfObject.GetTokenId(), wfObject.GetWorkflow(), true, false);

                if (attachmentContent.HasErrors())
                {
                    Services.Log.Info("AttachmentCustomViewInitialiser", "Can't download attachment data.");
                }
                else
                {
                    ds = attachmentContent.GetValue();
                    wfObject.SetAttachments(ds);
                }
            }

            if (ds == null)
                return "Error while downloading.";

            List<int> attTypes = new List<int>();

            //  Check if the attachment type is selected. If so, only
            //  count attachments with the selected type.
            int attType = Attachment.LockedAttachmentType();

            // A non-zero locked type collects the ids of attachments linked to that type; 0 means
            // attachments of every type count.
            if (attType != 0)
            {
                DataTableMobile typeTbl = ds["attachment_type"];

                foreach (DataRowMobile typeRow in typeTbl.Rows)
                    if (attType == 0 || (int)typeRow["type_id"] == attType)
                        attTypes.Add((int)typeRow["attachment_id"]);
            }

            int nAttachments = 0;

            //  Count the attachments.
            DataTableMobile attTbl = ds["attachment"];

            // Rows whose hidden value is null are skipped along with hidden ones.
            foreach (DataRowMobile ar in attTbl.Rows)
                if (ar["hidden"] != null && ((bool)ar["hidden"] == false))
                    if (attType == 0 || attTypes.Contains((int)ar["id"]))
                        nAttachments++;

            //  Add in the count of new attachments.
            if (context.GetPersistantData().ContainsKey("newAttachments"))
            {
                // New attachments are kept as a ;-separated string and empty pieces are ignored,
                // so "a;b;" adds 2; with 3 visible stored attachments the result is "5".
                string[] newAtts = context.GetPersistantData()["newAttachments"].Split(new string[] { ";" }, StringSplitOptions.None);

                foreach (string s in newAtts)
                    if (s != "")
                        nAttachments++;
            }
            
            return nAttachments.ToString();
        }

        public override ICustomView GetCustomView()
        {
            return Services.CustomViewFactory.GetAttachmentView();
        }
    }
}
