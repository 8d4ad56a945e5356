using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ObroZo.Tests;

/// <summary>
/// Keeps Vault.Root in a folder of this test run: on Linux LocalApplicationData follows
/// XDG_DATA_HOME, which is set before any test touches the Vault.
/// </summary>
static class TestRoot
{
    [ModuleInitializer]
    internal static void Initialize() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("obrozo-tests-").FullName);
}
