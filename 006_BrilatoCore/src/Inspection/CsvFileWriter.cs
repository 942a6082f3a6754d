/*
 * Writes inspection results as semicolon-separated lines into a CSV file under the results
 * directory, in a subfolder named by the settings tag. Outside production there is one file per
 * job and roll; in production there is one file per roll ticket. The constructor and Reset both go
 * through CreateFile, which opens the file under m_lock and writes the header. WriteEntry appends
 * lines under the same lock, after SkipEntry has filtered them by the entry frequency in the
 * settings. A settings change to that frequency restarts the sampling count, and after Dispose
 * every entry is dropped.
 */
using AuxiliaryFunctions.IO;
using NLog;
using JalbeNix.ServiceRegistry;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Inspection;
using TubeContracts.Infrastructure;
using TubeContracts.IO;
using TubeResources;
using static JalbeNix.ServiceRegistry.ServiceExtensions;

namespace Brilato.Core.Inspection
{
	public class CsvFileWriter : IDisposable
	{
		/// <summary>
		/// These services are resolved once, when the type is first used. The static properties
		/// below read through them on every call.
		/// </summary>
		private static readonly IRollCounterReadService s_rollCounterService = ServiceExtensions.Services[ServiceType.RollCounter] as IRollCounterReadService;
		private static readonly IGlobalInspectionFeatureSettings s_globalSettings = Settings[SettingsType.GlobalInspectionFeature] as IGlobalInspectionFeatureSettings;
		private static readonly IQLinkProductionService m_QLinkProductionService = ServiceExtensions.Services[ServiceType.QLinkProduction] as IQLinkProductionService;
		private static readonly IRollTicketService m_CurrentRollTicketService = ServiceExtensions.Services[ServiceType.RollTicketService] as IRollTicketService;
		private static readonly NLog.Logger s_logger = NLog.LogManager.GetCurrentClassLogger();
		private const string Extension = ".csv";
		public const char Separator = ';';

		private StreamWriter m_csvFile;
		private readonly ICsvResultWriterSettings m_settings;
		private readonly List<string> m_fixedColumns;
		private readonly List<string> m_dynamicColumns;
		/// <summary>
		/// Set by the settings handler and consumed by SkipEntry, which then restarts the sample
		/// count.
		/// </summary>
		private bool m_frequencyChanged;
		/// <summary>
		/// Counts the non-defect entries since the last one written. A value of 0 means the next
		/// non-defect entry is written.
		/// </summary>
		private int m_skippedEntries;
		/// <summary>
		/// Holds the file name prefix of the open file. CreateFile compares it with the current
		/// prefix to notice a change of job, roll or ticket.
		/// </summary>
		private string m_identifier;
		private readonly int m_numberOfRepetions;
		private InspectionResultFileEntryFrequency m_CurrentFrequency;

		private static IStorageService StorageService => ServiceExtensions.Services[ServiceType.StorageService] as IStorageService;
		private readonly object m_lock = new object();
		private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

		public CsvFileWriter(ICsvResultWriterSettings settings, List<string> fixedColumns, List<string> dynamicColumns, int numberOfRepetions)
		{
			m_settings = settings;
			m_fixedColumns = fixedColumns;
			m_dynamicColumns = dynamicColumns;
			m_numberOfRepetions = numberOfRepetions;

			if (m_settings != null)
			{
				m_CurrentFrequency = m_settings.CsvEntryFrequency;
				// The subscription is weak, so the settings object does not keep this writer
				// alive.
				WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.AddHandler(m_settings, "PropertyChanged", OnSettingsPropertyChanged);
			}
			CreateFile();
		}

		/// <summary>
		/// Returns true only when the repetition count and both column lists match in content and
		/// order. A null list is never compatible.
		/// </summary>
		public bool IsCompatible(List<string> fixedColumns, List<string> dynamicColumns, int numberOfRepetions)
		{
			return numberOfRepetions == m_numberOfRepetions && fixedColumns != null && dynamicColumns != null && fixedColumns.Count == m_fixedColumns.Count &&
				   dynamicColumns.Count == m_dynamicColumns.Count && fixedColumns.SequenceEqual(m_fixedColumns) && dynamicColumns.SequenceEqual(m_dynamicColumns);
		}

