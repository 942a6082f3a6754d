using System;
using System.ComponentModel;
using System.Reflection;
using System.Resources;

namespace TubeContracts.Localization
{
    /// <summary>
    /// A Description whose text is the resource named by the key, read from the ResourceManager of
    /// the given resource class; the key itself when the resource is missing.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public class LocalizedDescriptionAttribute : DescriptionAttribute
    {
        private readonly string m_Key;
        private readonly Type m_ResourceType;

        public LocalizedDescriptionAttribute(string key, Type resourceType)
            : base(key)
        {
            m_Key = key;
            m_ResourceType = resourceType;
        }

        public override string Description
        {
            get
            {
                var property = m_ResourceType?.GetProperty("ResourceManager", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                var manager = property?.GetValue(null) as ResourceManager;
                return manager?.GetString(m_Key) ?? m_Key;
            }
        }
    }
}
