/*
 * Lists the saved favorites bound through ProgramData.Current and acts on them. A tap on an entry
 * sends the current browser to its URL. The context menu can open an entry in a new tab, remove it
 * or edit its title. The FavoriteBox panel handles both adding and editing. AddButton_Click either
 * updates a matching History entry or adds a new one flagged as a favorite.
 */
namespace DordeVex
{
    using System;
    using System.Windows;
    using Microsoft.Phone.Controls;
    using System.Windows.Controls;
    using EldeFen;
    
    public partial class FavoritesPage : PhoneApplicationPage
    {
        public FavoritesPage()
        {
            InitializeComponent();
            FlurryWP7SDK.Api.LogEvent(this.GetType().ToString(), false);
            DataContext = ProgramData.Current;
        }

        private void FavoriteList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                // Navigating and going back happen only when an item is selected, and any
                // exception is caught and ignored.
                if (FavoriteList.SelectedItem != null)
                {
                    ProgramData.Current.CurrentBrowser.Navigate(((WebPage)FavoriteList.SelectedItem).PageUrl);
                    NavigationService.GoBack();
                }
            }
            catch { }
        }

        private void OpenInNewTab_Click(object sender, RoutedEventArgs e)
        {
            // The menu item's DataContext is the bound WebPage, so its ListBoxItem container is
            // found to reach that entry.
            var listBoxItem = this.FavoriteList.ItemContainerGenerator.ContainerFromItem(
                (sender as MenuItem).DataContext) as ListBoxItem;
            Browser tab = new Browser() { InitialUri = ((WebPage)listBoxItem.Content).PageUrl };
            ProgramData.Current.NewTab(tab);
            // The tab's index is looked up after NewTab has added it, and is queued as a
            // "NavigateToTab N" command string before returning to the previous page.
            ProgramData.Current.ToDoCommand.Add("NavigateToTab " + ProgramData.Current.Browsers.IndexOf(tab));
            NavigationService.GoBack();
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            var listBoxItem = this.FavoriteList.ItemContainerGenerator.ContainerFromItem(
                (sender as MenuItem).DataContext) as ListBoxItem;
            ProgramData.Current.RemoveFromFavorite((WebPage)listBoxItem.Content);
        }

        private void AddToFavorites_Click(object sender, EventArgs e)
        {
            // The same panel is used for editing; this resets it to add mode and re-enables the
            // URL box that EditFavorite_Click disables.
            AddButton.Content = "Add";
            SiteUrlTextBox.IsEnabled = true;
            FavoriteBox.Visibility = Visibility.Visible;
        }

        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            // While the panel is open, Back only closes it and cancels leaving the page.
            if (FavoriteBox.Visibility == Visibility.Visible)
            {
                FavoriteBox.Visibility = Visibility.Collapsed;
                e.Cancel = true;
            }
            base.OnBackKeyPress(e);
        }
        #region AdressBarMethods
        private static string ResolveUrl(string testUrl)
        {
            try
            {
                // Text with neither '.' nor ':' goes into the search provider's SearchString. For
                // example, "weather" becomes that string with {0} replaced, while "example.com" is
                // returned unchanged.
                if (!testUrl.Contains(".") && !testUrl.Contains(":"))
                {
                    //not a url, assume it's a search query
                    testUrl = string.Format(ProgramData.Current.Settings.CurrentSearchProvider.SearchString, testUrl);
                }
                return testUrl;
            }
            catch (UriFormatException)
            {
                return "about:blank";
            }
        }
        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            // If either box is empty, nothing is saved, but the boxes are still cleared and the
            // panel is hidden below.
            if (SiteNameTextBox.Text != string.Empty && SiteUrlTextBox.Text != string.Empty)
            {
                WebPage wp = new WebPage
                {
                    PageUrl = ResolveUrl(SiteUrlTextBox.Text),
                    PageTitle = SiteNameTextBox.Text,
                    IsFavorite = true,
                    IsUserType = true
                };
                int index = -1;
                // A match found by History.IndexOf is updated in place, renamed and flagged,
                // instead of being added a second time. The edit path relies on this, since its
                // URL box cannot change.
                index = ProgramData.Current.History.IndexOf(wp);
                if (index != -1)
                {
                    ProgramData.Current.History[index].PageTitle = wp.PageTitle;
                    ProgramData.Current.History[index].IsFavorite = true;
                    ProgramData.Current.HistoryChanged();
                }
                else
                {
                    ProgramData.Current.AddToHistory(wp, true);
                }
            }
            SiteUrlTextBox.Text = "";
            SiteNameTextBox.Text = "";
            FavoriteBox.Visibility = Visibility.Collapsed;
        }
        #endregion
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            SiteUrlTextBox.Text = "";
            SiteNameTextBox.Text = "";
            FavoriteBox.Visibility = Visibility.Collapsed;
        }

        private void EditFavorite_Click(object sender, RoutedEventArgs e)
        {
            AddButton.Content = "Edit";
            var listBoxItem = this.FavoriteList.ItemContainerGenerator.ContainerFromItem(
                (sender as MenuItem).DataContext) as ListBoxItem;
            WebPage favoritePage = (WebPage)listBoxItem.Content;
            SiteUrlTextBox.Text = favoritePage.PageUrl;
            SiteUrlTextBox.IsEnabled = false;
            SiteNameTextBox.Text = favoritePage.PageTitle;
            FavoriteBox.Visibility = Visibility.Visible;
        }
        
    }
}
