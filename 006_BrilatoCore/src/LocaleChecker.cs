/*
 * Fills in default display translations for well-known profile entries of several inspection
 * settings collections. Each AddDefaults overload names a few fixed profile keys and hands
 * CheckLocale one list of (language code, text) pairs per key. CheckLocale finds that entry and
 * adds only the codes its Localization map lacks. Translations already present therefore win, a
 * profile the collection lacks is skipped, and calling AddDefaults again on the same settings adds
 * nothing. When the argument's static type is one of the specific settings types, the call binds
 * to that overload, since its identity conversion beats the generic overload's conversion to
 * nqBaseInspectionSettings<T>.
 */
using Brilato.Core.InspectionConfig;

namespace Brilato.Core
{
    internal static class LocaleChecker
    {
        /// <summary>
        /// Two-letter codes used as keys in each entry's Localization map. Every CheckLocale call
        /// below supplies a text for all nine, so one call adds at most nine entries to a profile.
        /// </summary>
        private const string localeBulgarian = "bg";
        private const string localeRussian = "ru";

        private const string localePolish = "pl";
        private const string localeKorean = "ko";

        private const string localeDanish = "da";
        private const string localeFinnish = "fi";

        private const string localeChinese = "zh";
        private const string localePortuguese = "pt";

        private const string localeCzech = "cs";

        /// <summary>
        /// Adds translations for the BRIGHT, NORMAL and DARK entries of light settings. Any of
        /// these keys missing from the collection is skipped without error.
        /// </summary>
        public static void AddDefaults(nqLightInspectionSettings settings)
        {
            CheckLocale(settings, "BRIGHT",
                (localeBulgarian, "ЯРКА"),
                (localeRussian, "ЯРКИЕ"),
                (localePolish, "JASNY"),
                (localeKorean, "밝음"),
                (localeDanish, "LYS"),
                (localeFinnish, "KIRKAS"),
                (localeChinese, "亮"),
                (localePortuguese, "CLARO"),
                (localeCzech, "JASNÝ")
                );

            CheckLocale(settings, "NORMAL",
                (localeBulgarian, "НОРМАЛНА"),
                (localeRussian, "СРЕДНИЕ"),
                (localePolish, "NORMALNY"),
                (localeKorean, "중간"),
                (localeDanish, "NORMAL"),
                (localeFinnish, "NORMAALI"),
                (localeChinese, "一般"),
                (localePortuguese, "NORMAL"),
                (localeCzech, "NORMÁLNÍ")
                );

            CheckLocale(settings, "DARK",
                (localeBulgarian, "ТЪМНА"),
                (localeRussian, "СЛАБЫЕ"),
                (localePolish, "CIEMNY"),
                (localeKorean, "어두움"),
                (localeDanish, "MØRK"),
                (localeFinnish, "HIMMEÄ"),
                (localeChinese, "暗"),
                (localePortuguese, "SOMBRIO"),
                (localeCzech, "TMAVÝ")
                );
        }

        /// <summary>
        /// Color settings get FINE, NORMAL and COARSE. This NORMAL list only affects the collection
        /// passed in, so it can differ from the NORMAL texts given to other settings types.
        /// </summary>
        public static void AddDefaults(nqColorInspectionSettings settings)
        {
            CheckLocale(settings, "FINE",
                (localeBulgarian, "ФИНА"),
                (localeRussian, "ВЫСОКАЯ"),
                (localePolish, "DOKŁADNY"),
                (localeKorean, "높음"),
                (localeDanish, "FIN"),
                (localeFinnish, "HIENO"),
                (localeChinese, "高精度"),
                (localePortuguese, "CLARO"),
                (localeCzech, "JEMNÁ")
                );

            CheckLocale(settings, "NORMAL",
                (localeBulgarian, "НОРМАЛНА"),
                (localeRussian, "СРЕДНЯЯ"),
                (localePolish, "NORMALNY"),
                (localeKorean, "중간"),
                (localeDanish, "NORMAL"),
                (localeFinnish, "NORMAALI"),
                (localeChinese, "中精度"),
                (localePortuguese, "NORMAL"),
                (localeCzech, "NORMÁLNÍ")
                );

            CheckLocale(settings, "COARSE",
                (localeBulgarian, "ГРУБА"),
                (localeRussian, "НИЗКАЯ"),
                (localePolish, "ZGRUBNY"),
                (localeKorean, "낮음"),
                (localeDanish, "GROV"),
                (localeFinnish, "KARKEA"),
                (localeChinese, "低精度"),
                (localePortuguese, "SOMBRIO"),
                (localeCzech, "HRUBÁ")
                );
        }

        /// <summary>
        /// Covers any collection typed as nqBaseInspectionSettings&lt;T&gt; that has no more
        /// specific overload and adds SMALL, MEDIUM and LARGE. A collection without those keys is
        /// left unchanged.
        /// </summary>
        public static void AddDefaults<T>(nqBaseInspectionSettings<T> settings) where T : nqBaseInspectionSetting, new()
        {
            CheckLocale(settings, "SMALL",
                (localeBulgarian, "МАЛКА"),
                (localeRussian, "МЕЛКИЕ"),
                (localePolish, "MAŁY"),
                (localeKorean, "작음"),
                (localeDanish, "LILLE"),
                (localeFinnish, "PIENI"),
                (localeChinese, "小"),
                (localePortuguese, "PEQUEÑO"),
                (localeCzech, "MALÁ")
                );

            CheckLocale(settings, "MEDIUM",
                (localeBulgarian, "СРЕДНО"),
                (localeRussian, "СРЕДНИЕ"),
                (localePolish, "ŚREDNI"),
                (localeKorean, "중간"),
                (localeDanish, "MELLEM"),
                (localeFinnish, "KESKI"),
                (localeChinese, "中"),
                (localePortuguese, "MÉDIO"),
                (localeCzech, "STŘEDNÍ")
                );

            CheckLocale(settings, "LARGE",
                (localeBulgarian, "ГОЛЯМА"),
                (localeRussian, "КРУПНЫЕ"),
                (localePolish, "DUŻY"),
                (localeKorean, "큼"),
                (localeDanish, "STOR"),
                (localeFinnish, "SUURI"),
                (localeChinese, "大"),
                (localePortuguese, "GRANDE"),
                (localeCzech, "VELKÁ")
                );
        }

