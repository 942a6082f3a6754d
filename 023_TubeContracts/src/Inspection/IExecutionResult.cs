/*
 * Result of a timed run: failure flag and message, iteration count, average and total time.
 */
using System;

namespace TubeContracts.Inspection;

public interface IExecutionResult
{
    bool HasFailed { get; }

    int Iterations { get; }

    TimeSpan AverageExecutionTime { get; }

    TimeSpan TotalExecutionTime { get; }

    string FailureMessage { get; }

    string ToFormattedString();
}
