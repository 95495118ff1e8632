/*
 * Holds the user name and password for the workflow engine client.
 */
namespace Central.Mobile.Main.Webservices.WorkflowEngine
{
    public class AuthenticationTokenMobile
    {
        public string UserName      { get; set; }
		public string Password      { get; set; }
    }
}
