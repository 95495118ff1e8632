/*
 * Holds the app's session state: credentials, server address, the logged-in user, workflow lists
 * and the navigation stack. It also tracks online status behind a lock. Going offline shows the
 * offline indicator and starts a background poll that sets the flag back online once the workflow
 * engine answers. Listeners learn of user changes through OnUserChanged.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using static Central.Mobile.Main.Database.DbClasses;
using Central.Mobile.Main.Webservices.WorkflowEngine;
using Newtonsoft.Json;

namespace Central.Mobile.Main
{
    public class CentralInstance
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Protocol { get; set; } = "https";
        public string ServerAddress { get; set; }
        public string AdjustedAddress { get; set; }
        public UserMobile LoggedInUser { get; set; }
        public WorkflowOrderOption CurrentSortOption { get; set; }
        public List<IWorkflowObject> WorkflowViewStack { get; set; } = new List<IWorkflowObject>();
		public WorkflowObjectGroup RefreshedList { get; set; }
		public WorkflowObjectGroup WorkflowList { get; set; }
        public int TokenIdToReopen { get; set; }

        public delegate void UserChangedHandler(UserMobile newUser);
        public event UserChangedHandler OnUserChanged;

        public void SetLoggedInUser(UserMobile user)
        {
            // The property is set before the event fires so that handlers reading LoggedInUser see
            // the new user.
            LoggedInUser = user;
            OnUserChanged?.Invoke(user);
        }

        //Offline indicator
        private bool _isOnline = true;
        /// <summary>
        /// Guards _isOnline, which the polling task reads on another thread and SetOnline writes.
        /// </summary>
        private object _isOnlineLock = new object();

        public bool IsOnline()
        {
            bool retVal = true;
            lock (_isOnlineLock)
            {
                retVal = _isOnline;
            }

            return retVal;
        }

        public void SetOnline(bool online)
        {
            // The indicator is touched only when the service container and the indicator exist;
            // the flag is updated either way.
            if (Services.Instance != null && Services.OfflineIndicator != null)
            {
                if (online)
                {
                    Services.OfflineIndicator.Hide();
                }
                else
                {
                    Services.OfflineIndicator.Show(true);
                }
            }

            lock (_isOnlineLock)
            {
                _isOnline = online;

                if (!online)
                {
                    // Polls every 3 seconds until something else sets the flag back online or a
                    // poll succeeds.
                    Task.Run(async () =>
                    {
                        try {
                            bool stop = false;
                            while (!stop)
                            {
                                await Task.Delay(3000);
                                if (IsOnline())
                                {
                                    stop = true;
                                    return;
                                }
                                else
                                {
                                    try
                                    {
                                        var retVal = Services.WorkflowEngine.PollForConnection();
                                        // A poll counts as reconnected when it reports no errors
                                        // or returns true. SetOnline(true) then hides the
                                        // indicator and the loop ends.
                                        if (!retVal.HasErrors() || retVal.GetValue())
                                        {
                                            SetOnline(true);
                                            stop = true;
                                            return;
                                        }
                                    }
                                    catch(Exception)
                                    {
                                        //Do nothing there; simply no need to spam another exception
                                    }
                                }
                            }
                        }
                        catch (Exception e) {
                            // A failure outside the poll call is logged and rethrown from the
                            // background task.
                            Services.Log.Error("LoginViewController", $"ERROR in {nameof(SetOnline)} lambda:{e}");
                            throw;
                        }
                    });
                }
            }
        }
    }
}
