/*
 * On is 0 and Off is 1, their texts coming from the Translations keys ACTIVATED and DEACTIVATED,
 * with EnumDescriptionTypeConverter attached.
 */
using System.ComponentModel;
using TubeContracts.Converter;
using TubeContracts.Localization;
using TubeContracts.Resources;

namespace TubeContracts.Enums;

[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum OnOff
{
    [LocalizedDescription(nameof(Translations.ACTIVATED), typeof(Translations))]
    On,

    [LocalizedDescription(nameof(Translations.DEACTIVATED), typeof(Translations))]
    Off,
}
