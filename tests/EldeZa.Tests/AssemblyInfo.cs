// The program reads appsettings.json beside the test assembly and its offline folder from an
// environment variable, both process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class SchoolZone
{
    // The school works in WITA while the server writes UTC, so the tests run in WITA whatever the machine's zone.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Enter()
    {
        Environment.SetEnvironmentVariable("TZ", "Asia/Makassar");
        TimeZoneInfo.ClearCachedData();
    }
}
