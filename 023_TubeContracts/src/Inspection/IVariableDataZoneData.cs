/*
 * Zone data shared by barcode and number recognition zones. The position can be written either as
 * X, Y, Width and Height or as ZoneRectangle. It also holds the alphabet, polarity, rotation,
 * database link, evaluation logic and step sizes.
 */
using System.ComponentModel;
using System.Windows;

using TubeContracts.Enums;

namespace TubeContracts.Inspection
{
    public interface IVariableDataZoneData : INotifyPropertyChanged
    {
        string Alphabet { get; set; }
        double X { get; set; }
        double Y { get; set; }
        double Width { get; set; }
        double Height { get; set; }
        string ZoneDataString { get; set; }
        bool IsForegroundDarkOnBright { get; set; }
        int RotationDegrees { get; set; }
        Rect ZoneRectangle { get; set; }
        /// <summary>
        /// IsDefault has no setter here, so callers of this interface can only read it.
        /// </summary>
        bool IsDefault { get; }
        IDatabaseZoneSetting DatabaseConnection { get; set; }
        VariableDataEvaluationLogic EvaluationLogic { get; set; }
        int IncrementStep { get; set; }
        int DecrementStep { get; set; }
    }
}
