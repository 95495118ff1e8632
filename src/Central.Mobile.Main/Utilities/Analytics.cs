/*
 * Sends usage events and handled errors to App Center. Each one carries a "Client" property built
 * from the configured client id and the logged-in user's name and ref. PostEvent turns an Event
 * member into a spaced event name and calls Analytics.TrackEvent. PostError also records the
 * origin, attaches a plain-text report from GetDetailsForCrash and writes the error to the local
 * log. GetDetailsForCrash builds that report from client, device id, optional ErrorReport device,
 * OS and stack details, and the log file content. Every member reads shared state from Services:
 * GlobalConfig, CentralInstance, WorkflowEngine and Log.
 */
using System;
using System.Collections.Generic;
using Central.Mobile.Main.Webservices.WorkflowEngine;
using System.Text.RegularExpressions;
using Microsoft.AppCenter.Analytics;
using System.Diagnostics;
using Microsoft.AppCenter.Crashes;

namespace Central.Mobile.Main.Utilities
{
    public class Analytics
    {
        /// <summary>
        /// Each member becomes an App Center event name through EventName, so renaming a member
        /// changes the name under which its events are reported.
        /// </summary>
        public enum Event
        {
            LogIn,
			Transition,
			AddBilling,
			AddAttachmentTakePhoto,
            AddAttachmentChoosePhoto,
            SaveWorkLog,
            AddToken
		}

        string EventName(Event e)
        {
            // A space is inserted before every capital letter except the first character:
            // AddAttachmentTakePhoto becomes "Add Attachment Take Photo" and LogIn becomes "Log
            // In".
            return Regex.Replace(e.ToString(), "(?!^)([A-Z])", " $1");
        }

        private string DeviceIDString()
        {
            // Any exception while reading the engine's device properties returns null, and
            // GetDetailsForCrash then leaves the device line out of the report.
            try
            {
                return Services.WorkflowEngine.DeviceId + " (" + Services.WorkflowEngine.DeviceGUID + ")";
            }
            catch (Exception)
            {
                return null;
            }            
        }

        public void PostEvent(Event e, Dictionary<string, string> properties)
        {
            // LogIn events are sent with the caller's properties untouched. Every other event
            // writes a "Client" entry into the caller's dictionary, so properties must be non-null
            // for them.
            if (e != Event.LogIn)
            {
                string clientId = string.Empty;
                if (Services.GlobalConfig.ContainsKey("application.clientId"))
                    clientId = Services.GlobalConfig["application.clientId"];
                if (Services.CentralInstance.LoggedInUser != null)
                {
                    UserMobile user = Services.CentralInstance.LoggedInUser;
                    // The separator is added only when a client id was found: clientId "abc" with
                    // user Ann Lee, ref 7, gives "abc - Ann Lee (7)"; with no client id the result
                    // is "Ann Lee (7)".
                    if (clientId != string.Empty)
                        clientId += " - ";
                    clientId += $"{user.FirstName} {user.SurName} ({user.Ref})";
                }
                properties["Client"] = clientId;
            }
            Microsoft.AppCenter.Analytics.Analytics.TrackEvent(EventName(e), properties);
        }

        public void PostError(Exception exception, string origin, Dictionary<string, string> properties = null)
        {
            // user gets an error so log into App Center and send debug info 
            
            if (properties == null)
                properties = new Dictionary<string, string>();
            
            // The client id falls back in order: configured application.clientId, then the
            // workflow engine Url, then "Unknown".
            string clientId = "Unknown";
            if (Services.GlobalConfig?.ContainsKey("application.clientId") == true)
                clientId = Services.GlobalConfig["application.clientId"];
            else if (!string.IsNullOrEmpty(Services.WorkflowEngine.Url))
                clientId = Services.WorkflowEngine.Url;

            if (Services.CentralInstance.LoggedInUser != null)
            {
                UserMobile user = Services.CentralInstance.LoggedInUser;
                if (clientId != string.Empty)
                    clientId += " - ";
                clientId += $"{user.FirstName} {user.SurName} ({user.Ref})";
            }
            properties["Client"] = clientId;
            properties["Origin"] = origin;

            // The attachment is built with a null report, so it holds only the client, device id
            // and log sections. Demystify gives a more readable stack trace for the tracked
            // exception.
            Crashes.TrackError(exception.Demystify(),
                               properties,
                               ErrorAttachmentLog.AttachmentWithText(GetDetailsForCrash(null), "details.txt"));
            Services.Log.Error(origin, "Sent error: "+exception);
        }

        private string WorkflowObjectStack()
        {
            string result = string.Empty;
            try
            {
                int i = 0;
                // Each workflow object on the view stack adds a line "n: Ref: <prefix><ref>,
                // TokenID: <id>", numbered from 0 in enumeration order. Any exception replaces the
                // whole result with an error message.
                foreach (IWorkflowObject item in Services.CentralInstance.WorkflowViewStack)
                {
                    result += $"{i++}: Ref: {item.GetPrefix()}{item.GetRef()}, " +
                        $"TokenID: {item.GetTokenId()}\n";
                }
            }
            catch (Exception e)
            {
                return "Unable to retrieve stack: " + e;
            }

            return result;
        }

        /// <summary>
        /// A null report, as passed by PostError, skips the device, OS and exception sections.
        /// GlobalConfig, CentralInstance and Log are each null-checked here, so this method can run
        /// when they are not set.
        /// </summary>
        public string GetDetailsForCrash(ErrorReport report)
        {
            string clientId = string.Empty;
            if (Services.GlobalConfig != null && Services.GlobalConfig.ContainsKey("application.clientId"))
                clientId = Services.GlobalConfig["application.clientId"];
            if (Services.CentralInstance != null && Services.CentralInstance.LoggedInUser != null)
            {
                UserMobile user = Services.CentralInstance.LoggedInUser;
                if (clientId != string.Empty)
                    clientId += " - ";
                clientId += $"{user.FirstName} {user.SurName} ({user.Ref})";
            }
            string body = "Client: " + clientId + "\n\n";
            string deviceInfo = DeviceIDString();
            if (deviceInfo != null)
                body += "Device ID: " + deviceInfo + "\n\n";
            if (report != null)
            {
                body += "Device Details:" +
                    "\nOEM: " + report.Device.OemName +
                    "\nModel: " + report.Device.Model +
                    "\nScreen Size: " + report.Device.ScreenSize +
                    "\n\n";
                body += "OS: " + report.Device.OsName +
                    "\nOS Version: " + report.Device.OsVersion +
                    "\n" + $"OS Build: {report.Device.OsBuild}\nOS API Level: {report.Device.OsApiLevel}" +
                    "\n\n";
                if (report.StackTrace != null)
                    body += "Exception:" +
                    "\n" + report.StackTrace +
                    "\n\n";
            }

            if (Services.Log != null)
                body += "Log Messages:" +
                    "\n" + Services.Log.GetLogFileContent(true) +
                    "\n\n";

            return body;
        }

        public void TestCrash()
        {
        }
    }
}
