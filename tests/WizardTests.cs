/*
 * Headless UI tests that drive the rollback wizard's main window and its view models through the
 * welcome, validation, module selection, progress and results screens. Most tests build a
 * TestBackup fixture, disposed by `using`, and point ROLLBACK_BACKUP_DIR at it before opening the
 * window. OpenMainWindow creates and shows the window. WaitUntil pumps the UI dispatcher while
 * background work finishes. Texts reads the rendered text so assertions can check what the user
 * would see.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Velriro.PatchManager.Rollback.Models;
using Velriro.PatchManager.Rollback.ViewModels;
using Velriro.PatchManager.Rollback.Views;
using Velriro.PatchManager.Shared.Models;

namespace Velriro.PatchManager.Tests;

/// <summary>
/// The wizard's main window on the program's own App, headless.
/// </summary>
public class WizardTests
{
    /// <summary>
    /// Showing the window is what builds its visual tree, which the tests later search for views,
    /// text blocks and owned dialogs.
    /// </summary>
    private static (MainWindowViewModel ViewModel, MainWindow Window) OpenMainWindow()
    {
        var viewModel = new MainWindowViewModel();
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        return (viewModel, window);
    }

    /// <summary>
    /// Polls every 20 ms and runs pending UI jobs on each pass, so work posted back to the UI
    /// thread can make the condition true. It fails the test once the deadline passes, which is 30
    /// seconds by default.
    /// </summary>
    private static void WaitUntil(Func<bool> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
        // Flushes any jobs queued by the step that made the condition true.
        Dispatcher.UIThread.RunJobs();
    }

    private static List<string> Texts(Window window)
    {
        // Forces layout first so that templated content exists as visual descendants; text blocks
        // whose Text is null are dropped.
        window.UpdateLayout();
        return window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).OfType<string>().ToList();
    }

    [AvaloniaFact]
    public void MainWindowOpensOnWelcomeAndWalksThroughValidationToModuleSelection()
    {
        using var backup = new TestBackup("FTK", "EP");
        // Set before the window is created, because the welcome screen is expected to show this
        // backup's modules.
        Environment.SetEnvironmentVariable("ROLLBACK_BACKUP_DIR", backup.BackupDirectory);
        var (viewModel, window) = OpenMainWindow();

        Assert.IsType<WelcomeViewModel>(viewModel.CurrentView);
        // The welcome screen lists the module names joined with a comma and a space.
        Assert.Contains("FTK, EP", Texts(window));
        Assert.Single(window.GetVisualDescendants().OfType<WelcomeView>());

        // Execute only returns an observable, and the command runs once it is subscribed.
        viewModel.GoNextCommand.Execute().Subscribe();
        var validation = Assert.IsType<ValidationViewModel>(viewModel.CurrentView);
        // Validation completes asynchronously, and Next is only enabled when it has finished.
        WaitUntil(() => viewModel.CanGoNext);
        Assert.All(validation.ValidationChecks, check => Assert.Equal(CheckStatus.Success, check.Status));

        viewModel.GoNextCommand.Execute().Subscribe();
        Dispatcher.UIThread.RunJobs();
        var selection = Assert.IsType<ModuleSelectionViewModel>(viewModel.CurrentView);
        Assert.Equal(["FTK", "EP"], selection.Modules.Select(m => m.ModuleName));
        Assert.Equal("Start Rollback", viewModel.NextButtonText);
        Assert.Single(window.GetVisualDescendants().OfType<ModuleSelectionView>());
        Assert.True(viewModel.CanGoNext);

        // With every module deselected, there is nothing to roll back, so Next must be disabled.
        foreach (var module in selection.Modules)
        {
            module.IsSelected = false;
        }
        Assert.False(viewModel.CanGoNext);
        window.Close();
    }

    [AvaloniaFact]
    public void BackupWithNoModuleVersionsCannotStartARollback()
    {
        using var backup = new TestBackup("FTK");
        backup.Backup.PreviousModuleVersions.Clear();
        // The manifest is written back so that the window reads a backup with no module versions.
        backup.SaveManifest();
        Environment.SetEnvironmentVariable("ROLLBACK_BACKUP_DIR", backup.BackupDirectory);
        var (viewModel, window) = OpenMainWindow();

        viewModel.GoNextCommand.Execute().Subscribe();
        WaitUntil(() => viewModel.CanGoNext);
        viewModel.GoNextCommand.Execute().Subscribe();
        Dispatcher.UIThread.RunJobs();

        Assert.Empty(Assert.IsType<ModuleSelectionViewModel>(viewModel.CurrentView).Modules);
        Assert.False(viewModel.CanGoNext);
        window.Close();
    }

    /// <summary>
    /// A plain fact: only the view model is exercised, and no window is opened.
    /// </summary>
    [Fact]
    public void WelcomeScreenBrowsedToAFolderWithNoBackupShowsNothingOfTheLastOne()
    {
        using var backup = new TestBackup("FTK");
        var welcome = new WelcomeViewModel(new MainWindowViewModel(), backup.BackupDirectory);
        Assert.Equal("FTK", welcome.ModulesInfo);

        // What Browse does with the folder picked
        welcome.BackupDirectory = backup.InstallDirectory("FTK");
        // Calls the private loader by name through reflection, so renaming that method breaks this
        // test.
        typeof(WelcomeViewModel).GetMethod("LoadBackupInfo", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(welcome, null);

        // The folder holds no backup, so all three fields must read Unknown rather than keep the
        // earlier values.
        Assert.Equal(("Unknown", "Unknown", "Unknown"), (welcome.BackupDate, welcome.PatchVersion, welcome.ModulesInfo));
    }

    [AvaloniaFact]
    public void ValidationScreenMarksOnlyTheChecksThatRan()
    {
        // A fresh GUID path under temp that does not exist.
        var missing = new ValidationViewModel(new MainWindowViewModel(), Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
        WaitUntil(() => missing.ValidationComplete && !missing.IsValidating);

        Assert.Equal(CheckStatus.Failed, missing.ValidationChecks[0].Status);
        // Once the first check fails, every later check is reported as Skipped rather than Failed
        // or Success.
        Assert.All(missing.ValidationChecks.Skip(1), check => Assert.Equal(CheckStatus.Skipped, check.Status));

        // An installed file whose snapshot would not fit on the disk
        using var backup = new TestBackup("FTK");
        using (var file = File.OpenWrite(Path.Combine(backup.InstallDirectory("FTK"), "app.dll")))
        {
            // Sets the length to 2^42 bytes, which is 4 TiB, so the snapshot size exceeds the free
            // disk space.
            file.SetLength(1L << 42);
        }
        var noSpace = new ValidationViewModel(new MainWindowViewModel(), backup.BackupDirectory);
        WaitUntil(() => noSpace.ValidationComplete && !noSpace.IsValidating);

        Assert.Equal(CheckStatus.Failed, noSpace.ValidationChecks[6].Status);
        // Only the disk-space check fails here, and the check after it still runs and succeeds.
        Assert.Equal(CheckStatus.Success, noSpace.ValidationChecks[7].Status);
    }

    [AvaloniaFact]
    public void AbortedRollbackPutsTheSuiteVersionBack()
    {
        using var backup = new TestBackup("FTK");
        backup.Backup.PatchConfiguration!.TargetProducts.SuiteRegistryConfig = new RegistryPathConfig { RegistryPath = @"SOFTWARE\Velriro\Suite", KeyName = "Version" };
        backup.Backup.PreviousModuleVersions["__SUITE__"] = TestBackup.PreviousVersion;
        backup.SetRegistryValue("Suite", "Version", TestBackup.PatchedVersion);
        // The test expects this service setup to make the rollback abort and revert.
        backup.SetService("FTKService", "Running NotStoppable");
        var (viewModel, window) = OpenMainWindow();

        // Headless, the Retry/Cancel dialog has no main window: it answers Cancel
        viewModel.NavigateToProgress(new ValidationResult { BackupInfo = backup.Backup }, ["FTK"]);
        // A longer timeout, since the rollback and its revert run before the results screen
        // appears.
        WaitUntil(() => viewModel.CurrentView is ResultsViewModel, seconds: 120);

        Assert.Equal(TestBackup.PatchedVersion, backup.RegistryValue("FTK", "Version"));
        // After the revert, the module and suite registry values both hold the patched version
        // again.
        Assert.Equal(TestBackup.PatchedVersion, backup.RegistryValue("Suite", "Version"));
        window.Close();
    }

    [AvaloniaFact]
    public void ResultsScreenShowsARevertedRollbackAsReverted()
    {
        var (viewModel, window) = OpenMainWindow();
        var result = new RollbackOperationResult { WasReverted = true };
        // The result is built directly, so no rollback actually runs in this test.
        result.ModuleResults.Add(new ModuleRollbackResult { ModuleName = "FTK", WasReverted = true, PatchedVersion = "8.0.1", FilesReverted = 2 });

        viewModel.NavigateToResults(result);

        var texts = Texts(window);
        Assert.Contains("Rollback Failed - System Reverted", texts);
        // Matched by prefix, since the shown text continues after the version sentence.
        Assert.Contains(texts, text => text.StartsWith("↶ Rollback failed and was automatically undone. System remains at version 8.0.1."));
        Assert.Contains("Rollback failed and reverted to version 8.0.1 (2 files restored from snapshot)", texts);
        Assert.Contains("↶ Reverted", texts);
        window.Close();
    }

    [AvaloniaFact]
    public void ClosingTheWindowDuringTheRollbackAsksFirst()
    {
        var (viewModel, window) = OpenMainWindow();
        // No backup: the rollback stops at once, touching nothing, but not before the window is closed here.
        viewModel.NavigateToProgress(new ValidationResult(), []);

        // While a rollback is in progress, closing is intercepted: the window stays visible and
        // shows an owned confirmation dialog.
        window.Close();
        Dispatcher.UIThread.RunJobs();

        Assert.True(window.IsVisible);
        var dialog = Assert.Single(window.OwnedWindows);
        Assert.Equal("Close Rollback Installer?", dialog.Title);
        // The click is simulated by raising the Click routed event on the Close Anyway button.
        dialog.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, "Close Anyway"))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.False(window.IsVisible);
    }
}
