namespace TubeContracts.Inspection
{
  /// <summary>
  /// A single detected defect, tied to the repeat and the inspection result it came from.
  /// </summary>
  public interface IDefect
  {
    /// <summary>
    /// Gets current inspection result. Only for debugging!
    /// </summary>
    InspectionResult InspectionResult { get; }

    /// <summary>
    /// Gets defect viewing relevance of this defect.
    /// </summary>
    InspectionDefectType InspectionDefectType { get; set; }

    /// <summary>
    /// Gets the repeat where this defect came from.
    /// </summary>
    RegisteredRepeat RegisteredRepeat { get; }

    /// <summary>
    /// Gets RepeatID where this defect came from.
    /// </summary>
    int RepeatID { get; }
    
    long ProcessedLines { get; }

    long SignalLine { get; }

    bool Rewound { get; }

    /// <summary>
    /// Sets Rewound in relation to the given camera signal line.
    /// </summary>
    void SetRewound(long cameraSignalLine);

    /// <summary>
    /// If true: This defect can be viewed.
    /// </summary>
    bool InRingbuffer { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether this defect should be skipped.
    /// </summary>
    bool Skipped { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether this defect is to be taken out of the defect queue.
    /// </summary>
    bool Remove { get; set; }
  }
}
