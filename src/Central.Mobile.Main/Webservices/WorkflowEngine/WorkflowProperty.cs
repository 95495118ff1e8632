/*
 * A settable name/value pair that GetNewWorkflowProperty hands out; ToString renders it as
 * "name=value", with a null part shown as empty text.
 */
namespace Central.Mobile.Main.Webservices.WorkflowEngine
{
    public class WorkflowProperty : IWorkflowProperty
    {
        public WorkflowProperty(string name = null, string value = null)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }
        public string Value { get; set; }

        public override string ToString()
        {
            return Name + "=" + Value;
        }
    }
}
