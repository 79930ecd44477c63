/*
 * Holds the user's options: the home page, the chosen search provider and two switches. Defaults
 * are the Bing home page and the first of three fixed providers.
 */
namespace DordeVex
{
    using System.Xml.Serialization;

    public class Settings
    {
        private static readonly SearchProvider[] Providers =
        {
            new SearchProvider { Name = "Bing", SearchString = "http://www.bing.com/search?q={0}" },
            new SearchProvider { Name = "Google", SearchString = "http://www.google.com/search?q={0}" },
            new SearchProvider { Name = "Baidu", SearchString = "http://www.baidu.com/s?wd={0}" }
        };

        public Settings()
        {
            HomePage = "http://www.bing.com";
            CurrentSearchProvider = Providers[0];
        }

        public string HomePage { get; set; }

        public SearchProvider CurrentSearchProvider { get; set; }

        public bool KeepControllerVisible { get; set; }

        public bool SwipeToWrap { get; set; }

        /// <summary>
        /// Only CurrentSearchProvider is saved, so after loading it is a new object rather than the
        /// same reference as any entry here.
        /// </summary>
        [XmlIgnore]
        public SearchProvider[] SearchProviders
        {
            get { return Providers; }
        }
    }
}
