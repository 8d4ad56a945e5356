/*
 * Detects Wine by finding the wine_get_version export in ntdll.dll, and turns on software
 * rendering under Wine or when --software-rendering is passed in any letter case.
 */
using System.Runtime.InteropServices;

namespace ObroZo.Core;

public static class StartupCompatibility
{
    public static bool IsWine()
    {
        if (!OperatingSystem.IsWindows() || !NativeLibrary.TryLoad("ntdll.dll", out var ntdll)) return false;
        // The finally block frees the loaded handle whether or not the lookup succeeds.
        try { return NativeLibrary.TryGetExport(ntdll, "wine_get_version", out _); }
        finally { NativeLibrary.Free(ntdll); }
    }

    public static bool SoftwareRendering(bool wine, IEnumerable<string> arguments) =>
        wine || arguments.Contains("--software-rendering", StringComparer.OrdinalIgnoreCase);
}
