/*
 * Saves objects to XML files and loads them back in a storage directory described by
 * StorageEventArgs, through nqSafeSerializationWrapper with the "settings" root tag and version 1.
 * Type-based calls take the file name from SaveAsAttribute for the current storage type. Before a
 * type-based load, older file names declared on the type are migrated to that name. Name-based
 * calls use the storage directory when the name has no directory part and use the path as given
 * otherwise. Once IsValid is set false, reading Info throws, and this stops both Save overloads.
 */
using NLog;
using JalbeNix.Serialization;
using JalbeNix.ServiceRegistry;
using System;
using System.Linq;
using System.Reflection;
using TubeContracts.Configuration;
using TubeContracts.IO;
using System.IO;

namespace Brilato.Core.Services
{
    public sealed class Storage : IStorage
    {
        #region Fields

        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Root element tag passed to every serialize call.
        /// </summary>
        private const string rootTag = "settings";


        /// <summary>
        /// Set only through the internal IsValid setter.
        /// </summary>
        private bool m_IsInvalid;

        private readonly StorageEventArgs info;

        #endregion

        #region Properties

        /// <summary>
        /// Passed to every serialize call.
        /// </summary>
        public bool CreateBackup { get; set; } = true;

        #endregion
        public Storage(StorageEventArgs info)
        {
            this.info = info;
        }

        /// <summary>
        ///  Information about storage directory
        /// </summary>
        public IStorageEventArgs Info
        {
            get
            {
                // Both Save overloads read Info, so they throw here after invalidation; the Load
                // methods read the info field directly and bypass this check.
                if (m_IsInvalid)
                {
                    throw new InvalidOperationException("Directory not valid anymore");
                }

                try
                {
                    // Creates the directory if it is missing; a failure is only logged, and info
                    // is still returned.
                    Directory.CreateDirectory(info.Directory);
                }
                catch (Exception ex)
                {
                    log.Error(ex, "Could not create diretory {0}", info.Directory);
                }

                return info;
            }
        }

        /// <summary>
        /// Valid as long as storage directory is there. <see cref="ServiceRegistryExtension.GetStorage(ServiceRegistry, StoreIn, object[]) "/>
        /// </summary>
        public bool IsValid
        {
            get { return !m_IsInvalid; }
            internal set { m_IsInvalid = !value; }
        }
        public void Save(Object toStore)
        {
            if (toStore != null)
            {
                var storeType = toStore.GetType();
                string fileName = GetFileName(storeType);

                var options = MemberSerializationOptions.None;
                // Splittable ISettings objects are saved with Splitable in Compare storage and
                // SplitableReadOnly in Settings storage; all other objects use None.
                if (toStore is ISettings settings1 && settings1.IsSplitable() &&
                    info.StorageType == StoreIn.Compare)
                {
                    options = MemberSerializationOptions.Splitable;
                }
                else if (toStore is ISettings settings2 && settings2.IsSplitable() &&
                         info.StorageType == StoreIn.Settings)
                {
                    options = MemberSerializationOptions.SplitableReadOnly;
                }

                nqSafeSerializationWrapper.SerializeToFile(toStore, Path.Combine(Info.Directory, fileName), 1, rootTag, CreateBackup,
                    options);
            }
        }

        public void Save(string fileName, object toStore)
        {

            // A bare name such as "a.xml" has an empty directory part and goes into the storage
            // directory; "sub/a.xml" or an absolute path is used as given.
            if (string.IsNullOrEmpty((Path.GetDirectoryName(fileName))))
            {
                nqSafeSerializationWrapper.SerializeToFile(toStore, Path.Combine(Info.Directory, fileName), 1, rootTag, CreateBackup,
                   MemberSerializationOptions.None);
            }
            else
            {

                nqSafeSerializationWrapper.SerializeToFile(toStore, fileName, 1, rootTag, CreateBackup,
                   MemberSerializationOptions.None);
            }

        }

        public T Load<T>(string fileName, params object[] ctorArgs) where T : class
        {

            T val;

            if (string.IsNullOrEmpty(Path.GetDirectoryName(fileName)))
            {
                // Uses info.Directory directly, so this overload neither creates the directory nor
                // migrates old file names.
                val = nqSafeSerializationWrapper.DeserializeFromFile<T>(info.Directory, fileName, 1, ctorArgs);
            }
            else
            {
                val = nqSafeSerializationWrapper
                    .DeserializeFromFile<T>(Path.GetDirectoryName(fileName), Path.GetFileName(fileName), 1, ctorArgs);
            }
            return val;
        }

        public object Load(Type t, params object[] ctorArgs)
        {
            if (t == null)
            {
                return null;
            }

            // Migration must run first so that the load finds the file under its current name.
            CorrectFileName(info.Directory, t);

            string fileName = GetFileName(t);

            return nqSafeSerializationWrapper.DeserializeFromFile(info.Directory, fileName, 1, t, ctorArgs);
        }

        private void CorrectFileName(string directory, Type t)
        {
            string fullPathName = Path.Combine(directory, GetFileName(t));

            //Make sure to always use to latest name
            bool exists = File.Exists(fullPathName);

            // Old names come from ObsoleteFileNameAttribute entries declared directly on the type.
            var oldNames = t.GetCustomAttributes<ObsoleteFileNameAttribute>(false).Select(attr => attr.FileName);

            // For types stored in Settings whose current name is not "<TypeName>.xml", that plain
            // name is added as a further old name.
            if (t.GetCustomAttributes<StoreInAttribute>(false).Any(x => (x as StoreInAttribute).StoreIn == StoreIn.Settings) &&
                (GetFileName(t) != $"{t.Name}.xml"))
            {
                oldNames = oldNames.Append($"{t.Name}.xml");
            }

            // Reversed, so the last candidate is tried first. For example, if the current file is
            // missing and old files A then B both exist, B is moved to the current name and A is
            // then deleted.
            foreach (string oldFile in oldNames.Reverse())
            {
                string fullOldPathName = Path.Combine(directory, oldFile);

                if (File.Exists(fullOldPathName))
                {
                    if (exists)
                    {
                        // The current file already exists, so the stale copy is deleted.
                        File.Delete(fullOldPathName);
                    }
                    else
                    {
                        File.Move(fullOldPathName, fullPathName);
                        exists = true;
                    }
                }
            }
        }

        private string GetFileName(Type storeType)
        {
            // The name depends on info.StorageType, so the same type can map to different files in
            // different storages.
            return SaveAsAttribute.GetFileName(storeType, info.StorageType);
        }

        private static string GetFileName(string name, Type storeType)
        {
            // A SaveAsAttribute name wins; otherwise, for assembly Bar and type Foo, name "x"
            // gives "Bar_x_Foo.xml" and a blank name gives "Bar_Foo.xml".
            var att = storeType.GetCustomAttribute<SaveAsAttribute>(false);
            if (att != null)
            {
                return att.FileName;
            }
            else
            {
                name = string.IsNullOrWhiteSpace(name) ? String.Empty : name + "_";

                // ReSharper disable once AssignNullToNotNullAttribute
                var moduleName = Assembly.GetAssembly(storeType).GetName().Name;
                return $"{moduleName}_{name}{storeType.Name}.xml";
            }
        }
    }
}
