using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;
using TubeContracts.IO;

namespace JalbeNix.ServiceRegistry
{
    public static class ISettingsExtensions
    {
        /// <summary>
        /// Copies from source the public properties that belong to the given storage level: those
        /// marked [StoreAsUser] for StoreIn.User, all others for any other level. Properties the
        /// file does not hold ([XmlIgnore]) are not copied.
        /// </summary>
        public static void AssignAs(this ISettings target, object source, StoreIn storeIn)
        {
            if (source == null)
                return;
            bool user = storeIn == StoreIn.User;
            foreach (var property in target.GetType().GetProperties())
            {
                if (property.GetSetMethod() == null || property.GetIndexParameters().Length > 0
                    || property.IsDefined(typeof(XmlIgnoreAttribute), true)
                    || property.IsDefined(typeof(StoreAsUserAttribute), true) != user)
                    continue;
                var sourceProperty = source.GetType().GetProperty(property.Name);
                if (sourceProperty?.GetGetMethod() == null || sourceProperty.GetIndexParameters().Length > 0
                    || !property.PropertyType.IsAssignableFrom(sourceProperty.PropertyType))
                    continue;
                property.SetValue(target, sourceProperty.GetValue(source));
            }
        }

        /// <summary>
        /// Replaces the content of a settings collection by the given items, keeping the
        /// collection itself; false (nothing changed) when value is null or holds the same items.
        /// </summary>
        public static bool AssignCollection<T>(this ISettings me, ObservableCollection<T> collection, IEnumerable<T> value)
        {
            var items = value?.ToList();
            if (items == null || items.SequenceEqual(collection))
                return false;
            collection.Clear();
            foreach (var item in items)
                collection.Add(item);
            return true;
        }

        /// <summary>
        /// Fills a snapshot clone with the public properties of its source.
        /// </summary>
        public static void FillClone(this object clone, object source)
        {
            AuxiliaryFunctions.Reflection.AssignFromOther(source, clone);
        }
    }
}
