using Xunit;

// The stand-ins keep one sound device, one overlay manager and one render root for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
