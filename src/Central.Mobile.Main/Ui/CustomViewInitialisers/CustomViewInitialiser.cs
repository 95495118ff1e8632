/*
 * Base for entries that open custom views: each subclass supplies a title, a detail text, a
 * visibility test, setup and the view. CreateCustomViewFromName picks the subclass from a name.
 */
using System;
using Central.Mobile.Main.Ui.Attachments;
using Central.Mobile.Main.Ui.Checklists;

namespace Central.Mobile.Main.Ui.CustomViewInitialisers
{
    public abstract class CustomViewInitialiser
    {
        public abstract void Initialise(IWorkflowObject wfObject, IViewElementContext context);

        public abstract bool ShouldShow(IViewElementContext context);

        public abstract string GetTitleText();

        public abstract string GetDetailText(IWorkflowObject wfObject, IViewElementContext context);

        public abstract ICustomView GetCustomView();

        /// <summary>
        /// Matching ignores case, and null becomes empty. Any other name, including null, gives the
        /// attachments initialiser: "Work_Logs" gives work logs, while "photos" gives attachments.
        /// </summary>
        public static CustomViewInitialiser CreateCustomViewFromName(string name)
        {
            name = name == null ? string.Empty : name.ToLower();
            Services.Log.Info("CustomViewInitialiser", "CreateCustomViewFromName: " + name);

            switch (name)
            {
                case "checklists":

                    return new ChecklistsCustomViewInitialiser();

                case "work_logs":

                    return new WorkLogsCustomViewInitialiser();
                
                case "inspections":

                    return new InspectionsCustomViewInitialiser();

                default:

                    return new AttachmentCustomViewInitialiser();
            }
        }
    }
}
