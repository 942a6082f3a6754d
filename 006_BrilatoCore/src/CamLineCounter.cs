/*
 * Tracks one camera's share of a continuous line count: a counter begins where the previous one
 * stopped, skips a gap for missed triggers before its copied stripe begins at CopyStart, and
 * carries the stripe that fills the range. A stripe without data is replaced by a shared
 * placeholder, which Reset and Unlock also restore.
 */
using System;
using NLog;
using JalbeNix.Vision.Contracts;

namespace Brilato.Core
{
	public class CamLineCounter
	{
		public long Start;
		public long CopyStart;
		public long Stop;
		public int MissedTriggers;
		public ISimpleCameraStripe Stripe;

		public long Length => Stop - Start;
		public long MissedLength => CopyStart - Start;

		private static NLog.Logger log = LogManager.GetCurrentClassLogger();

		private static NullStripe s_NullStripe = new NullStripe();

		/// <summary>
		/// Example: previous.Stop 1000, two missed triggers and 500 stripe lines give Start 1000,
		/// CopyStart 2000 and Stop 2500, so Length is 1500 and MissedLength is 1000.
		/// </summary>
		public CamLineCounter(CamLineCounter previous, int missedTriggers, int stripeLines, ISimpleCameraStripe stripe)
		{
			CopyStart = Start = previous.Stop;
			MissedTriggers = missedTriggers;
			if (missedTriggers > 0)
				CopyStart += missedTriggers * stripeLines;
			Stop = CopyStart + stripeLines;
			if (stripe == null || stripe.Data == IntPtr.Zero)
			{
				if (s_NullStripe == null)
					s_NullStripe = new NullStripe();
				if (stripe != null)
				{
					log.Warn("Received camera stripe without data: {0}", stripe);
					var emptyStripe = stripe;
					// A stripe that has no data is still unlocked, on a pool thread, before the
					// placeholder takes its place.
					System.Threading.Tasks.Task.Run(() => emptyStripe.Unlock());
				}
				stripe = s_NullStripe;
			}
			Stripe = stripe;
	    }

	    public void Reset(CamLineCounter master)
		{
			CopyStart = master.CopyStart;
			Start = master.CopyStart;
			Stop = master.Stop;
			MissedTriggers = 0;
			Stripe = s_NullStripe;
		}

		public override string ToString()
		{
			return MissedTriggers > 0 ? 
				$"Start={Start}, Stop={Stop}, MissedTriggers={MissedTriggers}, CopyStart={CopyStart}, {Stripe}" : 
				$"Start={Start}, Stop={Stop}, {Stripe}";
		}

		public void Add(CamLineCounter toAdd)
		{
			Stop += toAdd.Length;
		}
		public void Add(int toAdd)
		{
			Stop += toAdd;
		}

		public bool IntersectMissing(long startLine, long stopLine)
		{
			if (MissedTriggers == 0)
			    return false;
			// True when the range reaches into the missed gap, which runs from Start up to but not
			// including CopyStart.
			return stopLine >= Start && startLine < CopyStart;
		}

		public CamLineCounter()
		{
			Stripe = s_NullStripe;
	    }

		internal void Unlock()
		{
			Stripe.Unlock();
			Stripe = s_NullStripe;
		}
	}
}
