/*
 * Keeps the shared settings registry, ServiceExtensions.Settings, in step with storage. Settings
 * are added to and removed from that registry. Once Initialize has found the storage service, that
 * service's job, system, roll and order load and save events load or save every registered setting
 * whose StoreIn attribute matches the scope. Job maps to StoreIn.Options and system to
 * StoreIn.Machine. Initialize must run before Add receives an Options or Machine setting, because
 * Add loads those at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalbeNix.ServiceRegistry.ServiceContracts;
using System.Xml.Serialization;
using JalbeNix.ServiceRegistry;
using NLog;

namespace Brilato.Core.Services
{
    public class SettingsService : ISettingsService, IInitializableService, IService
    {
        /// <summary>
        /// Null until Initialize finds a storage service; Initialized reports exactly this.
        /// </summary>
        private IStorageService m_storageService;

        public ServiceType ServiceType { get { return ServiceType.Settings; } }

        /// <summary>
        /// The registry is ServiceExtensions.Settings, which lists a settings object registered
        /// under several types once, so it is loaded or saved only once.
        /// </summary>
        public IEnumerable<ISettings> RegisteredSettings { get { return ServiceExtensions.Settings.All; } }

        public IEnumerable<ISettings> InitializedSettings { get { return ServiceExtensions.Settings.InitializedSettings; } }
        public bool Initialized { get { return m_storageService != null; } }

        /// <summary>
        /// Returns null and logs a warning for a type nothing is registered under. HasSetting does
        /// the same lookup without logging.
        /// </summary>
        public ISettings this[SettingsType type] 
        {
            get 
            {
                ISettings result = ServiceExtensions.Settings[type];
                if (result == null)
                {
                    logger.Warn("Tried to load unknown settings type {0}", type);
                }

                return result;
            }
        }

        public bool HasSetting(SettingsType type)
        {
            return ServiceExtensions.Settings[type] != null;
        }

        /// <summary>
        /// Both events start with an empty handler, so they can be raised without a null check.
        /// </summary>
        public event Action<ISettings> RegisteredEvent = s => { };

        public event Action<ISettings> UnregisteredEvent = s => { };


        public SettingsService()
        {
            (this as IService).Register();
        }

        /// <summary>
        /// Lazily yields the settings whose first StoreIn attribute, not inherited, has storeType
        /// among its flags. A setting without the attribute is never yielded. When storeType is
        /// StoreIn.System, every splitable setting that carries the attribute is yielded as well.
        /// </summary>
        public IEnumerable<ISettings> GetStoreableSettings(StoreIn storeType)
        {
            foreach (ISettings it in this.RegisteredSettings)
            {
                Object[] attr = it.GetType().GetCustomAttributes(typeof(StoreInAttribute), false);
                if (attr.Length > 0)
                {
                    StoreInAttribute storeAttr = (attr[0] as StoreInAttribute);
                    // A level may name several scopes (Both); a splitable setting keeps its user
                    // part with the job and the rest with the system.
                    if (storeAttr != null && (storeAttr.StoreIn.HasFlag(storeType) || (it.IsSplitable() && storeType == StoreIn.System)))
                    {
                        yield return it;
                    }
                }
            }
        }
        
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public void Add(ISettings setting)
        {
            // The setting is registered (under all its types) when one of its types is free; a type
            // taken by another setting is reported.
            foreach (SettingsType type in setting.Types)
            {
                // Adding the same object again under a type it already holds is silent.
                // RegisteredEvent still fires after the loop, even when every type was already
                // taken.
                if (!HasSetting(type))
                {
                    object[] attr = setting.GetType().GetCustomAttributes(typeof(StoreInAttribute), false);
                    if (attr.Length > 0)
                    {
                        StoreInAttribute storeAttr = (attr[0] as StoreInAttribute);
                        if (storeAttr != null)
                        {
                            StoreIn sIn = storeAttr.StoreIn;
                            // Options and Machine settings get their stored values loaded straight
                            // away (from the job and the system storage), so Initialize must have
                            // run first; otherwise m_storageService is null and this throws.
                            if (sIn == StoreIn.Options || sIn == StoreIn.Machine)
                            {
                                LoadSetting(sIn == StoreIn.Options ? m_storageService.JobStorage : m_storageService.SystemStorage, setting, sIn); 
                            }
                        }
                    }

                    ServiceExtensions.Settings.Add(setting);
                }
                else if (!ReferenceEquals(ServiceExtensions.Settings[type], setting))
                {
                    logger.Warn("Tried to add already existing setting {0} to SettingsRegistry, ignoring!", setting);
                }
            }

            RegisteredEvent(setting);
        }


        /// <summary>
        /// The setting is removed and UnregisteredEvent fires without first checking whether the
        /// setting was registered.
        /// </summary>
        public void Remove(ISettings setting)
        {
            ServiceExtensions.Settings.Remove(setting);

            UnregisteredEvent(setting);
        }


        /// <summary>
        /// With no storage service registered, nothing is subscribed and Initialized stays false. A
        /// second call subscribes every handler again, so each load or save would then run twice.
        /// </summary>
        public void Initialize()
        {
            m_storageService = this.GetRegistry()[ServiceType.Storage] as IStorageService;
            if (m_storageService != null)
            {
                m_storageService.JobLoad += OnArticleLoad;
                m_storageService.JobSave += OnArticleSave;
   
                m_storageService.SystemLoad += OnSystemLoad;
                m_storageService.SystemSave += OnSystemSave;

                m_storageService.RollLoad += OnRollLoad;
                m_storageService.RollSave += OnRollSave;

                m_storageService.OrderLoad += OnOrderLoad;
                m_storageService.OrderSave += OnOrderSave;
            }
        }

        /// <summary>
        /// These handlers only map storage events to scopes: job to Options, system to Machine,
        /// roll to Roll and order to Order.
        /// </summary>
        private void OnOrderLoad(IStorage obj)
        {
            Load(obj, StoreIn.Order);
        }

        private void OnOrderSave(IStorage obj)
        {
            Save(obj, StoreIn.Order);
        }

        private void OnRollSave(IStorage obj)
        {
            Save(obj, StoreIn.Roll);
        }

        private void OnRollLoad(IStorage obj)
        {
            Load(obj, StoreIn.Roll);
        }

        private void OnSystemSave(IStorage obj)
        {
            Save(obj, StoreIn.Machine);
        }

        private void OnSystemLoad(IStorage obj)
        {
            Load(obj, StoreIn.Machine);
        }

        private void OnArticleSave(IStorage obj)
        {
            Save(obj, StoreIn.Options);
        }

        private void OnArticleLoad(IStorage obj)
        {
            Load(obj, StoreIn.Options);
        }

        /// <summary>
        /// Every setting matching the scope is passed to storage.Save; the storage decides how it
        /// is written.
        /// </summary>
        private void Save(IStorage storage, StoreIn storeAs)
        {
            foreach (var it in this.GetStoreableSettings(storeAs))
            {
                storage.Save(it);
            }
        }

        private void Load(IStorage storage, StoreIn storeAs)
        {
            foreach (var it in this.GetStoreableSettings(storeAs))
            {
                LoadSetting(storage, it, storeAs);
            }
        }

        /// <summary>
        /// An IAssignableSetting is checked first and decides for itself how to take the loaded
        /// object for storeAs, ahead of the splitable rule. A non-null result that is not ISettings
        /// is ignored for any other setting.
        /// </summary>
        private static void LoadSetting(IStorage storage, ISettings setting, StoreIn storeAs)
        {
            // The lookup uses the setting's runtime type, so a subclass is loaded under its own
            // type.
            Object obj = storage.Load(setting.GetType());
            // With no file yet, the setting keeps its values. A splitable setting takes its user
            // part from the job and the rest from the system; others take every stored member.
            if (obj != null && setting is IAssignableSetting assignable)
            {
                assignable.AssignAs(obj, storeAs);
            }
            else if (obj is ISettings loaded)
            {
                if (storeAs == StoreIn.Options && setting.IsSplitable())
                    setting.AssignUser(loaded);
                else
                    JalbeNix.Serialization.Xml.XmlFormat.CopyMembers(loaded, setting, setting.IsSplitable());
            }
        }



    }
}
