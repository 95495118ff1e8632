/*
 * A login page that takes a server, username and password, or unlocks a saved password with
 * biometrics, and then runs the full sign-in sequence. A tap on the login button, the password
 * entry's Completed event, or Setup (when a valid saved password exists) all start
 * LoginButton_Clicked. That method fetches the password, logs in through DoLogin (which retries
 * once with the other protocol), then runs VersionCheck, DoDatabaseSync and CheckLocationAccess in
 * that order. On success it stores the user and broadcasts Messages.LoginSuccessful. The handlers
 * share the flags _allowFingerprintLogin, _fingerprintLoginAvailable, IsLoading and
 * _previousServer, and a one-shot timer re-checks for a saved password after username edits and
 * after each attempt. Control changes are posted to the main thread because the work runs on
 * background threads.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Input;
using Microsoft.AppCenter.Crashes;
using Plugin.Fingerprint;
using Plugin.Fingerprint.Abstractions;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Central.Mobile.Main.Database;
using static Central.Mobile.Main.Database.DbClasses;
using Central.Mobile.Main.Ui;
using Central.Mobile.Main.Ui.Toolkit;
using Central.Mobile.Main.Utilities;
using Central.Mobile.Main.Webservices.WorkflowEngine;

namespace Central.Mobile.Main.Forms
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class Login : ContentPage, INotifyPropertyChanged
	{
		/// <summary>
		/// Backing field for IsLoading. The setter raises PropertyChanged so bindings refresh, and
		/// the tap command reads the value to skip a new attempt while one is loading.
		/// </summary>
		private bool _isLoading;
		public bool IsLoading
		{
			get { return _isLoading; }
			set { _isLoading = value; RaisePropertyChanged(nameof(IsLoading)); }
		}

		/// <summary>
		/// Compared with the stored LAST_VERSION to decide whether to delete the local database,
		/// and passed as a string to the database sync.
		/// </summary>
		private int _versionCode;

		/// <summary>
		/// Each read builds a new Command that opens the EULA page in the system browser.
		/// </summary>
		public ICommand ViewEULA {
			get {
				return new Command(() => {
					Device.OpenUri(new Uri("http://download.vendor.example/EULA.html"));
				});
			}
		}

		public ICommand ViewHelp {
			get {
				return new Command(() => {
					Device.OpenUri(new Uri("http://help.vendor.example/doku.php?id=mobile:overview"));
				});
			}
		}

		/// <summary>
		/// True only while a saved password that has not expired exists for the current server and
		/// username. Username edits, a failed login and an expired saved password clear it.
		/// </summary>
		private bool _allowFingerprintLogin;
		/// <summary>
		/// Set once in Setup from the biometric plugin, and read by UpdateLoginButton and the timer
		/// handler.
		/// </summary>
		private bool _fingerprintLoginAvailable = false;

		/// <summary>
		/// Message names for MessagingCenter, plus the one object used as the sender when login
		/// success is broadcast.
		/// </summary>
		public static class Messages
		{
			public const string LoginSuccessful = "LoginSuccessful";
			public const string OpenStore = "OpenStore";

			public static object Sender { get; } = new object();
		}

		/// <summary>
		/// Server of the last successful login on this page. Any other server sets NewServer on the
		/// login service, and the database sync receives that flag too. Because the field starts
		/// empty, the first login always counts as a new server.
		/// </summary>
		private string _previousServer = "";
        private string _versionName = "0.0.0";

        public Login()
        {
            InitializeComponent();
			BindingContext = this;

			// A tap gesture starts login rather than a Clicked event, and it does nothing while
			// IsLoading is true.
			LoginButton.GestureRecognizers.Add(new TapGestureRecognizer()
			{
				Command = new Command(async () => {
					if (!IsLoading) {
						// LoginButton_Clicked is async void, so Task.Run takes it as an Action.
						// The awaited task completes when the method reaches its first await, not
						// when login finishes.
						await Task.Run(LoginButton_Clicked);
					}
				})
			});

			// AutoReset false makes the timer fire once per Start, 500 ms later. Elapsed is raised
			// on a thread-pool thread.
			_savedPasswordCheck = new System.Timers.Timer()
			{
				AutoReset = false,
				Interval = 500
			};
			_savedPasswordCheck.Elapsed += _savedPasswordCheck_Elapsed;
		}

		/// <summary>
		/// Fills the entries and version fields, then checks biometrics with .Result, which blocks
		/// the caller until the plugin answers. If a saved password is still valid for this server
		/// and username, login starts at once. With an empty password entry, that attempt goes
		/// straight to the biometric prompt.
		/// </summary>
		public void Setup(string appVersionName, int appVersionCode, string server, string username, string password)
        {
            ServerEntry.Text = server;
            UsernameEntry.Text = username;
            PasswordEntry.Text = password;
            _versionName = appVersionName;
            _versionCode = appVersionCode;

            VersionLabel.Text = "Torretor Mobile v" + appVersionName;

            _fingerprintLoginAvailable = CrossFingerprint.Current.IsAvailableAsync().Result;
            if (_fingerprintLoginAvailable)
			{
				var password2 = Services.Util.GetSavedPassword(ServerEntry.Text, UsernameEntry.Text);
				if (password2 == null || password2.Expiry < DateTime.UtcNow)
				{
                    _allowFingerprintLogin = false;
				}
				else
				{
                    _allowFingerprintLogin = true;
                    UpdateLoginButton();
                    LoginButton_Clicked();
                }
			}
        }

		public void SetPadding(double top, double bottom)
        {
            MainLayout.Padding = new Thickness(0, top, 0, bottom);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void RaisePropertyChanged(string propName)
        {
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
		}

        private void UpdateLoginButton()
        {
			// Computed before the main-thread post, so it reflects the entry text at call time.
			var fingerprintLogin = _fingerprintLoginAvailable && _allowFingerprintLogin && string.IsNullOrEmpty(PasswordEntry.Text);
			Device.BeginInvokeOnMainThread(() =>
			{
				// The button is enabled either for the biometric path or when all three fields are
				// filled. Example: server and username set, password empty and no valid saved
				// password gives a disabled, gray button.
				LoginButton.IsEnabled = fingerprintLogin || (!string.IsNullOrEmpty(ServerEntry.Text) && !string.IsNullOrEmpty(UsernameEntry.Text) && !string.IsNullOrEmpty(PasswordEntry.Text));
				LoginButton.BackgroundColor = LoginButton.IsEnabled ? Color.Accent : Color.Gray;

				FingerprintIcon.IsVisible = fingerprintLogin;
			});
		}

        /// <summary>
        /// Compares major.minor.patch numerically. The required version may have one to three
        /// parts, padded with 0, but the current version must have at least three. Example:
        /// "2.10.0" against "2.9" gives {2,10,0} and {2,9,0}; majors tie and 10 &gt; 9, so true.
        /// </summary>
        private bool VersionMeetsRequired(string current, string required)
		{
			var cA = current.Split('.');
			var rA = required.Split('.');

			try
			{
				var cV = new int[] { Convert.ToInt32(cA[0]), Convert.ToInt32(cA[1]), Convert.ToInt32(cA[2])};
				var rV = new int[] { Convert.ToInt32(rA[0]), rA.Length > 1 ? Convert.ToInt32(rA[1]) : 0, rA.Length > 2 ? Convert.ToInt32(rA[2]) : 0};

				if (cV[0] < rV[0])
				{
					return false;
				}
				else if (cV[0] > rV[0])
				{
					return true;
				}
				else
				{
					if (cV[1] < rV[1])
					{
						return false;
					}
					else if (cV[1] > rV[1])
					{
						return true;
					}
					else
					{
						return cV[2] >= rV[2];
					}
				}
			}
			catch (Exception)
			{
				// A non-numeric part or too few current parts lands here and falls back to a
				// culture-sensitive string comparison. Example: "2.10" against "2.9" compares '1'
				// with '9' and returns false.
				return current.CompareTo(required) >= 0;
			}
		}

		/// <summary>
		/// Reads the platform's required-version property. A null or empty value passes. An
		/// outdated app returns false at once, and the store prompt shows later without being
		/// awaited.
		/// </summary>
		private bool VersionCheck()
		{
			string versionKey = string.Empty;
			string storeName = "Store";
			string storeURI = string.Empty;
			switch (Device.RuntimePlatform)
			{
				case Device.iOS:
					versionKey = "ios.currentUIVersion";
					storeName = "App Store";
					storeURI = "https://itunes.apple.com/app/id000000000";
					break;
				case Device.Android:
					versionKey = "android.currentUIVersion";
					storeName = "Play Store";
					storeURI = "market://details?id=com.example.mobile";
					break;
			}

			var requiredVersion = Services.WorkflowEngine.GetGlobalProperty(versionKey).GetValue() ?? "";
			if (!string.IsNullOrEmpty(requiredVersion) && !VersionMeetsRequired(_versionName, requiredVersion))
			{
				Services.Log.Error("Login", "App version " + _versionName + " out of date, " + requiredVersion + " required");

				// The alert is queued on the main thread, so this method has already returned
				// false before the user answers.
				Device.BeginInvokeOnMainThread(async () =>
				{
					if(await DisplayAlert("Version Out of Date", "A newer version of Torretor Mobile is required to connect to this server. Click OK to open the " + storeName + " to install the latest version.", "OK", "Cancel"))
					{
						Device.OpenUri(new Uri(storeURI));
					}
				});

				return false;
			}
			return true;
		}

		/// <summary>
		/// Sends a failed LogIn analytics event carrying the error name and message, the server,
		/// the username and the device GUID.
		/// </summary>
		private void PostLoginFailure(UiErrorValue error, string serverUrl, string username)
		{
			Services.Analytics.PostEvent(Analytics.Event.LogIn, new System.Collections.Generic.Dictionary<string, string>
			{
				{ "Outcome", "Failed: " + error.ErrorName },
				{ "Server", serverUrl },
				{ "Username", username },
				{ "Error", error.ErrorMessage },
				{ "DeviceGUID", Services.DeviceInfo.GetDeviceGUID() }
			});
		}

		private void ShowError(UiErrorValue error)
		{
			Device.BeginInvokeOnMainThread(()=>
			{
				ErrorBox.IsVisible = true;
				ErrorTitleLabel.Text = error.ErrorName;
				ErrorDescLabel.Text = error.ErrorMessage;
			});
		}

		/// <summary>
		/// Takes the protocol from the stored UI_LOGIN_CONNECTION_TYPE setting, defaulting to
		/// "https". On any error it clears IsLoading, shows the error, posts analytics and returns
		/// null. Only success updates _previousServer.
		/// </summary>
		private async Task<UserMobile> DoLogin(Ui.Login loginService, string server, string username, string password)
		{
			string protocol = Services.Loader.GetString("https", "UI_LOGIN_CONNECTION_TYPE");

			Services.Log.Info("Login", "Finished setup. Awaiting login...");
			UiReturn<UserMobile> result = await loginService.PerformLoginAsync(protocol, server, username, password);
			Services.Log.Info("Login", "Finished setup. Done login...");

			// Retries once with the other protocol when there is no result or when the first error
			// is AuthException. A failure with an empty error list is not retried.
			if (result == null || (!result.Success && (result.Errors.Count > 0 && result.Errors[0].ErrorCode == (int)Ui.Login.LoginErrorCode.AuthException)))
			{
				switch (protocol)
				{
					case "https":
						protocol = "http";
						break;
					case "http":
						protocol = "https";
						break;
				}
				Services.Log.Info("Login", "Finished setup. Awaiting login...");
				result = await loginService.PerformLoginAsync(protocol, server, username, password);
				Services.Log.Info("Login", "Finished setup. Done login...");
			}

			// The retry can also return null, so a generic error is added to send it down the
			// failure path below.
			if (result == null)
			{
				result = new UiReturn<UserMobile>();
				result.AddError(0, "Cannot login", "Please try again later");
			}

			UiErrorValue error = result.GetFirstError();
			if (error != null)
			{
				IsLoading = false;
				ShowError(error);
				PostLoginFailure(error, server, username);
				return null;
			}
			_previousServer = server;

			// Only https is persisted, so a login that succeeded over http leaves the stored
			// preference unchanged.
			if (protocol == "https")
			{
				Services.Loader.SaveString("UI_LOGIN_CONNECTION_TYPE", protocol);
			}

			return result.GetReturnValue();
		}

		/// <summary>
		/// Returns false after showing and reporting the first sync error. NewServer tells the sync
		/// whether the server changed since the last successful login.
		/// </summary>
		private async Task<bool> DoDatabaseSync(Ui.Login loginService, string server, string username, string versionNumber)
		{
			UiErrorValue error = (await Services.Database.PerformDatabaseSyncAsync(versionNumber, loginService.NewServer)).GetFirstError();
			if (error != null)
			{
				IsLoading = false;
				ShowError(error);
				PostLoginFailure(error, server, username);
				return false;
			}

			return true;
		}

		/// <summary>
		/// The permission request runs on the main thread. A grant returns true. A refusal, or the
		/// feature and permission exceptions, return !enforceAccess, so unenforced access never
		/// blocks login. Any other exception is logged and treated as granted.
		/// </summary>
		private async Task<bool> CheckLocationAccess(bool enforceAccess)
		{
			try
			{
				bool granted = false;
				await Services.Util.BeginInvokeOnMainThreadAsync(async () =>
				{
					if (await Permissions.RequestAsync<Permissions.LocationWhenInUse>() == PermissionStatus.Granted)
					{
						granted = true;
					}
				});

				if (!granted)
				{
					return !enforceAccess;
				}
			}
			catch (FeatureNotEnabledException)
			{
				Services.Log.Info("Location", "Unable to get current location - feature not enabled on device");
				return !enforceAccess;
			}
			catch (PermissionException e)
			{
				Services.Log.Info("Location", "Unable to get current location - no permission: " + e.Message);
				return !enforceAccess;
			}
			catch(Exception e)
			{
				Services.Log.Error("Login", "Error getting location: " + e);
			}
			return true;
		}

		/// <summary>
		/// Shows the biometric prompt on the main thread. It returns the saved password, or an
		/// empty string when biometrics are unavailable, authentication fails, nothing is saved or
		/// the saved password has expired.
		/// </summary>
		private async Task<string> FillSavedPassword()
		{
			if (!await CrossFingerprint.Current.IsAvailableAsync()) {
				return string.Empty;
			}

			return await Services.Util.BeginInvokeOnMainThreadAsync(async () => {
				var fingerprint = "fingerprint";
				if (Device.RuntimePlatform == Device.iOS) {
					fingerprint = "fingerprint or face ID";
				}
				var dialogConfig = new AuthenticationRequestConfiguration("Use Biometrics to Log In", "Your password is saved. Please use your " + fingerprint + " to log in.");

				var result = await CrossFingerprint.Current.AuthenticateAsync(dialogConfig);

				if (result.Authenticated) {
					var savedPassword = Services.Util.GetSavedPassword(ServerEntry.Text, UsernameEntry.Text);
					if (savedPassword == null) {
						return string.Empty;
					}

					if (savedPassword.Expiry < DateTime.UtcNow) {
						string expiry = "";
						// Default expiry in minutes, which mobile.savedPasswordExpiryMins can
						// override. A value that fails to parse leaves expiryMins at 0.
						var expiryMins = 43200;

						if (Services.GlobalConfig.TryGetValue("mobile.savedPasswordExpiryMins", out var expiryConfig)) {
							int.TryParse(expiryConfig, out expiryMins);
						}

						// Integer division picks the unit. Example: 43200 is at least 1440, so it
						// shows "30 day(s)", and 90 shows "1 hour(s)".
						if (expiryMins < 60) {
							expiry = string.Format("{0} minute(s)", expiryMins);
						}
						else if (expiryMins < 60 * 24) {
							expiry = string.Format("{0} hour(s)", expiryMins / 60);
						}
						else {
							expiry = string.Format("{0} day(s)", expiryMins / (60 * 24));
						}
						// Clearing the flag here tells LoginButton_Clicked to stop quietly, since
						// this branch has already shown its alert.
						_allowFingerprintLogin = false;

						await Services.Util.BeginInvokeOnMainThreadAsync(async () => {
							await DisplayAlert("Saved Password Expired", "Your password was last entered more than " + expiry + " ago, please re-enter your password to log in.", "OK");

							UpdateLoginButton();
						});

						return string.Empty;
					}
					return savedPassword.Password;
				}
				else
				{
					return string.Empty;
				}
			});
		}

		/// <summary>
		/// The main login sequence. The finally block runs after success and after every early
		/// return: it resets the controls, clears the password, drops IsLoading and restarts the
		/// saved-password timer.
		/// </summary>
		async void LoginButton_Clicked()
		{
			try
			{
				// Server and username are saved before the attempt, so they persist even when
				// login fails.
				Services.Loader.SaveString("UI_LOGIN_SERVER", ServerEntry.Text);
				Services.Loader.SaveString("UI_LOGIN_USERNAME", UsernameEntry.Text);

				Device.BeginInvokeOnMainThread(() => {
					LoginButtonText.Text = "Logging In...";
					ErrorBox.IsVisible = false;
					ServerEntry.IsEnabled = false;
					UsernameEntry.IsEnabled = false;
					PasswordEntry.IsEnabled = false;
					FingerprintIcon.IsVisible = false;
				});
				IsLoading = true;

				var password = PasswordEntry.Text;

				// Biometrics are used only when they are allowed and nothing was typed. A typed
				// password always wins.
				if (_allowFingerprintLogin && string.IsNullOrEmpty(PasswordEntry.Text))
				{
					password = await FillSavedPassword();

					if (!_allowFingerprintLogin) {
						//Something changed during biometrics auth
						return;
					}
				}

				// Reached when nothing was typed and biometrics were not allowed, failed, or found
				// no saved password.
				if (string.IsNullOrEmpty(password))
				{
					var biometrics = "fingerprint";
					if (Device.RuntimePlatform == Device.iOS)
					{
						biometrics = "fingerprint / face ID";
					}
					await Services.Util.BeginInvokeOnMainThreadAsync(async () =>
					{
						await DisplayAlert("Enter Password", _allowFingerprintLogin ? "Please use your " + biometrics + " or enter a password to log in" : "Please enter a password to log in", "OK");
					});
					
					return;
				}

				string loginServer = ServerEntry.Text;
				string loginUsername = UsernameEntry.Text;

				Ui.Login login = new Ui.Login
				{
					NewServer = _previousServer != loginServer,
					DeviceGUID = Services.DeviceInfo.GetDeviceGUID()
				};

				UserMobile user = await DoLogin(login, loginServer, loginUsername, password);
				// A failed login turns off the biometric path, so the user has to type the
				// password next time.
				if (user == null)
				{
					Device.BeginInvokeOnMainThread(() => {
						_allowFingerprintLogin = false;
						UpdateLoginButton();
					});
					return;
				}

				if (!VersionCheck())
				{
					return;
				}

				// A new app version code (the stored default is 0) deletes the local database
				// before the sync. Server and username are saved again after the delete.
				if (Services.Loader.GetInt(0, "LAST_VERSION") != _versionCode)
				{
					Services.Database.DeleteDatabase();

					Services.Loader.SaveInt("LAST_VERSION", _versionCode);
					Services.Loader.SaveString("UI_LOGIN_SERVER", loginServer);
					Services.Loader.SaveString("UI_LOGIN_USERNAME", loginUsername);
				}

				Device.BeginInvokeOnMainThread(() => { LoginButtonText.Text = "Syncing Database..."; });
				if (!await DoDatabaseSync(login, loginServer, loginUsername, _versionCode.ToString())) {
					return;
				}

				// After explaining why location is needed, the permission is requested a second
				// time. A second refusal under enforcement ends the attempt.
				if (!(await CheckLocationAccess(Services.Location.LocationAccessEnforced)))
				{
					await Services.Util.BeginInvokeOnMainThreadAsync(async () =>
					{
						await DisplayAlert("Location Access Required", Services.Location.LocationAccessRequiredMessage(), "OK");
					});

					//try again
					if (!(await CheckLocationAccess(Services.Location.LocationAccessEnforced)))
					{
						return;
					}
				}

				// Saves whichever password succeeded, typed or unlocked, for later biometric
				// logins.
				if (await CrossFingerprint.Current.IsAvailableAsync())
				{
					Services.Util.SavePassword(ServerEntry.Text, UsernameEntry.Text, password);
				}

				Device.BeginInvokeOnMainThread(() => { LoginButtonText.Text = "Loading..."; });

				// The user, DateHelpers and the clock are set up before the success message, so
				// subscribers find them ready.
				Services.CentralInstance.LoggedInUser = user;

				DateHelpers.Init();
				Services.Clock.Init();

				Services.Log.Info("Login", "SUCCESSFULLY COMPLETED LOGIN.");

				Services.Analytics.PostEvent(Analytics.Event.LogIn, new System.Collections.Generic.Dictionary<string, string>
				{
					{ "Outcome", "Success" },
					{ "Server", login.Protocol + "://" + loginServer },
					{ "Username", loginUsername },
					{ "DeviceGUID", Services.DeviceInfo.GetDeviceGUID() }
				});

				// Clears the password on the main thread before LoginSuccessful is sent.
				Device.BeginInvokeOnMainThread(() => { PasswordEntry.Text = string.Empty; });

				// Subscribers receive the message with Messages.Sender as its source.
				MessagingCenter.Send<object>(Messages.Sender, Messages.LoginSuccessful);
			}
			finally
			{
				Device.BeginInvokeOnMainThread(() => {
					LoginButtonText.Text = "Log In";
					ServerEntry.IsEnabled = true;
					UsernameEntry.IsEnabled = true;
					PasswordEntry.IsEnabled = true;
					PasswordEntry.Text = string.Empty;
					IsLoading = false;
					UpdateLoginButton();

					Unfocus();
					PasswordEntry.Unfocus();
					// Restarting the timer re-evaluates the saved password 500 ms later. That is
					// how the biometric path comes back after the finally block cleared the entry.
					_savedPasswordCheck?.Start();
				});
			}
		}

        private void ServerEntry_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateLoginButton();
        }

        /// <summary>
        /// Any username change turns off biometrics until the timer confirms a saved password for
        /// the new pair. Stop then Start debounces the check so it runs 500 ms after the last
        /// keystroke.
        /// </summary>
        private async void UsernameEntry_TextChanged(object sender, TextChangedEventArgs e)
		{
			_allowFingerprintLogin = false;
			UpdateLoginButton();
			_savedPasswordCheck.Stop();
			_savedPasswordCheck.Start();
		}

        private void PasswordEntry_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateLoginButton();
        }

        private async void PasswordEntry_Completed(object sender, EventArgs e)
        {
			// Starts login the same way as the tap, but without checking IsLoading first.
			await Task.Run(LoginButton_Clicked);
		}

        private System.Timers.Timer _savedPasswordCheck;
        /// <summary>
        /// Runs on a timer thread. It refreshes the button only when enabling biometrics; when
        /// disabling, the caller has already refreshed it.
        /// </summary>
        private void _savedPasswordCheck_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!_fingerprintLoginAvailable)
            {
                return;
            }

            var password = Services.Util.GetSavedPassword(ServerEntry.Text, UsernameEntry.Text);
            if (password == null || password.Expiry < DateTime.UtcNow)
            {
                _allowFingerprintLogin = false;
            }
            else
            {
                _allowFingerprintLogin = true;
                UpdateLoginButton();
            }
        }
    }
}
