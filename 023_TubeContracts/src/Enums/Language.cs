/*
 * Lists the selectable languages as values 0 to 15, nqGerman through nqCzech, each with an English
 * Description, and attaches EnumDescriptionTypeConverter as the type's converter. The unprefixed
 * names at the end are aliases with the same numbers, so they add no languages.
 */
using System.ComponentModel;
using TubeContracts.Converter;

namespace TubeContracts.Enums;

[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum Language
{
    [Description("German")]
    nqGerman,

    [Description("English")]
    nqEnglish,

    [Description("French")]
    nqFrench,

    [Description("Italian")]
    nqItalian,

    [Description("Spanish")]
    nqSpanish,

    [Description("Chinese")]
    nqChinese,

    [Description("Japanese")]
    nqJapanese,

    /// <summary>
    /// Dutch is stored under the member name nqNetherland, value 7; the Description and the Dutch
    /// alias both refer to it.
    /// </summary>
    [Description("Dutch")]
    nqNetherland,

    [Description("Bulgarian")]
    nqBulgarian,

    [Description("Russian")]
    nqRussian,

    [Description("Polish")]
    nqPolish,

    [Description("Korean")]
    nqKorean,

    [Description("Danish")]
    nqDanish,

    [Description("Finnish")]
    nqFinnish,

    [Description("Portuguese")]
    nqPortuguese,

    [Description("Czech")]
    nqCzech,

    // Other names callers use for the same languages.
    German = nqGerman,
    /// <summary>
    /// DE is a second alias of nqGerman, so German, DE and nqGerman are all 0; because names share
    /// values, Enum.ToString on such a value may return any one of them.
    /// </summary>
    DE = nqGerman,
    English = nqEnglish,
    French = nqFrench,
    Italian = nqItalian,
    Spanish = nqSpanish,
    Chinese = nqChinese,
    Japanese = nqJapanese,
    Dutch = nqNetherland,
    Bulgarian = nqBulgarian,
    Russian = nqRussian,
    Polish = nqPolish,
    Korean = nqKorean,
    Danish = nqDanish,
    Finnish = nqFinnish,
    Portuguese = nqPortuguese,
    Czech = nqCzech,
}
