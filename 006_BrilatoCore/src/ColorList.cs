using System;
using System.Collections.Generic;
using System.Drawing;

namespace Brilato.Core
{
	public static class ColorList
	{
		/// <summary>
		/// Collects every static public Color property declared on Color by name, in reflection
		/// order.
		/// </summary>
		static ColorList()
		{
			var colorProperties = typeof(Color).GetProperties(
				System.Reflection.BindingFlags.Static |
				System.Reflection.BindingFlags.Public |
				System.Reflection.BindingFlags.DeclaredOnly);

			var listOfColors = new List<Color>();
			foreach (var colorProperty in colorProperties)
				listOfColors.Add(Color.FromName(colorProperty.Name));
			Colors = listOfColors;
		}

		public static List<Color> Colors
	    {
		    get;
		    private set;
	    }

	    /// <summary>
	    /// Returns the index in Colors that corresponds to the PropertyInfo.Name.
	    /// </summary>
	    /// <param name="name">The property name</param>
	    /// <returns>The index if the name can be found, otherwise -1</returns>
		public static int IndexFromName(string name)
		{
			// Comparison ignores case by lower-casing both names on each pass.
			var local = Colors;

			if (name is null)
				throw new ArgumentNullException(nameof(name));

			// The first match wins; -1 when no color has this name.
			for (int i = 0, count = local.Count; i < count; i++)
				if (local[i].Name.ToLower() == name.ToLower())
					return i;
			return -1;
		}
	}
}
