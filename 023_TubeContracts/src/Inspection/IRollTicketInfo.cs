namespace TubeContracts.Inspection
{
    /// <summary>
    /// Provides client access to all settings, which relates to the current inspection job. This may, or may not, have been loaded from a 'roll ticket'.
    /// </summary>
    /// <remarks>
    /// The concept has been extended to enable the operator to specify inspection settings for ad-hoc inspections.
    /// </remarks>
    public interface IRollTicketInfo
    {
        /// <summary>
        /// Gets absolute path to directory where ticket was deserialized from or null (e.g. ad-hoc roll ticket).
        /// </summary>
        string AbsoluteDirectory { get; }

        /// <summary>
        /// Gets article to be produced.
        /// </summary>
        string ArticleID { get; }

        /// <summary>
        /// Gets description about article.
        /// </summary>
        string ArticleDescription { get; }

        /// <summary>
        /// Gets roll description.
        /// </summary>
        string RollDescription { get; }

        /// <summary>
        /// Gets absolute path to ticket where ticket was deserialized from or null (e.g. ad-hoc roll ticket).
        /// </summary>
        string DeserializedFrom { get; }

        /// <summary>
        /// Gets filename without extension.
        /// </summary>
        string FileNameWithoutExt { get; }

        /// <summary>
        /// Gets corrected filename without extension.
        /// </summary>
        string CorrectedFileNameWithoutExt { get; }

        /// <summary>
        /// Gets name of inspection machine.
        /// </summary>
        string InspectionMachineName { get; }

        /// <summary>
        /// Gets serial number of inspection machine.
        /// </summary>
        string InspectionMachineSerialNumber { get; }

        /// <summary>
        /// Gets a value indicating whether roll ticket is empty / contains no information.
        /// </summary>
        bool IsEmpty { get; }

        /// <summary>
        /// Gets name of operator, which created the roll ticket.
        /// </summary>
        string Operator { get; }

        /// <summary>
        /// Gets order of article.
        /// </summary>
        string OrderID { get; }

        /// <summary>
        /// Gets a value whether this instance has an order.
        /// </summary>
        bool HasOrder { get; }

        /// <summary>
        /// Gets order description.
        /// </summary>
        string OrderDescription { get; }

        /// <summary>
        /// Get position of article in order.
        /// </summary>
        int OrderPosition { get; }

        /// <summary>
        /// Gets relative directory path.
        /// </summary>
        string RelativeDirectory { get; }

        /// <summary>
        /// Gets global unique ID to identify roll.
        /// </summary>
        string RollUniqueID { get; }

        /// <summary>
        /// Gets ID to identify roll.
        /// </summary>
        string RollID { get; }

        /// <summary>
        /// Gets number of roll.
        /// </summary>
        int RollNumber { get; }

        /// <summary>
        /// Gets a value indicating whether the current ticket refers to a production roll.
        /// A value of false indicates an ad-hoc inspection.
        /// </summary>
        bool IsProductionRoll { get; }
    }
}
