/*
 * Inspections entry with a fixed title, always shown and needing no setup; its detail is a
 * placeholder "-" rather than a count, and its view comes from the shared factory.
 */
namespace Central.Mobile.Main.Ui.CustomViewInitialisers
{
    public class InspectionsCustomViewInitialiser : CustomViewInitialiser
    {
        public override void Initialise(IWorkflowObject wfObject, IViewElementContext context)
        { }

        public override bool ShouldShow(IViewElementContext context)
        {
            return true;
        }

        public override string GetTitleText()
        {
            return "Inspections";
        }

        public override string GetDetailText(IWorkflowObject wfObject, IViewElementContext context)
        {
            return "-";
        }

        public override ICustomView GetCustomView()
        {
            return Services.CustomViewFactory.GetInspectionsView();
        }
    }
}
