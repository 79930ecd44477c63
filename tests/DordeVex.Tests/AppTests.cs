/*
 * xUnit tests that drive the whole app through the Phone helpers and a Device, acting as a user
 * would: taps, typing, app bar buttons and menu items chosen by index, flicks, Back, suspend and
 * resume. After each action they check what the Device exposes: the current page, the browser's
 * Source, Headers and Scripts, the Records log and the Screen() text. Most checks also read the
 * shared ProgramData through Data. Because every test starts its own app with Phone.Start or
 * Phone.Ready and shares that static data and the isolated storage, the tests run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EldeFen.ServiceReference1;
using ImageService;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using SkiaSharp;
using WindowsPhone;
using Xunit;

namespace DordeVex.Tests
{
    // One test for each thing the app does, each done on the phone as a person does it.
    public class AppTests
    {
        /// <summary>
        /// Reads ProgramData.Current on every use, so after Phone.Start resets the static instance
        /// this gives the new one rather than a stale copy.
        /// </summary>
        private static ProgramData Data => ProgramData.Current;

        /// <summary>
        /// A wiped store makes the first start show the how-to page. A trial build has a purchase
        /// item at menu index 10, so 11 items; the paid restart asserts exactly 10.
        /// </summary>
        [Fact]
        public void StartShowsTheHowToOnTheFirstRunOnlyOpensTheHomePageAndOffersPurchaseInTrial()
        {
            Device phone = Phone.Start();
            Assert.Contains("analytics: session " + App.ApiKeyValue, phone.Records);
            Assert.IsType<HowToPage>(phone.Page);
            phone.Tap("FinishButton");
            Assert.IsType<MainPage>(phone.Page);
            Assert.Equal("http://www.bing.com/", phone.Browser.Source.ToString());
            Assert.Equal("purchase", phone.Menu(10));
            // Back on the home page, with nothing before it and only one tab, closes the app.
            phone.Back();
            Assert.True(phone.Closed);

            // Storage is kept, so the how-to page is skipped and MainPage opens directly.
            phone = Phone.Start(keepStorage: true, paid: true);
            Assert.IsType<MainPage>(phone.Page);
            Assert.Equal(10, phone.Page.ApplicationBar.MenuItems.Count);
        }

        /// <summary>
        /// a and b are in two tabs when the app is suspended, and a third tab is opened while
        /// suspended. That tab counts in this process (3), but after the tombstoned restart only a
        /// and b are restored, with b current.
        /// </summary>
        [Fact]
        public void DeactivatingSavesAndActivatingRestoresUnlessTheInstanceWasKept()
        {
            Device phone = Phone.Ready();
            phone.Go("a.example");
            phone.AppBarButton(0);
            phone.Go("b.example");
            phone.Suspend();
            phone.AppBarButton(0);
            phone.Resume();
            Assert.Equal(3, Data.Browsers.Count);

            phone = Phone.Start(keepStorage: true, tombstoned: true);
            Assert.Equal(new[] { "http://a.example/", "http://b.example/" }, Data.Browsers.Select(b => b.CurrentUri));
            Assert.Equal("http://b.example/", phone.Browser.Source.ToString());
            // History holds the start page, a and b, one entry each.
            Assert.Equal(3, Data.History.Count);

            // Closes tab 1 (b, the current one) from the tab list before saving, so the restored
            // current tab must be tab 0.
            phone.AppBarButton(1);
            phone.Pick("TabBoxs", 1, "close");
            phone.Suspend();
            phone = Phone.Start(keepStorage: true, tombstoned: true);
            Assert.Same(Data.Browsers[0], Phone.Tab);
        }

        [Fact]
        public void AnAddressOrSearchWordsGoThereAndTheAutocompleteOffersTheHistory()
        {
            Device phone = Phone.Ready();
            phone.Go("a.example/x");
            Assert.Equal("http://a.example/x", phone.Browser.Source.ToString());
            Assert.Equal("http://a.example/x", phone.Address());
            phone.Go("two words");
            Assert.Equal("http://www.bing.com/search?q=two words", phone.Browser.Source.ToString());
            Assert.Equal(new[] { "http://www.bing.com/search?q=two words", "http://a.example/x", "http://www.bing.com/" }, Data.History.Select(p => p.PageUrl));

            // "a.ex" matches only a.example/x, not the search or start pages, because the
            // suggestions are filtered from history.
            phone.Type("UrlTextBox", "a.ex");
            Assert.Equal(new[] { "http://a.example/x" }, ((ListBox)phone.Find("ListItems")).ItemsSource.Cast<WebPage>().Select(p => p.PageUrl));
            phone.Pick("ListItems", 0);
            Assert.Equal("http://a.example/x", phone.Browser.Source.ToString());

            // Feeds the box directly: an entry with no PageUrl must be skipped without failing,
            // and a null ItemsSource must survive typing.
            EldeFen.AutoCompleteBox box = (EldeFen.AutoCompleteBox)phone.Find("UrlTextBox");
            box.ItemsSource = new[] { new WebPage(), new WebPage { PageUrl = "http://b.example/" } };
            phone.Type("UrlTextBox", "b.ex");
            Assert.Single(box.AutoCompleteList.ItemsSource.Cast<WebPage>());
            box.ItemsSource = null;
            phone.Type("UrlTextBox", "c");
        }

        /// <summary>
        /// Trace: Back within the page goes b → a, menu 0 goes forward to b, and menu 1 reloads
        /// through the script history.go().
        /// </summary>
        [Fact]
        public void BackGoesBackInThePageThenToTheTabUsedBeforeThenLeaves()
        {
            Device phone = Phone.Ready();
            phone.Go("a.example");
            phone.Go("b.example");
            phone.Back();
            Assert.Equal("http://a.example/", phone.Browser.Source.ToString());
            phone.AppBarMenu(0);
            Assert.Equal("http://b.example/", phone.Browser.Source.ToString());
            phone.AppBarMenu(1);
            Assert.Equal("execScript(history.go())", phone.Browser.Scripts.Last(s => s.Contains("history")));

            // A new tab, then Back, returns to the previously used tab at b. Two more Backs step
            // that tab through a and the start page. Only then does Back close the app.
            phone.AppBarButton(0);
            phone.Back();
            Assert.Equal("http://b.example/", phone.Browser.Source.ToString());
            phone.Back();
            phone.Back();
            Assert.Equal("http://www.bing.com/", phone.Browser.Source.ToString());
            Assert.False(phone.Closed);
            phone.Back();
            Assert.True(phone.Closed);
        }

        /// <summary>
        /// SetPage makes the page answer the getTitle script with "Page A". The new tab is index 1
        /// and shows the start page.
        /// </summary>
        [Fact]
        public void TabsOpenSwitchByFlickShowInTheListAndClose()
        {
            Device phone = Phone.Ready();
            phone.SetPage("http://a.example/", "getTitle", "Page A");
            phone.Go("a.example");
            phone.AppBarButton(0);
            Assert.Equal(1, Data.Browsers.IndexOf(Phone.Tab));
            Assert.Equal("http://www.bing.com/", phone.Browser.Source.ToString());
            // A flick left moves to the tab at index 0 and a flick right to index 1.
            phone.Flick("left");
            Assert.Equal(0, Data.Browsers.IndexOf(Phone.Tab));
            phone.Flick("right");
            Assert.Equal(1, Data.Browsers.IndexOf(Phone.Tab));

            // The tab list writes each tab as "index. title | close"; a tab with no title shows
            // its host, here bing.com.
            phone.AppBarButton(1);
            Assert.Contains("0. Page A | close\n   1. bing.com | close", phone.Screen());
            phone.Pick("TabBoxs", 0);
            Assert.IsType<MainPage>(phone.Page);
            Assert.Equal("http://a.example/", phone.Browser.Source.ToString());

            phone.AppBarButton(1);
            // Closing from the list stays on TabPage; Back then shows the tab that remains.
            phone.Pick("TabBoxs", 0, "close");
            Assert.IsType<TabPage>(phone.Page);
            phone.Back();
            Assert.Equal("http://www.bing.com/", phone.Browser.Source.ToString());

            phone.AppBarButton(0);
            phone.AppBarButton(1);
            // The queued OK answers the message box that TabPage button 1 raises. Afterwards only
            // one tab remains, and it is current.
            phone.Answers.Enqueue(MessageBoxResult.OK);
            phone.AppBarButton(1);
            phone.Back();
            Assert.Single(Data.Browsers);
            Assert.Same(Data.Browsers[0], Phone.Tab);
            Assert.Equal("http://www.bing.com/", phone.Browser.Source.ToString());
        }

        /// <summary>
        /// Menu 2 toggles the current page's favorite mark and its label switches between remove
        /// and add. Three presses (add, remove, add) leave a.example a favorite.
        /// </summary>
        [Fact]
        public void FavoritesAreAddedRemovedAndKeptOnTheirPage()
        {
            Device phone = Phone.Ready();
            phone.SetPage("http://a.example/", "getTitle", "Page A");
            phone.Go("a.example");
            phone.AppBarMenu(2);
            Assert.Equal("从收藏夹删除", phone.Menu(2));
            phone.AppBarMenu(2);
            Assert.Equal("添加到收藏夹", phone.Menu(2));
            phone.AppBarMenu(2);

            // The form is saved with a name but no address, and the count stays at the single
            // favorite, so an entry with no URL is not added.
            phone.AppBarMenu(3);
            phone.AppBarButton(0);
            phone.Type("SiteNameTextBox", "B");
            phone.Tap("AddButton");
            Assert.Single(Data.Favorites);
            phone.AppBarButton(0);
            phone.Type("SiteNameTextBox", "B");
            phone.Type("SiteUrlTextBox", "http://b.example/");
            phone.Tap("AddButton");
            // Editing reuses the same form: renaming B to Bee changes that entry rather than
            // adding a third one.
            phone.ItemMenu("FavoriteList", 0, "edit");
            phone.Type("SiteNameTextBox", "Bee");
            phone.Tap("AddButton");
            Assert.Contains("0. Bee | http://b.example/\n   1. Page A | http://a.example/", phone.Screen());

            phone.Pick("FavoriteList", 0);
            Assert.Equal("http://b.example/", phone.Browser.Source.ToString());
            phone.AppBarMenu(3);
            // Removes Page A at index 1, then opens Bee in a new tab: 2 tabs, and only Bee remains
            // a favorite.
            phone.ItemMenu("FavoriteList", 1, "remove");
            phone.ItemMenu("FavoriteList", 0, "open in new tab");
            Assert.Equal(2, Data.Browsers.Count);
            Assert.Equal(new[] { "Bee" }, Data.Favorites.Select(p => p.PageTitle));
        }

        /// <summary>
        /// The history page lists the newest page first. Toggling the favorite mark on index 1 (a)
        /// twice leaves no favorites, and removing index 2 (the start page) leaves 2 entries.
        /// </summary>
        [Fact]
        public void TheHistoryPageOpensRemovesAndMarksFavorites()
        {
            Device phone = Phone.Ready();
            phone.Go("a.example");
            phone.Go("b.example");
            phone.AppBarMenu(4);
            Assert.Contains("0. http://b.example/\n   1. http://a.example/\n   2. http://www.bing.com/", phone.Screen());
            phone.ItemMenu("HistoryList", 1, "add to / remove from favorites");
            Assert.True(Data.IsFavorite(Data.History[1]));
            phone.ItemMenu("HistoryList", 1, "add to / remove from favorites");
            Assert.Empty(Data.Favorites);
            phone.ItemMenu("HistoryList", 2, "remove");
            Assert.Equal(2, Data.History.Count);

            // Opening a in a new tab moves it to the front of history, [a, b], so index 1 is then
            // b.
            phone.ItemMenu("HistoryList", 1, "open in new tab");
            Assert.Equal(2, Data.Browsers.Count);
            Assert.Equal("http://a.example/", phone.Browser.Source.ToString());
            phone.AppBarMenu(4);
            phone.Pick("HistoryList", 1);
            Assert.IsType<MainPage>(phone.Page);
            Assert.Equal("http://b.example/", phone.Browser.Source.ToString());
        }

        /// <summary>
        /// b is made a favorite so that deleting history keeps it. The cookie is added straight to
        /// the browser so that deleting cookies can be checked.
        /// </summary>
        [Fact]
        public void SettingsChangeHomePageSearchAndSwipeAndDeleteHistoryButFavoritesAndCookies()
        {
            Device phone = Phone.Ready();
            phone.Go("a.example");
            phone.Go("b.example");
            phone.AppBarMenu(2);
            Cookie cookie = new Cookie("sid", "1", "/", "b.example");
            WebBrowser browser = phone.Browser;
            browser.GetCookies().Add(cookie);

            // In settings the address box picks the suggested a.example and Enter sets it as the
            // home page. The next taps choose Google and turn on the edge-swipe tab list.
            phone.AppBarMenu(7);
            phone.Type("UrlTextBox", "a.ex");
            phone.Pick("ListItems", 0);
            phone.Key(Key.Enter);
            phone.Tap("Google");
            phone.Tap("swipe from an edge opens the tab list");
            phone.Tap("delete history");
            Assert.Equal(new[] { "http://b.example/" }, Data.History.Select(p => p.PageUrl));
            // Cookie deletion expires the stored cookie and also runs a script in the page that
            // clears it from document.cookie.
            phone.Tap("delete cookies");
            Assert.True(cookie.Expired);
            Assert.Contains("execScript(document.cookie='sid=; expires=Thu, 01 Jan 1970 00:00:00 GMT; path=/')", browser.Scripts);
            phone.Back();

            // The search engine and the swipe setting take effect: "w" goes to Google and a flick
            // left opens TabPage. A new tab from there shows the new home page, a.example.
            phone.Go("w");
            Assert.Equal("http://www.google.com/search?q=w", phone.Browser.Source.ToString());
            phone.Flick("left");
            Assert.IsType<TabPage>(phone.Page);
            phone.AppBarButton(0);
            phone.Pick("TabBoxs", 1);
            Assert.Equal("http://a.example/", phone.Browser.Source.ToString());
        }

        [Fact]
        public void HoldingALinkOpensItOpensItInANewTabOrCopiesIt()
        {
            Device phone = Phone.Ready();
            phone.Go("a.example/dir/page");
            phone.Hold("/about/team");
            phone.Tap("copy link");
            Assert.Equal("copied: http://a.example/about/team", phone.Records.Last());
            phone.Hold("other.htm");
            phone.Tap("open");
            Assert.Equal("http://a.example/dir/other.htm", phone.Browser.Source.ToString());
            phone.Hold("http://c.example/");
            phone.Tap("open in new tab");
            Assert.Equal(2, Data.Browsers.Count);
            Assert.Equal("http://c.example/", phone.Browser.Source.ToString());
        }

        [Fact]
        public void FindSendsThePromptsWordToThePage()
        {
            Device phone = Phone.Ready();
            // App bar button 3 asks for a word, and the answer is passed to the page's P function.
            phone.AppBarButton(3);
            phone.AnswerPrompt("word");
            Assert.Equal("P(word)", phone.Browser.Scripts.Last());
        }

        /// <summary>
        /// The apostrophe in the address tests the escaping into the single-quoted script string.
        /// </summary>
        [Fact]
        public void DesktopViewSendsTheDesktopAgentAndCompatViewFramesThePage()
        {
            Device phone = Phone.Ready();
            phone.Go("a.example/it's");
            // The desktop view adds a header carrying the "MSIE 9.0" agent, and the button's label
            // changes. A second press leaves the headers empty.
            phone.AppBarButton(2);
            Assert.Contains("MSIE 9.0", phone.Browser.Headers);
            Assert.Equal("移动", ((ApplicationBarIconButton)phone.Page.ApplicationBar.Buttons[2]).Text);
            phone.AppBarButton(2);
            Assert.Equal("", phone.Browser.Headers);

            // Compat view loads /fix.htm and frames the real address in it. While it is on,
            // desktop and find show as off and menu items 0, 1, 2 and 6 are disabled.
            phone.AppBarMenu(5);
            Assert.Equal("/fix.htm", phone.Browser.Source.ToString());
            Assert.Equal(@"execScript(framenavigate('http://a.example/it\'s'))", phone.Browser.Scripts.Last());
            Assert.Equal("COMPAT查看关闭", phone.Menu(5));
            Assert.Contains("2. 桌面 (off) | 3. 查找 (off)", phone.Screen());
            Assert.Equal(new[] { 0, 1, 2, 6 }, Enumerable.Range(0, 10).Where(i => !((ApplicationBarMenuItem)phone.Page.ApplicationBar.MenuItems[i]).IsEnabled));
            phone.AppBarMenu(5);
            Assert.Equal("http://a.example/it's", phone.Browser.Source.ToString());
            Assert.Equal("COMPAT查看打开", phone.Menu(5));
        }

        /// <summary>
        /// The local server serves .pdf paths as application/pdf and all other paths as HTML.
        /// </summary>
        [Fact]
        public void ThePhonesBrowserOpensThePageAndLinksThatAreNotHtml()
        {
            using HttpListener server = Phone.Serve(path => (path.EndsWith(".pdf") ? "application/pdf" : "text/html", null), out string site);
            Device phone = Phone.Ready();
            phone.Go(site + "page");
            phone.AppBarMenu(6);
            Assert.Equal("launched: web browser " + site + "page", phone.Records.Last());
            phone.Type("UrlTextBox", "a.example");
            phone.AppBarMenu(6);
            Assert.Equal("launched: web browser http://a.example/", phone.Records.Last());
            phone.SetPage(site + "doc.pdf", "content-type", "application/pdf");
            // A non-HTML content type sends the address to the phone's browser. PumpUntil keeps
            // the device running because the result arrives only later.
            phone.Go(site + "doc.pdf");
            Assert.True(phone.PumpUntil(() => phone.Records.Contains("launched: web browser " + site + "doc.pdf")));
        }

        [Fact]
        public void APagesIconGoesThroughTheImageServiceToTheTabList()
        {
            using SKBitmap red = new SKBitmap(16, 16);
            red.Erase(SKColors.Red);
            byte[] png = SKImage.FromBitmap(red).Encode(SKEncodedImageFormat.Png, 100).ToArray();
            MemoryStream ico = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(ico);
            writer.Write(new short[] { 0, 1, 1 }.SelectMany(BitConverter.GetBytes).ToArray());
            writer.Write(new byte[] { 16, 16, 0, 0, 1, 0, 32, 0 });
            writer.Write(png.Length);
            writer.Write(22);
            writer.Write(png);
            using HttpListener server = Phone.Serve(path => path.EndsWith(".ico") ? ("image/x-icon", ico.ToArray()) : ("text/html", null), out string site);
            using ImageServer images = new ImageServer();
            // Points the app's image service client at the local ImageServer, so the icon goes
            // through it.
            AppContext.SetData(ImageServiceClient.AddressSetting, images.ServiceAddress);

            Device phone = Phone.Ready();
            // The page answers getIcon with the favicon's address, and the test waits until the
            // tab holds the icon's bytes.
            phone.SetPage(site + "page", "getIcon", site + "favicon.ico");
            phone.Go(site + "page");
            Assert.True(phone.PumpUntil(() => Phone.Tab.PageIconImage.Length > 0));
            phone.AppBarButton(1);
            // The tab list shows the icon as an images.example Bitmap URL. The image is fetched by
            // its id from the real server, and its centre pixel (8, 8) must still be red.
            Match icon = Regex.Match(phone.Screen(), @"0\. icon http://images\.example/Bitmap/(\w+)\.png");
            Assert.True(icon.Success);
            HttpResponseMessage shown = new HttpClient().Send(new HttpRequestMessage(HttpMethod.Get, images.Address + "Bitmap/" + icon.Groups[1].Value + ".png"));
            Assert.Equal(SKColors.Red, SKBitmap.Decode(shown.Content.ReadAsStream()).GetPixel(8, 8));
        }

        [Fact]
        public void ATapHidesTheControlsAnEdgeFlickOrTheSettingShowsThemAndTurningRotates()
        {
            Device phone = Phone.Ready();
            FrameworkElement urlPanel = (FrameworkElement)phone.Page.FindName("UrlPanel");
            // A tap on the page hides both the app bar and the address panel, and a flick from the
            // bottom edge brings them back.
            phone.TapPage();
            Assert.False(phone.Page.ApplicationBar.IsVisible);
            Assert.Equal(Visibility.Collapsed, urlPanel.Visibility);
            phone.Flick("bottom");
            Assert.True(phone.Page.ApplicationBar.IsVisible);
            Assert.Equal(Visibility.Visible, urlPanel.Visibility);

            // Turning to landscape runs the rotate transition and hides the app bar. A flick from
            // the top shows it again, so settings can be reached.
            phone.Rotate(PageOrientation.LandscapeLeft);
            Assert.Contains("transition: rotate In90Clockwise", phone.Records);
            Assert.False(phone.Page.ApplicationBar.IsVisible);
            phone.Flick("top");
            phone.AppBarMenu(7);
            // With "keep the address bar visible" turned on, a tap no longer hides the bar.
            phone.Tap("keep the address bar visible");
            phone.Back();
            phone.TapPage();
            Assert.True(phone.Page.ApplicationBar.IsVisible);
        }

        [Fact]
        public void HowToReviewPurchaseAndSavingAPictureUseThePhone()
        {
            Device phone = Phone.Ready();
            // Menu 8 reopens the how-to page, menu 9 launches the review page and menu 10 (trial)
            // launches the details page.
            phone.AppBarMenu(8);
            Assert.IsType<HowToPage>(phone.Page);
            phone.Tap("FinishButton");
            phone.AppBarMenu(9);
            Assert.Equal("launched: marketplace review", phone.Records.Last());
            phone.AppBarMenu(10);
            Assert.Equal("launched: marketplace details", phone.Records.Last());

            // Saves ContentPanel as "shot.jpg" in the phone's pictures, 480 pixels wide, and then
            // shows a confirmation message.
            MainPage.SaveToMediaLibrary((FrameworkElement)phone.Page.FindName("ContentPanel"), "shot");
            Assert.Equal(480, SKBitmap.Decode(phone.Pictures["shot.jpg"]).Width);
            Assert.Equal("message: 完成: 已经保存到你的媒体库!", phone.Records.Last());
        }
    }
}
