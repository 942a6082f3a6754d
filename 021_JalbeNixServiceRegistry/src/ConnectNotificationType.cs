/*
 * Notification kinds as bit flags, written to JSON by name through StringEnumConverter. Each value
 * is a distinct power of two, so kinds combine; for example InspectionStart | ProductionStart is
 * 5.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace JalbeNix.ServiceRegistry
{
    [Flags]
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ConnectNotificationType
    {
        None = 0,
        InspectionStart = 1,
        InspectionStop = 2,
        ProductionStart = 4,
        ProductionStop = 8,
        AutoWasteStart = 16,
        AutoWasteStop = 32,
        RollCounterUpdate = 64,
        RollwidthEnded = 128
    }
}
