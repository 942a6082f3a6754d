/*
 * A value type holding a registration box's point, offset and assign status, together with its
 * registration, vote count and a suppression flag. Equality covers everything except the assign
 * status.
 */
using ImagingCore.Contracts;
using System;
using System.Drawing;

namespace Brilato.Core.Inspection
{
	public struct GridInfo : IEquatable<GridInfo>
	{
		private Point m_RegBoxRect;

		private Point m_RegBoxOffset;

		private Point m_RegBoxAssignStatus;

		public Point RegBoxRect => m_RegBoxRect;

		public Point RegBoxOffset => m_RegBoxOffset;

		public Point RegBoxAssignStatus => m_RegBoxAssignStatus;

		public IRegistration Registration { get; set; }

		public int VoteCount { get; set; }

		/// <summary>
		/// For debug we may need to black out individual registrations. Not necessarily remove their info from the repository.
		/// </summary>
		public bool IsSuppressed { get; set; }

		/// <summary>
		/// Because this is a struct, calling a setter on a copy, such as one read from a list
		/// indexer, changes only that copy.
		/// </summary>
		public void SetRect(int x, int y)
		{
			m_RegBoxRect.X = x;
			m_RegBoxRect.Y = y;
		}

		public void SetOffset(int x, int y)
		{
			m_RegBoxOffset.X = x;
			m_RegBoxOffset.Y = y;
		}

		public void SetStatusAndOffset(int xStatus, int yStatus, int xOffset, int yOffset)
		{
			m_RegBoxAssignStatus.X = xStatus;
			m_RegBoxAssignStatus.Y = yStatus;
			m_RegBoxOffset.X = xOffset;
			m_RegBoxOffset.Y = yOffset;
		}

		/// <summary>
		/// Sets the assign status, not RegBoxRect.
		/// </summary>
		public void SetX(int xStatus, int xOffset)
		{
			m_RegBoxAssignStatus.X = xStatus;
			m_RegBoxOffset.X = xOffset;
		}

		public void SetY(int yStatus, int yOffset)
		{
			m_RegBoxAssignStatus.Y = yStatus;
			m_RegBoxOffset.Y = yOffset;
		}

		public override bool Equals(object obj)
		{
			try
			{
				// Null or any other type makes the cast throw, and the catch turns that into
				// false.
				GridInfo gi = (GridInfo)obj;
				return Equals(gi);
			}
			catch
			{
				return false;
			}
		}

		public override int GetHashCode()
		{
			// Only the point and offset are hashed. Values that are equal always share these, so
			// the hash stays consistent with Equals.
			return HashCode.Combine(RegBoxRect, RegBoxOffset);
		}

		public static bool operator ==(GridInfo left, GridInfo right)
		{
			return left.Equals(right);
		}

		public static bool operator !=(GridInfo left, GridInfo right)
		{
			return !(left == right);
		}

		public bool Equals(GridInfo other)
		{
			// Registration is compared by reference through the interface, and the assign status
			// is not compared.
			return RegBoxRect == other.RegBoxRect && RegBoxOffset == other.RegBoxOffset && (Registration == other.Registration) &&
				   VoteCount == other.VoteCount && IsSuppressed == other.IsSuppressed;
		}
	}
}
