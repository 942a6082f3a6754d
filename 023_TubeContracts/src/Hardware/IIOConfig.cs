/*
 * IIOConfig reads back and changes controller IO pins as IOPins masks and raises IOChanged and
 * TriggerDisabledChanged; IIOControlService joins it with IControllerConfiguration and takes its
 * controller through SetController.
 */
using System;
using System.Xml.Serialization;
using JalbeNix.Controller.Contracts;

namespace TubeContracts.Hardware;

/// <summary>
/// Readback of current pattern, closely matching the controller IO.
/// </summary>
public interface IIOConfig
{
    event Action<IOPins> IOChanged;
    event Action<bool> TriggerDisabledChanged;

    void Refresh(bool force = false);

    /// <summary>
    /// sendIfChanged defaults to false here; the overload with high requires it.
    /// </summary>
    void SetIO(IOPins mask, bool sendIfChanged = false);
    void SetIO(IOPins mask, bool high, bool sendIfChanged);
    void ResetIO(IOPins mask, bool sendIfChanged = false);

    void ClearIO();
    void SetClearIOIgnoreMask(IOPins pins);
}

public interface IIOControlService : IIOConfig, IControllerConfiguration
{
    void SetController(ICachedFPGACommunication controller);
}
