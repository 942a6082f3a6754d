using System.ComponentModel;

namespace TubeContracts.Inspection.Features.OCR
{
    /// <summary>
    /// Recognition settings of a zone.
    /// </summary>
    public interface INumberRecognitionZoneData : IVariableDataZoneData, INotifyPropertyChanged
    {
        //FontName
        string Font { get; set; }

        //Fontsize
        int FontSize { get; set; }

        /// <summary>
        /// This property defines which characters should be used during the character recognition process.
        /// If you specify a character set, characters occuring in an image, which are not specified in the recogntion character set, 
        /// are not known during the recognition process.
        /// </summary>
        string FontCharacters { get; set; }

        /// <summary>
        /// Defines, whether the default setup should be used or a custom one.
        /// </summary>
        bool UseCustomSetup { get; set; }

        /// <summary>
        /// The path to the external configuration file
        /// </summary>
        string CustomConfigurationFile { get; set; }

        /// <summary>
        /// Bounds for the aspect ratio of the recognised string.
        /// </summary>
        double AspectRatioMinimum { get; set; }
        double AspectRatioMaximum { get; set; }

        // <ScaleMin, ScaleMax, ScaleStep>
        (double, double, double) Score { get; set; }

        /// <summary>
        /// Takes an object, so an implementation has to check the runtime type of src.
        /// </summary>
        void Assign(object src);
        void CheckIsDefault();
    }
}
