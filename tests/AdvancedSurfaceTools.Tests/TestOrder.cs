using Xunit;

// The add-in keeps one static Instance, as under its host; tests that connect it run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
