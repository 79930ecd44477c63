/*
 * Edits the settings held in ProgramData.Current.Settings: the home page, the search provider and
 * whether the address bar stays visible. The page can also clear non-favorite history and the
 * current tab's cookies. Changes are written straight into the shared settings object as each
 * control fires, so the page has no save step.
 */
namespace DordeVex
{
    using System;
    using System.Linq;
    using System.Windows;
    using Microsoft.Phone.Controls;
    using System.Windows.Markup;
    using System.Windows.Controls;
    using EldeFen;
    
    public partial class SettingsPage2 : PhoneApplicationPage
    {
        public SettingsPage2()
        {
            InitializeComponent();
            FlurryWP7SDK.Api.LogEvent(this.GetType().ToString(), false);
            DataContext = ProgramData.Current;
            Loaded += new RoutedEventHandler(PageLoaded);
        }

        private void PageLoaded(object sender, EventArgs e)
        {
            // The handler removes itself, so the auto-complete list is only set up on the first
            // load.
            Loaded -= new RoutedEventHandler(PageLoaded);
            UrlTextBox.Text = ProgramData.Current.Settings.HomePage;
            // The text box's own suggestion ListBox gets an item template and is placed into the
            // AutoCompleteBox panel to show it on the page.
            ListBox lb = UrlTextBox.AutoCompleteList;
            lb.ItemTemplate = CreateDataTemplate();
            lb.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(SelectUrlInAutoCompleteBox);
            AutoCompleteBox.Children.Add(lb);
        }

        private DataTemplate CreateDataTemplate()
        {
            #region TemplateString
            string templateString =
            @"<DataTemplate
                xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
                xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">
                    <Grid>
                        <TextBlock Text='{Binding}' FontSize='24' Margin='10,5' />
                    </Grid>       
                </DataTemplate>";
            #endregion
            // XamlReader.Load parses the string into a template that shows each suggestion as its
            // string text at size 24.
            DataTemplate dataTemplate = (DataTemplate)XamlReader.Load(templateString);
            return dataTemplate;
        }

        private void SelectUrlInAutoCompleteBox(object sender, EventArgs e)
        {
        }

        private void SearchProviderList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {

        }

        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton rb = sender as RadioButton;
            // Each radio button's Content is the SearchProvider it stands for.
            ProgramData.Current.Settings.CurrentSearchProvider = (SearchProvider)rb.Content;
        }

        private void UrlTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                // Enter moves focus away, which fires UrlTextBox_LostFocus and so stores the typed
                // home page.
                DeleteHistoryButton.Focus();
            }
        }

        private void UrlTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            ProgramData.Current.Settings.HomePage = UrlTextBox.Text;
        }

        private void DeleteHistoryButton_Click(object sender, RoutedEventArgs e)
        {
            // History is copied to an array so RemoveFromHistory can change the collection during
            // the loop, and entries that are favorites are kept.
            foreach (WebPage d in ProgramData.Current.History.ToArray())
            {
                if (!ProgramData.Current.IsFavorite(d))
                {
                    ProgramData.Current.RemoveFromHistory(d);
                }
            }
        }

        private void KeepAddressbarVisible_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            ProgramData.Current.Settings.KeepControllerVisible = true;
        }

        private void KeepAddressbarVisible_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            ProgramData.Current.Settings.KeepControllerVisible = false;
        }

        private void DeleteCookiesButton_Click(object sender, RoutedEventArgs e)
        {
            // Only the browser of the current tab has its cookies cleared.
            ProgramData.Current.CurrentBrowser.ClearCookies();
        }
    }
}
