using System;

namespace TubeContracts.Hardware;

/// <summary>
/// Line and Milliseconds are fixed at construction; only TimeStamp can change later.
/// </summary>
public sealed class CameraStripeInfo(long line, int m, long timeStamp)
{
    private long m_Line = line;
    private int m_Milliseconds = m;

    /// <summary>
    /// last line transferred to host (if not combining stripes, last line of slave which arrived at master).
    /// </summary>
    public long Line => m_Line;

    public int Milliseconds => m_Milliseconds;

    public long TimeStamp { get; set; } = timeStamp;

    /// <summary>
    /// Line on the web's signal (encoder) count; equal to Line unless the web ran backwards.
    /// </summary>
    public long SignalLine { get; set; } = line;

    /// <summary>
    /// The camera line at which the machine stopped, read from LastMachineStop: its Line.
    /// </summary>
    public long StopCameraLine => m_Line;
}

public interface ICameraInfoService
{
    /// <summary>
    /// Raised for each acquired camera stripe.
    /// </summary>
    event Action<CameraStripeInfo> AcquiredLine;

    event Action<object, CameraStripeEventArgs> MachineStopped;
    event Action<object, CameraStripeEventArgs> MachineStarted;
    event Action<object, CameraStripeEventArgs> CameraPausing;
    event Action<object, CameraStripeEventArgs> CameraPaused;
    event Action<object, CameraStripeEventArgs> CameraResumed;

    /// <summary>
    /// current speed sent by QLink
    /// </summary>
    double CurrentSpeed { get; }

    /// <summary>
    /// average speed sent by QLink
    /// </summary>
    double AverageSpeed { get; }

    /// <summary>
    /// Max signal line so far.
    /// </summary>
    long MaxSignalLine { get; }

    /// <summary>
    /// Max repeat counter value so far.
    /// </summary>
    double MaxCameraRepeat { get; }

    /// <summary>
    /// Machine is running
    /// </summary>
    bool MachineRunning { get; }

    /// <summary>
    /// LastMachineStop keeps the stripe info from the last stop.
    /// </summary>
    CameraStripeInfo LastCameraStripe { get; }
    CameraStripeInfo LastMachineStop { get; }

    /// <summary>
    /// Searches signal line by camera line up till 1 round back.
    /// </summary>
    /// <returns>camera line; -1 if signal was not found in that range.</returns>
    long QuerySignalLine(long cameraLine);

    /// <summary>
    /// Returns information about all lines in queue for which information is still available
    /// </summary>
    StripeInfo[] GetStripeInfos(long start, long length);

    /// <summary>
    /// Resets service data.
    /// </summary>
    void Reset();

    /// <summary>
    /// Set maximum signal for next repeat step.
    /// a) exceeding maximums are recorded in the repeat dialogue (column TS: red colored signal line)
    /// b) [OBSOLETE] exceeding maximums at start of waste cancel any necessary rewind in QLink (by setting a "nonsense" target position)
    //      Attention: TS:InstanceWasteInfoMeta.MaxSignalLine is a shared pool in TS:StatusService (checked at AdoptRewindPositions(),BuildResultMessage()).
    /// </summary>
    void ResetMaxSignalLine(int repeat, long signalLine);

    /// <summary>
    /// Start and pause control acquisition; the paused and resumed events report the result.
    /// </summary>
    void StartCamera();
    void PauseCamera();

    /// <summary>
    /// True if any of the given info types were recorded for lines start to start plus length.
    /// </summary>
    bool HasStripeInfos(long start, long length, params StripeInfoType[] info);
}

/// <summary>
/// The provider side raises the events that ICameraInfoService consumers subscribe to.
/// </summary>
public interface ICameraInfoProvider : ICameraInfoService
{
    void SetCameraThread(object cameraThread);

    void FireCameraPaused();

    void FireCameraResumed();

    /// <summary>
    /// missedTriggers is passed on into the stripe info.
    /// </summary>
    void FireAcquiredLine(int missedTriggers, long timeStamp);

    /// <summary>
    /// Returns a bool, so the caller learns whether the stop was reported.
    /// </summary>
    bool FireMachineStopped();

    void FireCameraPausing();

    /// <summary>
    /// Stores infos for lineCount lines starting at startLine, for later GetStripeInfos and
    /// HasStripeInfos queries.
    /// </summary>
    void AddStripeInfos(long startLine, long lineCount, StripeInfo[] infos);
}
