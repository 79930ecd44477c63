// Stand-in for the phone's own libraries: Microsoft.Phone (frame, pages, WebBrowser, shell, app bar, launchers,
// marketplace licence), the phone toolkit (gestures, context menu, rotate transition), Microsoft.Phone.Reactive (handed on
// to System.Reactive), Coding4Fun's InputPrompt, XNA's MediaLibrary and Flurry's analytics. What the phone shows or
// launches is kept by WindowsPhone.Device; the WebBrowser keeps a journal and runs no page: a page's functions answer
// what the device was told they answer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.Windows.Threading;
using System.Xml.Linq;
using WindowsPhone;

namespace Microsoft.Phone.Controls
{
    public enum PageOrientation
    {
        None,
        Portrait,
        Landscape,
        PortraitUp,
        PortraitDown,
        LandscapeLeft,
        LandscapeRight
    }

    public enum SupportedPageOrientation
    {
        Portrait,
        Landscape,
        PortraitOrLandscape
    }

    public enum RotateTransitionMode
    {
        In90Clockwise,
        In90Counterclockwise,
        In180Clockwise,
        In180Counterclockwise
    }

    public interface ITransition
    {
        event EventHandler Completed;

        void Begin();

        void Stop();
    }

    public class OrientationChangedEventArgs : EventArgs
    {
        internal OrientationChangedEventArgs(PageOrientation orientation) => Orientation = orientation;

        public PageOrientation Orientation { get; }
    }

    public class NavigatingEventArgs : EventArgs
    {
        internal NavigatingEventArgs(Uri uri) => Uri = uri;

        public Uri Uri { get; }
    }

    public class GestureEventArgs : EventArgs
    {
        internal Point Position;

        /// <summary>
        /// The relativeTo element is ignored and the stored position is returned as is, unlike the
        /// toolkit, which gives the position relative to that element.
        /// </summary>
        public Point GetPosition(UIElement relativeTo) => Position;
    }

    public class FlickGestureEventArgs : GestureEventArgs
    {
        public Orientation Direction { get; internal set; }
        public double HorizontalVelocity { get; internal set; }
        public double VerticalVelocity { get; internal set; }
    }

    public class PhoneApplicationFrame : ContentControl
    {
        internal static PhoneApplicationFrame Current;
        internal readonly Stack<PhoneApplicationPage> BackStack = new Stack<PhoneApplicationPage>();

        public PhoneApplicationFrame()
        {
            Current = this;
            IsLoaded = true;
        }

        public event EventHandler<NavigationEventArgs> Navigated;
        public event EventHandler<NavigationFailedEventArgs> NavigationFailed;

        internal void Navigate(Uri uri) => Dispatcher.BeginInvoke(() =>
        {
            PhoneApplicationPage page;
            try
            {
                Assembly assembly = Application.Current.GetType().Assembly;
                XElement xaml = XamlLoader.Resource(assembly, uri.OriginalString.TrimStart('/'));
                page = (PhoneApplicationPage)Activator.CreateInstance(assembly.GetType((string)xaml.Attribute(XName.Get("Class", "http://schemas.microsoft.com/winfx/2006/xaml"))));
            }
            catch (Exception e)
            {
                NavigationFailed?.Invoke(this, new NavigationFailedEventArgs(uri, e));
                return;
            }
            if (Content is PhoneApplicationPage old)
            {
                BackStack.Push(old);
            }
            page.Source = uri;
            Show(page, NavigationMode.New);
        });

        internal void GoBack() => Dispatcher.BeginInvoke(() => Show(BackStack.Pop(), NavigationMode.Back));

        private void Show(PhoneApplicationPage page, NavigationMode mode)
        {
            page.NavigationService = new NavigationService(this);
            Content = page;
            NavigationEventArgs e = new NavigationEventArgs(page.Source, mode);
            Navigated?.Invoke(this, e);
            page.OnNavigatedTo(e);
        }
    }

    public class PhoneApplicationPage : UserControl
    {
        internal Uri Source;

        public NavigationService NavigationService { get; internal set; }
        public Shell.IApplicationBar ApplicationBar { get; set; }
        public PageOrientation Orientation { get; set; } = PageOrientation.Portrait;
        public SupportedPageOrientation SupportedOrientations { get; set; }

        public event EventHandler<OrientationChangedEventArgs> OrientationChanged;

        protected internal virtual void OnNavigatedTo(NavigationEventArgs e)
        {
        }

        protected internal virtual void OnBackKeyPress(CancelEventArgs e)
        {
        }

        internal void Rotate(PageOrientation orientation)
        {
            Orientation = orientation;
            OrientationChanged?.Invoke(this, new OrientationChangedEventArgs(orientation));
        }
    }

    public class WebBrowser : Control
    {
        internal readonly List<Uri> Journal = new List<Uri>();
        internal readonly List<string> Scripts = new List<string>();
        internal readonly CookieCollection Cookies = new CookieCollection();
        internal string Headers;
        internal int ShownScripts;
        private int position = -1;

