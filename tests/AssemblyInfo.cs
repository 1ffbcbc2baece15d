using Xunit;

// The USB stand-in's state and settings are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
