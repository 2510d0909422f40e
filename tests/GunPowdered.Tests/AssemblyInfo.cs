using Xunit;

// The stand-in game is static and shared by every test of a run, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
