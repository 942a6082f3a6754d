/*
 * Describes one performance counter for settings and display: its type, name, unit, scaling, help,
 * parent, graph color and visible index.
 */
using System.ComponentModel ;
using System.Drawing ;
using AuxiliaryFunctions.Extensions;


namespace PerformanceMonitoring
{

	/// <summary>
	/// A measurement is created during development. We should provide better meta data for
	/// units, significant digits, type of measurement....
	/// </summary>
	public class MeasureInfo : INotifyPropertyChanged
	{
		public MeasureType Type { get ; set ; }
		public string Name { get ; set ;  }
		public string Parent { get ; set ; }
		public string Unit { get ; set ;  }
		public double Scaling { get ; set ;  }
		/// <summary>
		/// When the stored text is blank, Help falls back to Name. Setting Help equal to Name
		/// stores null, so the help keeps following Name.
		/// </summary>
		public string Help { get => string.IsNullOrWhiteSpace(m_help) ? Name : m_help;
			set => m_help = value == Name ? null : value ; }

		public Color Color { get ; set ;  } = Color.Red ;
		public int VisibleIndex { get ; set ; } = -1 ;

		public event PropertyChangedEventHandler PropertyChanged = (e, r) => { } ;

		/// <summary>
		/// Equality ignores Parent, Color and VisibleIndex. GetHashCode uses only Name, which stays
		/// consistent because equal objects always share a Name.
		/// </summary>
		public override bool Equals(object obj)
		{
			if ( obj is MeasureInfo mi ) {
				return Type == mi.Type &&
					   Name == mi.Name &&
					   Help == mi.Help &&
					   Unit == mi.Unit &&
					   Scaling == mi.Scaling ;
			}

			return false ;
		}

		public override int GetHashCode() => Name.GetHashCode() ;

		public override string ToString() => Name ;

		private string m_help ;
	}
}
