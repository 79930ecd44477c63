// Stand-in for the phone itself: its screen, keys, touch and the app's lifetime, for a person (stubs/PhoneHost) or a
// test. It boots an Application as the phone does, acts only on what is shown, and reads back what the screen shows
// and what was launched, copied or saved. Project code never calls it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Coding4Fun.Phone.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace WindowsPhone
{
    public class Device
    {
        public readonly ConcurrentQueue<string> Records = new ConcurrentQueue<string>();
        public readonly Dictionary<string, byte[]> Pictures = new Dictionary<string, byte[]>();
        public readonly Dictionary<string, Dictionary<string, object>> Web = new Dictionary<string, Dictionary<string, object>>();
        public readonly Queue<MessageBoxResult> Answers = new Queue<MessageBoxResult>();
        public Func<string, MessageBoxButton, MessageBoxResult> AskUser;
        public bool Paid;
        private int shownRecords;

        public Device()
        {
            Current = this;
            Deployment.Current = new Deployment();
            UIElement.Focused = null;
            FrameworkElement.Landscape = false;
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(Deployment.Current.Dispatcher));
        }

        public static Device Current { get; private set; }
        public bool Closed { get; private set; }
        public InputPrompt Prompt { get; internal set; }
        public PhoneApplicationPage Page => PhoneApplicationFrame.Current?.Content as PhoneApplicationPage;
        public WebBrowser Browser => Tree(Page).OfType<WebBrowser>().FirstOrDefault();
        public Uri ShownPage => Browser?.Source ?? throw new InvalidOperationException("no web page is shown");

        public static IEnumerable<FrameworkElement> Tree(FrameworkElement root, bool intoLists = true)
        {
            if (root == null || root.Visibility == Visibility.Collapsed)
            {
                yield break;
            }
            yield return root;
            foreach (FrameworkElement child in root is ItemsControl && !intoLists ? new List<FrameworkElement>() : root.Elements.ToList())
            {
                foreach (FrameworkElement e in Tree(child, intoLists))
                {
                    yield return e;
                }
            }
        }

        public void Boot(Func<Application> createApp, bool tombstoned = false)
        {
            createApp();
            if (tombstoned)
            {
                PhoneApplicationService.Current.OnActivated(false);
            }
            else
            {
                PhoneApplicationService.Current.OnLaunching();
            }
            // The start page is always /MainPage.xaml here, whereas the phone takes it from the
            // app's manifest.
            PhoneApplicationFrame.Current.Navigate(new Uri("/MainPage.xaml", UriKind.Relative));
            Pump();
        }

        public void Suspend()
        {
            PhoneApplicationService.Current.OnDeactivated();
            Pump();
        }

        public void Resume()
        {
            PhoneApplicationService.Current.OnActivated(true);
            Pump();
        }

        public void Close()
        {
            PhoneApplicationService.Current.OnClosing();
            Closed = true;
        }

        public void Back()
        {
            CancelEventArgs e = new CancelEventArgs();
            Page.OnBackKeyPress(e);
            if (!e.Cancel && PhoneApplicationFrame.Current.BackStack.Count > 0)
            {
                PhoneApplicationFrame.Current.GoBack();
            }
            else if (!e.Cancel)
            {
                Close();
            }
            Pump();
        }

        /// <summary>
        /// Queued dispatcher work runs only inside Pump in this stub, which returns once the queue
        /// has stayed empty for quietMilliseconds; the phone's UI thread runs its queue all the
        /// time.
        /// </summary>
        public void Pump(int quietMilliseconds = 50)
        {
            Dispatcher dispatcher = Deployment.Current.Dispatcher;
            do
            {
                while (dispatcher.RunOne())
                {
                }
            }
            while (SpinWait.SpinUntil(() => !dispatcher.Queue.IsEmpty, quietMilliseconds));
        }

        public bool PumpUntil(Func<bool> done, int timeoutMilliseconds = 10000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < timeoutMilliseconds)
            {
                Pump(10);
            }
            return done();
        }

        public FrameworkElement Find(string nameOrText, FrameworkElement within = null) =>
            Tree(within ?? Page).FirstOrDefault(e => e.Name == nameOrText || Label(e) == nameOrText)
            ?? throw new InvalidOperationException("nothing shown is named or reads " + nameOrText);

        public void Tap(string nameOrText) => Touch(Find(nameOrText));

        public void Type(string name, string text)
        {
            TextBox box = Tree(Find(name)).OfType<TextBox>().First();
            if (box.Focus())
            {
                // The text replaces the box's content in one assignment with no key events,
                // whereas typing on the phone raises one per key.
                box.Text = text;
            }
            Pump();
        }

        public void Key(Key key)
        {
            (UIElement.Focused ?? Page).RaiseKeyDown(key);
            Pump();
        }

        public void Pick(string list, int index, string nameOrText = null)
        {
            ListBox box = (ListBox)Find(list);
            FrameworkElement item = box.Containers[index];
            FrameworkElement target = nameOrText == null ? item.Elements.FirstOrDefault() ?? item : Find(nameOrText, item);
            box.SelectedItem = box.Shown[index];
            Touch(target);
        }

        public void ItemMenu(string list, int index, string header)
        {
            ContextMenu menu = Tree(((ListBox)Find(list)).Containers[index]).Select(ContextMenuService.GetContextMenu).First(m => m != null);
            menu.Items.OfType<MenuItem>().First(m => Equals(m.Header, header)).OnClick();
            Pump();
        }

        public void AppBarButton(int index) => PressAppBar(Page.ApplicationBar?.Buttons, index);

        public void AppBarMenu(int index) => PressAppBar(Page.ApplicationBar?.MenuItems, index);

        public void TapPage()
        {
            Browser?.TakeFocus();
            // Taps and holds always land at the fixed point (240, 400), whereas the phone reports
            // the point actually touched.
            Gesture(l => l.OnTap(new Microsoft.Phone.Controls.GestureEventArgs { Position = new Point(240, 400) }));
        }

        public void Hold(string link)
        {
            SetPage(ShownPage.ToString(), "getCurrentLink", link);
            Gesture(l => l.OnHold(new Microsoft.Phone.Controls.GestureEventArgs { Position = new Point(240, 400) }));
        }

        public void Flick(string edge)
        {
            double width = Page.ActualWidth, height = Page.ActualHeight;
            // Each flick starts at the middle of an edge with a fixed speed of 1000, whereas a
            // real flick carries the finger's own position and speed.
            FlickGestureEventArgs e = edge switch
            {
                "left" => new FlickGestureEventArgs { Position = new Point(0, height / 2), Direction = Orientation.Horizontal, HorizontalVelocity = 1000 },
                "right" => new FlickGestureEventArgs { Position = new Point(width, height / 2), Direction = Orientation.Horizontal, HorizontalVelocity = -1000 },
                "top" => new FlickGestureEventArgs { Position = new Point(width / 2, 0), Direction = Orientation.Vertical, VerticalVelocity = 1000 },
                _ => new FlickGestureEventArgs { Position = new Point(width / 2, height), Direction = Orientation.Vertical, VerticalVelocity = -1000 }
            };
            Gesture(l => l.OnFlick(e));
        }

        public void Rotate(PageOrientation orientation)
        {
            bool landscape = orientation.ToString().StartsWith("Landscape");
            if (Page.SupportedOrientations == SupportedPageOrientation.PortraitOrLandscape || landscape == (Page.SupportedOrientations == SupportedPageOrientation.Landscape))
            {
                FrameworkElement.Landscape = landscape;
                Page.Rotate(orientation);
            }
            Pump();
        }

        public void AnswerPrompt(string text)
        {
            InputPrompt prompt = Prompt ?? throw new InvalidOperationException("no prompt is shown");
            Prompt = null;
            prompt.Complete(text);
            Pump();
        }

        public void SetPage(string address, string function, object answer)
        {
            string key = new Uri(address, UriKind.RelativeOrAbsolute).ToString();
            if (!Web.ContainsKey(key))
            {
                Web[key] = new Dictionary<string, object>();
            }
            Web[key][function] = answer;
        }

        internal MessageBoxResult ShowMessage(string text, string caption, MessageBoxButton button)
        {
            Records.Enqueue("message: " + caption + ": " + text);
            // On the phone the user picks a button; here a queued answer comes first, then
            // AskUser, and with neither an OK box gives OK and any other box gives Cancel.
            return Answers.Count > 0 ? Answers.Dequeue() : AskUser?.Invoke(text, button) ?? (button == MessageBoxButton.OK ? MessageBoxResult.OK : MessageBoxResult.Cancel);
        }

        public string Screen()
        {
            StringBuilder screen = new StringBuilder("== " + Page?.Source + " (" + Page?.Orientation + ")\n");
            foreach (string line in Tree(Page, false).Select(Describe).Where(l => l != null))
            {
                screen.AppendLine(line);
            }
            if (Page?.ApplicationBar?.IsVisible == true)
            {
                screen.AppendLine("app bar: " + AppBarItems(Page.ApplicationBar.Buttons));
                screen.Append(Page.ApplicationBar.MenuItems.Count > 0 ? "menu: " + AppBarItems(Page.ApplicationBar.MenuItems) + "\n" : "");
            }
            if (Prompt != null)
            {
                screen.AppendLine("prompt: " + Prompt.Title + ": " + Prompt.Message);
            }
            List<string> records = Records.ToList();
            records.Skip(shownRecords).ToList().ForEach(r => screen.AppendLine(r));
            shownRecords = records.Count;
            return screen.ToString();
        }

        private static string Label(FrameworkElement e) => e switch
        {
            TextBlock t => t.Text,
            TextBox t => t.Text,
            MenuItem m => m.Header?.ToString(),
            ContentControl c when !c.Elements.Any() => c.Content?.ToString(),
            _ => null
        };

        private static string Describe(FrameworkElement e) => e switch
        {
            TextBox t => Owner(t).Name + ": [" + t.Text + "]" + (UIElement.Focused == t ? " (typing)" : ""),
            ToggleButton t => (t.IsChecked == true ? "[x] " : "[ ] ") + Label(t),
            ButtonBase b => "<" + (b.Name ?? Label(b)) + (b.Name != null && Label(b) != null ? ": " + Label(b) : "") + ">" + (b.IsEnabled ? "" : " (off)"),
            ListBox l => (l.Name ?? "list") + ":" + string.Concat(l.Containers.Select((c, i) => "\n  " + (Equals(l.SelectedItem, l.Shown[i]) ? "*" : " ") + i + ". "
                + string.Join(" | ", Tree(c).Skip(1).Select(x => x is Image image ? (image.Source == null ? null : "icon " + image.Source) : x is ToggleButton ? Describe(x) : Label(x)).Where(x => !string.IsNullOrEmpty(x))))),
            TextBlock t when t.Text.Length > 0 => (t.Name != null ? t.Name + ": " : "") + t.Text,
            ProgressBar p when p.IsIndeterminate => "(loading)",
            WebBrowser w => "web page: " + w.Source + string.Concat(w.GetCookies().Cast<System.Net.Cookie>().Where(c => !c.Expired).Select(c => " cookie " + c))
                + (string.IsNullOrEmpty(w.Headers) ? "" : " (" + w.Headers + ")") + Ran(w),
            _ => null
        };

        private static string Ran(WebBrowser browser)
        {
            string ran = string.Concat(browser.Scripts.Skip(browser.ShownScripts).Select(s => "\n  ran " + (s.Length > 72 ? s.Substring(0, 69) + "..." : s)));
            browser.ShownScripts = browser.Scripts.Count;
            return ran;
        }

        private static FrameworkElement Owner(FrameworkElement e)
        {
            FrameworkElement scope = e;
            while (scope.NameScope == null && scope.Parent is FrameworkElement parent)
            {
                scope = parent;
            }
            return scope is PhoneApplicationPage || scope.Name == null ? e : scope;
        }

        private static string AppBarItems(System.Collections.IList items) =>
            string.Join(" | ", items.Cast<ApplicationBarMenuItem>().Select((item, i) => i + ". " + item.Text + (item.IsEnabled ? "" : " (off)")));

        private void PressAppBar(System.Collections.IList items, int index)
        {
            ApplicationBarMenuItem item = (ApplicationBarMenuItem)items?[index];
            if (item == null || !Page.ApplicationBar.IsVisible || !item.IsEnabled)
            {
                throw new InvalidOperationException("the app bar item " + index + " is not shown or is off");
            }
            item.OnClick();
            Pump();
        }

        private void Touch(FrameworkElement target)
        {
            if (target is Control control)
            {
                control.Focus();
            }
            target.RaiseTap();
            if (target is ButtonBase button && button.IsEnabled)
            {
                button.OnClick();
            }
            Pump();
        }

        private void Gesture(Action<GestureListener> raise)
        {
            Tree(Page).Where(e => e.Values.ContainsKey("GestureListener")).ToList().ForEach(e => raise(GestureService.GetGestureListener(e)));
            Pump();
        }
    }
}