        public bool IsScriptEnabled { get; set; }
        public Uri Source => position < 0 ? null : Journal[position];

        public event EventHandler<NavigatingEventArgs> Navigating;
        public event EventHandler<NavigationEventArgs> Navigated;
        public event EventHandler<NavigationFailedEventArgs> NavigationFailed;

        public void Navigate(Uri uri) => Navigate(uri, null, null);

        /// <summary>
        /// The post data is ignored in this stub and the headers are only kept, unlike the phone's
        /// browser, which sends both with the request.
        /// </summary>
        public void Navigate(Uri uri, byte[] postData, string additionalHeaders)
        {
            ArgumentNullException.ThrowIfNull(uri);
            Headers = additionalHeaders;
            Navigating?.Invoke(this, new NavigatingEventArgs(uri));
            string type = Answer(uri, "content-type") as string ?? "text/html";
            if (!(type.Contains("text") || type.Contains("html")) || (!uri.IsAbsoluteUri && !IsolatedStorageFile.GetUserStoreForApplication().FileExists(uri.OriginalString.TrimStart('/'))))
            {
                NavigationFailed?.Invoke(this, new NavigationFailedEventArgs(uri, new WebException(uri + " is not a page that the phone shows")));
                return;
            }
            if (uri != Source)
            {
                Journal.RemoveRange(position + 1, Journal.Count - position - 1);
                Journal.Add(uri);
                position = Journal.Count - 1;
            }
            Navigated?.Invoke(this, new NavigationEventArgs(uri));
        }

        public object InvokeScript(string scriptName, params string[] args)
        {
            Scripts.Add(scriptName + "(" + string.Join(", ", args) + ")");
            Match go = Regex.Match(args.FirstOrDefault() ?? "", @"^history\.go\((-?\d*)\)$");
            int target = position + (go.Groups[1].Value.Length == 0 ? 0 : int.Parse(go.Groups[1].Value));
            if (scriptName == "execScript" && go.Success && target >= 0 && target < Journal.Count)
            {
                Navigating?.Invoke(this, new NavigatingEventArgs(Journal[target]));
                position = target;
                Navigated?.Invoke(this, new NavigationEventArgs(Source));
            }
            return Source == null ? null : Answer(Source, scriptName);
        }

        private static object Answer(Uri page, string name) =>
            Device.Current.Web.TryGetValue(page.ToString(), out Dictionary<string, object> answers) && answers.TryGetValue(name, out object answer) ? answer : null;
    }

    public static class WebBrowserExtensions
    {
        public static CookieCollection GetCookies(this WebBrowser browser) => browser.Cookies;
    }

    public static class GestureService
    {
        public static GestureListener GetGestureListener(DependencyObject obj)
        {
            if (!obj.Values.TryGetValue("GestureListener", out object listener))
            {
                obj.Values["GestureListener"] = listener = new GestureListener();
            }
            return (GestureListener)listener;
        }
    }

    public class GestureListener
    {
        public event EventHandler<GestureEventArgs> Tap;
        public event EventHandler<GestureEventArgs> Hold;
        public event EventHandler<FlickGestureEventArgs> Flick;

        internal void OnTap(GestureEventArgs e) => Tap?.Invoke(this, e);

        internal void OnHold(GestureEventArgs e) => Hold?.Invoke(this, e);

        internal void OnFlick(FlickGestureEventArgs e) => Flick?.Invoke(this, e);
    }

    public static class ContextMenuService
    {
        public static ContextMenu GetContextMenu(DependencyObject element) =>
            element.Values.TryGetValue("ContextMenu", out object menu) ? (ContextMenu)menu : null;

        public static void SetContextMenu(DependencyObject element, ContextMenu value)
        {
            element.Values["ContextMenu"] = value;
            value.Parent = element;
        }
    }

    public class ContextMenu : ItemsControl
    {
    }

    public class MenuItem : Control
    {
        public object Header { get => Get<object>(); set => Set(value); }

        public event RoutedEventHandler Click;

        internal void OnClick() => Click?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
    }

    public class RotateTransition
    {
        public RotateTransitionMode Mode { get; set; }

        /// <summary>
        /// The rotation is only recorded on the device: the returned transition is a storyboard
        /// that animates nothing and completes on the next dispatcher run.
        /// </summary>
        public ITransition GetTransition(UIElement element)
        {
            Device.Current.Records.Enqueue("transition: rotate " + Mode);
            return new Transition();
        }

        private class Transition : Storyboard, ITransition
        {
        }
    }
}

namespace Microsoft.Phone.Shell
{
    public enum IdleDetectionMode
    {
        Enabled,
        Disabled
    }

    public interface IApplicationBar
    {
        IList Buttons { get; }
        IList MenuItems { get; }
        bool IsVisible { get; set; }
    }

    public class LaunchingEventArgs : EventArgs
    {
    }

