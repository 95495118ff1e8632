/*
 * Outcome of a transition or AddToken: success, message, token and failed token ids.
 */
namespace Central.Mobile.Main.Webservices.WorkflowEngine
{
    public class WorkflowResponseMobile
    {
        public bool Succeeded		{ get; set; }
		public string StatusMessage	{ get; set; }
        public TokenMobile Token           { get; set; }
        public int[] FailedTokenIds { get; set; }
    }
}
