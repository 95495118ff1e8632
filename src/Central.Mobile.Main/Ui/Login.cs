/*
 * Signs a user in against a server. PerformLogin builds the base URL, points each web service at
 * it with trimmed credentials, authenticates with the workflow engine and loads group policy codes
 * for five workflows. Problems are collected as errors in a UiReturn instead of thrown, while
 * PerformLoginAsync runs PerformLogin off the calling thread and logs and rethrows any exception.
 * Only a login with no errors records server and protocol on the shared instance, persists the
 * username, server and an https choice, and updates Protocol.
 */
using System;
using System.Threading.Tasks;
using Central.Mobile.Main.Ui.Forms;
using Central.Mobile.Main.Ui.Toolkit;
using Central.Mobile.Main.Utilities;
using Central.Mobile.Main.Webservices;
using Central.Mobile.Main.Webservices.WorkflowEngine;

namespace Central.Mobile.Main.Ui
{
	public class Login
	{
		/// <summary>
		/// Keys under which a successful login saves its values through Services.Loader.
		/// </summary>
		public const string UI_LOGIN_SERVER = "UI_LOGIN_SERVER";
		public const string UI_LOGIN_USERNAME = "UI_LOGIN_USERNAME";
		public const string UI_LOGIN_CONNECTION_TYPE = "UI_LOGIN_CONNECTION_TYPE";
		

		/// <summary>
		/// Codes attached to authentication errors; the other login errors use code 0.
		/// </summary>
		public enum LoginErrorCode
		{
			AuthReturnedNull = 1,
			AuthIncorrectAccessRights = 2,
			AuthException = 3,
		}
		
		public string DeviceGUID { get; set; }
		public bool NewServer { get; set; } = true;

		/// <summary>
		/// The protocol used by the last successful login.
		/// </summary>
		public string Protocol { get; private set; }

		public async Task<UiReturn<UserMobile>> PerformLoginAsync(string protocol, string server,string user,string password)
		{
			try
			{
				return await Task.Run(() => PerformLogin(protocol, server, user, password));
			}
			catch (Exception ex)
			{
				Services.Log.Error("LoginViewController", "ERROR in PerformLoginAsync:" + ex);
				throw;
			}
		}

		public void SetSiteValues(string url, string user, string password, bool includeWorkflowEngine)
		{
			if (includeWorkflowEngine)
			{
				Services.WorkflowEngine.AuthenticationTokenValue = new AuthenticationTokenMobile();
				Services.WorkflowEngine.Url = url + "/CentralWFAdminSite/workflowengine/WorkflowEngineWS.asmx";
				Services.WorkflowEngine.AuthenticationTokenValue.UserName = user.Trim();
				Services.WorkflowEngine.AuthenticationTokenValue.Password = password.Trim();
				Services.WorkflowEngine.Connect();
			}

			Services.Log.Info("Login Page", "Authenticating ContentEngineWS");
			Services.ContentEngine.Url = url + "/CentralWFAdminSite/contentengine/ContentEngineWS.asmx";
			Services.ContentEngine.AuthenticationTokenValue.UserName = user.Trim();
			Services.ContentEngine.AuthenticationTokenValue.Password = password.Trim();
			Services.ContentEngine.Connect();
			Services.Log.Info("Login Page", "Done Authenticating ContentEngineWS");

			Services.Log.Info("Login Page", "Authenticating DataAccessWS");
			Services.DataAccess.Url = url + "/CentralPortal/WebServices/GeneralDataAccess.asmx";
			Services.DataAccess.AuthenticationTokenValue.UserName = user.Trim();
			Services.DataAccess.AuthenticationTokenValue.Password = password.Trim();
			Services.DataAccess.Connect();
			Services.Log.Info("Login Page", "Done Authenticating DataAccessWS");

			Services.Log.Info("Login Page", "Authenticating Misc Data");
			Services.MiscDataAccess.Url = url + "/CentralPortal/WebServices/MiscDataAccess.asmx";
			Services.MiscDataAccess.AuthenticationTokenValue.UserName = user.Trim();
			Services.MiscDataAccess.AuthenticationTokenValue.Password = password.Trim();

			Services.MiscDataAccess.Connect();
			Services.Log.Info("Login Page", "Authenticating CRM Data");
			Services.CrmDataAccess.Url = url + "/CentralPortal/WebServices/CrmDataAccess.asmx";
			Services.CrmDataAccess.AuthenticationTokenValue.UserName = user.Trim();
			Services.CrmDataAccess.AuthenticationTokenValue.Password = password.Trim();
			Services.CrmDataAccess.Connect();
		}

		/// <summary>
		/// Errors are added to retval rather than thrown, so all five workflows are tried and the
		/// caller checks the error count afterwards; on success the codes are stored under the
		/// workflow name.
		/// </summary>
		private void AddPoliciesForWorkflow(UserMobile user, string workflow, UiReturn<UserMobile> retval)
		{
			var enabledReturn = Services.CrmDataAccess.GetGroupPolicyCodesForUser(workflow, user.Ref);
			if (enabledReturn.HasErrors())
			{
				retval.AddError(0, "Connection Issue", "An error occurred when retrieving data from the server: " + enabledReturn.GetError());
			}
			else
			{
				user.EnabledPolicies[workflow] = enabledReturn.GetValue();
				foreach (var policy in user.EnabledPolicies[workflow])
				{
					Services.Log.Debug("Login", workflow + " policy " + policy + " enabled");
				}
			}
		}