    public class ActivatedEventArgs : EventArgs
    {
        public bool IsApplicationInstancePreserved { get; internal set; }
    }

    public class DeactivatedEventArgs : EventArgs
    {
    }

    public class ClosingEventArgs : EventArgs
    {
    }

    public class PhoneApplicationService
    {
        public PhoneApplicationService() => Current = this;

        public static PhoneApplicationService Current { get; private set; }
        public IdleDetectionMode UserIdleDetectionMode { get; set; }

        public event EventHandler<LaunchingEventArgs> Launching;
        public event EventHandler<ActivatedEventArgs> Activated;
        public event EventHandler<DeactivatedEventArgs> Deactivated;
        public event EventHandler<ClosingEventArgs> Closing;

        internal void OnLaunching() => Launching?.Invoke(this, new LaunchingEventArgs());

        internal void OnActivated(bool preserved) => Activated?.Invoke(this, new ActivatedEventArgs { IsApplicationInstancePreserved = preserved });

        internal void OnDeactivated() => Deactivated?.Invoke(this, new DeactivatedEventArgs());

        internal void OnClosing() => Closing?.Invoke(this, new ClosingEventArgs());
    }

    [ContentProperty("Buttons")]
    public class ApplicationBar : IApplicationBar
    {
        public IList Buttons { get; } = new List<object>();
        public IList MenuItems { get; } = new List<object>();
        public bool IsVisible { get; set; } = true;
    }

    public class ApplicationBarMenuItem
    {
        public string Text { get; set; }
        public bool IsEnabled { get; set; } = true;

        public event EventHandler Click;

        internal void OnClick() => Click?.Invoke(this, EventArgs.Empty);
    }

    public class ApplicationBarIconButton : ApplicationBarMenuItem
    {
        public Uri IconUri { get; set; }
    }

    public static class SystemTray
    {
        public static bool IsVisible { get; set; }
    }
}

namespace Microsoft.Phone.Tasks
{
    public class WebBrowserTask
    {
        public Uri Uri { get; set; }

        public void Show() => Device.Current.Records.Enqueue("launched: web browser " + Uri);
    }

    public class MarketplaceDetailTask
    {
        public void Show() => Device.Current.Records.Enqueue("launched: marketplace details");
    }

    public class MarketplaceReviewTask
    {
        public void Show() => Device.Current.Records.Enqueue("launched: marketplace review");
    }
}

namespace Microsoft.Phone.Marketplace
{
    public class LicenseInformation
    {
        public bool IsTrial() => !Device.Current.Paid;
    }
}

namespace Microsoft.Phone.Reactive
{
    public interface IEvent<TEventArgs> where TEventArgs : EventArgs
    {
        object Sender { get; }
        TEventArgs EventArgs { get; }
    }

    public static class Observable
    {
        public static IObservable<IEvent<TEventArgs>> FromEvent<TEventArgs>(object target, string eventName) where TEventArgs : EventArgs =>
            System.Reactive.Linq.Observable.Select(System.Reactive.Linq.Observable.FromEventPattern<TEventArgs>(target, eventName),
                e => (IEvent<TEventArgs>)new Event<TEventArgs>(e.Sender, e.EventArgs));

        public static IObservable<TSource> ObserveOn<TSource>(this IObservable<TSource> source, Dispatcher dispatcher) =>
            System.Reactive.Linq.Observable.ObserveOn(source, new DispatcherSynchronizationContext(dispatcher));

        private record Event<TEventArgs>(object Sender, TEventArgs EventArgs) : IEvent<TEventArgs> where TEventArgs : EventArgs;
    }
}

namespace Coding4Fun.Phone.Controls
{
    public enum PopUpResult
    {
        Ok,
        Cancelled
    }

    public class PopUpEventArgs<T, TPopUpResult> : EventArgs
    {
        public T Result { get; internal set; }
    }

    public class InputPrompt
    {
        public string Title { get; set; }
        public string Message { get; set; }

        public event EventHandler<PopUpEventArgs<string, PopUpResult>> Completed;

        public void Show() => Device.Current.Prompt = this;

        internal void Complete(string text) => Completed?.Invoke(this, new PopUpEventArgs<string, PopUpResult> { Result = text });
    }
}

namespace Microsoft.Xna.Framework.Media
{
    public class MediaLibrary
    {
        public void SavePicture(string name, Stream source)
        {
            MemoryStream picture = new MemoryStream();
            source.CopyTo(picture);
            Device.Current.Pictures[name] = picture.ToArray();
            Device.Current.Records.Enqueue("saved: " + name);
        }
    }
}

namespace FlurryWP7SDK
{
    public static class Api
    {
        public static void StartSession(string apiKey) => Device.Current.Records.Enqueue("analytics: session " + apiKey);

        /// <summary>
        /// An empty body here, so logged events leave no record, unlike Flurry, which reports each
        /// event to its service.
        /// </summary>
        public static void LogEvent(string eventName, bool timed)
        {
        }
    }
}
