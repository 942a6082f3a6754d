namespace JalbeNix.ServiceRegistry
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using TubeContracts.QLink;

    /// <summary>
    /// The name (roll ID) the next roll gets, given by the operator or by QLink-Connect, or
    /// counted on from the current one.
    /// </summary>
    public interface INextRollService : IInitializableService
    {
        string RollID { get; }
        string RollDescription { get; }
        string InspectionMachineName { get; }
        bool IsSet { get; }
        void Reset();
        void Set(NameRollRequest request);
        void Set(string rollID);

        /// <summary>
        /// Splits a roll ID into its prefix and its roll number.
        /// </summary>
        bool TryParseRollInfoFromRollID(string rollID, out (string prefix, int rollNumber) rollInfo);

        /// <summary>
        /// The ticket of the next roll of the order, its folder under root.
        /// </summary>
        TubeContracts.QLink.IRollTicket GenerateNextRollTicket(TubeSystem.Workflow.NetCounters.IOrder currentOrder, string root);

        /// <summary>
        /// Takes the roll that has just started as the base of the next roll's ID.
        /// </summary>
        void UpdateNextRollInfo(TubeContracts.QLink.IRollTicket newRoll);
    }

    /// <summary>
    /// The roll ticket of the current and of the previous roll.
    /// </summary>
    public interface IRollTicketService : IInitializableService
    {
        IRollTicket Current { get; }
        IRollTicket Last { get; }
    }

    /// <summary>
    /// Serial numbers of the system and of its cameras.
    /// </summary>
    public interface ISerialNumberService : IInitializableService
    {
        string[] CameraSerialNumbers { get; }
        string SystemID { get; }
        string GetCameraModel(string serialNumber);
        Size GetSensorDimensions(string serialNumber);
    }

    /// <summary>
    /// Wait screens that show the progress of long operations.
    /// </summary>
    public interface IWaitScreenService : IService
    {
        int RegisterHourGlass();
        void ReportProgress(int id, string message);
        void ShowAttentionMessage(int id, string message);
        void CloseWaitScreen(int id);
    }

    /// <summary>
    /// Lengths shown in the unit the user chose.
    /// </summary>
    public interface IUserIOConversionService : IInitializableService
    {
        string UserUnitMM { get; }
        string MMToUser(double value, string format = null);
    }

    /// <summary>
    /// The service that loads and saves the registered settings.
    /// </summary>
    public interface ISettingsService : IInitializableService
    {
        ISettings this[SettingsType type] { get; }
        IEnumerable<ISettings> InitializedSettings { get; }
        event Action<ISettings> RegisteredEvent;
        event Action<ISettings> UnregisteredEvent;
        bool HasSetting(SettingsType type);
        void Add(ISettings setting);
        void Remove(ISettings setting);
    }

    /// <summary>
    /// Something whose content can be cleared (e.g. the roll map at a new roll).
    /// </summary>
    public interface IClearable
    {
        void Clear();
    }

    /// <summary>
    /// Scale of the user controls to the window.
    /// </summary>
    public interface IUserControlScaleService : IService
    {
        int UserControlWindowWidth { get; }
    }
}

namespace JalbeNix.ServiceRegistry.ServiceContracts
{
    using System;

    /// <summary>
    /// Loading of jobs; JobLoadFinished tells whether live view is to be restarted.
    /// </summary>
    public interface IJobService
    {
        event Action<bool> JobLoadFinished;

        /// <summary>The main window, set by it when it is made (job dialogs open over it).</summary>
        System.Windows.Forms.Form TubeScanMainForm { get; set; }
    }
}
