using System.ComponentModel;
using TubeContracts.Converter;
using TubeContracts.Localization;
using TubeContracts.Resources;

namespace TubeContracts.Inspection
{
    /// <summary>
    /// The converter shows each value through its LocalizedDescription text, so every new value
    /// needs a translation key.
    /// </summary>
    [TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum DatabaseLoad
    {
        [LocalizedDescription("DATABASELOAD_PRODUCTIONSTART", typeof(Translations))]
        ProductionStart,
        [LocalizedDescription("DATABASELOAD_ROLLCHANGE", typeof(Translations))]
        RollChange,
        [LocalizedDescription("DATABASELOAD_ZONECREATION", typeof(Translations))]
        ZoneCreation
    }
}
