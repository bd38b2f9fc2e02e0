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
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
    }
}
