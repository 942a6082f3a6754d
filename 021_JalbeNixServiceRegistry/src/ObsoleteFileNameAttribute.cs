/*
 * Class attribute holding a file name string; AllowMultiple lets one class carry several such
 * names.
 */
namespace JalbeNix.ServiceRegistry
{
    using System;

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ObsoleteFileNameAttribute : Attribute
    {
        public string FileName { get; set; }

        public ObsoleteFileNameAttribute(string fileName)
        {
            this.FileName = fileName;
        }
    }
}
