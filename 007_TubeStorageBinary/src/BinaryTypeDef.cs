using System;
using System.Collections.Generic;
using System.IO;

namespace TubeStorage.Binary
{
    /// <summary>
    /// The registry of the types stored in binary form. Each object is written as its type id
    /// (short), its version (short) and its own data; an array of registered objects as its type id,
    /// its length and each element in the same form; null as id 0.
    /// </summary>
    public class BinaryTypeDef : IBinaryTypeIO
    {
        public static BinaryTypeDef Instance { get; } = new BinaryTypeDef();

        private readonly Dictionary<Type, short> m_Ids = new Dictionary<Type, short>();
        private readonly Dictionary<short, Type> m_Types = new Dictionary<short, Type>();

        public void RegisterType(Type type, int id)
        {
            lock (m_Ids)
            {
                m_Ids[type] = (short)id;
                m_Types[(short)id] = type;
            }
        }

        public void BinaryWrite(BinaryWriter writer, object value)
        {
            if (value == null)
            {
                writer.Write((short)0);
                return;
            }
            if (!m_Ids.TryGetValue(value.GetType(), out var id))
                throw new InvalidDataException($"Type {value.GetType()} is not registered for binary storage.");
            writer.Write(id);
            if (value is Array array)
            {
                writer.Write(array.Length);
                foreach (var item in array)
                    BinaryWrite(writer, item);
                return;
            }
            var access = (IBinaryAccess)value;
            writer.Write(access.Version);
            access.BinaryWrite(this, writer);
        }

        public dynamic BinaryRead(BinaryReader reader)
        {
            var id = reader.ReadInt16();
            if (id == 0)
                return null;
            if (!m_Types.TryGetValue(id, out var type))
                throw new InvalidDataException($"Unknown binary type id {id}.");
            if (type.IsArray)
            {
                var array = Array.CreateInstance(type.GetElementType(), reader.ReadInt32());
                for (int i = 0; i < array.Length; i++)
                    array.SetValue((object)BinaryRead(reader), i);
                return array;
            }
            var access = (IBinaryAccess)Activator.CreateInstance(type, true);
            var version = reader.ReadInt16();
            access.BinaryRead(this, reader, version);
            return access;
        }
    }
}
