using Xunit;

// The library's configuration is static, so tests must not run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
