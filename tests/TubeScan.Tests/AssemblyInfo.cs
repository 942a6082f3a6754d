// The parts share one process-wide registry, command line and settings, as in the program: the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
