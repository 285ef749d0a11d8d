using Xunit;

// Each test drives real-time RTP between two loopback streams; one at a time keeps the timing sane.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
