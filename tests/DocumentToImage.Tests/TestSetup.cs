/*
 * Runs once when the test assembly loads, before any test, and sends the program's data folders to
 * a fresh temporary Root. Tests run one at a time because they share that folder and its stores.
 */
using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DocumentToImage.Tests;

/// <summary>Points the program's data folder (LocalApplicationData) at a temporary folder for the run.</summary>
internal static class TestSetup
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "p2i-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        // Both the XDG and the Windows variable are set, so the data folder moves on either
        // platform.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Root);
        Environment.SetEnvironmentVariable("PAGE2IMAGE_SERVER_URL", "http://127.0.0.1:9");
    }
}
