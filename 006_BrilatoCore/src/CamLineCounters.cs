/*
 * Groups one line counter per camera for a batch of stripes and orders batches by Index, which
 * every constructor takes from a static counter through the private constructor. A batch is
 * chained from the previous batch's stops, built to fill the gap between a batch already sent and
 * the next one, or reset to line up with camera 0 of another batch. Start, Stop, Length and
 * MissedTriggers read camera 0 only.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Brilato.Core.ImageProcessing;
using TubeContracts.Hardware;

namespace Brilato.Core
{
	public class CamLineCounters
	{
		public static IComparer<CamLineCounters> DefaultComparer { get; } = new CamLineComparison();

		public int StripeLines;
		public CamLineCounter[] Counters;
		public StripeInfo[] StripeInfos;
		public long TimeStamp;
		/// <summary>
		/// Only the stripe constructor sets this flag, so batches built any other way report no
		/// missed triggers.
		/// </summary>
		public readonly bool HasMissedTriggers;
		public long Index;

		private static long LastTimeStamp;
		private static long s_IndexCounter = 0;

		public CamLineCounters(CamLineCounters previous, int[] missedTriggers, JalbeNix.Vision.Contracts.ISimpleCameraStripe[] stripes, IList<StripeInfo> stripeInfos, int stripeLines, long timeStamp) : this()
		{
			// LastTimeStamp keeps the latest stripe timestamp, and gap-filling batches take it as
			// their own.
			LastTimeStamp = TimeStamp = timeStamp;
			Counters = new CamLineCounter[missedTriggers.Length];
		    StripeLines = stripeLines;
			for (int i = 0; i < missedTriggers.Length; i++)
			{
				var counter = new CamLineCounter(previous.Counters[i], missedTriggers[i], stripeLines, stripes[i]);
				Counters[i] = counter;
				HasMissedTriggers |= counter.MissedTriggers > 0;
			}
			// StripeInfos stays null when the list is empty, so on its own it does not make
			// SendImmediate true.
			if (stripeInfos.Count > 0)
				StripeInfos = stripeInfos.ToArray();
		}

		public override string ToString()
		{
			return "CameraStripes: " + string.Join("; ", Counters.Select(c => c.ToString())) + ")";
		}

	    public CamLineCounters(int maxCams, CamLineCounters previous) : this(maxCams)
	    {
		    // Every camera is aligned to camera 0 of previous, with Start set to its CopyStart, so
		    // no missed gap remains.
		    foreach (var counter in Counters)
				counter.Reset(previous.Counters[0]);
	    }

		public CamLineCounters(CamLineCounters previouslySent, CamLineCounters nextToSend, bool inclusive) : this(previouslySent.Counters.Length)
		{
			// The line count comes from camera 0. Example: previouslySent.Stop 3000 with
			// nextToSend.Start 4000 and Stop 4500 gives 1000 exclusive or 1500 inclusive, and each
			// camera's Start is its own end minus that length.
			int length = (int) ((inclusive ? nextToSend.Stop : nextToSend.Start) - previouslySent.Stop);
			TimeStamp = LastTimeStamp;
			StripeLines = nextToSend.StripeLines;
			for (int i = 0; i < Counters.Length; i++)
			{
				var counter = Counters[i];
				// Each camera's span ends where nextToSend's counter does (no missed gap).
				var next = nextToSend.Counters[i];
				counter.Stop = inclusive ? next.Stop : next.Start;
				counter.CopyStart = counter.Start = counter.Stop - length;
			}
		}

		public CamLineCounters(int maxCams) : this()
		{
			Counters = new CamLineCounter[maxCams];
			StripeLines = 0;
			for (int i = 0; i < maxCams; i++)
				Counters[i] = new CamLineCounter();
			StripeInfos = null;
			TimeStamp = 0;
		}

		private CamLineCounters()
		{
			Index = s_IndexCounter++;
		}

		public void Unlock()
		{
			foreach (var counter in Counters)
				counter.Unlock();
		}

		public void Add(int[] toAdd, long timeStamp)
		{
			for (int i = 0; i < Counters.Length; i++)
				Counters[i].Add(toAdd[i]);
			TimeStamp = timeStamp;
		}

		public bool IntersectMissing(long startLine, long stopLine)
		{
			if (!HasMissedTriggers)
				return false;
			foreach (var counter in Counters)
			{
				if (counter.IntersectMissing(startLine, stopLine))
					return true;
			}
			return false;
		}

		public IntPtr[] GetStripes() => Counters.Select(c => c.Stripe.Data).ToArray();
		public long[] GetCopyLines() => Counters.Select(c => c.CopyStart).ToArray();
		public bool SendImmediate => StripeInfos != null || HasMissedTriggers;
		public int MissedTriggers => Counters[0].MissedTriggers;
		public long Start => Counters[0].Start;
		public long Stop => Counters[0].Stop;
		public long Length => Counters[0].Length;

		// Debug
		private IEnumerable<long> GetStopLines() => Counters.Select(c => c.Stop);
		private IEnumerable<long> GetStartLines() => Counters.Select(c => c.Start);

		private class CamLineComparison : IComparer<CamLineCounters>
		{
			public int Compare(CamLineCounters x, CamLineCounters y)
			{
				if (x.Index < y.Index)
					return -1;
				if (x.Index > y.Index)
					return 1;
				return 0;
			}
		}
	}
}
