// Stand-in for the digital-input part of the I/O card driver library (Automation.BDaq), which is
// not available here. It stands for a machine with no card installed: a selected device offers no
// interrupt channels, so nothing is ever raised by the card; starting and stopping succeed.
using System;

namespace Automation.BDaq
{
    public enum ErrorCode
    {
        Success = 0,
        ErrorHandleNotValid = unchecked((int)0xE0000000)
    }

    public enum ActiveSignal
    {
        RisingEdge,
        FallingEdge,
        BothEdge
    }

    public class DeviceInformation
    {
        public DeviceInformation(int deviceNumber)
        {
            DeviceNumber = deviceNumber;
        }

        public int DeviceNumber { get; }
    }

    public class DiintChannel
    {
        public ActiveSignal TrigEdge { get; set; }

        public bool Enabled { get; set; }
    }

    public class DiSnapEventArgs : EventArgs
    {
        public DiSnapEventArgs(int srcNum, byte[] portData)
        {
            SrcNum = srcNum;
            PortData = portData;
        }

        /// <summary>Channel that raised the interrupt.</summary>
        public int SrcNum { get; }

        public byte[] PortData { get; }
    }

    public class InstantDiCtrl : IDisposable
    {
        public event EventHandler<DiSnapEventArgs> Interrupt;

        public DeviceInformation SelectedDevice { get; set; }

        /// <summary>No card: no interrupt channels.</summary>
        public DiintChannel[] DiintChannels { get; } = new DiintChannel[0];

        public ErrorCode SnapStart()
        {
            return ErrorCode.Success;
        }

        public ErrorCode SnapStop()
        {
            return ErrorCode.Success;
        }

        public void Dispose()
        {
            Interrupt = null;
        }
    }
}
