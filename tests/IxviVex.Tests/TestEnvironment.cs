using System.Runtime.CompilerServices;

namespace IxviVex.Tests;

/// <summary>
/// Points HOME and the XDG folders at a temporary folder before any store is first touched, so the
/// tests never read or write the user's own settings, keys, chat history or usage.
/// </summary>
internal static class TestEnvironment
{
    public static string Home { get; private set; } = "";

    [ModuleInitializer]
    internal static void Initialize()
    {
        Home = Path.Combine(Path.GetTempPath(), "ixvivex-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("HOME", Home);
        // Created here: on Linux GetFolderPath gives an empty path for a folder that does not exist.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Home, ".local", "share")).FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Home, ".config")).FullName);
    }
}
