/*
 * A pair of doubles, Off and On, that the binary storage reads and writes as 16 fixed bytes with
 * object version 0.
 */
using TubeStorage.Binary;

namespace TubeSystem.Objects
{
    using System.IO;

    public class nqOffOn : IBinaryAccess
    {
        #region Implementation of IBinaryAccess and IBinaryBase
        public void AssignFrom(IAssignable from)
        {
            // Casts directly, so a source that is not an nqOffOn throws InvalidCastException.
            nqOffOn source = (nqOffOn)from;
            Off = source.Off;
            On = source.On;
        }

        int IBinaryAccess.BinaryRead(IBinaryTypeIO io, BinaryReader reader, short AObjectVersion)
        {
            // Reads in the order written, Off then On, and ignores the object version argument.
            Off = reader.ReadDouble();
            On = reader.ReadDouble();
            return _storageSize;
        }

        int IBinaryAccess.BinaryWrite(IBinaryTypeIO io, BinaryWriter writer)
        {
            writer.Write(Off);
            writer.Write(On);
            return _storageSize;
        }

        /// <summary>
        /// The setter discards the value, so the version stays 0.
        /// </summary>
        short IBinaryBase.Version { get => _version; set { } }

        bool IBinaryBase.IsFixedSize
        {
            get { return true; }
        }

        int IBinaryBase.StorageSize
        {
            get { return _storageSize; }
        }
        #endregion  

        short _version = 0;
        int _storageSize = 2 * sizeof(double);

        public double Off;
        public double On;
    }
}
