namespace JalbeNix.RollMap
{
	using ServiceRegistry;
	using System.Collections.Generic;


	/// <summary>
	/// Builds the tracks within the Rollmap image objects based on available services for the current profile.
	/// </summary>
	public class RollmapTrackBuilder
	{
		#region Instance and Constructor

		/// <summary>
		/// Gets the singleton instance for this class
		/// </summary>
		public static RollmapTrackBuilder Instance
		{
			// Services are read only once, on first access, so enabling a service later does not
			// change the tracks.
			get
			{
				if (instance == null)
				{
					instance = new RollmapTrackBuilder();
				}

				return instance;
			}
		}
		private static RollmapTrackBuilder instance = null;

		/// <summary>
		/// Hidden singleton constructor
		/// </summary>
		private RollmapTrackBuilder()
		{
			// Track ids are handed out in check order (measurement, ∆E, barcode, number
			// recognition), so with only ∆E and barcode enabled they get 0 and 1, and TrackNames
			// is ["∆E", "B"].
			var trackNames = new List<string>();
			if ((ServiceExtensions.Services[ServiceType.License] as ILicenseService).IsDistanceMonitoringEnabled())
			{
				// Post-increment assigns the current count as the id, so ids stay consecutive from
				// 0 and NumberOfTracks ends equal to the number of enabled tracks.
				MeasurementTrackId = NumberOfTracks++;
				trackNames.Add("M");
			}
			if (ServiceAccess.DeltaEService.Enabled)
			{
				DeltaETrackId = NumberOfTracks++;
				trackNames.Add("∆E");
			}
			if (ServiceAccess.BarcodeService.Enabled)
			{
				BarcodeTrackId = NumberOfTracks++;
				trackNames.Add("B");
			}
			if (ServiceAccess.NumberRecognitionService.Enabled)
			{
				NumberRecognitionTrackId = NumberOfTracks++;
				trackNames.Add("N");
			}

			// TrackNames[i] is the label of the track whose id is i; a disabled track keeps id -1
			// and has no entry.
			TrackNames = trackNames.ToArray();
		}

		#endregion

		/// <summary>
		/// Gets the track index for the measurement tracks
		/// </summary>
		public int MeasurementTrackId { get; private set; } = -1;

		/// <summary>
		/// Gets the track index for the Delta-E tracks
		/// </summary>
		public int DeltaETrackId { get; private set; } = -1;

		/// <summary>
		/// Gets the track index for the barcode tracks
		/// </summary>
		public int BarcodeTrackId { get; private set; } = -1;

		/// <summary>
		/// Gets the track index for the number recognition tracks
		/// </summary>
		public int NumberRecognitionTrackId { get; private set; } = -1;

		/// <summary>
		/// Gets the configured number of tracks
		/// </summary>
		public int NumberOfTracks { get; private set; }

		public string[] TrackNames { get; private set; }
	}
}
