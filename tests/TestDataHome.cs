using System.Runtime.CompilerServices;

namespace PelreNix.Tests;

/// <summary>
/// AppPaths lies under LocalApplicationData, which .NET on Linux takes from XDG_DATA_HOME on every
/// read: the whole test run gets one fresh folder for it, so no test touches the user's data.
/// </summary>
internal static class TestDataHome
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        var folder = Directory.CreateTempSubdirectory("pelrenix-data-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(folder, true);
    }
}
