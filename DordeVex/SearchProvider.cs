namespace DordeVex
{
    public class SearchProvider
    {
        public string Name { get; set; }

        /// <summary>
        /// The search address, with {0} where the search words go.
        /// </summary>
        public string SearchString { get; set; }

        /// <summary>
        /// Providers are bound as radio button content, so this is their label.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
