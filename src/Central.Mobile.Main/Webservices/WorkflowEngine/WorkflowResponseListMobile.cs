/*
 * Wraps a list of untyped response objects in one array.
 */
namespace Central.Mobile.Main.Webservices.WorkflowEngine
{
    public class WorkflowResponseListMobile
    {
        public object[] ResponseList { get; set; }
    }
}
