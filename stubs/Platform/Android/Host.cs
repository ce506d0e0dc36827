// Stand-in for the phone that runs the app: it starts the activity marked MainLauncher = true as
// Android does, runs the main (UI) thread, shows the screen as numbered text lines and takes typed
// lines as touches (see README).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Maps;
using ZXing.Net.Mobile.Forms;

namespace Android.App
{
    public static class Host
    {
        static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        static readonly Queue<AlertArguments> alerts = new Queue<AlertArguments>();
        static readonly List<object> elements = new List<object>();
        static readonly Dictionary<WebView, string> webPages = new Dictionary<WebView, string>();
        static readonly object subscriber = new object();
        static int mainThreadId;
        static bool dirty = true;
        static Page shown;

        /// <summary>Where the stand-ins keep what a phone keeps on disk; TMSAPP_DATA points it elsewhere.</summary>
        public static string DataFolder { get; } = Environment.GetEnvironmentVariable("TMSAPP_DATA") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".tmsapp");

        internal static bool OnMainThread => Thread.CurrentThread.ManagedThreadId == mainThreadId;

        /// <summary>Queues work for the main thread; work that may change the screen has it shown again once all is quiet.</summary>
        internal static void Post(Action action, bool changesScreen)
        {
            queue.Add(() =>
            {
                action();
                dirty |= changesScreen;
            });
        }

        internal static void WriteLine(string text)
        {
            lock (queue)
                Console.WriteLine(text);
        }

