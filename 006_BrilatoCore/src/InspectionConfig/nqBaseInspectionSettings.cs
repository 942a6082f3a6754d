/*
 * An abstract dictionary of named presets plus one working copy, SelectedSettingsSet, which
 * derived classes expose through forwarding properties. Setting SelectedSettingsKey copies the
 * stored preset into the working copy. Edits to the working copy flow back through OnMemberChanged
 * into the preset under the selected key and are re-announced as this collection's own changes. A
 * site AssignAs replaces every preset from the source, creating defaults in the source first if it
 * is empty. The name helpers map each key to a display name for the current UI language.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using JalbeNix;
using JalbeNix.Serialization.Xml;
using JalbeNix.ServiceRegistry;

using TubeContracts;
using TubeContracts.Configuration;
using TubeContracts.IO;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;

using AuxiliaryFunctions;
using System.Xml.Serialization;

namespace Brilato.Core.InspectionConfig
{
	public abstract class nqBaseInspectionSettings<T> : Dictionary<string, T>, IAssignableSetting, INotifyPropertyChanged, ISettings
		where T : nqBaseInspectionSetting, new()
	{
		[XmlIgnore]
		protected T SelectedSettingsSet { get; private set; } = new T();

		private String m_SelectedSettingsKey;

		public nqBaseInspectionSettings()
		{
			SelectedSettingsSet.PropertyChanged += OnMemberChanged;
		}

		private void OnMemberChanged(object sender, PropertyChangedEventArgs e)
		{
			T selectedSettings;
			// With no selected key, or a key that has no preset yet (for example MEDIUM set before
			// presets exist), the edit stays in the working copy but is still announced.
			if (SelectedSettingsKey != null && TryGetValue(SelectedSettingsKey, out selectedSettings))
			{
				// Copies only the property that changed, from the working copy into the stored
				// preset.
				AuxiliaryFunctions.Reflection.AssignProperty(sender, selectedSettings, e.PropertyName);
			}
			NotifyPropertyChange(e.PropertyName);
		}

		[StoreAsUser]
		public virtual String SelectedSettingsKey
		{
			get
			{
				return m_SelectedSettingsKey;
			}
			set
			{
				// Null is ignored, so the selection cannot be cleared.
				if (value != null)
				{
					bool changed = false;

					if (value != m_SelectedSettingsKey)
					{
						m_SelectedSettingsKey = value;
						changed = true;
					}

					T selectedSetting;
					// This runs even when the key is unchanged, so setting the same key again
					// reloads the working copy from its preset. An unknown key is kept as the
					// selection but leaves the working copy as it was.
					if (TryGetValue(value, out selectedSetting))
					{
						Reflection.AssignFromOther(selectedSetting, SelectedSettingsSet);
					}

					if (changed)
					{
						NotifyPropertyChange("SelectedSettingsKey");
					}
				}
			}
		}

		public virtual IEnumerable<SettingsType> Types
		{
			get { return new SettingsType[] { }; }
		}

		public event PropertyChangedEventHandler PropertyChanged = delegate { };

		public void Add(string key, T value)
		{
			base.Add(key, value);
		}

		public void Add(object key, object value)
		{
			// An untyped overload: a key that is not a string, or a value that is not T, throws
			// InvalidCastException.
			Add((string)key, (T)value);
		}

		virtual public void AssignAs(object source, StoreIn storeIn)
		{
			// Sources of any other type are ignored.
			nqBaseInspectionSettings<T> wSrc = source as nqBaseInspectionSettings<T>;
			if (wSrc != null)
			{
				if (storeIn == StoreIn.Site)
				{
					// Defaults are created in the source, not here, so an empty source still
					// yields presets after the copy below.
					if (wSrc.Keys.Count == 0)
					{
						wSrc.CreateDefaultSettingsSet();
					}
					(this as ISettings).AssignAs(source, StoreIn.Site);
					// Clear then Add stores the source's own preset objects, so both collections
					// share them afterwards.
					Clear();
					foreach (var item in wSrc)
					{
						Add(item.Key, item.Value);
					}
				}
				else if (storeIn == StoreIn.User)
				{
					(this as ISettings).AssignAs(source, StoreIn.User);
				}
			}
		}

		public virtual void CreateDefaultSettingsSet()
		{
		}

		protected void NotifyPropertyChange([CallerMemberName] string propertyName = "")
		{
			this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		private Dictionary<string, string> GetLocalizedKeyNamesAsDictionaryBase()
		{
			Dictionary<string, string> result = new Dictionary<string, string>();
			// The lookup key is the lowercase two-letter UI language, for example "de" for a
			// German culture.
			string enum_locale = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.ToLower();
			foreach (var cur in this)
			{
				if (cur.Value.Localizable)
				{
					String keyName;
					// The fallback order is the UI language, then "en", then the raw key. In the
					// last case the key is also stored as the "en" name, which changes the preset.
					if (cur.Value.Localization.ContainsKey(enum_locale))
					{
						keyName = cur.Value.Localization[enum_locale];
					}
					else if (cur.Value.Localization.ContainsKey("en"))
					{
						keyName = cur.Value.Localization["en"];
					}
					else
					{
						keyName = cur.Key;
						cur.Value.Localization.Add("en", cur.Key);
					}
					result.Add(cur.Key, keyName);
				}
				else
				{
					// Presets that are not localizable show their raw key.
					result.Add(cur.Key, cur.Key);
				}
			}
			return result;
		}

		private static Dictionary<string, string> GetLocalizedKeyNamesAsDictionaryBase(IEnumerable<KeyValuePair<string, T>> linq)
		{
			Dictionary<string, string> result = new Dictionary<string, string>();
			string enum_locale = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.ToLower();
			foreach (var cur in linq)
			{
				if (cur.Value.Localizable)
				{
					String keyName;
					if (cur.Value.Localization.ContainsKey(enum_locale))
					{
						keyName = cur.Value.Localization[enum_locale];
					}
					else if (cur.Value.Localization.ContainsKey("en"))
					{
						keyName = cur.Value.Localization["en"];
					}
					else
					{
						keyName = cur.Key;
						cur.Value.Localization.Add("en", cur.Key);
					}
					result.Add(cur.Key, keyName);
				}
				else
				{
					result.Add(cur.Key, cur.Key);
				}
			}
			return result;
		}

		/// <summary>
		/// Returns localized(!) string key names
		/// </summary>
		public Dictionary<string, string> GetLocalizedKeyNamesRange()
		{
			return GetLocalizedKeyNamesAsDictionaryBase();
		}

		/// <summary>
		/// Returns localized(!) string key names
		/// </summary>
		/// <param name="linq">a source to take keys from</param>
		public static Dictionary<string, string> GetLocalizedKeyNamesRange(IEnumerable<KeyValuePair<string, T>> linq)
		{
			if (linq == null)
			{
				throw new ArgumentNullException("linq");
			}
			return GetLocalizedKeyNamesAsDictionaryBase(linq);
		}

	}
}
