using System.IO;

namespace TubeStorage.Binary
{
    /// <summary>
    /// An object that reads and writes its own fields; the type io writes the type id and
    /// version in front of it.
    /// </summary>
    public interface IBinaryAccess : IBinaryBase
    {
        /// <summary>Reads the fields written by BinaryWrite in the given object version.</summary>
        int BinaryRead(IBinaryTypeIO io, BinaryReader reader, short aObjectVersion);

        int BinaryWrite(IBinaryTypeIO io, BinaryWriter writer);
    }

    /// <summary>
    /// Writes objects with their registered type id and version, and reads them back as the type
    /// registered under that id.
    /// </summary>
    public interface IBinaryTypeIO
    {
        dynamic BinaryRead(BinaryReader reader);

        void BinaryWrite(BinaryWriter writer, object value);
    }
}
