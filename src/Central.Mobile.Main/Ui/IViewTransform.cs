/*
 * Named value converter that receives the workflow object as context and can require a string
 * result.
 */
namespace Central.Mobile.Main.Ui
{
    public interface IViewTransform
    {
        string GetTransformName();
        object ConvertTo(object input, IWorkflowObject wfObject);
        bool EnforceStringReturn();
    }
}
