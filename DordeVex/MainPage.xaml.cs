using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Reactive;
using Microsoft.Phone.Shell;
using System.ComponentModel;
using System.IO.IsolatedStorage;
using Coding4Fun.Phone.Controls;
using EldeFen;
using System.Windows.Resources;
using Microsoft.Xna.Framework.Media;
using System.Windows.Media.Imaging;
using System.IO;
using System.Windows.Markup;
using Microsoft.Phone.Tasks;
using System.Collections.Generic;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace DordeVex
{
    public partial class MainPage : PhoneApplicationPage
    {
        #region property

        /// <summary>
        /// True while the URL panel and application bar are shown. It starts false, and the
        /// ToggleControl call at the end of first-time setup turns it on.
        /// </summary>
        private bool isShowControl = false;
        /// <summary>
        /// True while ContextBox is open. gl_Tap checks it so that a tap does not also hide the
        /// controls.
        /// </summary>
        private bool isShowContextMenu = false;
        /// <summary>
        /// Set by the URL box focus handlers. Navigated leaves the box's text alone while the user
        /// is typing.
        /// </summary>
        private bool isUrlBoxFocus = false;
        /// <summary>
        /// Link captured by the last hold gesture. Open, open-in-new-tab and copy all act on it.
        /// </summary>
        private string currentLink;
        /// <summary>
        /// Orientation seen before the latest change. It picks the rotation direction, and
        /// ToggleControl and SwitchTabAnimation use it to tell portrait layout from landscape.
        /// </summary>
        private PageOrientation lastOrientation = PageOrientation.Portrait;
        /// <summary>
        /// Trimmed forms of the URLs typed into the URL box. Navigated checks them to flag a page
        /// as already seen.
        /// </summary>
        private List<string> historyUrl;
        /// <summary>
        /// Slide direction for the next SwitchTabAnimation. Every GotoTab caller sets it first, and
        /// NEWWEB slides the same way as SWITCHTABLEFT.
        /// </summary>
        private NavigateMode navigateMode = NavigateMode.NEWWEB;

        #endregion

        #region constructor

        // Constructor
        public MainPage()
        {
            InitializeComponent();

            // The page binds to the shared ProgramData instance, the same object the tab logic
            // reads through ProgramData.Current.
            DataContext = ProgramData.Current;
        }

        #endregion

        #region method

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // A New navigation does the one-time setup. Any other mode means the user came back
            // from another page, so only settings changes and queued commands are handled.
            if (e.NavigationMode == NavigationMode.New)
            {
                // events
                OrientationChanged += new EventHandler<OrientationChangedEventArgs>(MainPage_OrientationChanged);

                // Must exist before NewTab or GotoTab, because the Navigated handler they wire
                // reads it.
                historyUrl = new List<string>();

                // init containers
                if (ProgramData.Current.CurrentBrowser == null)
                {
                    // With no current browser, a home-page tab is opened. Otherwise the existing
                    // current browser is re-entered through GotoTab, which also attaches this
                    // page's handlers if BrowserStack does not contain it.
                    NewTab();
                }
                else
                {
                    GotoTab(ProgramData.Current.Browsers.IndexOf(ProgramData.Current.CurrentBrowser));
                }

                // Copies bundled resource files into isolated storage; it skips the copy if the
                // first file is already there.
                SaveFilesToIsoStore();

                GestureListener gl = GestureService.GetGestureListener(ContentPanel);

                #region flick
                // ObserveOn moves each gesture callback onto the UI dispatcher, since the handlers
                // touch controls and the application bar.
                Observable.FromEvent<FlickGestureEventArgs>(gl, "Flick")
                    .ObserveOn(Deployment.Current.Dispatcher)
                    .Subscribe(evt => gl_Flick(evt));
                #endregion

                #region tap
                Observable.FromEvent<Microsoft.Phone.Controls.GestureEventArgs>(gl, "Tap")
                    .ObserveOn(Deployment.Current.Dispatcher)
                    .Subscribe(evt => gl_Tap(evt));
                #endregion

                #region hold
                Observable.FromEvent<Microsoft.Phone.Controls.GestureEventArgs>(gl, "Hold")
                    .ObserveOn(Deployment.Current.Dispatcher)
                    .Subscribe(evt => gl_Hold(evt));
                #endregion

                #region current browser change
                // ProgramData raises this event when the current browser changes; the handler
                // re-syncs the URL box text.
                Observable.FromEvent<EventArgs>(ProgramData.Current, "CurrentBrowserChanged")
                    .ObserveOn(Deployment.Current.Dispatcher)
                    .Subscribe(evt => CurrentBrowserChanged());
                #endregion

                #region auto control box
                // The URL box exposes its suggestion ListBox, which is given a string template and
                // placed inside the AutoCompleteBox panel.
                ListBox autoCompleteListBox = UrlTextBox.AutoCompleteList;
                autoCompleteListBox.ItemTemplate = CreateDataTemplate();
                // Any change of selection starts navigation to whatever the URL box holds at that
                // moment.
                autoCompleteListBox.SelectionChanged += new SelectionChangedEventHandler(SelectUrlInAutoCompleteBox);

                AutoCompleteBox.Children.Add(autoCompleteListBox);
                #endregion

                #region add buy button if trial
                // The purchase item is appended after the fixed menu items, so the indices used by
                // CheckFavorite and SetCompatMenu still point at the same entries.
                if (ProgramData.Current.IsTrial)
                {
                    ApplicationBarMenuItem buy = new ApplicationBarMenuItem();
                    buy.Text = "purchase";
                    buy.Click += new EventHandler(Buy_Click);
                    ApplicationBar.MenuItems.Add(buy);
                }
                #endregion

                // first time to launch this app to show user how to use DordeVex.
                if (!ProgramData.HasUserSeenIntro())
                {
                    // Navigation to the intro page is requested, and the rest of this method still
                    // runs, including the ToggleControl below.
                    NavigationService.Navigate(new Uri("/HowToPage.xaml", UriKind.Relative));
                }

                // isShowControl starts false, so this first toggle shows the URL panel and
                // application bar.
                ToggleControl();
            }
            else
            {
                // keep visible setting has changed.
                if (ProgramData.Current.Settings.KeepControllerVisible && !isShowControl)
                {
                    // The setting may have been turned on on another page while the controls were
                    // hidden. ToggleControl refuses only to hide, so this call shows them.
                    ToggleControl();
                }

                // do command that requested. i.e switch tab command
                if (ProgramData.Current.ToDoCommand.Count > 0)
                {
                    // Drains the queue in insertion order: run the first command, then remove it.
                    // If DoCommand throws, the loop stops and that command stays queued.
                    while (ProgramData.Current.ToDoCommand.Count > 0)
                    {
                        DoCommand(ProgramData.Current.ToDoCommand.First());
                        ProgramData.Current.ToDoCommand.Remove(ProgramData.Current.ToDoCommand.First());
                    }
                }
            }
        }

        private void CurrentBrowserChanged()
        {
            // Shows CurrentUri of the new current browser.
            UrlTextBox.Text = ProgramData.Current.CurrentBrowser.CurrentUri;
        }

        private void SaveFilesToIsoStore()
        {
            // Only the first entry's existence is checked below. With one file listed, a file
            // already present skips the whole copy.
            string[] ResourcesFileList = { "fix.htm" };

            IsolatedStorageFile userStoreForApplication = IsolatedStorageFile.GetUserStoreForApplication();

            if (!userStoreForApplication.FileExists(ResourcesFileList[0]))
            {
                foreach (string fileName in ResourcesFileList)
                {
                    // Each name is loaded as a relative application resource and read whole into a
                    // byte array, using the stream length as the byte count.
                    StreamResourceInfo sri = Application.GetResourceStream(new Uri(fileName, UriKind.Relative));
                    using (BinaryReader br = new BinaryReader(sri.Stream))
                    {
                        byte[] data = br.ReadBytes((int)sri.Stream.Length);
                        SaveToIsoStore(fileName, data);
                    }
                }
            }
        }

        /// <summary>
        /// Writes data under fileName, which may contain '/' separators. Missing parent directories
        /// are created first, and an existing file is deleted before a new one is written.
        /// </summary>
        private void SaveToIsoStore(string fileName, byte[] data)
        {
            string strBaseDir = string.Empty;
            string delimStr = "/";
            char[] delimiter = delimStr.ToCharArray();
            // For "a/b/c.htm" this gives ["a","b","c.htm"]; for "fix.htm" it gives one element, so
            // the directory loop below runs zero times.
            string[] dirsPath = fileName.Split(delimiter);

            IsolatedStorageFile userStoreForApplication = IsolatedStorageFile.GetUserStoreForApplication();
            //Create any missing directories
            for (int i = 0; i < dirsPath.Length - 1; i++)
            {
                // Builds the directory path one segment at a time. For the example above, "a" is
                // created, then "a" combined with "b", and the last segment (the file name) is
                // skipped.
                strBaseDir = System.IO.Path.Combine(strBaseDir, dirsPath[i]);
                userStoreForApplication.CreateDirectory(strBaseDir);
            }

            // The old file is removed so that the bytes written next replace its contents.
            if (userStoreForApplication.FileExists(fileName))
            {
                userStoreForApplication.DeleteFile(fileName);
            }

            //Write the file
            using (BinaryWriter bw = new BinaryWriter(userStoreForApplication.CreateFile(fileName)))
            {
                bw.Write(data);
                bw.Close();
            }
        }

        private void Buy_Click(object sender, object e)
        {
            MarketplaceDetailTask task = new MarketplaceDetailTask();
            task.Show();
        }

        /// <summary>
        /// Builds the auto-complete item template at runtime from a XAML string. {Binding} binds
        /// the TextBlock to the item itself, so each suggestion shows as its string form.
        /// </summary>
        private DataTemplate CreateDataTemplate()
        {
            string xamlForTemplate = @"<DataTemplate
                xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
                xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">
                    <Grid>
                        <TextBlock Text='{Binding}' FontSize='24' Margin='10,5' />
                    </Grid>       
                </DataTemplate>";

            DataTemplate template = (DataTemplate)XamlReader.Load(xamlForTemplate);
            return template;
        }

        private void SelectUrlInAutoCompleteBox(object sender, EventArgs e)
        {
            // GoButton_Click does not read its parameters, so nulls are passed.
            GoButton_Click(null, null);
        }

        /// <summary>
        /// Runs a rotate transition matched to the old and new orientation, and hides the controls
        /// if they are shown.
        /// </summary>
        private void MainPage_OrientationChanged(object sender, OrientationChangedEventArgs e)
        {
            PageOrientation orientation = e.Orientation;
            RotateTransition rotate = new RotateTransition();

            // ToggleControl flips the state, so with the controls shown this call hides them
            // before the layout rotates.
            if (isShowControl)
            {
                ToggleControl();
            }

            switch (orientation)
            {
                case PageOrientation.Landscape:
                case PageOrientation.LandscapeRight:
                    {
                        // Example: a change from PortraitUp to LandscapeRight rotates 90°
                        // counterclockwise; any other previous orientation rotates 180° clockwise.
                        if (lastOrientation == PageOrientation.PortraitUp)
                        {
                            rotate.Mode = RotateTransitionMode.In90Counterclockwise;
                        }
                        else
                        {
                            rotate.Mode = RotateTransitionMode.In180Clockwise;
                        }
                    }
                    break;
                case PageOrientation.LandscapeLeft:
                    {
                        // Going from LandscapeRight to LandscapeLeft is a half turn. From portrait
                        // it is a quarter turn clockwise.
                        if (lastOrientation == PageOrientation.LandscapeRight)
                        {
                            rotate.Mode = RotateTransitionMode.In180Counterclockwise;
                        }
                        else
                        {
                            rotate.Mode = RotateTransitionMode.In90Clockwise;
                        }
                    }
                    break;
                case PageOrientation.Portrait:
                case PageOrientation.PortraitUp:
                    {
                        // Coming back from LandscapeLeft turns 90° counterclockwise; from any
                        // other orientation it turns 90° clockwise.
                        if (lastOrientation == PageOrientation.LandscapeLeft)
                        {
                            rotate.Mode = RotateTransitionMode.In90Counterclockwise;
                        }
                        else
                        {
                            rotate.Mode = RotateTransitionMode.In90Clockwise;
                        }
                    }
                    break;
            }

            // The transition targets whatever page the root frame is showing at that moment.
            PhoneApplicationPage page = (PhoneApplicationPage)((PhoneApplicationFrame)System.Windows.Application.Current.RootVisual).Content;

            // Execute the transition
            ITransition transition = rotate.GetTransition(page);

            // The transition is stopped once it completes.
            transition.Completed += new EventHandler((object s, EventArgs args) =>
            {
                transition.Stop();
            });

            transition.Begin();

            // Recorded after the switch so the next change compares against this orientation.
            lastOrientation = orientation;
        }

        /// <summary>
        /// Attached to every Browser through ApplyEvent, so sender is the browser that navigated,
        /// which need not be the current tab.
        /// </summary>
        void Navigated(object sender, NavigationEventArgs e)
        {
            // A page counts as seen when its trimmed URI matches one typed into the URL box. That
            // flag is passed to AddToHistory along with the page URL and title.
            bool hasSeen = false;

            if (historyUrl.Contains(((Browser)sender).TrimUri))
            {
                hasSeen = true;
            }

            // update history
            ProgramData.Current.AddToHistory(new WebPage() { PageUrl = e.Uri.ToString(), PageTitle = ((Browser)sender).PageTitle },hasSeen);

            // change UrlTextBox content
            if (sender == ProgramData.Current.CurrentBrowser)
            {
                // The URL box is left alone while it has focus, so text the user is typing is not
                // overwritten.
                if (!isUrlBoxFocus)
                {
                    // In compat mode the box shows InnerUrl instead of CurrentUri;
                    // SwitchTabAnimation and NewTab make the same choice.
                    if (!ProgramData.Current.CurrentBrowser.IsCompat)
                    {
                        UrlTextBox.Text = ProgramData.Current.CurrentBrowser.CurrentUri;
                    }
                    else
                    {
                        UrlTextBox.Text = ProgramData.Current.CurrentBrowser.InnerUrl;
                    }
                }
            }

            // Refreshes the favorite menu label, because the current page may have changed.
            CheckFavorite();
        }

        private void gl_Hold(IEvent<Microsoft.Phone.Controls.GestureEventArgs> evt)
        {
            Microsoft.Phone.Controls.GestureEventArgs e = evt.EventArgs;

            // An empty string means the hold was not on a link, and nothing happens.
            currentLink = ProgramData.Current.CurrentBrowser.GetSelectedLink();
            if (currentLink != string.Empty)
            {
                Point position = e.GetPosition(ProgramData.Current.CurrentBrowser);

                // If the box would run past the browser's bottom edge, it is placed above the hold
                // point and clamped at 0. Example: browser 700 high, box 200, hold at Y=600 gives
                // 600+200>700, so Top=400. With a browser 300 high and a hold at Y=150, the shift
                // gives -50, so Top=0.
                if (position.Y + ContextBox.ActualHeight > ProgramData.Current.CurrentBrowser.ActualHeight)
                {
                    position.Y = position.Y - ContextBox.ActualHeight;

                    if (position.Y < 0)
                    {
                        position.Y = 0;
                    }

                    ContextBox.Margin = new Thickness() { Top = position.Y, Left = 0, Right = 0 };
                }
                else
                {
                    ContextBox.Margin = new Thickness() { Top = position.Y, Left = 0, Right = 0 };
                }

                ContextBox.Visibility = Visibility.Visible;
                // Moves focus onto GoButton, off the browser. A later tap into the browser then
                // raises its GotFocus, and bGotFocus closes the box.
                GoButton.Focus();
                isShowContextMenu = true;
            }
        }

        /// <summary>
        /// Back first walks the current browser's history. If there is none, the result of
        /// PopBrowserStack decides whether the page leaves or the browser shown now slides in.
        /// </summary>
        protected override void OnBackKeyPress(CancelEventArgs e)
        {
            if (ProgramData.Current.CurrentBrowser.CanNavigateBack)
            {
                ProgramData.Current.CurrentBrowser.NavigateBack();
                e.Cancel = true;
            }
            else
            {
                // A false result leaves Cancel false, so the default back navigation proceeds.
                e.Cancel = ProgramData.Current.PopBrowserStack();
                if (e.Cancel)
                {
                    navigateMode = NavigateMode.SWITCHTABLEFT;
                    GotoTab(ProgramData.Current.Browsers.IndexOf(ProgramData.Current.CurrentBrowser));
                }
            }

            base.OnBackKeyPress(e);
        }

        void DoCommand(string command)
        {
            string[] commandArray = command.Split(' ');

            bool result;
            int data;

            switch (commandArray[0])
            {
                case "CurrentBrowserWasRemove":
                    result = ProgramData.Current.PopBrowserStack();
                    // When PopBrowserStack gives false but tabs remain, the first tab is selected.
                    // With no tabs left, nothing is shown.
                    if (!result && ProgramData.Current.Browsers.Count > 0)
                    {
                        ProgramData.Current.SelectTab(0);
                        result = true;
                    }

                    if (result)
                    {
                        navigateMode = NavigateMode.SWITCHTABLEFT;
                        GotoTab(ProgramData.Current.Browsers.IndexOf(ProgramData.Current.CurrentBrowser));
                    }
                    break;
                case "NavigateToTab":
                    // The second token is a tab index. A non-numeric token makes int.Parse throw,
                    // and an index outside Browsers makes the lookup throw.
                    data = int.Parse(commandArray[1]);

                    // Nothing happens if the requested tab is already current.
                    if (ProgramData.Current.CurrentBrowser != ProgramData.Current.Browsers[data])
                    {
                        ProgramData.Current.SelectTab(data);
                        navigateMode = NavigateMode.SWITCHTABLEFT;
                        GotoTab(ProgramData.Current.Browsers.IndexOf(ProgramData.Current.CurrentBrowser));
                    }

                    break;
            }
        }

        private void UrlTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter in the URL box acts like the Go button.
                GoButton_Click(null, new RoutedEventArgs());
            }
        }

        private void GoButton_Click(object sender, RoutedEventArgs e)
        {
            // Taking focus from the URL box raises its LostFocus, which clears isUrlBoxFocus.
            // After that, Navigated may write the resolved URL back into the box.
            GoButton.Focus();

            // The trimmed typed text is recorded so that Navigated can later flag the resulting
            // page as seen.
            historyUrl.Add(ProgramData.Current.TrimUri(UrlTextBox.Text));
            ProgramData.Current.CurrentBrowser.Navigate(ResolveUrl(UrlTextBox.Text));
        }

        private static string ResolveUrl(string testUrl)
        {
            try
            {
                if (!testUrl.Contains(".") && !testUrl.Contains(":"))
                {
                    // If the user doesn't enter something that looks like a URL, assume that it's search text
                    testUrl = string.Format(ProgramData.Current.Settings.CurrentSearchProvider.SearchString, testUrl);
                }

                if (!testUrl.Contains(":"))
                    testUrl = "http://" + testUrl;

                return testUrl;
            }
            catch (UriFormatException)
            {
                // A UriFormatException raised in this block yields "about:blank".
                return "about:blank";
            }
        }

        /// <summary>
        /// Edge flicks measured against the current browser's bounds. A horizontal flick that
        /// starts within 20 px of the side it leaves switches tabs, or opens TabPage when
        /// SwipeToWrap is set. A vertical flick from the top or bottom 20 px shows hidden controls.
        /// Any exception is swallowed.
        /// </summary>
        private void gl_Flick(IEvent<FlickGestureEventArgs> evt)
        {
            FlickGestureEventArgs e = evt.EventArgs;

            try
            {
                if (e.Direction == System.Windows.Controls.Orientation.Horizontal)
                {
                    // Positive horizontal velocity is a rightward flick. Near the left edge it
                    // moves to the previous tab, and nothing happens on the first tab.
                    if (e.HorizontalVelocity > 0)
                    {
                        Point point = e.GetPosition(ProgramData.Current.CurrentBrowser);

                        if (point.X < 20)
                        {
                            if (ProgramData.Current.Settings.SwipeToWrap)
                            {
                                NavigationService.Navigate(new Uri("/TabPage.xaml", UriKind.Relative));
                            }
                            else
                            {
                                if (ProgramData.Current.Browsers.IndexOf(ProgramData.Current.CurrentBrowser) > 0)
                                {
                                    navigateMode = NavigateMode.SWITCHTABLEFT;
                                    GotoTab(ProgramData.Current.Browsers.IndexOf(ProgramData.Current.CurrentBrowser) - 1);
                                }
                            }
                        }
                    }
                    else
                    {
                        Point point = e.GetPosition(ProgramData.Current.CurrentBrowser);

                        // Example: with a browser 480 wide, a leftward flick at X greater than 460
                        // moves to the next tab, and nothing happens on the last tab.
                        if (point.X > ProgramData.Current.CurrentBrowser.ActualWidth - 20)
                        {
                            if (ProgramData.Current.Settings.SwipeToWrap)
                            {
                                NavigationService.Navigate(new Uri("/TabPage.xaml", UriKind.Relative));
                            }
                            else
                            {
                                if (ProgramData.Current.Browsers.IndexOf(ProgramData.Current.CurrentBrowser) < ProgramData.Current.Browsers.Count - 1)
                                {
                                    navigateMode = NavigateMode.SWITCHTABRIGHT;
                                    GotoTab(ProgramData.Current.Browsers.IndexOf(ProgramData.Current.CurrentBrowser) + 1);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // A positive vertical velocity starting in the top 20 px, or a negative one in
                    // the bottom 20 px, shows the controls. A shown state is never hidden here.
                    if (e.VerticalVelocity > 0)
                    {
                        Point point = e.GetPosition(ProgramData.Current.CurrentBrowser);
                        if (point.Y < 20)
                        {
                            if (!isShowControl)
                            {
                                ToggleControl();
                            }
                        }
                    }
                    else
                    {
                        Point point = e.GetPosition(ProgramData.Current.CurrentBrowser);

                        if (point.Y > ProgramData.Current.CurrentBrowser.ActualHeight - 20)
                        {
                            if (!isShowControl)
                            {
                                ToggleControl();
                            }
                        }
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Slides the target browser in over the page inside AnimateGrid. Only when the slide
        /// completes does the browser become the current tab and the URL box and menus get
        /// refreshed. Any exception while setting up is swallowed.
        /// </summary>
        public void SwitchTabAnimation(Browser browser)
        {
            try
            {
                AnimateGrid.Children.Add(browser);

                AnimateGrid.Visibility = Visibility.Visible;
                // The overlay takes the content panel's size, so one Width is exactly one screen
                // of travel.
                AnimateGrid.Width = ContentPanel.ActualWidth;
                AnimateGrid.Height = ContentPanel.ActualHeight;


                // The grid is parked one width plus one pixel off screen, on the left for NEWWEB
                // and left switches and on the right for right switches. With the controls shown,
                // it also moves down to clear the URL panel: 72 in portrait, or the panel's actual
                // height in landscape.
                if (!isShowControl)
                {
                    if (navigateMode == NavigateMode.NEWWEB || navigateMode == NavigateMode.SWITCHTABLEFT)
                    {
                        // Example: Width 480 gives left margin -481 and right 481, so the grid
                        // sits just off the left edge.
                        AnimateGrid.Margin = new Thickness(-AnimateGrid.Width - 1, 0, AnimateGrid.Width + 1, 0);
                    }
                    else if (navigateMode == NavigateMode.SWITCHTABRIGHT)
                    {
                        AnimateGrid.Margin = new Thickness(AnimateGrid.Width + 1, 0, -AnimateGrid.Width - 1, 0);
                    }
                }
                else
                {
                    #region new url controller size and AnimateGrid Margin change
                    if (lastOrientation == PageOrientation.Portrait || lastOrientation == PageOrientation.PortraitUp || lastOrientation == PageOrientation.PortraitDown)
                    {
                        if (navigateMode == NavigateMode.NEWWEB || navigateMode == NavigateMode.SWITCHTABLEFT)
                        {
                            AnimateGrid.Margin = new Thickness(-AnimateGrid.Width - 1, 72, AnimateGrid.Width + 1, 0);
                        }
                        else if (navigateMode == NavigateMode.SWITCHTABRIGHT)
                        {
                            AnimateGrid.Margin = new Thickness(AnimateGrid.Width + 1, 72, -AnimateGrid.Width - 1, 0);
                        }
                    }
                    else
                    {
                        if (navigateMode == NavigateMode.NEWWEB || navigateMode == NavigateMode.SWITCHTABLEFT)
                        {
                            AnimateGrid.Margin = new Thickness(-AnimateGrid.Width - 1, UrlPanel.ActualHeight, AnimateGrid.Width + 1, 0);
                        }
                        else if (navigateMode == NavigateMode.SWITCHTABRIGHT)
                        {
                            AnimateGrid.Margin = new Thickness(AnimateGrid.Width + 1, UrlPanel.ActualHeight, -AnimateGrid.Width - 1, 0);
                        }
                    }
                    #endregion
                }

                DoubleAnimation animation = new DoubleAnimation();

                animation.Duration = TimeSpan.FromSeconds(0.075);
                animation.AutoReverse = false;
                // This path resolves only if AnimateGrid's RenderTransform is a
                // CompositeTransform.
                Storyboard.SetTargetProperty(animation, new PropertyPath("(UIElement.RenderTransform).(CompositeTransform.TranslateX)"));
                Storyboard.SetTarget(animation, AnimateGrid);
                // TranslateX goes from 0 to +Width for left slides or to -Width for right slides.
                // In the example, the grid ends at -481 + 480 = -1, so it covers the screen.
                animation.From = 0;
                if (navigateMode == NavigateMode.NEWWEB || navigateMode == NavigateMode.SWITCHTABLEFT)
                {
                    animation.To = AnimateGrid.Width;
                }
                else if (navigateMode == NavigateMode.SWITCHTABRIGHT)
                {
                    animation.To = -AnimateGrid.Width;
                }

                Storyboard sb = new Storyboard();

                sb.Children.Add(animation);
                // eh is declared first so the lambda can refer to itself and detach after running
                // once.
                EventHandler eh = null;
                eh = new EventHandler((object s, EventArgs args) =>
                    {
                        AnimateGrid.Visibility = Visibility.Collapsed;
                        // Stopping the storyboard drops the animated TranslateX, and the grid is
                        // collapsed first, so the jump back is not visible.
                        sb.Stop();
                        sb.Completed -= eh;

                        // Removes the browser from the overlay, because an element can have only
                        // one parent and it has to be free when it is selected as the current tab.
                        AnimateGrid.Children.Clear();

                        // The index is looked up at this point, since the tab list may have
                        // changed during the 75 ms slide.
                        ProgramData.Current.SelectTab(ProgramData.Current.Browsers.IndexOf(browser));

                        if (!ProgramData.Current.CurrentBrowser.IsCompat)
                        {
                            UrlTextBox.Text = ProgramData.Current.CurrentBrowser.CurrentUri;
                        }
                        else
                        {
                            UrlTextBox.Text = ProgramData.Current.CurrentBrowser.InnerUrl;
                        }

                        // Menu labels and enabled states follow the newly current browser.
                        CheckFavorite();
                        CheckWebView();
                        SetCompatMenu();
                    });
                sb.Completed += eh;

                sb.Begin();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Flips controls between shown and hidden. With KeepControllerVisible set, controls that
        /// are already shown stay shown, so the call can only show them.
        /// </summary>
        public void ToggleControl()
        {
            if (ProgramData.Current.Settings.KeepControllerVisible && isShowControl)
            {
                return;
            }

            try
            {
                isShowControl = !isShowControl;

                if (lastOrientation == PageOrientation.Portrait || lastOrientation == PageOrientation.PortraitUp || lastOrientation == PageOrientation.PortraitDown)
                {
                    // In portrait the system tray follows the new state. In landscape it stays
                    // hidden.
                    ApplicationBar.IsVisible = isShowControl;
                    SystemTray.IsVisible = isShowControl;
                }
                else
                {
                    ApplicationBar.IsVisible = false;
                    SystemTray.IsVisible = false;
                }

                // This sets the application bar to follow the state in every orientation,
                // overriding the branch above for the bar; only the tray stays landscape-specific.
                ApplicationBar.IsVisible = isShowControl;

                if (isShowControl)
                {
                    UrlPanel.Visibility = Visibility.Visible;
                }
                else
                {
                    UrlPanel.Visibility = Visibility.Collapsed;
                }
            }
            catch
            {
                // If any step throws, the flag flip is reverted.
                isShowControl = !isShowControl;
            }
        }

        private void gl_Tap(IEvent<Microsoft.Phone.Controls.GestureEventArgs> evt)
        {
            // A tap hides shown controls, unless the link context box is open.
            if (isShowControl)
            {
                if (!isShowContextMenu)
                {
                    ToggleControl();
                }
            }
        }

        void NewTab()
        {
            NewTab(ProgramData.Current.Settings.HomePage);
        }

        void NewTab(string uri)
        {
            // The new browser starts at the given URI, so NewTab() with no argument opens the home
            // page from settings.
            Browser browser = new Browser() { InitialUri = uri };

            // Handlers are attached before the browser is handed to ProgramData, so its later
            // Navigated events reach this page.
            ApplyEvent(browser);

            ProgramData.Current.NewTab(browser);
            // Selection here is immediate; a new tab gets no slide animation.
            ProgramData.Current.SelectTab(ProgramData.Current.Browsers.IndexOf(browser));

            UrlTextBox.Text = browser.CurrentUri;
            if (!browser.IsCompat)
            {
                UrlTextBox.Text = browser.CurrentUri;
            }
            else
            {
                UrlTextBox.Text = browser.InnerUrl;
            }
        }

        /// <summary>
        /// Hooks the page's handlers onto a browser. Attaching twice would run each handler twice
        /// per event, which is why GotoTab checks BrowserStack first.
        /// </summary>
        void ApplyEvent(Browser browser)
        {
            #region current navigated
            browser.Navigated += Navigated;
            #endregion

            #region OnContentFocus (for hind contextmenu)
            browser.GotFocus += bGotFocus;
            #endregion
        }

        void bGotFocus(object sender, EventArgs e)
        {
            // Focus moving into a browser closes an open link context box.
            if (isShowContextMenu)
            {
                ContextBox.Visibility = Visibility.Collapsed;
                isShowContextMenu = false;
            }
        }

        /// <summary>
        /// Switches to the tab at index. Handlers are attached only to browsers that BrowserStack
        /// does not contain. The slide runs only when that tab is not already current; otherwise
        /// only the wiring step applies.
        /// </summary>
        void GotoTab(int index)
        {
            if (!ProgramData.Current.BrowserStack.Contains(ProgramData.Current.Browsers[index]))
            {
                ApplyEvent(ProgramData.Current.Browsers[index]);
            }

            if (ProgramData.Current.CurrentBrowser != ProgramData.Current.Browsers[index])
            {
                SwitchTabAnimation(ProgramData.Current.Browsers[index]);
            }
        }

        #endregion

        #region buttons events

        /// <summary>
        /// Opens a home-page tab, then brings the favorite, view and compat menu states in line
        /// with it.
        /// </summary>
        private void NewTab_Click(object sender, EventArgs e)
        {
            NewTab();

            CheckFavorite();
            CheckWebView();
            SetCompatMenu();
        }

        private void Open_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Opens the held link in the current tab and closes the context box.
            ProgramData.Current.CurrentBrowser.Navigate(currentLink);

            ContextBox.Visibility = Visibility.Collapsed;
            isShowContextMenu = false;
        }

        private void OpenInNewTab_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Opens the held link in a new tab selected at once.
            NewTab(currentLink);

            ContextBox.Visibility = Visibility.Collapsed;
            isShowContextMenu = false;
        }

        private void CopyLink_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            Clipboard.SetText(currentLink);
            ContextBox.Visibility = Visibility.Collapsed;
            isShowContextMenu = false;
        }
        private void UrlTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Selecting all of the text lets typing replace the current URL.
            UrlTextBox.Select(0, UrlTextBox.Text.Length);
            isUrlBoxFocus = true;
        }

        private void UrlTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            isUrlBoxFocus = false;
        }

        private void Tabs_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/TabPage.xaml", UriKind.Relative));
        }

        /// <summary>
        /// Toggles the current page in favorites, then relabels the menu item.
        /// </summary>
        private void AddToFavorite_Click(object sender, EventArgs e)
        {
            if (ProgramData.Current.IsFavorite(ProgramData.Current.CurrentBrowser))
            {
                ProgramData.Current.RemoveFromFavorite(ProgramData.Current.CurrentBrowser);
            }
            else
            {
                ProgramData.Current.AddToFavorite(ProgramData.Current.CurrentBrowser);
            }
            CheckFavorite();
        }

        private void CheckFavorite()
        {
            try
            {
                // MenuItems[2] carries the favorite toggle, and its label shows the action a tap
                // would take. A missing item or a wrong type is swallowed by the catch.
                if (ProgramData.Current.IsFavorite(ProgramData.Current.CurrentBrowser))
                {
                    ApplicationBarMenuItem item = (ApplicationBarMenuItem)ApplicationBar.MenuItems[2];
                    item.Text = "从收藏夹删除";
                }
                else
                {
                    ApplicationBarMenuItem item = (ApplicationBarMenuItem)ApplicationBar.MenuItems[2];
                    item.Text = "添加到收藏夹";
                }
            }
            catch
            {

            }
        }

        private void Refresh_Click(object sender, EventArgs e)
        {
            ProgramData.Current.CurrentBrowser.RefreshBrowser();
        }

        /// <summary>
        /// Renders element into a bitmap and saves it as a JPEG named title + ".jpg" in the media
        /// library. A success or error message box is shown either way.
        /// </summary>
        public static void SaveToMediaLibrary(FrameworkElement element, string title)
        {
            try
            {
                WriteableBitmap wb = new WriteableBitmap(element, null);

                using (MemoryStream mStream = new MemoryStream())
                {
                    // JPEG size is the element's actual size, with orientation 0 and quality 100.
                    wb.SaveJpeg(mStream, (int)element.ActualWidth, (int)element.ActualHeight, 0, 100);
                    // SaveJpeg leaves the stream position at the end, so the stream is rewound
                    // before SavePicture reads it.
                    mStream.Seek(0, SeekOrigin.Begin);

                    MediaLibrary library = new MediaLibrary();
                    // title is used as a format string, so braces in it make String.Format throw,
                    // which leads to the error message.
                    String imageName = String.Format(title + ".jpg");
                    library.SavePicture(imageName, mStream);
                }

                MessageBox.Show("已经保存到你的媒体库!", "完成", System.Windows.MessageBoxButton.OK);
            }
            catch
            {
                MessageBox.Show("发生一个错误. 保存之前请从你的电脑断开手机.", "不能保存", System.Windows.MessageBoxButton.OK);
            }
        }

        private void Settings_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/SettingsPage2.xaml", UriKind.Relative));
        }

        private void Favorites_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/FavoritesPage.xaml", UriKind.Relative));
        }

        private void History_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/HistoryPage.xaml", UriKind.Relative));
        }

        private void Howto_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/HowToPage.xaml", UriKind.Relative));
        }

        /// <summary>
        /// Flips compat mode on the current browser and reloads the URL box text, which also
        /// records it in historyUrl. The compat menu is then updated.
        /// </summary>
        private void CompatView_Click(object sender, EventArgs e)
        {
            bool b = ProgramData.Current.CurrentBrowser.IsCompat;
            ProgramData.Current.CurrentBrowser.IsCompat = !b;
            GoButton_Click(null, null);

            SetCompatMenu();
        }

        /// <summary>
        /// Syncs the application bar with compat mode. MenuItems[5] is the compat toggle,
        /// Buttons[2] the desktop/mobile view button and Buttons[3] another view button. Index
        /// errors are swallowed.
        /// </summary>
        private void SetCompatMenu()
        {
            try
            {
                ApplicationBarMenuItem item = (ApplicationBarMenuItem)ApplicationBar.MenuItems[5];
                ApplicationBarIconButton viewButton = (ApplicationBarIconButton)ApplicationBar.Buttons[3];
                ApplicationBarIconButton webViewButton = (ApplicationBarIconButton)ApplicationBar.Buttons[2];

                bool b = ProgramData.Current.CurrentBrowser.IsCompat;

                if (b)
                {
                    // Compat mode forces desktop view off and disables menu items 0, 1, 2 and 6
                    // and both view buttons.
                    ProgramData.Current.CurrentBrowser.IsDesktopView = false;
                    ((ApplicationBarMenuItem)ApplicationBar.MenuItems[0]).IsEnabled = false;
                    ((ApplicationBarMenuItem)ApplicationBar.MenuItems[1]).IsEnabled = false;
                    ((ApplicationBarMenuItem)ApplicationBar.MenuItems[2]).IsEnabled = false;
                    ((ApplicationBarMenuItem)ApplicationBar.MenuItems[6]).IsEnabled = false;
                    webViewButton.IsEnabled = false;
                    viewButton.IsEnabled = false;
                    item.Text = "COMPAT查看关闭";
                    // IsDesktopView was just changed, so the view button's icon and label are
                    // refreshed.
                    CheckWebView();
                }
                else
                {
                    ((ApplicationBarMenuItem)ApplicationBar.MenuItems[0]).IsEnabled = true;
                    ((ApplicationBarMenuItem)ApplicationBar.MenuItems[1]).IsEnabled = true;
                    ((ApplicationBarMenuItem)ApplicationBar.MenuItems[2]).IsEnabled = true;
                    ((ApplicationBarMenuItem)ApplicationBar.MenuItems[6]).IsEnabled = true;
                    webViewButton.IsEnabled = true;
                    viewButton.IsEnabled = true;
                    // Leaving compat mode re-enables the same items and buttons; IsDesktopView
                    // keeps its current value.
                    item.Text = "COMPAT查看打开";
                }
            }
            catch
            {

            }
        }

        private void WriteReview_Click(object sender, EventArgs e)
        {
            MarketplaceReviewTask marketplaceReviewTask = new MarketplaceReviewTask();
            marketplaceReviewTask.Show();
        }

        private void Forward_Click(object sender, EventArgs e)
        {
            ProgramData.Current.CurrentBrowser.NavigateForward();
        }

        private void Find_Click(object sender, EventArgs e)
        {
            InputPrompt input = new InputPrompt();
            // The prompt's result goes to the current browser's Find when the prompt completes.
            input.Completed += new EventHandler<PopUpEventArgs<string, PopUpResult>>(input_Completed);
            input.Title = "Find";
            input.Message = "输入一个单词";

            input.Show();
        }

        void input_Completed(object sender, PopUpEventArgs<string, PopUpResult> e)
        {
            ProgramData.Current.CurrentBrowser.Find(e.Result);
        }

        private void OpenInIE_Click(object sender, EventArgs e)
        {
            WebBrowserTask webBrowserTask = new WebBrowserTask();
            // The URL box text goes through the same resolution as the Go button before being
            // handed to the system browser task.
            webBrowserTask.Uri = new Uri(ResolveUrl(UrlTextBox.Text));

            // Showing the task is deferred through the dispatcher until this click handler has
            // returned.
            this.Dispatcher.BeginInvoke(delegate()
            {
                webBrowserTask.Show();
            });
        }

        private void WebView_Click(object sender, EventArgs e)
        {
            // Flips between desktop and mobile view, then reloads the current URI so the page is
            // fetched again in the new mode.
            ProgramData.Current.CurrentBrowser.IsDesktopView = !ProgramData.Current.CurrentBrowser.IsDesktopView;

            ProgramData.Current.CurrentBrowser.Navigate(ResolveUrl(ProgramData.Current.CurrentBrowser.CurrentUri));

            CheckWebView();
        }

        private void CheckWebView()
        {
            try
            {
                // Buttons[2] shows the mode a tap switches to: in desktop view it gets the mobile
                // icon, otherwise the desktop icon.
                if (ProgramData.Current.CurrentBrowser.IsDesktopView)
                {
                    ApplicationBarIconButton item = (ApplicationBarIconButton)ApplicationBar.Buttons[2];
                    item.Text = "移动";
                    item.IconUri = new Uri("/icons/appbar.mobile.rest.png", UriKind.Relative);
                }
                else
                {
                    ApplicationBarIconButton item = (ApplicationBarIconButton)ApplicationBar.Buttons[2];
                    item.Text = "桌面";
                    item.IconUri = new Uri("/icons/appbar.desktop.rest.png", UriKind.Relative);
                }
            }
            catch
            {

            }
        }
        #endregion

    }
}
