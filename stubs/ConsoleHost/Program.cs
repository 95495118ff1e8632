// Stand-in for the phone's screen and touch: starts the app, prints the top page and takes the user's taps and typing
// from stdin, one command a line (see README.md).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Central.Mobile.Main;
using SignaturePad.Forms;
using Xamarin.Forms;

namespace ConsoleHost
{
    public static class Program
    {
        private static List<Element> _shown = new List<Element>();

        public static void Main()
        {
            var app = new App();
            Host.Start(app);
            Host.WaitIdle();
            Show();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                Console.WriteLine("> " + line);
                if (line == "quit")
                {
                    break;
                }
                try
                {
                    Run(line);
                }
                catch (Exception e)
                {
                    Console.WriteLine("! " + e.Message);
                }
                Host.WaitIdle();
                Show();
            }
            Environment.Exit(0);
        }

        private static void Run(string line)
        {
            var parts = line.Split(new[] { ' ' }, 3);
            var command = parts[0];
            var arg = parts.Length > 1 ? parts[1] : "";
            var rest = parts.Length > 2 ? parts[2] : "";
            switch (command)
            {
                case "tap":
                    if (!Host.Tap(Find(arg)))
                    {
                        Console.WriteLine("! nothing to tap there");
                    }
                    break;
                case "type":
                    Host.Type((InputView)Find(arg), rest);
                    break;
                case "enter":
                    Host.Complete((InputView)Find(arg));
                    break;
                case "pick":
                    var picker = (Picker)Find(arg);
                    picker.SelectedIndex = picker.Items.IndexOf(picker.Items.First(i => string.Equals(i, rest, StringComparison.OrdinalIgnoreCase)));
                    break;
                case "toggle":
                    var toggled = Find(arg);
                    if (toggled is Switch s)
                    {
                        s.IsToggled = !s.IsToggled;
                    }
                    else
                    {
                        ((CheckBox)toggled).IsChecked = !((CheckBox)toggled).IsChecked;
                    }
                    break;
                case "select":
                    Host.Select((SelectableItemsView)Find(arg), int.Parse(rest));
                    break;
                case "date":
                    ((DatePicker)Find(arg)).Date = DateTime.Parse(rest, CultureInfo.InvariantCulture);
                    break;
                case "time":
                    ((TimePicker)Find(arg)).Time = TimeSpan.Parse(rest, CultureInfo.InvariantCulture);
                    break;
                case "answer":
                    var question = Host.Questions.FirstOrDefault();
                    if (question == null)
                    {
                        Console.WriteLine("! no question to answer");
                    }
                    question?.Answer(line.Length > 7 ? line.Substring(7) : "");
                    break;
                case "navigate":
                    Host.Navigate(_shown.OfType<WebView>().First(), arg);
                    break;
                case "sign":
                    var points = rest.Split(' ').Select(p => p.Split(',')).Select(p => new Point(double.Parse(p[0], CultureInfo.InvariantCulture), double.Parse(p[1], CultureInfo.InvariantCulture)));
                    Host.Sign((SignaturePadView)Find(arg), points.ToList());
                    break;
                case "gps":
                    Host.Gps = (double.Parse(arg, CultureInfo.InvariantCulture), double.Parse(rest, CultureInfo.InvariantCulture));
                    break;
                case "back":
                    Host.Back();
                    break;
                case "sleep":
                    Host.Sleep();
                    break;
                case "resume":
                    Host.Resume();
                    break;
                case "wait":
                    Thread.Sleep(int.Parse(arg));
                    break;
                case "show":
                    break;
                default:
                    Console.WriteLine("! unknown command: " + command);
                    break;
            }
        }

        private static Element Find(string numberOrName)
        {
            if (int.TryParse(numberOrName, out var n))
            {
                return _shown[n - 1];
            }
            return _shown.FirstOrDefault(e => e.StyleId == numberOrName) ?? Walk(Host.TopPage).FirstOrDefault(e => e.StyleId == numberOrName)
                ?? throw new ArgumentException("no element " + numberOrName);
        }

        private static IEnumerable<Element> Walk(Element element)
        {
            if (element is VisualElement v && !v.IsVisible)
            {
                yield break;
            }
            yield return element;
            foreach (var child in Host.Children(element).SelectMany(Walk))
            {
                yield return child;
            }
        }

        private static void Show()
        {
            var page = Host.TopPage;
            _shown = new List<Element>();
            Console.WriteLine($"== {page?.Title ?? page?.GetType().Name} ==");
            foreach (var element in page.ToolbarItems.Concat(Walk(page).Skip(1)))
            {
                var text = Describe(element);
                if (text == null)
                {
                    continue;
                }
                _shown.Add(element);
                var name = string.IsNullOrEmpty(element.StyleId) ? "" : element.StyleId + ": ";
                var disabled = element is VisualElement v && !v.IsEnabled ? " (disabled)" : "";
                Console.WriteLine($"{_shown.Count,3}. {name}{text}{disabled}");
            }
            foreach (var question in Host.Questions)
            {
                Console.WriteLine($"?? {question.Kind.ToUpperInvariant()}: {question.Title}{(string.IsNullOrEmpty(question.Message) ? "" : " - " + question.Message)}"
                    + (question.Options?.Count > 0 ? " [" + string.Join(" | ", question.Options) + "]" : "") + "  (answer ...)");
            }
        }

        private static string Describe(Element element)
        {
            switch (element)
            {
                case Label l:
                    var text = l.FormattedText != null ? string.Concat(l.FormattedText.Spans.Select(s => s.Text)) : l.Text;
                    return string.IsNullOrEmpty(text) ? null : $"\"{text}\"" + (Host.Children(element).OfType<TapGestureRecognizer>().Any() || l.FormattedText?.Spans.Any(s => s.GestureRecognizers.Count > 0) == true ? " <tap>" : "");
                case Entry e:
                    return $"[{(e.IsPassword && !string.IsNullOrEmpty(e.Text) ? new string('*', e.Text.Length) : e.Text)}] ({e.Placeholder})";
                case InputView i:
                    return $"[{i.Text}]";
                case Button b:
                    return $"<{b.Text}>";
                case ToolbarItem t:
                    return $"<{t.Text}>";
                case Switch s:
                    return s.IsToggled ? "(on)" : "(off)";
                case CheckBox c:
                    return c.IsChecked ? "[x]" : "[ ]";
                case Picker p:
                    return $"{p.Title}: {(p.SelectedIndex >= 0 ? p.Items[p.SelectedIndex] : "-")} {{{string.Join(" | ", p.Items)}}}";
                case DatePicker d:
                    return $"date {d.Date:yyyy-MM-dd}";
                case TimePicker t:
                    return $"time {t.Time:hh\\:mm}";
                case WebView w:
                    return "web " + (w.Source as UrlWebViewSource)?.Url;
                case ActivityIndicator a:
                    return a.IsRunning ? "(busy...)" : null;
                case SignaturePadView pad:
                    return pad.IsBlank ? "(signature pad: blank)" : "(signature pad: signed)";
                case SelectableItemsView list:
                    return $"list of {list.ItemViews.Count}" + (list.SelectedItem != null ? ", selected " + list.SelectedItem : "");
                case View view when Host.Children(view).OfType<TapGestureRecognizer>().Any():
                    return "<tap>";
                default:
                    return null;
            }
        }
    }
}
