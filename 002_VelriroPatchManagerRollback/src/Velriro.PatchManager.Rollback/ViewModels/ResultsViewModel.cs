/*
 * Presents the outcome of a rollback run. The result's overall flags become display states and a
 * title, with a revert overriding any success state. Each module result is copied into a flat
 * ModuleResultItem for binding. Commands close the app, open the log folder, open the transaction
 * log, or copy the log folder path. The log folder sits under the common application data folder;
 * the transaction log is found by scanning backup folders, newest first. Exceptions in these
 * commands are swallowed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using ReactiveUI;
using Velriro.PatchManager.Rollback.Models;
using System.Reactive;

namespace Velriro.PatchManager.Rollback.ViewModels
{
    public class ResultsViewModel : ViewModelBase
    {
        private readonly MainWindowViewModel _mainWindow;
        private readonly RollbackOperationResult _result;

        public string Summary => _result.GetSummary();
        /// <summary>
        /// One decimal place; 12.345 seconds shows as "Duration: 12.3 seconds".
        /// </summary>
        public string DurationText => $"Duration: {_result.Duration.TotalSeconds:F1} seconds";
        
        // Computed outcome properties
        public bool IsFullySuccessful => _result.IsFullySuccessful && !_result.WasReverted;
        /// <summary>
        /// Partial success counts only when the run is neither fully successful nor reverted,
        /// keeping it distinct from IsFullySuccessful.
        /// </summary>
        public bool IsPartiallySuccessful => _result.IsPartiallySuccessful && !_result.IsFullySuccessful && !_result.WasReverted;
        /// <summary>
        /// A reverted run always counts as failed, even if the result also reports success.
        /// </summary>
        public bool IsFailed => !_result.IsPartiallySuccessful || _result.WasReverted;
        public bool WasReverted => _result.WasReverted;
        /// <summary>
        /// True only for a reverted run in which at least one module failed to revert one or more
        /// files.
        /// </summary>
        public bool HasCriticalRevertErrors
        {
            get
            {
                if (_result.WasReverted)
                {
                    return _result.ModuleResults.Any(m => m.FilesFailedToRevert > 0);
                }
                return false;
            }
        }
        /// <summary>
        /// Precedence is critical revert errors, then a completed revert, then full success,
        /// partial success, and plain failure.
        /// </summary>
        public string ResultTitle
        {
            get
            {
                if (HasCriticalRevertErrors)
                {
                    return "Rollback Failed - Critical Errors";
                }
                if (WasReverted)
                {
                    return "Rollback Failed - System Reverted";
                }

                return IsFullySuccessful ? "Rollback Complete" :
                       IsPartiallySuccessful ? "Rollback Completed with Warnings" :
                       "Rollback Failed";
            }
        }
        
        // Suite version info
        public bool ShowSuiteVersionInfo => _result.SuiteVersionAttempted;
        public bool SuiteVersionRestored => _result.SuiteVersionRestored;
        /// <summary>
        /// The warning is shown only when the result carries non-empty text.
        /// </summary>
        public bool HasSuiteVersionWarning => !string.IsNullOrEmpty(_result.SuiteVersionWarning);
        public string SuiteVersionWarning => _result.SuiteVersionWarning ?? string.Empty;
        
        /// <summary>
        /// Machine-wide log folder; the same path that OnViewLogs opens and OnCopyLogPath copies.
        /// </summary>
        public string LogPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "VelriroPatchManager", "Logs");

        /// <summary>
        /// Rescans the disk on every read. It returns null when there are no module results, no
        /// Backups folder, or no Patch_* folder containing .rollback-transaction/transaction.log.
        /// </summary>
        public string? TransactionLogPath
        {
            get
            {
                // Try to find transaction log in backup directory
                // The backup directory is typically in the same folder as logs
                if (_result.ModuleResults.Count > 0)
                {
                    var backupBase = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        "VelriroPatchManager", "Backups");
                    
                    if (Directory.Exists(backupBase))
                    {
                        // Check backup directories, most recent first
                        var patches = Directory.GetDirectories(backupBase, "Patch_*")
                            .OrderByDescending(d => Directory.GetCreationTime(d));
                        
                        foreach (var patch in patches)
                        {
                            var transactionLog = Path.Combine(patch, ".rollback-transaction", "transaction.log");
                            if (File.Exists(transactionLog))
                            {
                                return transactionLog;
                            }
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Reading TransactionLogPath twice triggers two directory scans.
        /// </summary>
        public bool HasTransactionLog => !string.IsNullOrEmpty(TransactionLogPath) && File.Exists(TransactionLogPath);

        public ObservableCollection<ModuleResultItem> ModuleResults { get; }

        public ReactiveCommand<Unit, Unit> CloseCommand { get; }
        public ReactiveCommand<Unit, Unit> ViewLogsCommand { get; }
        public ReactiveCommand<Unit, Unit> ViewTransactionLogCommand { get; }
        public ReactiveCommand<Unit, Unit> CopyLogPathCommand { get; }

        public ResultsViewModel(MainWindowViewModel mainWindow, RollbackOperationResult result)
        {
            _mainWindow = mainWindow;
            _result = result;

            // Null versions become "N/A" so the required string properties are always set.
            ModuleResults = new ObservableCollection<ModuleResultItem>();
            foreach (var moduleResult in result.ModuleResults)
            {
                ModuleResults.Add(new ModuleResultItem
                {
                    ModuleName = moduleResult.ModuleName,
                    Status = moduleResult.GetStatusMessage(),
                    FilesRestored = moduleResult.FilesRestored,
                    FilesFailed = moduleResult.FilesFailedToRestore,
                    FilesSkipped = moduleResult.FilesSkipped,
                    FilesDeleted = moduleResult.FilesDeleted,
                    FilesProcessed = moduleResult.FilesProcessed,
                    FilesReverted = moduleResult.FilesReverted,
                    FilesFailedToRevert = moduleResult.FilesFailedToRevert,
                    WasReverted = moduleResult.WasReverted,
                    WasAborted = moduleResult.WasAborted,
                    VersionRestored = moduleResult.VersionRestored,
                    PreviousVersion = moduleResult.PreviousVersion ?? "N/A",
                    PatchedVersion = moduleResult.PatchedVersion ?? "N/A",
                    IsSuccessful = moduleResult.IsSuccessful,
                    Warnings = moduleResult.Warnings,
                    ServicesFailedToStart = moduleResult.ServicesFailedToStart
                });
            }

            CloseCommand = ReactiveCommand.Create(OnClose);
            ViewLogsCommand = ReactiveCommand.Create(OnViewLogs);
            ViewTransactionLogCommand = ReactiveCommand.Create(OnViewTransactionLog);
            CopyLogPathCommand = ReactiveCommand.Create(OnCopyLogPath);
        }

        /// <summary>
        /// The main window's Close forwards here while the results view is current.
        /// </summary>
        private void OnClose()
        {
            // Exit with code 0 for full success, 1 otherwise
            Environment.Exit(_result.IsFullySuccessful ? 0 : 1);
        }

        /// <summary>
        /// Opens Explorer on the log folder only when that folder exists; otherwise nothing
        /// happens.
        /// </summary>
        private void OnViewLogs()
        {
            try
            {
                var logDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "VelriroPatchManager",
                    "Logs");

                if (Directory.Exists(logDirectory))
                {
                    Process.Start("explorer.exe", logDirectory);
                }
            }
            catch
            {
                // Ignore errors
            }
        }

        /// <summary>
        /// With UseShellExecute, the operating system's file association picks the program that
        /// opens the log.
        /// </summary>
        private void OnViewTransactionLog()
        {
            try
            {
                if (!string.IsNullOrEmpty(TransactionLogPath) && File.Exists(TransactionLogPath))
                {
                    // Open transaction log in default text editor
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = TransactionLogPath,
                        UseShellExecute = true
                    });
                }
            }
            catch
            {
                // Ignore errors
            }
        }

        /// <summary>
        /// Being async void, any exception would escape to the caller's context, which is why the
        /// whole body sits in the try. Nothing is copied when there is no classic desktop lifetime,
        /// main window or clipboard.
        /// </summary>
        private async void OnCopyLogPath()
        {
            try
            {
                var desktop = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
                var clipboard = TopLevel.GetTopLevel(desktop?.MainWindow)?.Clipboard;
                if (clipboard != null)
                {
                    await clipboard.SetTextAsync(LogPath);
                }
            }
            catch
            {
                // Ignore errors
            }
        }
    }

    /// <summary>
    /// Plain snapshot of one module's outcome, with no change notifications; values are fixed when
    /// the results view is built.
    /// </summary>
    public class ModuleResultItem
    {
        public required string ModuleName { get; set; }
        public required string Status { get; set; }
        public int FilesRestored { get; set; }
        public int FilesFailed { get; set; }
        public int FilesSkipped { get; set; }
        public int FilesDeleted { get; set; }
        public int FilesProcessed { get; set; }
        public int FilesReverted { get; set; }
        public int FilesFailedToRevert { get; set; }
        public bool WasReverted { get; set; }
        public bool WasAborted { get; set; }
        public bool VersionRestored { get; set; }
        public required string PreviousVersion { get; set; }
        public required string PatchedVersion { get; set; }
        public bool IsSuccessful { get; set; }
        public List<string> Warnings { get; set; } = new();
        public List<string> ServicesFailedToStart { get; set; } = new();
        
        // Display properties for XAML
        public string FileStatsText
        {
            get
            {
                // A reverted module with 5 reverted and 1 failure reads "5 files reverted from
                // snapshot, 1 failed to revert".
                if (WasReverted)
                {
                    // Revert mode: show revert statistics
                    return $"{FilesReverted} files reverted from snapshot, {FilesFailedToRevert} failed to revert";
                }
                
                // Normal restoration mode
                return $"{FilesProcessed} files processed, {FilesSkipped} skipped, {FilesFailed} failed";
            }
        }
        
        /// <summary>
        /// After a revert the files are back at the snapshot, so the patched version is shown as
        /// current; otherwise the restored previous version is shown.
        /// </summary>
        public string VersionLabel => WasReverted ? "Current Version" : "Restored Version";
        public string VersionValue => WasReverted ? PatchedVersion : PreviousVersion;
        
        public string StatusLabel => WasReverted ? "System Status" : "Version Restored";
        public string StatusValue
        {
            get
            {
                if (WasReverted)
                {
                    // A revert with any failed file reports a partial revert rather than a full
                    // one.
                    return FilesFailedToRevert > 0 ? "⚠ Partially Reverted" : "↶ Reverted";
                }
                return VersionRestored ? "✓" : "✗";
            }
        }
    }
}
