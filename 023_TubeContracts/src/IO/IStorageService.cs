using System;
using TubeContracts.Infrastructure;

namespace TubeContracts.IO;

/// <summary>
/// Information about what kind of load or store operation has started.
/// This is intended to be stored with the receiving object.
/// It can be used by subscribers to load/store objects via the IStorageService later.
/// </summary>
[Flags]
public enum StoreIn
{
    /// <summary>
    /// Powers of two so one operation can cover several scopes, e.g. Job | System = 12.
    /// </summary>
    None = 0,
    Roll = 1,
    Order = 2,
    Job = 4,
    System = 8,

    /// <summary>
    /// Saved with the job and with the system.
    /// </summary>
    Both = Job | System,

    // Other names callers give the job level; Job storage is the user part (SaveAs ".User.xml").
    User = Job,
    Users = Job,
    UserSettings = Job,
    UserStoragePath = Job,
    RecipeSettings = Job,
    RecipeSettings_LocalOnly = Job,
    CoreSettings = Job,
    File = Job,
    Files = Job,
    StripeCam = Job,
    Lanes = Job,
    SettingsCollection = Job,
    Database = Job,
    VersionControlled = Job,
    History = Job,
    Options = Job,
    Compare = Job,

    // Other names callers give the system level.
    Site = System,
    Machine = System,
    MachineSettings = System,
    MachineStoragePath = System,
    Configs = System,
    GlobalConfig = System,
    AppDataRoaming = System,
    FileSystem = System,
    SystemSettings = System,
    SystemDatabase = System,
    Service = System,
    ServiceConfiguration = System,
    ApplicationSettings = System,
    CompanyFolder = System,
    LOCAL_SETTINGS = System,
    Local = System,
    LocalDirectory = System,
    LocalStorage = System,
    PreferenceDirectory = System,
    UserDirectoryRoaming = System,
    UserProgramDataDirectory = System,
    Education = System,
    XmlDirectories = System,
    core = System,
    ShippingInfo = System,
    Settings = System,
    Production = System,
}

public enum SerializationState
{
    /// <summary>
    /// Single scope, not flags; No means no operation is running.
    /// </summary>
    No = 0,
    System = 1,
    Job = 2,
    Order = 3,
    Roll = 4,

    // Other names callers use.
    None = No,
    NotDeserializing = No,
}

public interface IStorageService : IInitializableService, IService
{
    /// <summary>
    /// Each scope has its own load and save events; the IStorage argument tells where to load from
    /// or save to.
    /// </summary>
    event Action<IStorage> JobLoad;
    event Action<IStorage> JobSave;
    event Action<IStorage> OrderLoad;
    event Action<IStorage> OrderSave;
    event Action<IStorage> RollLoad;
    event Action<IStorage> RollSave;

    IStorage RollStorage { get; }

    event Action<IStorage> SystemLoad;
    event Action<IStorage> SystemSave;
    event Action<IStorage, IStorage> JobNameChanged;
    /// <summary>
    /// The two arguments are the storages involved in the operation.
    /// </summary>
    event Action<IStorage, IStorage> BeforeLoad;
    event Action<IStorage, IStorage> AfterLoad;
    event Action<IStorage, IStorage> BeforeSave;
    event Action<IStorage, IStorage> AfterSave;

    void Load();
    void Save();

    /// <summary>
    /// Lets handlers tell a change made by loading apart from a change made by the user.
    /// </summary>
    SerializationState IsDeserializing { get; }
    SerializationState IsSerializing { get; }

    IStorage SystemStorage { get; }
    IStorage OrderStorage { get; }

    bool ConfigPreinitialized { get; }

    /// <summary>
    /// Returns the storage of a job folder without loading it as current.
    /// </summary>
    IStorage GetStorage(string path, string jobName);
    void Backup(string folder, string jobName, string jobFolder = null);

    IStorage JobStorage { get; }
    bool JobIsLoaded { get; }
    string CurrentJobDirectory { get; }
    string CurrentJobName { get; set; }
    string CurrentDisplayJobName { get; }
    string CurrentReportJobName { get; }
    bool UsingDefaultJob { get; }
}
