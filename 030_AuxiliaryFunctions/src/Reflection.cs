using System.Linq;

namespace AuxiliaryFunctions
{
    public static class Reflection
    {
        /// <summary>
        /// Copies every public property of source that target can write under the same name and
        /// type, except the names given in skip. Indexers are never copied. With no target (the
        /// legacy settings migration passes the store's object, which may be missing) nothing is copied.
        /// </summary>
        public static void AssignFromOther(object source, object target, params string[] skip)
        {
            if (target == null)
                return;
            var sourceType = source.GetType();
            foreach (var property in target.GetType().GetProperties())
            {
                if (property.GetSetMethod() == null || property.GetIndexParameters().Length > 0 || skip.Contains(property.Name))
                    continue;
                var sourceProperty = sourceType.GetProperty(property.Name);
                if (sourceProperty?.GetGetMethod() == null || sourceProperty.GetIndexParameters().Length > 0
                    || !property.PropertyType.IsAssignableFrom(sourceProperty.PropertyType))
                    continue;
                property.SetValue(target, sourceProperty.GetValue(source));
            }
        }

        /// <summary>
        /// Copies the one public property of that name from source to target.
        /// </summary>
        public static void AssignProperty(object source, object target, string propertyName)
        {
            var sourceProperty = source.GetType().GetProperty(propertyName);
            var targetProperty = target.GetType().GetProperty(propertyName);
            if (sourceProperty?.GetGetMethod() != null && targetProperty?.GetSetMethod() != null)
                targetProperty.SetValue(target, sourceProperty.GetValue(source));
        }

        /// <summary>
        /// True when both are the same object or both are set and every public instance property of
        /// T (indexers and the names in ignore aside) holds equal values.
        /// </summary>
        public static bool PublicInstancePropertiesEqual<T>(T self, T to, params string[] ignore) where T : class
        {
            if (self == null || to == null)
                return self == to;
            return typeof(T).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Where(p => p.GetGetMethod() != null && p.GetIndexParameters().Length == 0 && !ignore.Contains(p.Name))
                .All(p => Equals(p.GetValue(self), p.GetValue(to)));
        }
    }
}
