using Xunit;

// The emulator keeps its machine in static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
