namespace TubeHardware
{
  using TubeContracts.Enums;

  /// <summary>
  /// I2C commands for the illumination controller. The _5M240 and _5M570 suffixes pick the variant
  /// for the matching FPGA.
  /// </summary>
  public interface II2C
  {
    /// <summary>
    /// Refreshes the IO Controller of Acquisition Card and Specials Controller using the TIMER_CLK_EN
    /// the Exposure timing works even if no camera is attached.
    /// Used for Special TransmissionStripedWhiteFar, CrossedStripedWhiteNear, TransmissionStripedWhiteNear
    /// </summary>
    /// <param name="special">selects predefined pulses for the TIMER_CLK_EN pins or any align other content does.</param>
    /// <returns>
    /// 0 from original code
    /// </returns>
    int RefreshIOSpecialStrobed_5M240(byte special);

    /// <summary>
    /// Refreshes the log io special strobed 5 m570.
    /// </summary>
    /// <param name="device">The device.</param>
    /// <param name="special1">The special1.</param>
    /// <returns></returns>
    int RefreshIOSpecialStrobed_5M570(IlluminationDevice device, byte special1);

    /// <summary>
    /// Selects the the flash duration at io expender of illumination controller to one of seven illumination strength values.
    /// 7 = min illumination, 1=max illumination, 0=unkown=min. illumination, 2=max illumination with time delay of 1500ns, 8=min illum.
    ///
    /// [0]= Default, one pulse with selected frequency. What frequency you have to set?
    /// [1],[2],[3],[4],[5],[6],[7] gives multiple light pulses depends on the duty and nine light pulses in all
    /// Duty / pulsewidth 1000ns[1] / % 66%?33,33%
    /// Duty / pulsewidth = 1800ns [2] / % 69,19% 34,60%
    /// Duty / pulsewidth = 2500ns[3] / % % 71,33% 35,66%
    /// Duty / pulsewidth = 3500ns[4] / % 74,11% 37,04%
    /// Duty / pulsewidth = 4600ns[5] / %? 75,73% 37,85%
    /// Duty/ pulsewidth = 5700ns[6] / 80% 40%
    /// Duty / pulsewidth = 8000ns[7] / 80% 40%
    /// </summary>
    /// <param name="SelectedIndex">Index of the selected.</param>
    /// <returns></returns>
    int SelectFlashDuration_5M240(int SelectedIndex);

    /// <summary>
    /// using Special_TransmissionStripedWhiteFar_MIO as default instruction
    /// 
    /// The presetting in TUBE_Special_MIO_Far_Lean is [0] for SpecialSwitchSignal0ToIO, [d] for SpecialClockSignalToIO, 
    /// [3d] for SpecialSwitchSignal1ToIO and [e] for SpecialClockEnableSignalToIO.Locig 0, [e] had been in test for night
    /// version but [0f] seems to be better.
    /// 
    /// </summary>
    void SendIOExpanderOfCamera4InstructionWithClockSignal(ushort instructionFlag, ushort instruction);

    /// <summary>
    /// Important for testing different indication blocking. 
    /// 
    /// This sends to LIC the first 7, CHECK then the 8_1 and finaly the 8_2 instruction
    /// "This sequence will light 8 flack lights at maximum in a blocksize of 2 ms one after the other"
    /// Flash duration and Delay will not influenced by encoder using the timer.
    /// 
    /// The flash duration is fixed set to the pre selected index. Should be tested in case of calling again 
    /// when used with SLOWDOWN.
    /// 
    /// To set SlowDown.
    /// </summary>
    /// <param name="flashDurationIndex">Index of the flash duration within the illumination device.</param>
    /// <param name="invertEncoderDirection">if set to <c>true</c> [invert encoder direction].</param>
    /// <param name="isFpga5M570">true if the connected fpga is a 5m570</param>
    void SendMasterInitialI2CInstructions(int flashDurationIndex, bool invertEncoderDirection, bool isFpga5M570);
  }
}
