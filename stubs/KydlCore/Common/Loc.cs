// Replacement of the core library (KydlCore), written from the mod's calls: localized text for a
// key, through the game's Localization ("$key"); the key itself when the game has no text for it.
namespace KydlCore.Common
{
    public static class Loc
    {
        public static string T(string key)
        {
            if (string.IsNullOrEmpty(key) || Localization.instance == null) return key;
            string text = Localization.instance.Localize("$" + key);
            return string.IsNullOrEmpty(text) || text == "$" + key || text == "[" + key + "]" ? key : text;
        }
    }
}
