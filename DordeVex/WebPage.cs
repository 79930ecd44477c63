/*
 * A history entry whose equality and hash use only its URL after ProgramData.Current.TrimUri, so
 * pages whose addresses trim to the same string count as one whatever their titles or flags.
 */
namespace DordeVex
{
    public class WebPage
    {
        public string PageUrl { get; set; }

        public string PageTitle { get; set; }

        public bool IsFavorite { get; set; }

        public bool IsUserType { get; set; }

        public override bool Equals(object obj)
        {
            WebPage other = obj as WebPage;
            return other != null && ProgramData.Current.TrimUri(other.PageUrl) == ProgramData.Current.TrimUri(PageUrl);
        }

        public override int GetHashCode()
        {
            return ProgramData.Current.TrimUri(PageUrl).GetHashCode();
        }

        public override string ToString()
        {
            return PageUrl;
        }
    }
}
