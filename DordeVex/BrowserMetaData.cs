/*
 * Pairs one browser with its position in the tab list, giving its title from the browser's
 * ToString and its icon from PageIconImage.
 */
namespace DordeVex
{
    using EldeFen;

    public class BrowserMetaData
    {
        private readonly Browser browser;

        public BrowserMetaData(int index, Browser browser)
        {
            Index = index;
            this.browser = browser;
        }

        public int Index { get; private set; }

        public string Title
        {
            get { return browser.ToString(); }
        }

        public string Icon
        {
            get { return browser.PageIconImage; }
        }
    }
}
