/*
 * Runs one image task per partition in parallel. It reports both the summed processing time of all
 * tasks and the wall-clock time of the whole run.
 */
namespace Brilato.Core.ImageProcessing
{
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Threading;
    using System.Threading.Tasks;

    public class ParallelTaskManager<T> where T : ImageTask, new()
    {
        private readonly List<T> tasks = new List<T>();
        private readonly Stopwatch stopWatch = new Stopwatch();

        /// <summary>
        /// Creates horizontal times vertical tasks, each told its index and the grid; 2 by 3
        /// partitions give tasks 0 to 5 over the same image size.
        /// </summary>
        public ParallelTaskManager(int numberOfHorizontalPartitions, int numberOfVerticalPartitions, int imageWidth, int imageHeight)
        {
            int totalNumberOfPartitions = numberOfHorizontalPartitions * numberOfVerticalPartitions;
            for (int i = 0; i < totalNumberOfPartitions; i++)
            {
                T task = new T();
                task.Partition(i, numberOfHorizontalPartitions, numberOfVerticalPartitions, imageWidth, imageHeight);
                tasks.Add(task);
            }
        }

        public List<T> Tasks => tasks;

        public ParallelTaskResult Process(nint sourceImagePointer, nint targetImagePointer, int stride, int width, int height)
        {
            int elapsedMillisecondsSeq = 0;
            stopWatch.Restart();
            // Each worker sums the times of its tasks in a local value starting at 0. The final
            // step merges each local sum into the shared total with Interlocked.Add, so no two
            // threads update the total at once.
            Parallel.ForEach(tasks, () => 0,
            (T t, ParallelLoopState loopState, int localSum) =>
            {
                ImageTaskResult iTaskRes = t.Run(sourceImagePointer, targetImagePointer, stride, width, height);
                // TotalMilliseconds covers the whole duration, so a task that runs a second or
                // more keeps its whole seconds.
                localSum += (int)iTaskRes.ProcessingTime.TotalMilliseconds;
                return localSum;
            },
            localSum =>
            {
                Interlocked.Add(ref elapsedMillisecondsSeq, localSum);
            });

            stopWatch.Stop();
            // The name comes from the first task, so at least one partition is required; the
            // second time is the measured wall clock of the whole run.
            return new ParallelTaskResult(tasks[0].Name, tasks.Count, elapsedMillisecondsSeq, (int)stopWatch.ElapsedMilliseconds);
        }
    }
}
