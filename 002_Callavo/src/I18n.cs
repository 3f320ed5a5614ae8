/*
 * Translates user-facing strings by loading a per-language dictionary file into static state and
 * looking each string up in it. ReadTranslation has to run first to fill that state. Tr and
 * RhinoTr then both pass through ToCurrentLocale, which returns the translation when the key is
 * found and the original text otherwise.
 */
using System.Collections.Generic;
using System.IO;

namespace Callavo
{
    public class I18n
    {
        private static int s_currentLocaleId =-1;
        private static Dictionary<string, string> s_dictionary = null;

        private static readonly int UsCulture = 1033;
        private static readonly int ItalianCulture = 1040;
        private static readonly int TaiwainCulture = 1028;
        private static readonly int ChinaCulture = 2052; 


        /// <summary>
        /// With no dictionary loaded, text passes through silently. With one loaded, a missing key
        /// is logged as a warning and the input comes back unchanged.
        /// </summary>
        private static string ToCurrentLocale(string str)
        {
            if (s_dictionary != null && s_dictionary.ContainsKey(str))
                return s_dictionary[str];
            else if (s_dictionary != null)
#pragma warning disable CS0612
                Log.Warn("Cannot translate: " + str);

            return str;
        }


        public static void ReadTranslation(string basefolder, int languageId)
        {
            s_currentLocaleId = languageId;
            // US English needs no file, and returning here leaves whatever dictionary s_dictionary
            // already holds as it was.
            if (s_currentLocaleId == UsCulture)
                return;

            // For languageId 1040 this builds basefolder/i18n/dict_1040.tsl.
            string dictPath = Path.Combine(basefolder, "i18n", "dict_" + s_currentLocaleId + ".tsl");

            if (!File.Exists(dictPath))
            {
                // Clearing the dictionary makes every later lookup return its input untranslated
                // and without warnings.
                s_dictionary = null;
                UnrollingGH.License.Logger.Error("Cannot load translation file for current language");
                return;
            }

            using StreamReader reader = File.OpenText(dictPath);
            s_dictionary = new Dictionary<string, string>();

            string line;
            while ((line = reader.ReadLine()) != null)
            {
                if (string.IsNullOrEmpty(line) || string.IsNullOrWhiteSpace(line))
                    continue;
                // Each line is key=>value with no trimming, so spaces around => stay part of the
                // key or value. A line with more than one => or with a blank value is skipped, and
                // for a repeated key the first line wins.
                var words = line.Split(new string[] { "=>" }, System.StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 2 && !string.IsNullOrWhiteSpace(words[1]))
                {
                    if (!s_dictionary.ContainsKey(words[0]))
                        s_dictionary.Add(words[0], words[1]);
                }
            }
        }

        public static string Tr(string original)
        {
            return ToCurrentLocale(original);
        }

        public static Rhino.UI.LocalizeStringPair RhinoTr(string original)
        {
            return new Rhino.UI.LocalizeStringPair(original, ToCurrentLocale(original));
        }
    }
}
