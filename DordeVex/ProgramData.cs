/*
 * Keeps the app's shared state in one lazily created instance: open tabs, the current tab and
 * those used before it, browsing history, settings, and commands left for MainPage. SelectTab and
 * PopBrowserStack are the only members that change CurrentBrowser, apart from Deserialize, and
 * each change raises both PropertyChanged and CurrentBrowserChanged. Favorites are not a separate
 * list; they are History entries with IsFavorite set, matched by WebPage equality on trimmed URLs.
 * Serialize writes history, settings, each tab's address and the current tab index as XML to
 * isolated storage. Deserialize rebuilds the tabs from that as new Browser objects, so earlier-tab
 * order is lost.
 */
namespace DordeVex
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.IO;
    using System.IO.IsolatedStorage;
    using System.Linq;
    using System.Xml.Serialization;
    using EldeFen;
    using Microsoft.Phone.Marketplace;

    public class ProgramData : INotifyPropertyChanged
    {
        #region Fields

        private const string DataFile = "ProgramData.xml";
        private const string IntroFile = "HasUserSeenIntro";
        private static ProgramData _current;
        private Browser _currentBrowser;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Deserialize later clears and refills these same lists rather than replacing them, but it
        /// does replace Settings.
        /// </summary>
        public ProgramData()
        {
            Browsers = new List<Browser>();
            BrowserStack = new List<Browser>();
            ToDoCommand = new List<string>();
            History = new ObservableCollection<WebPage>();
            Settings = new Settings();
        }

        #endregion Constructors

        #region Properties

        public static ProgramData Current
        {
            get
            {
                if (_current == null)
                {
                    _current = new ProgramData();
                }
                return _current;
            }
        }

        public List<Browser> Browsers { get; private set; }

        /// <summary>
        /// The tabs used before the current one, the most recent last.
        /// </summary>
        public List<Browser> BrowserStack { get; private set; }

        /// <summary>
        /// What MainPage does when it comes back: "NavigateToTab N" or "CurrentBrowserWasRemove".
        /// </summary>
        public List<string> ToDoCommand { get; private set; }

        public ObservableCollection<WebPage> History { get; private set; }

        public IEnumerable<WebPage> Favorites
        {
            // A new list on each read, in History order, so it does not follow later changes;
            // HistoryChanged tells listeners to read it again.
            get { return History.Where(page => page.IsFavorite).ToList(); }
        }

        public IEnumerable<BrowserMetaData> Tabs
        {
            // Index is each browser's current position, so after removing tab 1 of three, the old
            // tab 2 comes back with Index 1.
            get { return Browsers.Select((browser, index) => new BrowserMetaData(index, browser)).ToList(); }
        }

        public Settings Settings { get; private set; }

        public Browser CurrentBrowser
        {
            get { return _currentBrowser; }
            // Both notifications fire on every assignment, even of the same browser; SelectTab
            // returns early in that case.
            private set
            {
                _currentBrowser = value;
                RaisePropertyChanged("CurrentBrowser");
                EventHandler changed = CurrentBrowserChanged;
                if (changed != null)
                    changed(this, EventArgs.Empty);
            }
        }

        public bool IsTrial
        {
            get { return new LicenseInformation().IsTrial(); }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// The first call creates the marker file and returns false, and every later call returns
        /// true, so only the first caller learns the intro is unseen.
        /// </summary>
        public static bool HasUserSeenIntro()
        {
            IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
            if (store.FileExists(IntroFile))
                return true;

            store.CreateFile(IntroFile).Dispose();
            return false;
        }

        public string TrimUri(string url)
        {
            return Browser.Trim(url);
        }

        public void NewTab(Browser browser)
        {
            Browsers.Add(browser);
            RaisePropertyChanged("Tabs");
        }

        public void RemoveTab(Browser browser)
        {
            // CurrentBrowser still points at the removed browser; the queued command is how
            // MainPage learns of it, and PopBrowserStack later skips the browser if it stays in
            // the stack.
            Browsers.Remove(browser);
            if (browser == CurrentBrowser)
                ToDoCommand.Add("CurrentBrowserWasRemove");
            RaisePropertyChanged("Tabs");
        }

        public void SelectTab(int index)
        {
            Browser browser = Browsers[index];
            if (browser == CurrentBrowser)
                return;

            // With stack [A] and current B, selecting A leaves stack [B] and current A; the Remove
            // keeps the chosen browser from also staying in the stack.
            BrowserStack.Remove(browser);
            if (CurrentBrowser != null)
                BrowserStack.Add(CurrentBrowser);
            CurrentBrowser = browser;
        }

        public bool PopBrowserStack()
        {
            // Pops from the end and drops closed tabs: with stack [A, C] after C was removed, C is
            // discarded, A becomes current and the stack is left empty; false leaves
            // CurrentBrowser unchanged.
            while (BrowserStack.Count > 0)
            {
                Browser browser = BrowserStack[BrowserStack.Count - 1];
                BrowserStack.RemoveAt(BrowserStack.Count - 1);
                if (Browsers.Contains(browser))
                {
                    CurrentBrowser = browser;
                    return true;
                }
            }
            return false;
        }

        public void AddToHistory(WebPage page, bool isUserType)
        {
            // IndexOf uses WebPage.Equals, so when an entry with the same trimmed URL exists, that
            // stored entry, with its title and favorite flag, moves to the front instead of the
            // passed object.
            int index = History.IndexOf(page);
            if (index != -1)
            {
                page = History[index];
                History.RemoveAt(index);
            }
            page.IsUserType = isUserType;
            History.Insert(0, page);
            HistoryChanged();
        }

        public void RemoveFromHistory(WebPage page)
        {
            History.Remove(page);
            HistoryChanged();
        }

        public void HistoryChanged()
        {
            RaisePropertyChanged("Favorites");
        }

        public bool IsFavorite(WebPage page)
        {
            WebPage found = Find(page.PageUrl);
            return found != null && found.IsFavorite;
        }

        public bool IsFavorite(Browser browser)
        {
            return IsFavorite(new WebPage { PageUrl = browser.CurrentUri });
        }

        public void AddToFavorite(WebPage page)
        {
            // This only sets the flag; the page shows in Favorites only if it is already in
            // History.
            page.IsFavorite = true;
            HistoryChanged();
        }

        public void AddToFavorite(Browser browser)
        {
            // Reuses the History entry for this URL or inserts a new one at the front, then takes
            // the title from the browser.
            WebPage page = Find(browser.CurrentUri);
            if (page == null)
            {
                page = new WebPage { PageUrl = browser.CurrentUri };
                History.Insert(0, page);
            }
            page.PageTitle = browser.PageTitle;
            AddToFavorite(page);
        }

        public void RemoveFromFavorite(WebPage page)
        {
            page.IsFavorite = false;
            HistoryChanged();
        }

        public void RemoveFromFavorite(Browser browser)
        {
            WebPage page = Find(browser.CurrentUri);
            if (page != null)
                RemoveFromFavorite(page);
        }

        private WebPage Find(string url)
        {
            // Gives the first entry whose trimmed URL matches that of url, or null.
            return History.FirstOrDefault(p => p.Equals(new WebPage { PageUrl = url }));
        }

        public void Serialize()
        {
            // Compat tabs are saved by InnerUrl and others by CurrentUri; CurrentTab is -1 when
            // there is no current browser or it was already removed.
            SavedData data = new SavedData
            {
                History = History.ToList(),
                Settings = Settings,
                Tabs = Browsers.Select(browser => browser.IsCompat ? browser.InnerUrl : browser.CurrentUri).ToList(),
                CurrentTab = Browsers.IndexOf(CurrentBrowser)
            };
            using (IsolatedStorageFileStream stream = IsolatedStorageFile.GetUserStoreForApplication().CreateFile(DataFile))
            {
                new XmlSerializer(typeof(SavedData)).Serialize(stream, data);
            }
        }

        public void Deserialize()
        {
            IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
            if (!store.FileExists(DataFile))
                return;

            SavedData data;
            using (IsolatedStorageFileStream stream = store.OpenFile(DataFile, FileMode.Open))
            {
                data = (SavedData)new XmlSerializer(typeof(SavedData)).Deserialize(stream);
            }
            History.Clear();
            data.History.ForEach(History.Add);
            Settings = data.Settings;
            Browsers.Clear();
            BrowserStack.Clear();
            // Each saved address becomes a new Browser with only InitialUri set.
            data.Tabs.ForEach(url => Browsers.Add(new Browser { InitialUri = url }));
            // A saved -1 opens the first tab, and no tabs gives null; CurrentBrowserChanged fires
            // in either case.
            CurrentBrowser = Browsers.Count > 0 ? Browsers[Math.Max(data.CurrentTab, 0)] : null;
        }

        #endregion Methods

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler CurrentBrowserChanged;

        /// <summary>
        /// Copying to a local stops the handler from turning null between the check and the call.
        /// </summary>
        protected void RaisePropertyChanged(string name)
        {
            PropertyChangedEventHandler ev = PropertyChanged;
            if (ev != null)
                ev(this, new PropertyChangedEventArgs(name));
        }

        #endregion

        /// <summary>
        /// XmlSerializer needs this type public with a parameterless constructor.
        /// </summary>
        public class SavedData
        {
            public List<WebPage> History { get; set; }

            public Settings Settings { get; set; }

            public List<string> Tabs { get; set; }

            public int CurrentTab { get; set; }
        }
    }
}
