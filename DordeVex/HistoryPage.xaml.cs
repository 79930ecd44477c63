/*
 * Code-behind for a phone page that lists browsing history, bound to the shared
 * ProgramData.Current instance. Tapping an entry sends the current browser to that URL and goes
 * back; each row's context menu can open the entry in a new tab, remove it from history, or toggle
 * its favorite state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using System.Windows.Threading;
namespace DordeVex
{
    public partial class HistoryPage : PhoneApplicationPage
    {
        public HistoryPage()
        {
            InitializeComponent();
            FlurryWP7SDK.Api.LogEvent(this.GetType().ToString(), false);
            DataContext = ProgramData.Current;
        }

        private void HistoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // When the selection is cleared, SelectedItem is null, so reading PageUrl throws; the
            // empty catch swallows that and any navigation failure, and the page stays open.
            try
            {
                ProgramData.Current.CurrentBrowser.Navigate(((WebPage)HistoryList.SelectedItem).PageUrl);
                this.NavigationService.GoBack();
            }
            catch { ;} 
        }

        private void OpenInNewTab_Click(object sender, RoutedEventArgs e)
        {
            // Maps the tapped menu item back to its list row, whose Content holds the WebPage.
            var l = HistoryList.ItemContainerGenerator.ContainerFromItem(((sender as MenuItem).DataContext)) as ListBoxItem;
            EldeFen.Browser br = new EldeFen.Browser() { InitialUri = ((WebPage)l.Content).PageUrl };
            ProgramData.Current.NewTab(br);
            // NewTab must run first so IndexOf finds the browser; otherwise the queued command
            // would carry index -1.
            ProgramData.Current.ToDoCommand.Add("NavigateToTab " + ProgramData.Current.Browsers.IndexOf(br));
            this.NavigationService.GoBack();
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            var l = HistoryList.ItemContainerGenerator.ContainerFromItem(((sender as MenuItem).DataContext)) as ListBoxItem;
            ProgramData.Current.RemoveFromHistory(((WebPage)l.Content));
        }

        private void AddToFavorite_Click(object sender, RoutedEventArgs e)
        {
            var l = HistoryList.ItemContainerGenerator.ContainerFromItem(((sender as MenuItem).DataContext)) as ListBoxItem;

            // The same menu item adds or removes the favorite, depending on the entry's current
            // flag.
            if (((WebPage)l.Content).IsFavorite)
                ProgramData.Current.RemoveFromFavorite(((WebPage)l.Content));
            else
                ProgramData.Current.AddToFavorite(((WebPage)l.Content));
        }
    }
}
