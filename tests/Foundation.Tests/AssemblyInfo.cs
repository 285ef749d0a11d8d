using Xunit;

// LogServices is process-wide static state; the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
