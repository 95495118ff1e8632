/*
 * Custom view that receives its workflow object and view element context through setters and
 * builds itself in the asynchronous Initialise.
 */
using System.Threading.Tasks;
using Central.Mobile.Main.Ui;

namespace Central.Mobile.Main
{
    public interface ICustomView
    {
        void SetWorkflowObject(IWorkflowObject workflowObj);
        void SetViewContext(IViewElementContext viewContext);
        IViewElementContext GetViewContext();

        Task Initialise();
    }
}