        public static void Launch(Assembly app)
        {
            Directory.CreateDirectory(DataFolder);
            mainThreadId = Thread.CurrentThread.ManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(new MainThreadContext());
            MessagingCenter.Subscribe<Page, AlertArguments>(subscriber, "Xamarin.SendAlert", (page, alert) =>
            {
                alerts.Enqueue(alert);
                dirty = true;
            });
            var launcher = app.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            Post(() => ((Activity)Activator.CreateInstance(launcher)).Start(new Android.OS.Bundle()), true);
            new Thread(ReadInput) { IsBackground = true }.Start();
            while (true)
            {
                if (queue.TryTake(out var action, 300))
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from queued work are printed and the loop goes on, where on
                        // Android an unhandled exception on the main thread ends the app.
                        WriteLine("Unhandled exception: " + ex);
                    }
                }
                else if (dirty)
                {
                    dirty = false;
                    Render();
                }
            }
        }

        static void ReadInput()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var typed = line.TrimStart();
                Post(() => Input(typed), true);
            }
            Post(() => Environment.Exit(0), false);
        }

        /// <summary>Sends Appearing and Disappearing as a phone does once the main page is set or replaced, and when a tab is selected.</summary>
        internal static void Show(Page page)
        {
            if (page == shown)
                return;
            if (shown != null)
                ((IPageController)shown).SendDisappearing();
            shown = page;
            if (page == null)
                return;
            Enable(page);
            if (page is TabbedPage tabs)
            {
                var current = tabs.CurrentPage;
                tabs.CurrentPageChanged += (sender, e) =>
                {
                    var previous = current;
                    current = tabs.CurrentPage;
                    Post(() =>
                    {
                        ((IPageController)previous)?.SendDisappearing();
                        ((IPageController)current).SendAppearing();
                    }, true);
                };
            }
            ((IPageController)page).SendAppearing();
            dirty = true;
        }

        /// <summary>Marks the page and the pages it holds as shown by the platform, so that their alerts go out.</summary>
        static void Enable(Element element)
        {
            if (element is Page page)
                page.IsPlatformEnabled = true;
            foreach (var child in ((IElementController)element).LogicalChildren)
            {
                if (child is WebView web)
                    Load(web);
                Enable(child);
            }
        }

        /// <summary>The web view loads its page over HTTP when its source is set, as a browser does; a page that cannot be reached stays blank.</summary>
        static void Load(WebView web)
        {
            if (webPages.ContainsKey(web))
                return;
            webPages[web] = "";
            ((IWebViewController)web).EvaluateJavaScriptRequested += script =>
            {
                // Only scripts reading getElementById('id').value are served, by finding that
                // input's value attribute in the HTML as fetched, where a real web view runs any
                // script against the live page, including values typed into it.
                var id = Regex.Match(script, @"getElementById\('([^']*)'\)\.value").Groups[1].Value;
                var input = Regex.Match(webPages[web], "<input[^>]*id=\"" + Regex.Escape(id) + "\"[^>]*>");
                return System.Threading.Tasks.Task.FromResult(Regex.Match(input.Value, "value=\"([^\"]*)\"").Groups[1].Value);
            };
            web.PropertyChanged += async (sender, e) =>
            {
                if (e.PropertyName != WebView.SourceProperty.PropertyName || !(web.Source is UrlWebViewSource source))
                    return;
                webPages[web] = "";
                try
                {
                    // The page is kept only as fetched text, and no script in it runs, unlike in a
                    // real web view.
                    webPages[web] = await new HttpClient().GetStringAsync(source.Url);
                }
                catch (Exception)
                {
                }
            };
        }

        /// <summary>An alert shows as its own block after the screen, until a typed line answers it.</summary>
        static void ShowAlert(AlertArguments alert)
        {
            WriteLine(string.Format("--- Alert: {0} ---{1}{2}{1}{3}", alert.Title, Environment.NewLine, alert.Message,
                alert.Accept == null ? "[" + alert.Cancel + "]" : "[1] " + alert.Accept + "  [2] " + alert.Cancel));
        }

        static void Input(string line)
        {
            if (alerts.Count > 0)
            {
                var alert = alerts.Dequeue();
                alert.SetResult(alert.Accept != null && (line.Trim() == "1" || line.Trim().Equals(alert.Accept, StringComparison.OrdinalIgnoreCase)));
                return;
            }
            var words = line.Split(new[] { ' ' }, 2);
            var text = words.Length > 1 ? words[1].Trim() : null;
            line = line.Trim();
            if (line == "quit")
                Environment.Exit(0);
            else if (words[0] == "tab" && Xamarin.Forms.Application.Current.MainPage is TabbedPage tabs)
                tabs.CurrentPage = tabs.Children.FirstOrDefault(c => c.Title.StartsWith(text ?? "", StringComparison.OrdinalIgnoreCase)) ?? tabs.CurrentPage;
            else if (words[0] == "gps" && text != null)
            {
                var position = text.Split(' ');
                Plugin.Geolocator.Geolocator.MoveTo(double.Parse(position[0], CultureInfo.InvariantCulture), double.Parse(position[1], CultureInfo.InvariantCulture));
            }
            else if (int.TryParse(words[0], out var number) && number >= 1 && number <= elements.Count)
            {
                try
                {
                    Touch(elements[number - 1], text);
                }
                catch (FormatException)
                {
                    WriteLine("? A date is typed as 2026-12-13, a time as 08:30.");
                }
            }
            else if (line != "")
                WriteLine("? Type a line's number (and text), tab NAME, gps LAT LONG, an empty line, or quit.");
        }

        static void Touch(object element, string text)
        {
            switch (element)
            {
                case Button button when button.IsEnabled:
                    button.SendClicked();
                    break;
                // Entries, pickers and date pickers take typed text even while disabled, where a
                // phone ignores touches on a disabled view.
                case Entry entry when text != null:
                    entry.Text = text;
                    break;
                case Picker picker when text != null:
                    picker.SelectedIndex = int.TryParse(text, out var item) ? item - 1 : picker.Items.IndexOf(text);
                    break;
                case DatePicker date when text != null:
                    date.Date = DateTime.Parse(text, CultureInfo.InvariantCulture);
                    break;
                case TimePicker time when text != null && time.IsEnabled:
                    time.Time = TimeSpan.Parse(text, CultureInfo.InvariantCulture);
                    break;
                case SwitchCell switchCell when switchCell.IsEnabled:
                    switchCell.On = !switchCell.On;
                    break;
                case Pin pin:
                    pin.SendClicked();
                    break;
                case ZXingScannerView camera when text != null:
                    camera.Scan(text);
                    break;
            }
        }

        static void Render()
        {
            elements.Clear();
            var screen = new StringBuilder("==== Screen ====" + Environment.NewLine);
            Page page = Xamarin.Forms.Application.Current?.MainPage;
            if (page is TabbedPage tabs)
            {
                screen.AppendLine("Tabs: " + string.Join(" | ", tabs.Children.Select(c => c == tabs.CurrentPage ? "[" + c.Title + "]" : c.Title)));
                page = tabs.CurrentPage;
            }
            if (page is NavigationPage navigation)
                page = navigation.CurrentPage;
            if (page != null)
                screen.AppendLine("Page: " + (string.IsNullOrEmpty(page.Title) ? page.GetType().Name : page.Title));
            if (page is ContentPage content)
                Walk(content.Content, screen);
            screen.Append("================");
            WriteLine(screen.ToString());
            if (alerts.Count > 0)
                ShowAlert(alerts.Peek());
        }

        static void Add(StringBuilder screen, object element, string line)
        {
            elements.Add(element);
            screen.AppendLine(string.Format("{0,3}. {1}", elements.Count, line));
        }

        static void Walk(Element element, StringBuilder screen)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                return;
            switch (element)
            {
                case Label label when !string.IsNullOrEmpty(label.Text):
                    Add(screen, label, label.Text.Replace(Environment.NewLine, " / ").Replace("\n", " / "));
                    break;
                case Entry entry:
                    Add(screen, entry, string.Format("Entry [{0}]: {1}", entry.Placeholder, entry.IsPassword ? new string('*', (entry.Text ?? "").Length) : entry.Text));
                    break;
                case Button button:
                    Add(screen, button, "Button: " + (string.IsNullOrEmpty(button.Text) ? "(row)" : button.Text) + (button.IsEnabled ? "" : " (disabled)"));
                    break;
                case Picker picker:
                    Add(screen, picker, string.Format("Picker [{0}]: {1}   choices: {2}", picker.Title, picker.SelectedItem ?? "(none)",
                        string.Join(", ", picker.Items.Select((item, i) => (i + 1) + ") " + item))));
                    break;
                case DatePicker date:
                    Add(screen, date, "Date: " + date.Date.ToString("yyyy-MM-dd"));
                    break;
                case TimePicker time:
                    Add(screen, time, "Time: " + (time.Format == "__:__" ? "__:__" : DateTime.Today.Add(time.Time).ToString(time.Format ?? "HH:mm")) + (time.IsEnabled ? "" : " (fixed)"));
                    break;
                case ActivityIndicator activity when activity.IsRunning:
                    Add(screen, activity, "(busy)");
                    break;
                case WebView web:
                    Add(screen, web, "Web view: " + (web.Source as UrlWebViewSource)?.Url + (webPages.TryGetValue(web, out var html) && html != "" ? " (loaded)" : " (blank)"));
                    break;
                case Map map:
                    Add(screen, map, "Map");
                    foreach (var pin in map.Pins)
                        Add(screen, pin, string.Format("Pin: {0} ({1}, {2})", pin.Label, pin.Position.Latitude, pin.Position.Longitude));
                    break;
                case ZXingScannerView camera:
                    Add(screen, camera, "Camera" + (camera.IsScanning && camera.IsAnalyzing ? " (scanning: type the number and a code)" : ""));
                    break;
                case Image image when image.Source is StreamImageSource:
                    Add(screen, image, "Photo");
                    break;
                case TableView table:
                    foreach (var cell in table.Root.SelectMany(section => section))
                        if (cell is SwitchCell switchCell)
                            Add(screen, switchCell, string.Format("Switch {0}: {1}{2}", switchCell.Text, switchCell.On ? "on" : "off", switchCell.IsEnabled ? "" : " (fixed)"));
                    break;
                case ScrollView scroll:
                    Walk(scroll.Content, screen);
                    break;
                case ContentView contentView:
                    Walk(contentView.Content, screen);
                    break;
                case Layout<View> layout:
                    IEnumerable<View> children = layout.Children;
                    if (layout is Grid)
                        children = children.OrderBy(Grid.GetRow).ThenBy(Grid.GetColumn);
                    foreach (var child in children.ToList())
                        Walk(child, screen);
                    break;
            }
        }

        class MainThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => Host.Post(() => d(state), true);

            public override void Send(SendOrPostCallback d, object state)
            {
                if (OnMainThread)
                {
                    d(state);
                    return;
                }
                var done = new ManualResetEventSlim();
                Host.Post(() =>
                {
                    try
                    {
                        d(state);
                    }
                    finally
                    {
                        done.Set();
                    }
                }, true);
                done.Wait();
            }

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
