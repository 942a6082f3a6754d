/*
 * Immutable summary of one parallel run: the task name, the number of tasks, the summed per-task
 * milliseconds and the wall-clock milliseconds, as filled in by ParallelTaskManager.Process.
 */
namespace Brilato.Core.ImageProcessing
{
    public class ParallelTaskResult
    {
        public string TaskName { get; }

        public int NumberOfTasks { get; }

        public int MillisecondsElapsedSequential { get; }

        public int MillisecondsElapsedParallel { get; }

        public ParallelTaskResult(string taskName, int numberOfTasks, int sequentialProcessingTime, int parallelProcessingTime)
        {
            TaskName = taskName;
            NumberOfTasks = numberOfTasks;
            MillisecondsElapsedSequential = sequentialProcessingTime;
            MillisecondsElapsedParallel = parallelProcessingTime;
        }
    }
}
