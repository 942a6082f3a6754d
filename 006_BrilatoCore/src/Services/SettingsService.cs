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
        /// Static, so every SettingsService instance shares one registry keyed by settings type.
        /// </summary>
        private static Dictionary<SettingsType, ISettings> m_registeredSettings = new Dictionary<SettingsType, ISettings>();

        private IStorageService m_storageService;

        public ServiceType ServiceType { get { return ServiceType.Settings; } }

        /// <summary>
        /// One settings object may be registered under several types, so Distinct keeps it from
        /// being listed, loaded or saved more than once.
        /// </summary>
        public IEnumerable<ISettings> RegisteredSettings { get { return m_registeredSettings.Values.Distinct(); } }
        public bool Initialized { get { return m_storageService != null; } }

        public ISettings this[SettingsType type] 
        {
            get 
            {
                ISettings result;
                // An unknown type only logs a warning and returns null, so callers must check for
                // null.
                if (!m_registeredSettings.TryGetValue(type, out result))
                {
                    logger.Warn("Tried to load unknown settings type {0}", type);
                }

                return result;
            }
        }

        public bool HasSetting(SettingsType type)
        {
            return m_registeredSettings.ContainsKey(type);
        }

        public event Action<ISettings> RegisteredEvent = s => { };

        public event Action<ISettings> UnregisteredEvent = s => { };


        /// <summary>
        /// Registers itself with the service registry on construction; Initialize later looks up
        /// storage through that same registry.
        /// </summary>
        public SettingsService()
        {
            (this as IService).Register();
        }

        public IEnumerable<ISettings> GetStoreableSettings(StoreIn storeType)
        {
            foreach (ISettings it in this.RegisteredSettings)
            {
                // Only the first StoreIn attribute declared on the concrete type counts; inherited
                // attributes are not looked at.
                Object[] attr = it.GetType().GetCustomAttributes(typeof(StoreInAttribute), false);
                if (attr.Length > 0)
                {
                    StoreInAttribute storeAttr = (attr[0] as StoreInAttribute);
                    if (storeAttr != null && (storeAttr.StoreIn == storeType))
                    {
                        yield return it;
                    }
                }
            }
        }
        
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public void Add(ISettings setting)
        {
            // Each type of the setting is checked on its own: free types are registered and types
            // already taken are skipped with a warning.
            foreach (SettingsType type in setting.Type)
            {
                if (!m_registeredSettings.ContainsKey(type))
                {
                    object[] attr = setting.GetType().GetCustomAttributes(typeof(StoreInAttribute), false);
                    if (attr.Length > 0)
                    {
                        StoreInAttribute storeAttr = (attr[0] as StoreInAttribute);
                        if (storeAttr != null)
                        {
                            StoreIn sIn = storeAttr.StoreIn;
                            // Options and Machine settings get their stored values loaded straight
                            // away, so Initialize must have run first; otherwise m_storageService
                            // is null and this throws.
                            if (sIn == StoreIn.Options || sIn == StoreIn.Machine)
                            {
                                // Runs again for every new type of the same setting, so a setting
                                // with several types is loaded once for each.
                                LoadSetting(m_storageService.SystemStorage, setting); 
                            }
                        }
                    }

                    m_registeredSettings.Add(type, setting);
                }
                else
                {
                    logger.Warn("Tried to add already existing setting {0} to SettingsRegistry, ignoring!", setting);
                }
            }

            // Raised even when every type was already taken and nothing was added.
            RegisteredEvent(setting);
        }


        public void Remove(ISettings setting)
        {
            foreach (SettingsType type in setting.Type)
            {
                // Removes by type alone, so it also drops another setting registered under a
                // shared type.
                m_registeredSettings.Remove(type);
            }

            UnregisteredEvent(setting);
        }


        /// <summary>
        /// With no storage service registered, no handlers are hooked and Initialized stays false.
        /// </summary>
        public void Initialize()
        {
            m_storageService = this.GetRegistry()[ServiceType.Storage] as IStorageService;
            if (m_storageService != null)
            {
                // Job events map to StoreIn.Options and system events to StoreIn.Machine; roll and
                // order map by name.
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

        private void Save(IStorage sve, StoreIn storeAs)
        {
            foreach (var it in this.GetStoreableSettings(storeAs))
            {
                // The version is always 1 here and in LoadSetting, so saving and loading must keep
                // the same number.
                sve.Save(it.Name, 1, it);
            }
        }

        private void Load(IStorage ld, StoreIn storeAs)
        {
            foreach (var it in this.GetStoreableSettings(storeAs))
            {
                LoadSetting(ld, it);
            }
        }

        private static void LoadSetting(IStorage ld, ISettings setting)
        {
            Object obj = ld.Load(setting.Name, 1, setting.GetType());
            // The loaded object is passed to Assign as is, whatever it is, including null.
            setting.Assign(obj);
        }



    }
}
