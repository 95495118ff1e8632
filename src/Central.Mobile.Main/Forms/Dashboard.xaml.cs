/*
 * Runs a home screen that shows a news web page, a tasks button and optional search and clock
 * buttons. The constructor binds the page to itself and, outside the designer, sets up the button
 * bar, starts the news load and colours the clock button. It then wires the WebView navigation
 * handlers and the tap gestures. The `_loadingNews` flag is shared by LoadNewsPage and both
 * WebView handlers: while it is set, navigation stays inside the WebView, and once the page has
 * loaded, tapped links open outside the app. The tasks and search actions send an OpenWorklist
 * message through MessagingCenter carrying a WorklistArgs, so whichever code subscribes to it
 * opens the worklist.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using static Central.Mobile.Main.Database.DbClasses;
using Central.Mobile.Main.Utilities;
using Central.Mobile.Main.Webservices;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Central.Mobile.Main.Forms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Dashboard : INotifyPropertyChanged
    {
        /// <summary>
        /// Subscribers must match both this shared Sender instance and the message name string to
        /// receive these messages.
        /// </summary>
        public static class Messages
        {
            public const string Close = "Close";
            public const string OpenWorklist = "OpenWorklist";
            public const string OpenTodaysTasks = "OpenTodaysTasks";

            public static object Sender { get; } = new object();
        }

        /// <summary>
        /// Payload of the OpenWorklist message; OpenWorklist here fills only WorkflowId and Search.
        /// </summary>
        public class WorklistArgs
        {
            public string WorkflowId { get; set; }
            public WorkflowObjectGroup WorkflowObjects { get; set; }
            public bool Search { get; set; }
        }

        /// <summary>
        /// True from LoadNewsPage until the WebView's Navigated event fires; it blocks a second
        /// load and decides how both navigation handlers act.
        /// </summary>
        private bool _loadingNews;
        private bool _loadingTasks;
        /// <summary>
        /// Holds the news page name during the load so Navigated can show it in place of the
        /// loading text.
        /// </summary>
        private string _newsTitle = "Latest News";

        public Dashboard()
        {
            InitializeComponent();

            LoadingTasks = false;

            // For [Binding] to work properly
            BindingContext = this;

            // These calls reach Services, so they are skipped when the page is rendered in the
            // designer.
            if (!DesignMode.IsDesignModeEnabled)
            {
                SetupButtonBar();
                LoadNewsPage();
                UpdateClockButton();
            }

            // During a news load, navigation is left alone. Afterwards every navigation is
            // cancelled: URLs starting with "http" (which also covers https) are first handed to
            // the device to open, and anything else is just dropped. A failure to open is ignored
            // and the navigation is still cancelled, so the news page stays shown.
            WebView.Navigating += (s, e) =>
            {
                if (_loadingNews)
                {
                    return;
                }
                if (!e.Url.StartsWith("http"))
                {
                    e.Cancel = true;
                    return;
                }
                try
                {
                    Device.OpenUri(new Uri(e.Url));
                }
                catch (Exception)
                {
                    // Swallow
                }

                e.Cancel = true;
            };

            // Only the first completion after LoadNewsPage swaps "Loading News..." for the title
            // and clears the flag, which switches later link taps to the external path.
            WebView.Navigated += (s, e) =>
            {
                if (_loadingNews)
                {
                    NewsTitleLabel.Text = _newsTitle;
                    _loadingNews = false;
                }
            };

            // LoadingTasks is set before the message is sent so bound UI can react;
            // Dashboard_OnAppearing resets it.
            TasksButton.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(async () =>
                {
                    LoadingTasks = true;
                    await Task.Run(() =>
                    {
                        OpenWorklist("Tasks");
                    });
                })
            });

            SearchButton.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(SearchButtonPress)
            });

            ClockButton.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(ClockButtonPress)
            });
        }

        /// <summary>
        /// Raises PropertyChanged on every set so XAML bindings refresh.
        /// </summary>
        public bool LoadingTasks
        {
            get => _loadingTasks;
            set
            {
                _loadingTasks = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LoadingTasks)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void RaisePropertyChanged(string propName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }

        /// <summary>
        /// The early return keeps a tap or reappearance from restarting a load still in progress;
        /// the URL and title both come from WebUtils.GetMobileNewsUrl.
        /// </summary>
        public void LoadNewsPage()
        {
            if (_loadingNews)
            {
                return;
            }
            NewsTitleLabel.Text = "Loading News...";
            _loadingNews = true;
            var news = WebUtils.GetMobileNewsUrl();
            _newsTitle = news.Name;
            var source = new UrlWebViewSource
            {
                Url = news.Url
            };
            Services.Log.Debug("Dashboard", $"Loading news page URL: {source.Url}");
            WebView.Source = source;
        }

        /// <summary>
        /// Keeps each policy key whose list holds "MobileAllowSearch"; e.g. {"Tasks":
        /// ["MobileAllowSearch"], "Jobs": []} yields ["Tasks"]. SearchButtonPress compares these
        /// keys with workflow Ids.
        /// </summary>
        private List<string> SearchableWorkflows()
        {
            var workflows = new List<string>();
            foreach (var key in Services.CentralInstance.LoggedInUser.EnabledPolicies.Keys)
                if (Services.CentralInstance.LoggedInUser.EnabledPolicies[key].Contains("MobileAllowSearch"))
                    workflows.Add(key);

            return workflows;
        }

        /// <summary>
        /// Column 0 holds search and column 1 holds clock; a hidden button's column is collapsed to
        /// zero width. The clock needs both log types to be positive.
        /// </summary>
        private void SetupButtonBar()
        {
            // If there's no searchable workflows, don't show the search button
            if (SearchableWorkflows().Count == 0)
            {
                SearchButton.IsVisible = false;
                ButtonGrid.ColumnDefinitions[0].Width = new GridLength(0);
            }

            // If the clock log types are not entered, no need to show the button
            if (Services.Clock.ClockOnTimeLogType <= 0 || Services.Clock.ClockOffTimeLogType <= 0)
            {
                ClockButton.IsVisible = false;
                ButtonGrid.ColumnDefinitions[1].Width = new GridLength(0);
            }

            // If they don't have either button... remove the spacing between the columns
            if (!SearchButton.IsVisible && !ClockButton.IsVisible)
            {
                // Spacing is removed only when both columns are collapsed, leaving no gap.
                ButtonGrid.ColumnSpacing = 0;
            }
        }


        private void OpenWorklist(string workflow, bool search = false)
        {
            MessagingCenter.Send(Messages.Sender, Messages.OpenWorklist,
                new WorklistArgs {WorkflowId = workflow, Search = search});
        }

        /// <summary>
        /// Gets the workflows, logging and stopping on error, and lists the display names of those
        /// whose Id is searchable. The chosen name is then mapped back to the first workflow with
        /// that display name, which is opened in search mode.
        /// </summary>
        private async void SearchButtonPress()
        {
            var wfResult = Services.WorkflowEngine.GetWorkflows();
            if (wfResult.HasErrors())
            {
                Services.Log.Error("Dashboard", wfResult.GetError().Exception);
                return;
            }

            var displayWorkflows = SearchableWorkflows();

            // Ok, can search... popup dialog
            var searchFrom = new List<string>();

            foreach (var w in wfResult.GetValue())
            {
                if (displayWorkflows.Contains(w.Id))
                {
                    searchFrom.Add(w.DisplayName);
                }
            }

            var action = await DisplayActionSheet("Search", "Cancel", null, searchFrom.ToArray());

            foreach (var workflow in wfResult.GetValue())
            {
                if (workflow.DisplayName != action)
                {
                    continue;
                }

                await Task.Run(() =>
                {
                    OpenWorklist(workflow.Id, true);
                });
                break;
            }
        }

        /// <summary>
        /// Being on break takes precedence over the on/off state; otherwise the button is green
        /// when on the clock and red when off.
        /// </summary>
        public void UpdateClockButton()
        {
            if (Services.Clock.IsOnBreak)
            {
                ClockImageLabel.Text = "\uF3E6";
                ClockButton.BackgroundColor = Color.DarkGoldenrod;
            }
            else
            {
                ClockImageLabel.Text = Services.Clock.IsOnClock ? "\uFFC9" : "\uF150";
                ClockButton.BackgroundColor = Services.Clock.IsOnClock ? Color.DarkGreen : Color.DarkRed;
            }
        }

        /// <summary>
        /// Init runs before the popup is pushed; the Disappearing handler refreshes the button once
        /// the popup closes.
        /// </summary>
        private async void ClockButtonPress()
        {
            var popup = new Clock();
            popup.Init();

            popup.Disappearing += ClockPopup_Disappearing;

            await PopupNavigation.Instance.PushAsync(popup);
        }

        void ClockPopup_Disappearing(object sender, EventArgs e)
        {
            UpdateClockButton();
        }

        /// <summary>
        /// Each appearance refreshes the clock, clears the tasks loading state and reloads the
        /// news.
        /// </summary>
        private void Dashboard_OnAppearing(object sender, EventArgs e)
        {
            UpdateClockButton();
            LoadingTasks = false;
            LoadNewsPage();
        }
    }
}
