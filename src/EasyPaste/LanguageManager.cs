/*
 * Fetches localized UI strings from the assembly's EasyPaste.Properties.Resources set, using the
 * current thread's UI culture, which SetLanguage sets together with the formatting culture.
 */
using System.Globalization;
using System.Resources;
using System.Threading;

namespace EasyPaste
{
    public static class LanguageManager
    {
        private static ResourceManager resourceManager = new ResourceManager("EasyPaste.Properties.Resources", typeof(LanguageManager).Assembly);
        public static void SetLanguage(string cultureCode)
        {
            // This affects only the calling thread. An unknown culture code makes the CultureInfo
            // constructor throw.
            var culture = new CultureInfo(cultureCode);
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
        }
        public static string GetString(string key)
        {
            return resourceManager.GetString(key, Thread.CurrentThread.CurrentUICulture);
        }
    }
}
