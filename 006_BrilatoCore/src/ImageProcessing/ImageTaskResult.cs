/*
 * Records one task run: its name, any caught exception, and the duration of each timed call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brilato.Core.ImageProcessing {

    public class ImageTaskResult {
        public ImageTaskResult(string taskName) {
            TaskName = taskName;
        }
        /// <summary>
        /// Returns the sum of all recorded times, which is zero when none were added, as after a
        /// failed Run.
        /// </summary>
        public TimeSpan ProcessingTime {
            get {
                if (ProcessingTimes.Count == 0) {
                    return new TimeSpan();
                }
                return new TimeSpan(ProcessingTimes.Sum(x => x.Ticks));
            }
        }
        public string TaskName { get; private set; }
        public Exception Exception { get; internal set; }
        public bool Succeeded {
            get {
                return Exception == null;
            }
        }
        public List<TimeSpan> ProcessingTimes { get; set; } = new List<TimeSpan>();
        public void AddProcessingTime(TimeSpan timeToAdd) {
            ProcessingTimes.Add(timeToAdd);
        }
    }
}
