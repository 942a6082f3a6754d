/*
 * Works out the XML file name a type is stored under; a SaveAs attribute on the class overrides
 * the default.
 */
namespace JalbeNix.ServiceRegistry
{
    using System;
    using System.Reflection;

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class SaveAsAttribute : Attribute
    {
        public string FileName { get; set; }

        /// <summary>
        /// The default is TypeName.xml, or TypeName.User.xml for StoreIn.Job. An attribute declared
        /// on the type itself, not inherited, replaces either. For example, class Foo stored in Job
        /// without the attribute gives Foo.User.xml.
        /// </summary>
        public static string GetFileName(Type storeType, StoreIn storageType)
        {
            string fileName = storeType.Name + ".xml";
            if (storageType == StoreIn.Job)
            {
                fileName = storeType.Name + ".User.xml";
            }
            var att = storeType.GetCustomAttribute<SaveAsAttribute>(false);
            if (att != null)
            {
                fileName = att.FileName;
            }
            return fileName;
        }

        public SaveAsAttribute(string fileName)
        {
            this.FileName = fileName;
        }
    }
}
