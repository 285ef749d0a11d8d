using Xunit;

// The tests start kamailio/sipp on loopback ports and run real RTP; one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
