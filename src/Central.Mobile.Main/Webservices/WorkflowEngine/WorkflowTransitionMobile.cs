/*
 * An available transition returned by GetTransitions: display name, id, type, workflow and string
 * properties. Both constructors create Properties, and the capacity form presizes it. ToString
 * returns DisplayName, which is null if unset.
 */
using System.Collections.Generic;

namespace Central.Mobile.Main.Webservices.WorkflowEngine
{
    public class WorkflowTransitionMobile
    {
        public WorkflowTransitionMobile(int propertiesCount)
        {
            Properties = new Dictionary<string, string>(propertiesCount);
        }

        public WorkflowTransitionMobile()
        {
            Properties = new Dictionary<string, string>();
        }

		public string				DisplayName                 { get; set; }
		public string				Id                          { get; set; }
        public Dictionary<string, string> Properties { get; set; }
		public int					TransitionType				{ get; set; }
        public string				WorkflowId                  { get; set; }

		public override string ToString()
		{
			return DisplayName;
		}
    }
}
