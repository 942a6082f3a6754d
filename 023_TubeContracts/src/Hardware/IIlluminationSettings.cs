/*
 * LightType names the four lights, and IIlluminationSettings gives each an enabled flag plus flash
 * delay and duration as TimeSpan, with one shared ExposureTimeOffset; every member is read-only.
 */
using System;

namespace TubeContracts.Hardware;

public enum LightType
{
    FrontLight,
    UVLight,
    BackLight1,
    BackLight2,
}

public interface IIlluminationSettings
{
    bool FrontLightEnabled { get; }
    TimeSpan FrontLightFlashDelay { get; }
    TimeSpan FrontLightFlashDuration { get; }

    bool UVLightEnabled { get; }
    TimeSpan UVLightFlashDelay { get; }
    TimeSpan UVLightFlashDuration { get; }

    bool BackLight1Enabled { get; }
    TimeSpan BackLight1FlashDelay { get; }
    TimeSpan BackLight1FlashDuration { get; }

    bool BackLight2Enabled { get; }
    TimeSpan BackLight2FlashDelay { get; }
    TimeSpan BackLight2FlashDuration { get; }

    TimeSpan ExposureTimeOffset { get; }
}
