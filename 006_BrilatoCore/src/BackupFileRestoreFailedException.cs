using System;

namespace Brilato.Core
{
    /// <summary>
    /// Marks a failed restore from a backup file. The three constructors follow the standard
    /// exception pattern.
    /// </summary>
    [Serializable]
    public class BackupFileRestoreFailedException : Exception
    {
        public BackupFileRestoreFailedException(string message)
            : base(message) { }

        public BackupFileRestoreFailedException()
        {
        }

        public BackupFileRestoreFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
