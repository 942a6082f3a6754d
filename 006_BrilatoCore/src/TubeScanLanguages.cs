/*
 * Maps between the Language enum and the current thread's culture, and picks the starting language
 * from XML settings. InitLanguageFromXml walks its sources in order, reads a language value
 * through GetLanguage and hands it to InitLanguage, which forwards to SetCurrentThreadLanguage.
 * That setter gives CurrentCulture and CurrentUICulture the same neutral culture and points the
 * TubeResources.UserMessages resources at it. GetCurrentThreadLanguage reads CurrentCulture back
 * into the enum. All of it acts only on the calling thread, so each thread that needs the language
 * must call the setter itself.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using AuxiliaryFunctions.Xml;
using TubeContracts.Enums;

namespace Brilato.Core
{
    public static class TubeScanLanguages
    {
        /// <summary>
        /// Tries each source in order and stops at the first that yields a language. Any exception
        /// from reading the file, finding the node or parsing its value is swallowed, and the next
        /// source is tried. Returns false when every source fails or when none is given.
        /// </summary>
        public static bool InitLanguageFromXml(params (string installPath, string relPath, string xpath, string cultureName)[] sources)
        {
            // The tuples are cast to unnamed ones, so Item1 and Item2 are the install path and the
            // relative path, which are joined into the file path. The original tuple is kept for
            // its xpath and culture name.
            foreach (var (source, path) in sources.Cast<(string, string, string, string)>().Select(source => (source, path: Path.Combine(source.Item1, source.Item2))))
            {
                var (_, _, xpath, cultureName) = source;
                try
                {
                    // The node path is the xpath with the culture name appended as a child step.
                    // For example, xpath "Root/Lang" and culture name "Default" give
                    // "Root/Lang/Default", and GetLanguage reads that node's value attribute.
                    InitLanguage(GetLanguage(path, xpath + "/" + cultureName));
                    return true;
                }
                catch { }
            }
            return false;
        }

        public static void InitLanguage(Language language)
        {
            SetCurrentThreadLanguage(language);
        }

        public static Language GetCurrentThreadLanguage()
        {
            // English is the fallback. Any culture name not listed below maps to English,
            // including specific names such as "de-DE", since only bare two-letter names are
            // matched.
            var result = Language.English;
            switch (Thread.CurrentThread.CurrentCulture.Name)
            {
                case "bg":
                    result = Language.Bulgarian;
                    break;
                case "zh":
                    result = Language.Chinese;
                    break;
                case "da":
                    result = Language.Danish;
                    break;
                case "en":
                    result = Language.English;
                    break;
                case "fi":
                    result = Language.Finnish;
                    break;
                case "fr":
                    result = Language.French;
                    break;
                case "de":
                    result = Language.German;
                    break;
                case "it":
                    result = Language.Italian;
                    break;
                case "ja":
                    result = Language.Japanese;
                    break;
                case "ko":
                    result = Language.Korean;
                    break;
                case "nl":
                    result = Language.Dutch;
                    break;
                case "pl":
                    result = Language.Polish;
                    break;
                case "ru":
                    result = Language.Russian;
                    break;
                case "es":
                    result = Language.Spanish;
                    break;
                case "pt":
                    result = Language.Portuguese;
                    break;
                case "cs":
                    result = Language.Czech;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Every language has its own neutral two-letter culture. The default branch covers English
        /// and any value with no case, including an integer cast into the enum that names no
        /// member.
        /// </summary>
        public static void SetCurrentThreadLanguage(Language aLanguage)
        {
            Thread currentThread = Thread.CurrentThread;
            switch (aLanguage)
            {
                case Language.German:
                    // The UI culture takes the same culture object just set, so formatting and
                    // resource lookup agree.
                    currentThread.CurrentCulture = new CultureInfo("DE");
                    currentThread.CurrentUICulture = currentThread.CurrentCulture;
                    break;
                case Language.French:
                    currentThread.CurrentCulture = new CultureInfo("FR");
                    currentThread.CurrentUICulture = currentThread.CurrentCulture;
                    break;
                case Language.Italian:
                    currentThread.CurrentCulture = new CultureInfo("IT");
                    currentThread.CurrentUICulture = currentThread.CurrentCulture;
                    break;
                case Language.Spanish:
                    currentThread.CurrentCulture = new CultureInfo("ES");
                    currentThread.CurrentUICulture = currentThread.CurrentCulture;
                    break;
                case Language.Chinese:
                    currentThread.CurrentCulture = new CultureInfo("ZH");
                    currentThread.CurrentUICulture = currentThread.CurrentCulture;
                    break;
                case Language.Japanese:
                    currentThread.CurrentCulture = new CultureInfo("JA");
                    currentThread.CurrentUICulture = currentThread.CurrentCulture;
                    break;
                case Language.Dutch:
                    currentThread.CurrentCulture = new CultureInfo("NL");
                    currentThread.CurrentUICulture = currentThread.CurrentCulture;
                    break;
                case Language.Bulgarian:
                    currentThread.CurrentCulture = new CultureInfo("BG");
                    currentThread.CurrentUICulture = currentThread.CurrentCulture;
                    break;
                case Language.Russian:
                    currentThread.CurrentCulture = new CultureInfo("RU");
                    currentThread.CurrentUICulture = currentThread.CurrentCulture;
                    break;
                case Language.Polish:
                    currentThread.CurrentCulture = new CultureInfo("PL");
                    currentThread.CurrentUICulture = currentThread.CurrentCulture;
                    break;
                case Language.Korean:
                    currentThread.CurrentCulture = new CultureInfo("KO");
                    currentThread.CurrentUICulture = currentThread.CurrentCulture;
                    break;
                case Language.Danish:
                    currentThread.CurrentCulture = new CultureInfo("DA");
                    currentThread.CurrentUICulture = currentThread.CurrentCulture;
                    break;
                case Language.Finnish:
                    currentThread.CurrentCulture = new CultureInfo("FI");
                    currentThread.CurrentUICulture = currentThread.CurrentCulture;
                    break;
                case Language.Portuguese:
                    currentThread.CurrentCulture = new CultureInfo("PT");
                    currentThread.CurrentUICulture = currentThread.CurrentCulture;
                    break;
                case Language.Czech:
                    currentThread.CurrentCulture = new CultureInfo("CS");
                    currentThread.CurrentUICulture = currentThread.CurrentCulture;
                    break;
                default:
                    currentThread.CurrentCulture = new CultureInfo("EN");
                    currentThread.CurrentUICulture = currentThread.CurrentCulture;
                    break;
            }
            // Set last, so the resource class reads its strings in the UI culture just given to
            // the thread.
            TubeResources.UserMessages.Culture = currentThread.CurrentUICulture;
        }

        /// <summary>
        /// Reads the value attributes under xPath from filePath and uses only the first match. No
        /// match throws XmlException, which InitLanguageFromXml catches so it can try its next
        /// source.
        /// </summary>
        private static Language GetLanguage(string filePath, string xPath)
        {
            var entries = new EntryReader(filePath).Read(xPath + "/@value").ToArray();
            if (entries.Length == 0)
                throw new XmlException("Could not find node '" + xPath + "' in file '" + filePath + "'");
            var entry = entries[0];
            // An integer is cast straight to Language without checking that it is defined; for
            // example, "3" becomes member 3. Any other text must match a member name exactly, and
            // Enum.Parse throws on a string that does not.
            return int.TryParse(entry, out var languageIndex) ? (Language)languageIndex : (Language)Enum.Parse(typeof(Language), entry);
        }
    }
}
