using Xunit;

// Each test starts its own stacks, drivers and call manager; they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
