// Stand-in support: the folder that holds the state of the Windows registry and services stand-ins.
namespace Velriro.WindowsStubs;

internal static class StubRoot
{
    /// <summary>
    /// VELRIRO_STUBS_DIR, else velriro-stubs in the temporary folder.
    /// </summary>
    public static string Path =>
        Environment.GetEnvironmentVariable("VELRIRO_STUBS_DIR") is { Length: > 0 } folder
            ? folder
            : System.IO.Path.Combine(System.IO.Path.GetTempPath(), "velriro-stubs");
}
