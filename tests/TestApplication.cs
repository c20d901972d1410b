using Avalonia;
using Avalonia.Headless;
using Avalonia.ReactiveUI;
using Velriro.PatchManager.Rollback;

[assembly: AvaloniaTestApplication(typeof(Velriro.PatchManager.Tests.TestApplication))]

// The Windows stand-ins keep their state in the folder that one process-wide variable names: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Velriro.PatchManager.Tests;

/// <summary>
/// The program's own App on Avalonia's headless platform.
/// </summary>
public static class TestApplication
{
    /// <summary>
    /// The headless platform lets windows be shown and laid out without a display. ReactiveUI is
    /// set up because the view models' commands are reactive commands.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UseReactiveUI()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
