using System.IO;
using JalbeNix.Serialization.Xml;

namespace TubeSystem.Objects.Orders
{
    public static class RollTicketExtensions
    {
        /// <summary>Writes the ticket as XML (the .item file) to the path.</summary>
        public static void StoreTicket(this RollTicket roll, string path)
        {
            CustomXmlSerializer.SerializeToFile(roll, path, RollTicket.SerializationVersion, RollTicket.PublicName);
        }

        /// <summary>
        /// Reads a ticket file; the ticket remembers the folder it was read from. Null if there is no
        /// such file.
        /// </summary>
        public static RollTicket LoadTicket(string path)
        {
            var roll = CustomXmlDeserializer.DeserializeFromFileOrNull<RollTicket>(Path.GetDirectoryName(path), Path.GetFileName(path), RollTicket.SerializationVersion);
            if (roll != null)
                roll.DeserializedFrom = Path.GetDirectoryName(path);
            return roll;
        }

        /// <summary>
        /// Keeps a copy of the ticket in the roll folder, so the roll still tells what it is when
        /// its queue is lost.
        /// </summary>
        public static void BackUpToDataDirectory(this RollTicket roll)
        {
            var directory = roll.AbsoluteDirectory;
            if (string.IsNullOrEmpty(directory))
                return;
            Directory.CreateDirectory(directory);
            roll.StoreTicket(Path.Combine(directory, roll.FileNameWithoutExt + RollTicket.FileExtension));
        }

        /// <summary>Signs the ticket with the usage the licence grants (see RollTicket.TryUpdateHash).</summary>
        public static void UpdateHash(this RollTicket roll)
        {
            roll.TryUpdateHash();
        }
    }
}
