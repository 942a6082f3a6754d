/*
 * Coordinates configuration persistence across the System, Job, Order and Roll storage levels as
 * an initializable service. A Load and a Save event for each level hand subscribers that level's
 * IStorage, so each component reads or writes its own files through it. JobNameChanged, BeforeLoad
 * and AfterLoad pass two storages at once. Load and Save are the entry points, and IsDeserializing
 * and IsSerializing report the level in progress as a SerializationState.
 */
namespace JalbeNix.ServiceRegistry
{
    using System;

    public interface IStorageService : IInitializableService
    {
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

        event Action<IStorage, IStorage> BeforeLoad;

        event Action<IStorage, IStorage> AfterLoad;

        void Load();

        void Save();

        /// <summary>
        /// SerializationState has one member per storage level plus No, so a caller can tell which
        /// level a load concerns.
        /// </summary>
        SerializationState IsDeserializing { get; }

        SerializationState IsSerializing { get; }

        IStorage SystemStorage { get; }

        IStorage OrderStorage { get; }

        bool ConfigPreinitialized { get; }

        IStorage GetStorage(string path, string jobName);

        /// <summary>
        /// save current configuration to user dir
        /// </summary>
        void Backup(string folder, string jobName);

        IStorage JobStorage { get; }

        bool JobIsLoaded { get; }

        string CurrentJobDirectory { get; }

        string CurrentJobName { get; set; }

        string CurrentDisplayJobName { get; }

        string CurrentReportJobName { get; }

        bool UsingDefaultJob { get; }
    }
}
