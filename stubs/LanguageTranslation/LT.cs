// Stand-in for the maker's Toolkit language translation library, which is not available: no
// translation tables ship with this project, so every text stands for itself.
namespace Torrimex.Toolkit.LanguageTranslation
{
    /// <summary>
    /// Translates user interface texts.
    /// </summary>
    public static class LT
    {
        /// <summary>
        /// The translation of <paramref name="text"/>; without translation tables, the text itself.
        /// </summary>
        public static string Get(string text)
        {
            return text;
        }
    }
}
