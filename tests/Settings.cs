using Xunit;

// The registry, the current folder and the environment are the whole process's.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
