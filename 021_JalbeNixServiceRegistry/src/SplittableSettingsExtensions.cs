/*
 * Splits settings into user-stored and system-stored properties by reflection. A settings type
 * counts as splittable when its own StoreInAttribute says User and at least one public instance
 * property carries StoreAsUserAttribute. AssignUser copies only those marked properties from one
 * instance to another. The property lookups are lazy iterators.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JalbeNix.Serialization.Xml;
using TubeContracts.Configuration;
using TubeContracts.IO;

namespace JalbeNix.ServiceRegistry
{
    public static class SplittableSettingsExtensions
    {
        /// <summary>
        /// Example: a type marked StoreIn.User with no StoreAsUser property returns false, and a
        /// type without StoreInAttribute returns false as well.
        /// </summary>
        public static bool IsSplitable(this ISettings settings)
        {
            var type = settings.GetType();
            // With inherit set to false, only attributes on the concrete runtime type count, and
            // only the first one found is examined.
            var attr = type.GetCustomAttributes(typeof(StoreInAttribute), false);
            if (attr.Length > 0 && attr[0] is StoreInAttribute storeInAttr)
            {
                if (storeInAttr.StoreIn == StoreIn.User)
                {
                    // Any stops at the first marked property, so the iterator does not scan the
                    // rest.
                    return GetStoreAsUserProps(type).Any();
                }
            }

            return false;
        }

        /// <summary>
        /// The property list comes from me's runtime type and is read from other, so other must be
        /// an instance of that type or one derived from it.
        /// </summary>
        public static void AssignUser<T>(this T me, T other) where T : ISettings
        {
            var props = GetStoreAsUserProps(me.GetType());
            foreach (var prop in props)
            {
                // A marked property without a getter or setter is skipped instead of throwing.
                if (prop.CanWrite && prop.CanRead)
                {
                    var value = prop.GetValue(other);
                    // Assigns the value object as returned by the getter, so reference-type values
                    // are shared unless the setter copies them.
                    prop.SetValue(me, value);
                }
            }
        }

        private static IEnumerable<PropertyInfo> GetStoreAsUserProps(Type type)
        {
            var props = type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.SetProperty);
            foreach (var p in props)
            {
                if (p.GetCustomAttributes(typeof(StoreAsUserAttribute), false).Length > 0)
                {
                    yield return p;
                }
            }
        }

        /// <summary>
        /// The complement of GetStoreAsUserProps: it yields each public instance property without
        /// StoreAsUserAttribute.
        /// </summary>
        private static IEnumerable<PropertyInfo> GetStoreAsSystemProps(Type type)
        {
            var props = type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.SetProperty);
            foreach (var p in props)
            {
                if (p.GetCustomAttributes(typeof(StoreAsUserAttribute), false).Length == 0)
                {
                    yield return p;
                }
            }
        }
    }
}
