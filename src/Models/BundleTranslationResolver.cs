using IxtaTia.Properties;

namespace IxtaTia.Models
{
    /// <summary>
    /// Turns a resource name given in a bundle variable into that resource's text.
    /// </summary>
    public static class BundleTranslationResolver
    {
        /// <summary>
        /// The text of the resource named <paramref name="text"/>, or the text itself when there is none.
        /// </summary>
        public static string ResolveTranslation(string text)
        {
            return Resources.ResourceManager.GetString(text) ?? text;
        }
    }
}
