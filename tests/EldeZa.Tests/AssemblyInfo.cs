// The program reads appsettings.json beside the test assembly and its offline folder from an
// environment variable, both process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
