/*
 * Converts durations to microns and back, and rounds raw input values to valid input durations,
 * flash delays and flash durations.
 */
namespace TubeContracts.Hardware
{
  using System;

  public interface IIlluminationTimingsCalculator
  {
    double ToMicrons(TimeSpan timeSpan);

    TimeSpan FromMicrons(double microns);

    TimeSpan GetValidInputDurations(uint inputValue);

    TimeSpan GetValidFlashDelay(int value);

    TimeSpan GetNearestFlashDuration(uint rounded);
  }
}
