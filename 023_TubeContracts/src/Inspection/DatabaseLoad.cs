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
        ZoneCreation,

        // Other names the database service uses for the same moments, with the
        // descriptions of their values: the production state Loaded is the production start;
        // a new connection loads with its zones; the zone-change load (Both) loads every alias.
        [LocalizedDescription("DATABASELOAD_PRODUCTIONSTART", typeof(Translations))]
        OnLoad = ProductionStart,
        [LocalizedDescription("DATABASELOAD_ZONECREATION", typeof(Translations))]
        AtSamplePosition = ZoneCreation,
        [LocalizedDescription("DATABASELOAD_ZONECREATION", typeof(Translations))]
        Both = ZoneCreation,
    }
}
