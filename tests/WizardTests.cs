using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Velriro.PatchManager.Rollback.Models;
using Velriro.PatchManager.Rollback.ViewModels;
using Velriro.PatchManager.Rollback.Views;

namespace Velriro.PatchManager.Tests;

/// <summary>
/// The wizard's main window on the program's own App, headless.
/// </summary>
public class WizardTests
{
    private static (MainWindowViewModel ViewModel, MainWindow Window) OpenMainWindow()
    {
        var viewModel = new MainWindowViewModel();
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        return (viewModel, window);
    }

    private static void WaitUntil(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
        Dispatcher.UIThread.RunJobs();
    }

    private static List<string> Texts(Window window)
    {
        window.UpdateLayout();
        return window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).OfType<string>().ToList();
    }

    [AvaloniaFact]
    public void MainWindowOpensOnWelcomeAndWalksThroughValidationToModuleSelection()
    {
        using var backup = new TestBackup("FTK", "EP");
        Environment.SetEnvironmentVariable("ROLLBACK_BACKUP_DIR", backup.BackupDirectory);
        var (viewModel, window) = OpenMainWindow();

        Assert.IsType<WelcomeViewModel>(viewModel.CurrentView);
        Assert.Contains("FTK, EP", Texts(window));
        Assert.Single(window.GetVisualDescendants().OfType<WelcomeView>());

        viewModel.GoNextCommand.Execute().Subscribe();
        var validation = Assert.IsType<ValidationViewModel>(viewModel.CurrentView);
        WaitUntil(() => viewModel.CanGoNext);
        Assert.All(validation.ValidationChecks, check => Assert.Equal(CheckStatus.Success, check.Status));

        viewModel.GoNextCommand.Execute().Subscribe();
        Dispatcher.UIThread.RunJobs();
        var selection = Assert.IsType<ModuleSelectionViewModel>(viewModel.CurrentView);
        Assert.Equal(["FTK", "EP"], selection.Modules.Select(m => m.ModuleName));
        Assert.Equal("Start Rollback", viewModel.NextButtonText);
        Assert.Single(window.GetVisualDescendants().OfType<ModuleSelectionView>());
        window.Close();
    }

    [AvaloniaFact]
    public void ResultsScreenShowsARevertedRollbackAsReverted()
    {
        var (viewModel, window) = OpenMainWindow();
        var result = new RollbackOperationResult { WasReverted = true };
        result.ModuleResults.Add(new ModuleRollbackResult { ModuleName = "FTK", WasReverted = true, PatchedVersion = "8.0.1", FilesReverted = 2 });

        viewModel.NavigateToResults(result);

        var texts = Texts(window);
        Assert.Contains("Rollback Failed - System Reverted", texts);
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

        window.Close();
        Dispatcher.UIThread.RunJobs();

        Assert.True(window.IsVisible);
        var dialog = Assert.Single(window.OwnedWindows);
        Assert.Equal("Close Rollback Installer?", dialog.Title);
        dialog.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, "Close Anyway"))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.False(window.IsVisible);
    }
}
