// Stand-in for the phone's platform layer (what Xamarin.Forms.Platform.Android does): the one set of hooks through which a
// host (stubs/ConsoleHost) starts the app, runs its main thread, shows its pages and plays the user.
//   Start(app) once, on the thread that is to be the main thread (it installs MainContext there, so awaits come back to
//   the main loop); then per user command: Tap/Type/Complete/Select/Navigate/Sign/Back or set IsToggled, Picker.SelectedIndex,
//   DatePicker.Date directly; then WaitIdle(). Questions the app asks (Kind: alert [cancel], confirm [accept, cancel],
//   sheet [buttons], prompt [initial value], fingerprint [reason], camera, photo, barcode) wait in Questions
//   until Answer(text): alert/confirm take the button or yes/no, sheet the button or its 1-based number, fingerprint yes/no,
//   camera/photo a file path, barcode the code; null or "" cancels. Gps is the position Geolocation reports (null: none).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Services;
using SignaturePad.Forms;

namespace Xamarin.Forms
{
    public sealed class Question
    {
        readonly TaskCompletionSource<string> _answer = new TaskCompletionSource<string>();

        internal Question(string kind, string title, string message, string[] options)
        {
            Kind = kind;
            Title = title;
            Message = message;
            Options = options;
        }

        public string Kind { get; }
        public string Title { get; }
        public string Message { get; }
        public IReadOnlyList<string> Options { get; }
        internal Task<string> Task => _answer.Task;

        public void Answer(string text)
        {
            lock (Host.Pending)
            {
                Host.Pending.Remove(this);
            }
            _answer.TrySetResult(text);
        }
    }

    public static class Host
    {
        internal static readonly List<Question> Pending = new List<Question>();
        static readonly ConcurrentQueue<Action> _queue = new ConcurrentQueue<Action>();
        static readonly AutoResetEvent _signal = new AutoResetEvent(false);

        public static Action<Uri> OpenUri { get; set; } = u => Console.WriteLine("OPEN " + u.OriginalString);
        public static (double Latitude, double Longitude)? Gps { get; set; }
        public static SynchronizationContext MainContext { get; } = new MainLoop();

        public static IReadOnlyList<Question> Questions
        {
            get
            {
                lock (Pending)
                {
                    return Pending.ToList();
                }
            }
        }

        public static Page TopPage
        {
            get
            {
                var page = PopupNavigation.Instance.PopupStack.LastOrDefault() ?? Application.Current?.Modal.LastOrDefault() ?? Application.Current?.MainPage;
                while (page is NavigationPage np && np.CurrentPage != null)
                {
                    page = np.CurrentPage;
                }
                return page;
            }
        }

        public static Task<string> Ask(string kind, string title, string message, params string[] options)
        {
            var q = new Question(kind, title, message, options);
            lock (Pending)
            {
                Pending.Add(q);
            }
            _signal.Set();
            return q.Task;
        }

        public static void Invoke(Action action)
        {
            _queue.Enqueue(action);
            _signal.Set();
        }

        internal static void InstallMainContext()
        {
            if (SynchronizationContext.Current == null)
            {
                SynchronizationContext.SetSynchronizationContext(MainContext);
            }
        }

        public static int RunPending()
        {
            InstallMainContext();
            var n = 0;
            while (_queue.TryDequeue(out var a))
            {
                n++;
                a();
            }
            return n;
        }

        public static void WaitIdle(int quietMs = 300, int maxMs = 30000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(maxMs);
            do
            {
                RunPending();
                if (Questions.Count > 0)
                {
                    return;
                }
            }
            while (_signal.WaitOne(quietMs) && DateTime.UtcNow < end);
            RunPending();
        }

        public static void Start(Application app)
        {
            InstallMainContext();
            app.SendStart();
        }

        public static void Sleep() => Application.Current.SendSleep();
        public static void Resume() => Application.Current.SendResume();
        public static IEnumerable<Element> Children(Element element) => element.LogicalChildren.ToList();

        public static bool Tap(Element element)
        {
            for (var e = element; e != null && !(e is Page); e = e.Parent)
            {
                if (e is Button b)
                {
                    if (b.IsEnabled)
                    {
                        b.SendClicked();
                    }
                    return true;
                }
                if (e is ToolbarItem t)
                {
                    t.Activate();
                    return true;
                }
                var taps = e.LogicalChildren.OfType<TapGestureRecognizer>().ToList();
                if (taps.Count == 0 && e is Label l && l.FormattedText != null)
                {
                    taps = l.FormattedText.Spans.SelectMany(s => s.GestureRecognizers.OfType<TapGestureRecognizer>()).Take(1).ToList();
                }
                if (taps.Count > 0)
                {
                    if (!(e is VisualElement v) || v.IsEnabled)
                    {
                        taps.ForEach(r => r.SendTapped(e));
                    }
                    return true;
                }
            }
            return false;
        }

        public static void Type(InputView view, string text)
        {
            view.Focus();
            view.Text = text;
        }

        public static void Complete(InputView view)
        {
            (view as Entry)?.SendCompleted();
            (view as Editor)?.SendCompleted();
            (view as SearchBar)?.OnSearchButtonPressed();
            view.Unfocus();
        }

        public static void Select(SelectableItemsView view, int index)
        {
            view.SelectedItem = view.ItemsSource.Cast<object>().ElementAt(index);
        }

        public static void Navigate(WebView view, string url) => view.Navigate(url, url, false);
        public static void Sign(SignaturePadView pad, IEnumerable<Point> stroke) => pad.AddStroke(stroke);

        public static bool Back()
        {
            if (PopupNavigation.Instance.PopupStack.Count > 0)
            {
                PopupNavigation.Instance.PopAsync();
                return true;
            }
            var top = TopPage;
            if (top == null || top.SendBackButtonPressed())
            {
                return true;
            }
            if (Application.Current.Modal.Count > 0)
            {
                top.Navigation.PopModalAsync();
                return true;
            }
            return (top.Parent as NavigationPage)?.PopAsync().Result != null;
        }

        sealed class MainLoop : SynchronizationContext
        {
            /// <summary>
            /// The base SynchronizationContext queues Post callbacks to the thread pool; this one
            /// queues them to the host loop. An await that resumes here therefore waits until
            /// RunPending or WaitIdle drains the queue.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) => Invoke(() => d(state));
            public override void Send(SendOrPostCallback d, object state) => d(state);
            /// <summary>
            /// The base class returns a new SynchronizationContext from CreateCopy; this one
            /// returns itself, so a copied context still posts to the host loop.
            /// </summary>
            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
