namespace DordeVex
{
    using System.Linq;
    using System.Windows;
    using Microsoft.Phone.Controls;
    using Microsoft.Phone.Shell;
    using EldeFen;
    public partial class TabPage : PhoneApplicationPage
    {
        /// <summary>
        /// Holds the previous orientation for choosing the next animation. It starts as Portrait,
        /// not PortraitUp.
        /// </summary>
        private PageOrientation lastOrientation = PageOrientation.Portrait;
        public TabPage()
        {
            FlurryWP7SDK.Api.LogEvent(this.GetType().ToString(), false);
            this.InitializeComponent();
            DataContext = ProgramData.Current;
            this.OrientationChanged += new System.EventHandler<OrientationChangedEventArgs>(TabPage_OrientationChanged);
        }

        private void TabPage_OrientationChanged(object sender, OrientationChangedEventArgs e)
        {
            PageOrientation newOrientation = e.Orientation;
            Microsoft.Phone.Controls.RotateTransition rotateTransition = new Microsoft.Phone.Controls.RotateTransition();

            // Determine the appropriate animation
            switch (newOrientation)
            {
                case PageOrientation.Landscape:
                case PageOrientation.LandscapeRight:
                    // Coming from PortraitUp gives a 90° counterclockwise turn. Any other previous
                    // orientation, including the initial Portrait, gives a 180° clockwise turn.
                    if (this.lastOrientation == PageOrientation.PortraitUp)
                    {
                        rotateTransition.Mode = Microsoft.Phone.Controls.RotateTransitionMode.In90Counterclockwise;
                    }
                    else
                    {
                        rotateTransition.Mode = Microsoft.Phone.Controls.RotateTransitionMode.In180Clockwise;
                    }
                    break;
                case PageOrientation.LandscapeLeft:
                    // LandscapeRight to LandscapeLeft turns 180° counterclockwise, and anything
                    // else turns 90° clockwise.
                    if (this.lastOrientation == PageOrientation.LandscapeRight)
                    {
                        rotateTransition.Mode = Microsoft.Phone.Controls.RotateTransitionMode.In180Counterclockwise;
                    }
                    else
                    {
                        rotateTransition.Mode = Microsoft.Phone.Controls.RotateTransitionMode.In90Clockwise;
                    }
                    break;
                case PageOrientation.Portrait:
                case PageOrientation.PortraitUp:
                    // LandscapeLeft to portrait turns 90° counterclockwise, and anything else
                    // turns 90° clockwise.
                    if (this.lastOrientation == PageOrientation.LandscapeLeft)
                    {
                        rotateTransition.Mode = Microsoft.Phone.Controls.RotateTransitionMode.In90Counterclockwise;
                    }
                    else
                    {
                        rotateTransition.Mode = Microsoft.Phone.Controls.RotateTransitionMode.In90Clockwise;
                    }
                    break;
            }

            // Execute the transition
            Microsoft.Phone.Controls.PhoneApplicationPage phoneApplicationPage =
                    (Microsoft.Phone.Controls.PhoneApplicationPage)
                    ((PhoneApplicationFrame)System.Windows.Application.Current.RootVisual).Content;
            // The animation runs on whatever page is the root frame's content, and is stopped once
            // it has completed.
            Microsoft.Phone.Controls.ITransition transition = rotateTransition.GetTransition(phoneApplicationPage);
            transition.Completed += delegate
            {
                transition.Stop();
            };
            transition.Begin();
            this.lastOrientation = newOrientation;
        }
        /// <summary>
        /// Set by CloseButton_Tap so that the same tap, when it reaches TabBox_Tap, does not switch
        /// to a tab. TabBox_Tap and SelectionChanged clear it again.
        /// </summary>
        private bool isTabclose = false;
        private void TabBoxs_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            isTabclose = false;
        }

        private void NewTab_Click(object sender, System.EventArgs e)
        {
            ProgramData.Current.NewTab(new Browser()
            {
                InitialUri = ProgramData.Current.Settings.HomePage
            });
        }

        private void CloseButton_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            isTabclose = true;
            if (TabBoxs.SelectedItem != null)
            {
                BrowserMetaData item = TabBoxs.SelectedItem as BrowserMetaData;
                // item.Index is the tab's position in Browsers, used to find the Browser to
                // remove.
                ProgramData.Current.RemoveTab(ProgramData.Current.Browsers[item.Index]);
                if (ProgramData.Current.Browsers.Count < 1)
                {
                    // Opening a new home-page tab means the list never stays empty.
                    NewTab_Click(null, null);
                }
            }
        }

        private void TabBox_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            if (!isTabclose)
            {
                if (TabBoxs.SelectedItem != null)
                {
                    BrowserMetaData item = TabBoxs.SelectedItem as BrowserMetaData;
                    // The selected tab's index is queued as a command string before going back to
                    // the previous page.
                    ProgramData.Current.ToDoCommand.Add("NavigateToTab " + item.Index);
                    NavigationService.GoBack();
                }
            }
            isTabclose = false;
        }

        private void CloseAllTabs_Click(object sender, System.EventArgs e)
        {
            MessageBoxResult r = MessageBox.Show("Do you want to close all tabs?", "Warning", MessageBoxButton.OKCancel);
            if (r == MessageBoxResult.OK)
            {
                // Browsers is copied first because RemoveTab changes it during the loop, and a
                // single home-page tab is then opened.
                Browser[] tabs = ProgramData.Current.Browsers.ToArray();
                foreach (Browser tab in tabs)
                {
                    ProgramData.Current.RemoveTab(tab);
                }
                NewTab_Click(null, null);
            }
        }
    }
}
