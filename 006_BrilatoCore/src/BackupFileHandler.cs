/*
 * Copies one file between a source directory and its "backup" subfolder, overwriting the target in
 * either direction. The constructor only fixes the paths and creates the subfolder if it is
 * missing; copying happens only when one of the two methods is called.
 */
using System.IO;
using AuxiliaryFunctions.IO;

namespace Brilato.Core
{
	public class BackupFileHandler
	{
		//ctor
		public BackupFileHandler(string sourceDirectory, string fileName)
		{
			this.SourceFilePath = Path.Combine(sourceDirectory, fileName);
			this.BackupFilePath = Path.Combine(sourceDirectory, "backup", fileName);
			this.BackupDirectory = Path.Combine(sourceDirectory, "backup");

			// check directory
			if (Directory.Exists(this.BackupDirectory) == false)
			{
				Directory.CreateDirectory(this.BackupDirectory);
			}
		}

		public string SourceFilePath
		{
			get;
			private set;
		}

		public string BackupFilePath
		{
			get;
			private set;
		}

		public string BackupDirectory
		{
			get;
			private set;
		}

		public void CreateBackupFile()
		{
			// Throws if the source file is missing; an existing backup is replaced.
			File.Copy(this.SourceFilePath, this.BackupFilePath, true);
		}

		public void RestoreBackupFile()
		{
			File.Copy(this.BackupFilePath, this.SourceFilePath, true);
		}
	}
}
