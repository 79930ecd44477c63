/*
 * Tests of ProgramData by itself: the stack of previously used tabs, and the history's rule of one
 * entry for each address.
 */
using System.Linq;
using EldeFen;
using WindowsPhone;
using Xunit;

namespace DordeVex.Tests
{
    // The rules of ProgramData that the tabs and the history rest on.
    public class ProgramDataTests
    {
        [Fact]
        public void TheTabUsedBeforeIsStackedAndTheMostRecentOpenOneComesBack()
        {
            new Device();
            ProgramData data = new ProgramData();
            Browser a = new Browser(), b = new Browser(), c = new Browser();
            // NewTab adds a tab without selecting it, so there is still no current tab.
            data.NewTab(a);
            data.NewTab(b);
            data.NewTab(c);
            Assert.Null(data.CurrentBrowser);
            // Trace: 0 → [], 1 → [a], 2 → [a, b], 0 → a leaves the stack and c is pushed, giving
            // [b, c]. A tab that is selected is taken off the stack, and the tab it replaces is
            // pushed.
            data.SelectTab(0);
            data.SelectTab(1);
            data.SelectTab(2);
            data.SelectTab(0);
            Assert.Equal(new[] { b, c }, data.BrowserStack);

            // Removing c, which is not current, only drops it from the stack and queues no
            // command.
            data.RemoveTab(c);
            Assert.Empty(data.ToDoCommand);
            Assert.True(data.PopBrowserStack());
            Assert.Same(b, data.CurrentBrowser);
            // Removing the current tab queues the command. The stack is now empty, because popping
            // b did not push a.
            data.RemoveTab(b);
            Assert.Equal(new[] { "CurrentBrowserWasRemove" }, data.ToDoCommand);
            Assert.False(data.PopBrowserStack());
        }

        [Fact]
        public void HistoryKeepsOnePageAnAddressNewestFirstWithItsFavoriteMark()
        {
            ProgramData data = new ProgramData();
            data.AddToHistory(new WebPage { PageUrl = "http://www.a.example/" }, false);
            data.AddToHistory(new WebPage { PageUrl = "http://b.example/" }, false);
            data.AddToFavorite(data.History[1]);
            data.AddToHistory(new WebPage { PageUrl = "a.example" }, true);
            Assert.Equal(new[] { "http://www.a.example/", "http://b.example/" }, data.History.Select(p => p.PageUrl));
            Assert.True(data.History[0].IsFavorite && data.History[0].IsUserType);
            Assert.True(data.IsFavorite(new WebPage { PageUrl = "https://a.example" }));
            Assert.False(data.IsFavorite(new WebPage { PageUrl = "b.example" }));
        }
    }
}
