// The code under test keeps static state: one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
