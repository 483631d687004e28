/*
 * Gives a DescriptionAttribute whose text is fetched by key from the EasyBookmarks resources on
 * every read, in that resource class's Culture, so it follows a change of culture.
 */
using System.ComponentModel;

namespace EasyPDF.Helpers
{
    /// <summary>
    /// A Description read from Resources.EasyBookmarks by key.
    /// </summary>
    internal class LocalizedEasyBookmarkDescriptionAttribute : DescriptionAttribute
    {
        private readonly string _resourceKey;

        public LocalizedEasyBookmarkDescriptionAttribute(string resourceKey)
        {
            _resourceKey = resourceKey;
        }

        public override string Description => Resources.EasyBookmarks.ResourceManager.GetString(_resourceKey, Resources.EasyBookmarks.Culture);
    }
}
