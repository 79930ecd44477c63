namespace DordeVex
{
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Navigation;
    using Microsoft.Phone.Controls;
    using Microsoft.Phone.Shell;
    using System.IO.IsolatedStorage;
    using System.Windows.Resources;
    using System.Windows.Media.Animation;
    using System.Resources;

    public partial class App : Application
    {
        /// <summary>
        /// Key passed to StartSession on every launch and every activation.
        /// </summary>
        public const string ApiKeyValue = "FLURRY_API_KEY";

        /// <summary>
        /// Konstruktor för standardprogramklassen.
        /// </summary>
        public App()
        {
            this.UnhandledException += this.Application_UnhandledException;

            this.InitializeComponent();
            this.InitializePhoneApplication();

            // Frame counter and disabled idle detection apply only under a debugger, so the screen
            // does not lock while stepping through code.
            if (Debugger.IsAttached)
            {
                Application.Current.Host.Settings.EnableFrameRateCounter = true;
                PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
            }
        }

        // This code will not execute when the application is activated
        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
            // A fresh launch always loads the saved state; a session is started here as well as in
            // Activated.
            FlurryWP7SDK.Api.StartSession(ApiKeyValue);
            ProgramData.Current.Deserialize();
        }

        // Code to execute when the application is activated (brought to foreground)
        // This code will not execute when the application is first launched
        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
            FlurryWP7SDK.Api.StartSession(ApiKeyValue);
            // A preserved instance still holds its live ProgramData in memory, so the saved copy
            // is not loaded over it.
            if (e.IsApplicationInstancePreserved)
                return;
            ProgramData.Current.Deserialize();
        }

        // Code to execute when the application is deactivated (sent to background)
        // This code will not execute when the application is closing
        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
            // State is saved here and in Closing, because each exit path raises only one of the
            // two events.
            ProgramData.Current.Serialize();
        }

        // Code to execute when the application is closing (eg, user hit Back)
        // This code will not execute when the application is deactivated
        private void Application_Closing(object sender, ClosingEventArgs e)
        {
            ProgramData.Current.Serialize();
        }

        void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                // A navigation has failed; break into the debugger
                Debugger.Break();
            }
        }

        // Code to execute on Unhandled Exceptions
        void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                // An unhandled exception has occurred; break into the debugger
                Debugger.Break();
            }
        }
        #region Phone application initialization

        // Avoid double-initialization
        private bool phoneApplicationInitialized = false;

        // Do not add any additional code to this method
        private void InitializePhoneApplication()
        {
            // The frame and its handlers are created only once, even if this is called again.
            if (phoneApplicationInitialized)
                return;

            // Create the frame but don't set it as RootVisual yet; this allows the splash
            // screen to remain active until the application is ready to render.
            RootFrame = new PhoneApplicationFrame();
            // RootVisual is set only after the first navigation, so the splash screen stays up
            // until a page is ready.
            RootFrame.Navigated += CompleteInitializePhoneApplication;

            // Handle navigation failures
            RootFrame.NavigationFailed += RootFrame_NavigationFailed;

            phoneApplicationInitialized = true;
        }

        // Do not add any additional code to this method
        private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
        {
            // Set the root visual to allow the application to render
            if (RootVisual != RootFrame)
                RootVisual = RootFrame;

            // Remove this handler since it is no longer needed
            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }

        #endregion

        /// <summary>
        /// Hämtar rotramen för nätprogrammet.
        /// </summary>
        public PhoneApplicationFrame RootFrame { get; private set; }
    }

    /// <summary>
    /// Slide direction for SwitchTabAnimation. NEWWEB and SWITCHTABLEFT slide the same way, and
    /// BACK gets no case there.
    /// </summary>
    public enum NavigateMode
    {
        SWITCHTABLEFT,
        SWITCHTABRIGHT,
        BACK,
        NEWWEB
    }
}
