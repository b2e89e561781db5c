using System.Runtime.CompilerServices;

namespace NorvoNia.IrcClient.Tests;

internal static class TestProfile
{
    // LocalApplicationData follows XDG_DATA_HOME on Linux: no test touches the real profile.
    [ModuleInitializer]
    internal static void UseTemporaryProfile()
    {
        // A new folder on every run keeps one run from reading another's settings and scripts.
        var folder = Path.Combine(Path.GetTempPath(), "norvonia-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
    }
}
