using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using TubeContracts.IO;

namespace JalbeNix.ServiceRegistry
{
    /// <summary>
    /// What the settings logger reads off a settings object and its properties.
    /// </summary>
    public static class SettingsLoggingExtensions
    {
        /// <summary>The first of the types the settings serve, under which they are kept.</summary>
        public static SettingsType GetMainType(this ISettings me)
        {
            return me.Types.First();
        }

        /// <summary>True when a fresh instance can be made and filled from this one (FillClone).</summary>
        public static bool IsClonableUsingItself(this ISettings me)
        {
            return me.GetType().GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null;
        }

        /// <summary>Settings without an initialization count as initialized.</summary>
        public static bool IsInitialized(this ISettings me)
        {
            return !(me is IInitializableSettings initializable) || initializable.Initialized;
        }

        /// <summary>
        /// The file a property is saved to: the user file for [StoreAsUser] properties, else the
        /// level the owner's [StoreIn] names (the system file when it names both).
        /// </summary>
        public static StoreIn GetStoreType(this PropertyInfo me, object owner)
        {
            if (me.IsDefined(typeof(StoreAsUserAttribute), true))
                return StoreIn.User;
            var storeIn = owner.GetType().GetCustomAttribute<StoreInAttribute>()?.StoreIn ?? StoreIn.None;
            return storeIn == StoreIn.Both ? StoreIn.System : storeIn;
        }

        /// <summary>The property's [Description] text, or its name.</summary>
        public static string GetDescription(this PropertyInfo me)
        {
            return me.GetCustomAttribute<DescriptionAttribute>()?.Description ?? me.Name;
        }
    }
}
