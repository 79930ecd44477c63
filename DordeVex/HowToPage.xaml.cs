/*
 * Shows the how-to page and logs its visit; the finish button returns to the previous page.
 */
namespace DordeVex
{
    using Microsoft.Phone.Controls;
    using System.Windows;
    public partial class HowToPage : PhoneApplicationPage
    {
        public HowToPage()
        {
            InitializeComponent();
            FlurryWP7SDK.Api.LogEvent(this.GetType().ToString(), false);
        }

        private void FinishButton_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.GoBack();
        }
    }
}
