using Xunit;

// The bus, its receivers and the transport are process-wide: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
