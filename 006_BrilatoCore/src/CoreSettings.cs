using System;
using System.Linq;
using JalbeNix.ServiceRegistry;

namespace Brilato.Core
{
    /// <summary>
    /// The settings of this part for the start: one object of each settings class that names its
    /// store level ([StoreIn]), registered in the settings registry, where the settings service
    /// loads and saves it.
    /// </summary>
    internal static class CoreSettings
    {
        private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        internal static void RegisterAll()
        {
            Type[] all;
            try
            {
                all = typeof(CoreSettings).Assembly.GetTypes();
            }
            catch (System.Reflection.ReflectionTypeLoadException e)
            {
                // Where WPF is missing, the types that derive from its classes do not load.
                all = e.Types.Where(t => t != null).ToArray();
            }
            foreach (var type in all.Where(t => t.Namespace != null && t.Namespace.StartsWith("Brilato.Core")))
            {
                try
                {
                    if (typeof(ISettings).IsAssignableFrom(type) && !type.IsAbstract && !type.IsNested && !type.ContainsGenericParameters
                        && type.GetConstructor(Type.EmptyTypes) != null && type.IsDefined(typeof(StoreInAttribute), false))
                    {
                        ((ISettings)Activator.CreateInstance(type)).Register();
                    }
                }
                catch (Exception e)
                {
                    log.Warn(e.InnerException ?? e, "Settings {0} could not be created.", type.Name);
                }
            }
        }
    }
}
