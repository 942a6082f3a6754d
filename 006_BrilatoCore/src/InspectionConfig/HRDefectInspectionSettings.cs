/*
 * Per-user defect inspection settings keyed by recipe, with companion collections for matrix,
 * secondary and clear label settings. Initialize fetches those collections from the settings
 * registry. On a load from user storage, AssignAs adds locale defaults and checks default values.
 * It then moves each recipe's embedded matrix and secondary settings into the companions and
 * clears them on the recipe. The matrix and secondary collections select MEDIUM initially and
 * repeat the default checks on their own loads.
 */
namespace Brilato.Core.InspectionConfig
{
	using JalbeNix.ServiceRegistry;
	using System.Collections.Generic;
	using System.Linq;
	using TubeContracts.Configuration;
	using TubeContracts.IO;
	using static JalbeNix.ServiceRegistry.ServiceExtensions;

	[StoreIn(StoreIn.UserStoragePath)]
	public partial class HRDefectInspectionSettings : nqHRDefectInspectionSettings, IInitializableSettings
	{
		private HRDefectInspectionMatrixSettings m_MatrixSettings;

		private HRDefectInspectionSecondarySettings m_SecondarySettings;

		private HRDefectInspectionClearLabelSettings m_ClearLabelSettings;

		public HRDefectInspectionSettings()
		{
			SelectedSettingsKey = "MEDIUM";
		}
		public override IEnumerable<SettingsType> Types => new[] { SettingsType.HRDefectInspection };

		public override void AssignAs(object source, StoreIn storeIn)
		{
			base.AssignAs(source, storeIn);
			if (storeIn == StoreIn.UserStoragePath)
			{
				LocaleChecker.AddDefaults(this);
				CheckHRDefectSettingDefaultValues(this);
				// m_ClearLabelSettings is only set once Initialize has run, so it gets the same
				// null check as the matrix and secondary settings.
				if (m_ClearLabelSettings != null)
				{
					LocaleChecker.AddDefaults(m_ClearLabelSettings);
					CheckHRDefectSettingDefaultValues(m_ClearLabelSettings);
				}
				if (m_MatrixSettings != null)
				{
					// Migration happens only while the first recipe still carries embedded matrix
					// settings. Clearing first drops recipes from an earlier load.
					if (Values.FirstOrDefault()?.MatrixSettings != null)
					{
						m_MatrixSettings.Clear();
						foreach (string recipe in Keys)
						{
							m_MatrixSettings.Add(recipe, this[recipe].MatrixSettings);
							// Setting the embedded copy to null makes the check above fail on
							// later loads, so the data is moved only once.
							this[recipe].MatrixSettings = null;
						}

						LocaleChecker.AddDefaults(m_MatrixSettings);
						CheckHRDefectSettingDefaultValues(m_MatrixSettings);
					}
				}

				if (m_SecondarySettings != null)
				{
					if (Values.FirstOrDefault()?.SecondarySettings != null)
					{
						m_SecondarySettings.Clear();
						foreach (string recipe in Keys)
						{
							m_SecondarySettings.Add(recipe, this[recipe].SecondarySettings);
							this[recipe].SecondarySettings = null;
						}

						LocaleChecker.AddDefaults(m_SecondarySettings);
						CheckHRDefectSettingDefaultValues(m_SecondarySettings);
					}
				}

				// HandleObsoleteSettings is called on every recipe of the source, with that recipe
				// as its argument.
				if (source is nqBaseInspectionSettings<nqHRDefectInspectionSetting> sourceSettings)
				{
					foreach (string recipe in sourceSettings.Keys)
						sourceSettings[recipe].HandleObsoleteSettings(sourceSettings[recipe]);
				}
			}
		}

		/// <summary>
		/// True only when all three companions were found with the expected type. A failed cast
		/// leaves a field null, so Initialize tries again on the next call.
		/// </summary>
		public bool Initialized => m_MatrixSettings != null && m_SecondarySettings != null && m_ClearLabelSettings != null;

		public void Initialize()
		{
			if (Initialized)
				return;
			m_MatrixSettings = Settings[SettingsType.HRDefectInspectionMatrix] as HRDefectInspectionMatrixSettings;
			m_SecondarySettings = Settings[SettingsType.HRDefectInspectionSecondary] as HRDefectInspectionSecondarySettings;
			m_ClearLabelSettings = Settings[SettingsType.HRDefectInspectionClearLabel] as HRDefectInspectionClearLabelSettings;
		}

		/// <summary>
		/// Forwards AssignHandler to each recipe and skips null entries.
		/// </summary>
		public void AssignHandler()
		{
			foreach (string key in Keys)
			{
				var item = this[key];
				if (item != null)
					item.AssignHandler();
			}
		}
	}

	[StoreIn(StoreIn.UserStoragePath)]
	public class HRDefectInspectionMatrixSettings : HRDefectInspectionZoneSettingsBase<nqHRDefectInspectionSettingMatrix>
	{
		public HRDefectInspectionMatrixSettings()
		{
			SelectedSettingsKey = "MEDIUM";
		}

		public override IEnumerable<SettingsType> Types => new[] { SettingsType.HRDefectInspectionMatrix };

		public override void AssignAs(object source, StoreIn storeIn)
		{
			base.AssignAs(source, storeIn);
			if (StoreIn.UserStoragePath == storeIn)
			{
				LocaleChecker.AddDefaults(this);
				HRDefectInspectionSettings.CheckHRDefectSettingDefaultValues(this);
			}
		}
	}

	[StoreIn(StoreIn.UserStoragePath)]
	public class HRDefectInspectionSecondarySettings : HRDefectInspectionZoneSettingsBase<nqHRDefectInspectionSettingSecondary>
	{
		public HRDefectInspectionSecondarySettings()
		{
			SelectedSettingsKey = "MEDIUM";
		}

		public override IEnumerable<SettingsType> Types => new[] { SettingsType.HRDefectInspectionSecondary };

		public override void AssignAs(object source, StoreIn storeIn)
		{
			base.AssignAs(source, storeIn);
			if (storeIn == StoreIn.UserStoragePath)
			{
				LocaleChecker.AddDefaults(this);
				HRDefectInspectionSettings.CheckHRDefectSettingDefaultValues(this);
			}
		}
	}
}
