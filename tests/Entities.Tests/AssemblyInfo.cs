using Xunit;

// The simulated devices and the library's singletons are shared by every test: run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
