namespace TubeContracts.Hardware
{
  using System;

  /// <summary>
  /// Determines all available IO pins.
  /// </summary>
  [Flags]
  public enum IOPins : uint
  {
    None = 0,

    /// <summary>
    /// Gets or sets the defect output for soft signaling, drives a PhotoCoupler.
    /// </summary>
    DefectIO = 1,

    /// <summary>
    /// Gets or sets the pin to write the "Slow Down" infomation (bright pulses with fewer Hz)
    /// </summary>
    SlowDown = 1 << 1,

    /// <summary>
    /// Gets or sets the "Final Stop" pin. (bright pulses with fewer Hz)
    /// </summary>
    FinalStop = 1 << 2,

    /// <summary>
    /// The encoder direction is also a settable field in IIOControlSettings.
    /// </summary>
    InvertEncoderDirection = 1 << 3,

    /// <summary>
    /// Each pin is a single bit, so pins can be combined and passed to SetIO and ResetIO as one
    /// mask.
    /// </summary>
    InspectionActive = 1 << 4,

    /// <summary>
    /// This pin provides an afterglow time to the stripe camera before the next flash
    /// is lit. There must be an extra pin as direct access via TUBE_TRIGENABLE_0 and 1
    /// are restricted. This pin goes high whenever a defect occures and is low almost
    /// any time else.Therefore 2 pins from the acquisition card can be connected by
    /// OR logic to the TUBE_TRIGENABLE_0 pins of the cameras, which then disables the
    /// camera trigger for this lane.
    /// </summary>
    GlobalTriggerDisable = 1 << 5,

    UserOutput1Pin = 1 << 6,

    /// <summary>
    /// The defect-sequence output of the defect queue (reset when the queue is cleared) and the
    /// pin that asks the rewinder to reset its sequence once the queue was cleared: own bits, as
    /// no connector name is known for them.
    /// </summary>
    DefectSequence = 1 << 12,

    ClearDefectQueueResetSequence = 1 << 13,

    Sides_Flips = InvertEncoderDirection,

    // The same pins by their connector names.
    Undefined = None,
    Output1 = DefectIO,
    Output2 = SlowDown,
    Output3 = FinalStop,
    Output4 = InvertEncoderDirection,
    Output5 = InspectionActive,
    Relay6 = UserOutput1Pin,
    Relay7 = 1 << 7,
    Relay8 = 1 << 8,
    Relay9 = 1 << 9,
    Relay10 = 1 << 10,
    Relay11 = 1 << 11
  }
}
