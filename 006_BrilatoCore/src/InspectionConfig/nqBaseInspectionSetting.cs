/*
 * The base for one named preset: it adds a localization map and a Localizable switch to change
 * notification, and reports no settings types.
 */
using System.Collections.Generic;

using JalbeNix;
using JalbeNix.Serialization.Xml;
using JalbeNix.ServiceRegistry;

using TubeContracts;
using TubeContracts.Configuration;
using TubeContracts.IO;
using TubeContracts.Pattern;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Brilato.Core.InspectionConfig
{
	public class nqBaseInspectionSetting : NotifyPropertyChanged, ISettings
	{
		private bool mLocalizable = true;
		public bool Localizable
		{
			get
			{
				return mLocalizable;
			}
			set
			{
				mLocalizable = value;
			}
		}


		private nqLocalization mLocalization = new nqLocalization();
		public nqLocalization Localization
		{
			get
			{
				// When not localizable this returns null even though the map is kept. Callers must
				// check Localizable first, as the name lookup in the collection does.
				if (!mLocalizable)
				{
					return null;
				}
				return mLocalization;
			}
			set
			{
				mLocalization = value;
			}
		}

		public virtual IEnumerable<SettingsType> Types
		{
			get { return new SettingsType[] { }; }
		}
	}
}
