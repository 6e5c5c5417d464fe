using System.Reflection;
using System.Runtime.CompilerServices;

namespace Tests;

// The test host is the entry assembly of a test run; the program's own code looks up its
// avares:// styles and its Branding metadata through the entry assembly, so the tests make
// the program's assembly the entry one, as it is when the program runs.
internal static class ProgramEntry
{
    [ModuleInitializer]
    internal static void UseProgramAssembly() => Assembly.SetEntryAssembly(typeof(GARVARIA.UI.App).Assembly);
}
