using System;
using System.Collections.Generic;


namespace Brilato.Core
{
	/// <summary>
	/// The nqLocalizedDictionaryEntry class is a held object with which comboboxes should be populated, 
	/// then the final selection displayed via the ToString method since the dictionary entries are just 
	/// resource key names. 
	/// NOTE: recall that if the key is not found then the loc system displays the key name as is
	/// </summary>
	public class nqLocalizedDictionaryEntry<T> 
	{
		/// <summary>
		/// Only the stored pair is kept; Key is the resource key name.
		/// </summary>
		KeyValuePair<String, T> mObject;

		public nqLocalizedDictionaryEntry(KeyValuePair<String, T> obj)
		{
			mObject = obj;
		}
		/// <summary>
		/// Throws if the value is null.
		/// </summary>
		public override string ToString()
		{
			return mObject.Value.ToString();
		}

		public virtual string Key
		{
			get
			{
				return mObject.Key;
			}
		}
	}
}
