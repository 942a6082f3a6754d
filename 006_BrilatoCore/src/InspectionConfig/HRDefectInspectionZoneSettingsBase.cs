/*
 * A generic base for collections of zone defect-inspection presets. Its size and splash properties
 * read and write the working copy, SelectedSettingsSet, so they act on whichever preset is
 * selected. CreateDefaultSettingsSet builds the SMALL, MEDIUM and LARGE presets, and Clone copies
 * the current values into a flat private snapshot type.
 */
using System;

using System.Xml.Serialization;

using JalbeNix.Serialization;
using JalbeNix.ServiceRegistry;

using TubeContracts;
using TubeContracts.IO;
using TubeContracts.Configuration;
using TubeContracts.Infrastructure;

using AuxiliaryFunctions;

namespace Brilato.Core.InspectionConfig
{
	public class HRDefectInspectionZoneSettingsBase<T> : nqBaseInspectionSettings<T>, IHRDefectInspectionRecipe, ICloneable
		where T : HRDefectInspectionSettingBase, new()
	{
		[XmlIgnore, ForceLogging]
		public int MinDensityInPercent
		{
			// Writes go to the working copy. If that copy raises its change event, the base writes
			// the value back into the stored preset under the selected key.
			get { return SelectedSettingsSet.MinDensityInPercent; }
			set { SelectedSettingsSet.MinDensityInPercent = value; }
		}

		[XmlIgnore, ForceLogging]
		public int MinHeight
		{
			get { return SelectedSettingsSet.MinHeight; }
			set { SelectedSettingsSet.MinHeight = value; }
		}

		[XmlIgnore, ForceLogging]
		public int MinWidth
		{
			get { return SelectedSettingsSet.MinWidth; }
			set { SelectedSettingsSet.MinWidth = value; }
		}

		[XmlIgnore, ForceLogging]
		public int SplashLength
		{
			get { return SelectedSettingsSet.SplashLength; }
			set { SelectedSettingsSet.SplashLength = value; }
		}

		[XmlIgnore, ForceLogging]
		public int SplashLengthX
		{
			get { return SelectedSettingsSet.SplashLengthX; }
			set { SelectedSettingsSet.SplashLengthX = value; }
		}

		public void SetRecipeDefaultValues(string recipeKey)
		{
			// Acts on the working copy only, not on any dictionary entry directly.
			SelectedSettingsSet.SetRecipeDefaultValues(recipeKey);
		}

		public override void CreateDefaultSettingsSet()
		{
			// The base AssignAs calls this when a site source has no keys. Each preset gets its
			// own fresh instance. Dictionary.Add throws on an existing key, so the collection must
			// not already hold SMALL, MEDIUM or LARGE.
			T small = new T();
			small.SetRecipeDefaultValues("SMALL");
			Add("SMALL", small);

			T normal = new T();
			normal.SetRecipeDefaultValues("MEDIUM");
			Add("MEDIUM", normal);

			T large = new T();
			large.SetRecipeDefaultValues("LARGE");
			Add("LARGE", large);
		}

		public object Clone()
		{
			HRDefectInspectionZoneSettingsBaseClone result = new HRDefectInspectionZoneSettingsBaseClone();
			// The snapshot type has only the five recipe values and the selected key, so the clone
			// carries no presets.
			Reflection.AssignFromOther(this, result);
			return result;
		}

		private class HRDefectInspectionZoneSettingsBaseClone : BaseSettingsClone, IHRDefectInspectionRecipe
		{
			public int MinWidth
			{
				get; set;
			}

			public int MinHeight
			{
				get; set;
			}

			public int SplashLength
			{
				get; set;
			}

			public int SplashLengthX
			{
				get; set;
			}

			public int MinDensityInPercent
			{
				get; set;
			}

			public string SelectedSettingsKey { get; set; }

			/// <summary>
			/// Empty: a snapshot keeps the values it was given and ignores recipe defaults.
			/// </summary>
			public void SetRecipeDefaultValues(string recipeKey)
			{
			}
		}
	}
}
