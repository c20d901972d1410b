/*
 * Backs the rollback wizard's welcome step: it shows a summary of the chosen backup folder and
 * lets the user pick another folder, continue to validation or quit. The summary is read from the
 * folder's backup-manifest.json, once in the constructor and again after each browse. The
 * directory held here is the one Continue passes on to validation.
 */
using System.Reactive;
using System.Text.Json;
using Avalonia;
using Avalonia.Platform.Storage;
using ReactiveUI;
using Velriro.PatchManager.Shared.Core;
using Velriro.PatchManager.Shared.Models;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace Velriro.PatchManager.Rollback.ViewModels;

public class WelcomeViewModel : ViewModelBase
{
    private readonly MainWindowViewModel _mainWindow;
    /// <summary>
    /// This field is not readonly because browsing replaces it, and its property setter also
    /// notifies the view.
    /// </summary>
    private string _backupDirectory;
    private string _backupDate = "Unknown";
    private string _patchVersion = "Unknown";
    private string _modulesInfo = "Unknown";

    public string BackupDirectory
    {
        get => _backupDirectory;
        set => this.RaiseAndSetIfChanged(ref _backupDirectory, value);
    }

    public string BackupDate
    {
        get => _backupDate;
        set => this.RaiseAndSetIfChanged(ref _backupDate, value);
    }

    public string PatchVersion
    {
        get => _patchVersion;
        set => this.RaiseAndSetIfChanged(ref _patchVersion, value);
    }

    public string ModulesInfo
    {
        get => _modulesInfo;
        set => this.RaiseAndSetIfChanged(ref _modulesInfo, value);
    }

    public ReactiveCommand<Unit, Unit> ContinueCommand { get; }
    public ReactiveCommand<Unit, Unit> BrowseCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }

    public WelcomeViewModel(MainWindowViewModel mainWindow, string backupDirectory)
    {
        _mainWindow = mainWindow;
        _backupDirectory = backupDirectory;
        
        ContinueCommand = ReactiveCommand.Create(OnContinue);
        BrowseCommand = ReactiveCommand.Create(OnBrowse);
        CancelCommand = ReactiveCommand.Create(OnCancel);

        // The manifest is read synchronously here, on the thread that creates the view model.
        LoadBackupInfo();
    }

    private void LoadBackupInfo()
    {
        // Show nothing of a folder browsed to before
        BackupDate = "Unknown";
        PatchVersion = "Unknown";
        ModulesInfo = "Unknown";

        try
        {
            // If the folder has no manifest file, all three fields stay Unknown and no error is
            // raised.
            var manifestPath = Path.Combine(_backupDirectory, "backup-manifest.json");
            if (File.Exists(manifestPath))
            {
                // A read or JSON error is caught below; fields set before the failure keep their
                // new values and the rest stay Unknown.
                var json = File.ReadAllText(manifestPath);
                var backupInfo = JsonSerializer.Deserialize<BackupInfo>(json, JsonDefaults.ReadOptions);

                if (backupInfo != null)
                {
                    // The stored timestamp is converted to local time and shown as year-month-day
                    // with 24-hour time.
                    BackupDate = backupInfo.Timestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
                    // A manifest without patch configuration shows Unknown for the version.
                    PatchVersion = backupInfo.PatchConfiguration?.TargetProducts.ProductVersion ?? "Unknown";
                    
                    // Count actual modules (exclude suite placeholder)
                    if (backupInfo.PreviousModuleVersions != null)
                    {
                        // Example: keys __SUITE__, A and B show "A, B", only __SUITE__ shows "No
                        // modules", and a missing dictionary leaves "Unknown".
                        var moduleList = backupInfo.PreviousModuleVersions
                            .Where(kv => kv.Key != "__SUITE__")
                            .Select(kv => kv.Key)
                            .ToList();

                        ModulesInfo = moduleList.Count > 0
                            ? string.Join(", ", moduleList)
                            : "No modules";
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Log error but don't fail
            Console.WriteLine($"Error loading backup info: {ex.Message}");
            Console.WriteLine($"Stack trace: {ex.StackTrace}");
        }
    }

    private void OnContinue()
    {
        // Validation receives the directory currently held, including one chosen through Browse.
        _mainWindow.NavigateToValidation(_backupDirectory);
    }

    /// <summary>
    /// Runs as async void from the command, so the command returns at the first await while the
    /// picker stays open without blocking the UI.
    /// </summary>
    private async void OnBrowse()
    {
        try
        {
            var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            if (window != null)
            {
                // The picker is owned by the desktop main window and allows a single folder;
                // without a desktop main window nothing happens.
                var folders = await window.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
                {
                    Title = "Select Backup Directory",
                    AllowMultiple = false
                });
                
                if (folders.Count > 0)
                {
                    // Only the first selected folder is used, taken as a local file system path.
                    var selectedPath = folders[0].Path.LocalPath;
                    if (selectedPath != null)
                    {
                        BackupDirectory = selectedPath;
                        // Reloading clears the summary and fills it again from the new folder's
                        // manifest.
                        LoadBackupInfo();
                    }
                }
            }
        }
        catch (Exception)
        {
        }
    }

    private void OnCancel()
    {
        // Quits the process immediately with exit code 0.
        Environment.Exit(0);
    }
}
