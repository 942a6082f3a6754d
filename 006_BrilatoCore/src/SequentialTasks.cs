/*
 * Defines the work items passed between threads through two process-wide FIFO queues. Producers
 * add SequentialTask subclasses to ConcurrentTasks or ConcurrentTasksQLink, and a consumer takes
 * them in insertion order, blocking while a queue is empty. Each task records the thread that
 * created it, so its text form names where it came from. Most subclasses only fix the task type; a
 * few also carry the data the consumer needs to act on.
 */
using System;
using System.Collections.Concurrent;

using System.Linq;
using TubeContracts;
using TubeContracts.Enums;
using TubeContracts.Inspection;
using JalbeNix.ServiceRegistry;

namespace Brilato.Core
{
    public static class SequentialTasks
    {
        /// <summary>
        /// A BlockingCollection over a ConcurrentQueue hands out items first in, first out, and
        /// Take waits while it is empty.
        /// </summary>
        public static BlockingCollection<SequentialTask> ConcurrentTasks { get; } = 
            new BlockingCollection<SequentialTask>(new ConcurrentQueue<SequentialTask>());

        /// <summary>
        /// A separate queue, so items here are ordered independently of ConcurrentTasks.
        /// </summary>
        public static BlockingCollection<SequentialTask> ConcurrentTasksQLink { get; } =
            new BlockingCollection<SequentialTask>(new ConcurrentQueue<SequentialTask>());
    }
    public class SequentialTask
    {
        /// <summary>
        /// Captured at construction for ToString; it still names the creating thread after the task
        /// is handed to another one.
        /// </summary>
        private System.Threading.Thread Creator;

        public SequentialTaskType TaskType { get; private set; }

        /// <summary>
        /// Protected, so only subclasses, each tied to one task type, can be created.
        /// </summary>
        protected SequentialTask(SequentialTaskType type)
        {
            TaskType = type;
            Creator = System.Threading.Thread.CurrentThread;
        }

        public override string ToString()
        {
            // Produces text such as "TimeOut from Worker (Id=12)"; an unnamed thread leaves the
            // name part empty.
            return string.Format("{0} from {1} (Id={2})", TaskType.ToString(), Creator.Name, Creator.ManagedThreadId);
        }
    }

    public class ReinitBlobFilterTask : SequentialTask
    {
        public ReinitBlobFilterTask() : base(SequentialTaskType.ReinitBlobFilter)
        {
        }

    }
    public class NormalInspectionTask : SequentialTask
    {
        public CamLineCounters StripeInfo { get; set; }

        public NormalInspectionTask() : base(SequentialTaskType.NormalInspection)
        {

        }
        public override string ToString() { return $"{base.ToString()}: {StripeInfo}"; }
    }
    public class TimeOutTask : SequentialTask
    {
        public TimeOutTask() : base(SequentialTaskType.TimeOut)
        {
        }
    }
    public class BreakTask : SequentialTask
    {
        public BreakTask() : base(SequentialTaskType.Break)
        {
        }
    }
    public class SpecialFromDefectQueueTask : SequentialTask
    {
        private IDefect m_Error;
        /// <summary>
        /// Both properties read through the stored defect on every access rather than holding
        /// copies of its values.
        /// </summary>
        public IInspectionResult InspectionResult => m_Error.InspectionResult;
        /// <summary>
        /// The cast throws InvalidCastException if the defect's repeat does not implement
        /// IRegisteredRepeat.
        /// </summary>
        public IRegisteredRepeat RegisteredRepeat => (IRegisteredRepeat)m_Error.RegisteredRepeat; // the repeats are SnapshotRegisteredRepeats
        public DefectSelectionAction Action { get; private set; }

        public SpecialFromDefectQueueTask(IDefect error, DefectSelectionAction action) :
            base(SequentialTaskType.SpecialFromDefectQueue)
        {
            m_Error = error;
            Action = action;
        }

    }
    public class ShowDefectImageTask : SequentialTask
    {
        public double RegQuality { get; set; }
        public uint WasteMask { get; set; }
        public uint DisabledLanesMask { get; set; }
        public DefectImageBuffers DefectImages { get; set; }
        public IRepeatConfig RepeatConfig { get; set; }
        public System.Collections.Generic.IEnumerable<DefectAreaHeaderV3> DefectAreas { get; set; }
        /// <summary>
        /// Projected lazily on each enumeration, combining each header's lane and image masks into
        /// one LaneImageMask; DefectAreas must be set before this is read, or Select throws.
        /// </summary>
        public System.Collections.Generic.IEnumerable<TypedInspectionRect> DefectRects => DefectAreas.Select(h => new TypedInspectionRect() {DefectType = h.DefectType, SubType = h.SubDefectType, Rect = h.Rect, LaneImageMask = new LaneImageMask(h.LaneMask, h.ImageMask)});
        public System.Drawing.Rectangle? MinDefectRectangle { get; set; }
        public System.Drawing.Rectangle? DefectBoundingBox { get; set; }

        public int Repeat { get; set; }

        public ShowDefectImageTask() : base(SequentialTaskType.ShowDefectImage)
        {
        }

        public override string ToString()
        {
            // WasteMask is printed in hexadecimal, so 255 appears as FF.
            return $"{base.ToString()}: RegQuality={RegQuality}, WasteMask={WasteMask:X}";
        }
    }

    public class SpecialFromRollMapContinueTask : SequentialTask
    {
        public SpecialFromRollMapContinueTask() : base(SequentialTaskType.SpecialFromRollMapContinue)
        {
        }
    }
    public class SpecialShowLastDefaultLiveViewTask : SequentialTask
    {
        public SpecialShowLastDefaultLiveViewTask() : base(SequentialTaskType.SpecialShowLastDefaultLiveView)
        {
        }
    }

    public class EmergencyRestartInspectionTask : SequentialTask
    {
        public EmergencyRestartInspectionTask() : base(SequentialTaskType.EmergencyRestartInspection)
        {
        }
    }
}
