using System.Reflection;
using System.Runtime.CompilerServices;

// The SDK keeps its session, repositories and hub in shared singletons, as the program does:
// test classes run one after another so that no two logins share them at once.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

// The test host is the entry assembly of a test run; the program's own code looks up its
// avares:// styles and its Branding metadata through the entry assembly, so the tests make
// the program's assembly the entry one, as it is when the program runs.
internal static class ProgramEntry
{
    [ModuleInitializer]
    internal static void UseProgramAssembly()
    {
        Assembly.SetEntryAssembly(typeof(GARVARIA.UI.App).Assembly);
        // Each run starts from a first start's saved state, as on a clean machine: the program's
        // settings folders are the run's own, so no earlier run's charts or layouts come back.
        var root = Directory.CreateTempSubdirectory("garvaria-tests-").FullName;
        foreach (var (variable, folder) in new[] { ("XDG_CONFIG_HOME", "config"), ("XDG_DATA_HOME", "data") })
            Environment.SetEnvironmentVariable(variable, Directory.CreateDirectory(Path.Combine(root, folder)).FullName);
    }
}