		/// <summary>
		/// Starting point for the authentication for the application.
		/// </summary>
		/// <param name="server"></param>
		/// <param name="user"></param>
		/// <param name="password"></param>
		public UiReturn<UserMobile> PerformLogin(string protocol, string server, string user, string password)
		{
			var retval = new UiReturn<UserMobile>();

			Services.WorkflowEngine.AuthenticationTokenValue = new AuthenticationTokenMobile();
			Services.WorkflowEngine.DeviceGUID = DeviceGUID;
			string url = protocol + "://" + server.Trim();
			try
			{
				// A URL the setter rejects ends the login with a "Bad server URL" error.
				Services.WorkflowEngine.Url = url + "/CentralWFAdminSite/workflowengine/WorkflowEngineWS.asmx";
			}
			catch
			{
				retval.AddError(0, "Bad server URL", "The given server URL is not valid");
				return retval;
			}

			UserMobile ret;
			try
			{
				// Failures here are only logged and the login goes on.
				SetSiteValues(url, user, password, true);
			}
			catch (Exception ex)
			{
				Services.Log.Error("PerformLogin", "Error on SetSiteValues: " + ex);
			}

			// Credentials are set again on the current token so the empty check and Authenticate
			// see trimmed values even if SetSiteValues threw early.
			Services.WorkflowEngine.AuthenticationTokenValue.UserName = user.Trim();
			Services.WorkflowEngine.AuthenticationTokenValue.Password = password.Trim();

			// The check runs after trimming, so whitespace-only input counts as empty.
			if (Services.WorkflowEngine.AuthenticationTokenValue.UserName == "" || Services.WorkflowEngine.AuthenticationTokenValue.Password == "")
			{
				retval.AddError(0, "Incorrect Login Info", "You must enter a username and password");
				return retval;
			}

			// The shared instance receives the untrimmed user name and password.
			Services.CentralInstance.AdjustedAddress = url;
			Services.CentralInstance.Username = user;
			Services.CentralInstance.Password = password;

			Services.Log.Info("Login Page", "Login: username='" + Services.WorkflowEngine.AuthenticationTokenValue.UserName + "'");
			try
			{
				ret = Services.WorkflowEngine.Authenticate();
			}
			catch (Exception ex)
			{
				retval.AddError((int)LoginErrorCode.AuthException, "Failed to Authenticate", "An error occurred while authenticating with the server: " + ex.Message);
				return retval;
			}
			if (ret == null)
			{
				Services.Log.Warning("Login Page", "Failed");
				retval.AddError((int)LoginErrorCode.AuthReturnedNull, "Failed to Authenticate", "Please double check your Username and Password");
			}
			else if(!ret.AllowMobileAccess && !ret.AllowDesktopAccess)
			{
				Services.Log.Warning("Login Page", "Failed");
				retval.AddError((int)LoginErrorCode.AuthIncorrectAccessRights, "Failed to Authenticate", "Your account does not have the required access rights.");
			}
			// An account with neither mobile nor desktop access still has its policies loaded; its
			// access error then makes the method return at the error check without setting a
			// return value.
			if (ret != null)
			{
				ret.EnabledPolicies = new System.Collections.Generic.Dictionary<string, string[]>();
				AddPoliciesForWorkflow(ret, "Tasks", retval);
				AddPoliciesForWorkflow(ret, "GroupAdministration", retval);
				AddPoliciesForWorkflow(ret, "ContactManagement", retval);
				AddPoliciesForWorkflow(ret, "CompanyManagement", retval);
				AddPoliciesForWorkflow(ret, "AssetManagement", retval);

				if (retval.Errors.Count > 0)
				{
					return retval;
				}
			}

			// Otherwise authentication returned null, and the first error is logged before a null
			// value is returned.
			if (retval.Errors.Count == 0)
			{
				Services.CentralInstance.ServerAddress = server;
				Services.CentralInstance.Protocol = protocol;
				
				Services.Loader.SaveString(UI_LOGIN_USERNAME, user);
				Services.Loader.SaveString(UI_LOGIN_SERVER, server);
				// Only https is persisted as the connection type.
				if (protocol == "https")
				{
					Services.Loader.SaveString(UI_LOGIN_CONNECTION_TYPE, protocol);
				}

				// update the Login variables
				Protocol = protocol;
				
				// log when successful
				Services.Log.Event("Login", $"Login Successful. Server: {server}, Username: {user}, User Ref: {ret?.Ref ?? 0}");
			} else{
				Services.Log.Event("Login", "Login Failed: " + retval.Errors[0].ErrorMessage);
			}

			retval.SetReturnValue(ret);
			return retval;
		}
	}
}