        /// <summary>
        /// Scan mode settings get REFLECTIVE, NORMAL and REFLECTIVE_BRIGHTFIELD. A profile is found
        /// only if its key matches under the collection's own key comparison, so spelling and case
        /// must line up with the stored keys.
        /// </summary>
        public static void AddDefaults(ScanModeInspectionSettings settings)
        {
            CheckLocale(settings, "REFLECTIVE",
                (localeBulgarian, "ГЛАНЦИРАНА"),
                (localeRussian, "ГЛЯНЕЦ"),
                (localePolish, "ODBLASKOWY"),
                (localeKorean, "유광"),
                (localeDanish, "GLANS"),
                (localeFinnish, "KIILTO"),
                (localeChinese, "反光"),
                (localePortuguese, "BRILHANTE"),
                (localeCzech, "LESKLÝ")
                );

            CheckLocale(settings, "NORMAL",
                (localeBulgarian, "НОРМАЛНА"),
                (localeRussian, "НОРМАЛЬНЫЙ"),
                (localePolish, "NORMALNY"),
                (localeKorean, "일반"),
                (localeDanish, "NORMAL"),
                (localeFinnish, "NORMAALI"),
                (localeChinese, "一般"),
                (localePortuguese, "NORMAL"),
                (localeCzech, "NORMÁLNÍ")
                );

            CheckLocale(settings, "REFLECTIVE_BRIGHTFIELD",
                (localeBulgarian, "ГЛАНЦИРАНА (СВЕТЛА)"),
                (localeRussian, "ГЛЯНЕЦ (СВЕТЛЫЙ)"),
                (localePolish, "OD☺BLASKOWY (JASNY)"),
                (localeKorean, "유광 (밝음)"),
                (localeDanish, "GLANS (LYS)"),
                (localeFinnish, "KIILTO (KIRKAS)"),
                (localeChinese, "反光 (亮)"),
                (localePortuguese, "BRILHANTE (CLARO)"),
                (localeCzech, "LESKLÝ (JASNĚ)")
                );
        }

        /// <summary>
        /// Sharpen settings get four levels, NONE through STRONG, where the other overloads each
        /// handle three profiles.
        /// </summary>
        public static void AddDefaults(SharpenVisualSettings settings)
        {
            CheckLocale(settings, "NONE",
                (localeBulgarian, "НЯМА"),
                (localeRussian, "НЕТ"),
                (localePolish, "BRAK"),
                (localeKorean, "없음"),
                (localeDanish, "INGEN"),
                (localeFinnish, "EI"),
                (localeChinese, "无"),
                (localePortuguese, "NENHUM"),
                (localeCzech, "ŽÁDNÉ")
                );

            CheckLocale(settings, "WEAK",
                (localeBulgarian, "СЛАБО"),
                (localeRussian, "СЛАБАЯ"),
                (localePolish, "SŁABY"),
                (localeKorean, "흐림"),
                (localeDanish, "SVAG"),
                (localeFinnish, "HEIKKO"),
                (localeChinese, "弱"),
                (localePortuguese, "FRACO"),
                (localeCzech, "SLABÉ")
                );

            CheckLocale(settings, "MEDIUM",
                (localeBulgarian, "СРЕДНО"),
                (localeRussian, "СРЕДНЯЯ"),
                (localePolish, "ŚREDNI"),
                (localeKorean, "중간"),
                (localeDanish, "MELLEM"),
                (localeFinnish, "KESKI"),
                (localeChinese, "中"),
                (localePortuguese, "MÉDIO"),
                (localeCzech, "STŘEDNÍ")
                );

            CheckLocale(settings, "STRONG",
                (localeBulgarian, "СИЛНО"),
                (localeRussian, "СИЛЬНАЯ"),
                (localePolish, "MOCNY"),
                (localeKorean, "선명"),
                (localeDanish, "STÆRK"),
                (localeFinnish, "VOIMAKAS"),
                (localeChinese, "强"),
                (localePortuguese, "FORTE"),
                (localeCzech, "SILNÉ")
                );
        }

        /// <summary>
        /// Shared worker for every overload: profile selects the entry, and values lists the
        /// candidate texts in order. Order only matters when values repeats a code, because the
        /// first pair for that code is the one kept.
        /// </summary>
        private static void CheckLocale<T>(nqBaseInspectionSettings<T> settings, string profile, params (string code,string value)[] values) where T : nqBaseInspectionSetting, new()
        {
            // A missing profile makes the whole call a no-op, and no entry is created for it.
            if (settings.TryGetValue(profile, out T item))
            {
                foreach (var value in values)
                {
                    // Checking first keeps any translation already stored. Example: if the entry
                    // already holds "ru", only the other eight codes are added and the existing
                    // Russian text stays as it was.
                    if (!item.Localization.ContainsKey(value.code))
                    {
                        item.Localization.Add(value.code, value.value);
                    }
                }
            }
        }
    }
}
