using Xunit;

// The media tests time real RTP streams; run one at a time so they don't compete for the CPU.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
