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
    internal static void UseProgramAssembly() => Assembly.SetEntryAssembly(typeof(GARVARIA.UI.App).Assembly);
}