		public static string CurrentJob => StorageService.CurrentReportJobName;
		public static string CurrentRoll => s_rollCounterService.RollNumber.ToString(CultureInfo.InvariantCulture);
		public static string ResultsDirectory => AuxiliaryFunctions.IO.Directories.PathResults;

		/// <summary>
		/// Results are stored only when storage for the default job is enabled, production is
		/// running, or a job other than the default job is loaded.
		/// </summary>
		public static bool IsValidJob => s_globalSettings.StoreCsvResultsForDefaultJob || m_QLinkProductionService.IsInProduction || CurrentJob != UserMessages.DEFAULT_JOB;

		private void OnSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(m_settings.CsvEntryFrequency))
			{
				m_CurrentFrequency = m_settings.CsvEntryFrequency;
				m_frequencyChanged = true;
			}
		}

		private void CreateFile()
		{
			lock (m_lock)
			{
				// Without a valid job no file is opened, and a file that is already open stays
				// open and keeps receiving entries.
				if (!IsValidJob)
					return;

				if (m_csvFile != null)
				{
					// If the tag, job and roll are unchanged (or, in production, the ticket name),
					// the writer keeps appending to the open file.
					if (m_identifier == CsvFileNameStart)
						return;

					Dispose(true);
				}

				string fileName = CsvFileName;
				string header = GetFileHeader();

				bool fileExists;
				int repeat = 0;
				// The timestamp has millisecond resolution, so waiting 1 ms normally gives a new
				// name. In production the name has no timestamp, so after three tries the existing
				// file is reused.
				while ((fileExists = File.Exists(fileName)) && repeat < 3)	// Try to create a different file name, when 
				{															// the file already exists.
					Thread.Sleep(1);
					fileName = CsvFileName;
					repeat++;
				}

				if (fileExists)
					log.Warn("CSV file {0} already existing although it should not be existing. Apending data instead of creating new file", fileName);

				Directory.CreateDirectory(Path.GetDirectoryName(fileName));
				m_identifier = CsvFileNameStart;
				// Passing true appends to an existing file, which is why the header is written
				// only into a new file.
				m_csvFile = new StreamWriter(fileName, fileExists) { AutoFlush = m_settings.FlushEachLine };

				if (!fileExists)
					m_csvFile.WriteLine(header);
			}
		}

		private string CurrentDirectory => Path.Combine(ResultsDirectory, m_settings.CsvTag);

		private string CsvFileNameStart
		{
			get
			{
				// For example, tag A, job J and roll 12 give the prefix A_J_12_, and CsvFileName
				// adds the timestamp and extension.
				string csvFileNameStart = $"{m_settings.CsvTag}_{CurrentJob}_{CurrentRoll}_";
				if (m_QLinkProductionService.IsInProduction)
				{
					csvFileNameStart = m_CurrentRollTicketService.Current.CorrectedFileNameWithoutExt;
				}
				return Path.Combine(CurrentDirectory, csvFileNameStart);
			}
		}

		private string CsvFileName
		{
			get
			{
				if (!m_QLinkProductionService.IsInProduction)
					return $"{CsvFileNameStart}{TimeStamp}{Extension}";

				return $"{CsvFileNameStart}{Extension}";
			}
		}

		private static string TimeStamp => DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff", CultureInfo.InvariantCulture);

		/// <summary>
		/// Entries that arrive while no file is open, or that the frequency filter rejects, are
		/// dropped silently.
		/// </summary>
		public void WriteEntry(string entry, bool isDefect)
		{
			lock (m_lock)
			{
				if (m_csvFile == null)
					return;

				if (SkipEntry(isDefect))
					return;

				m_csvFile.WriteLine(entry);
			}
		}

		public static void CleanUpDirectory(string path)
		{
			if (!Directory.Exists(path))																// nothing to clean up
				return;

			try
			{
				// Every file in the directory is checked, not only CSV files. A file with fewer
				// than two lines, meaning empty or header only, is deleted.
				var files = Directory.GetFiles(path);
				foreach (var file in files)
				{
					using (var sr = File.OpenText(file))
					{
						bool delete = false;
						for (int i = 0; i < 2; i++)													// Only two lines: header + first result
						{
							var nextLine = sr.ReadLine();
							if (nextLine == null)													// File must be deleted (is empty)
							{
								delete = true;
								break;
							}
						}

						// The reader must be closed before File.Delete, because the file is still
						// open through it.
						sr.Close();

						if (delete)
							File.Delete(file);
					}
				}
			}
			catch (Exception ex)
			{
				// Any failure ends the scan, so the remaining files stay untouched and only a
				// warning is logged.
				s_logger.Warn(ex, "A problem occurred while cleaning up csv result directory '" + path + "'.");
			}
		}

		/// <summary>
		/// Opens a new file if the job, roll or ticket changed since the last file was opened;
		/// otherwise the current file is kept.
		/// </summary>
		public void Reset()
		{
			CreateFile();
		}

		#region IDisposable member

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing && m_csvFile != null)
			{
				m_csvFile.Dispose();
				// Setting the writer to null makes WriteEntry ignore entries and lets CreateFile
				// open a fresh file.
				m_csvFile = null;
			}
		}

		#endregion

		/// <summary>
		/// Returns true for entries that must not be written. Under None everything is skipped;
		/// otherwise defects are always written and do not advance the count. Here is a trace with
		/// an interval of 4. The count goes 0→1 and the entry is written. It then goes 1→2, 2→3 and
		/// 3→4, and those entries are skipped. At 4 the interval is reached, the count resets to 0
		/// and that entry is skipped too, so the sixth entry is written. An unknown frequency
		/// writes everything.
		/// </summary>
		private bool SkipEntry(bool isDefect)
		{
			if (m_frequencyChanged)
			{
				m_skippedEntries = 0;
				m_frequencyChanged = false;
			}

			int logInterval;
			switch (m_CurrentFrequency)
			{
				case InspectionResultFileEntryFrequency.NoLoggingResultsWithoutDefects:
					return !isDefect;

				case InspectionResultFileEntryFrequency.None:
					return true;

				case InspectionResultFileEntryFrequency.Log20PercentOfAllResults:
					// logInterval is the number of results skipped after each one logged. Example:
					// 4 logs one in 5 (20%) and 99 logs one in 100 (1%).
					logInterval = 4;
					break;

				case InspectionResultFileEntryFrequency.Log10PercentOfAllResults:
					logInterval = 9;
					break;

				case InspectionResultFileEntryFrequency.Log5PercentOfAllResults:
					logInterval = 19;
					break;

				case InspectionResultFileEntryFrequency.Log2PercentOfAllResults:
					logInterval = 49;
					break;

				case InspectionResultFileEntryFrequency.Log1PercentOfAllResults:
					logInterval = 99;
					break;

				case InspectionResultFileEntryFrequency.LogAllResults:
					logInterval = 0;
					break;

				default:
					return false;
			}

			if (isDefect || logInterval == 0)
				return false;

			if (m_skippedEntries == 0)
			{
				m_skippedEntries++;
				return false;
			}

			// The post-increment compares the old count with the interval.
			if (m_skippedEntries++ >= logInterval)
				m_skippedEntries = 0;

			return true;
		}

		private string GetFileHeader()
		{
			// Fixed columns are joined by ';', then the dynamic columns follow once per
			// repetition. For example, fixed [A,B], dynamic [X,Y] and 2 repetitions give
			// A;B;X;Y;X;Y. With a null fixed list the header starts with ';'.
			StringBuilder sb = new StringBuilder(m_fixedColumns?.FirstOrDefault());
			m_fixedColumns?.Skip(1).ToList().ForEach(f =>
			{
				sb.Append(';');
				sb.Append(f);
			});

			for (int index = 0; index < m_numberOfRepetions; index++)
				m_dynamicColumns?.ForEach(d =>
				{
					sb.Append(';');
					sb.Append(d);
				});

			return sb.ToString();
		}

	}
}
