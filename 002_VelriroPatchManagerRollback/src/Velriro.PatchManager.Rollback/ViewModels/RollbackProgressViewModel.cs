/*
 * Runs a rollback as soon as the view model is built and reports its progress. The constructor
 * seeds one pending row per selected module and starts ExecuteRollbackAsync on a thread-pool task.
 * That method optionally rewrites a Tool Suite version value under HKEY_LOCAL_MACHINE, then hands
 * the modules to TransactionalRollbackEngine. A progress callback turns the engine's stage and
 * message text into screen status. Afterwards it maps each module result to its row, computes the
 * overall outcome, marks the screen complete and, after a short pause, navigates to the results
 * screen. Every change to bound properties is marshalled to the Avalonia UI thread, because the
 * work itself runs off it.
 */
using Avalonia.Threading;
using Velriro.PatchManager.Rollback.Core;
using Velriro.PatchManager.Rollback.Models;
using Velriro.PatchManager.Rollback.Services;
using Velriro.PatchManager.Shared.Models;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Reactive;

namespace Velriro.PatchManager.Rollback.ViewModels;

/// <summary>
/// ViewModel for Rollback Progress screen
/// </summary>
public class RollbackProgressViewModel : ViewModelBase
{
    /// <summary>
    /// Used only at the end, to navigate to the results screen with the finished result.
    /// </summary>
    private readonly MainWindowViewModel _mainWindow;
    /// <summary>
    /// Supplies BackupInfo, which provides the backup id and timestamp for logging, the saved suite
    /// version under the "__SUITE__" key, the suite registry location, and the input handed to the
    /// rollback engine.
    /// </summary>
    private readonly ValidationResult _validationResult;
    /// <summary>
    /// The order of these names fixes the order of the rows. It also sets which name wins when a
    /// progress message contains more than one of them.
    /// </summary>
    private readonly List<string> _selectedModules;
    private string _currentStatus = "Initializing rollback...";
    private int _progressPercentage = 0;
    private bool _isComplete = false;
    /// <summary>
    /// Stays null until the UI thread stores the finished result, just before navigation reads it.
    /// </summary>
    private RollbackOperationResult? _rollbackResult;

    public string CurrentStatus
    {
        get => _currentStatus;
        set => this.RaiseAndSetIfChanged(ref _currentStatus, value);
    }

    public int ProgressPercentage
    {
        get => _progressPercentage;
        set => this.RaiseAndSetIfChanged(ref _progressPercentage, value);
    }

    public bool IsComplete
    {
        get => _isComplete;
        set
        {
            // PageTitle and PageSubtitle are computed from IsComplete, so their change
            // notifications are raised by hand. They are raised even when the value did not
            // change.
            this.RaiseAndSetIfChanged(ref _isComplete, value);
            this.RaisePropertyChanged(nameof(PageTitle));
            this.RaisePropertyChanged(nameof(PageSubtitle));
        }
    }

    public string PageTitle => IsComplete ? "Rollback Complete" : "Rollback in Progress";
    
    public string PageSubtitle => IsComplete 
        ? "The rollback operation has finished. Loading results..."
        : "Please wait while the rollback operation is in progress. Do not close this window.";

    /// <summary>
    /// Rows are later found by ModuleName with FirstOrDefault, so if a name is duplicated, only its
    /// first row is ever updated.
    /// </summary>
    public ObservableCollection<ModuleProgressItem> ModuleProgress { get; }

    /// <summary>
    /// Building the object is the only trigger for the rollback. The task is not awaited, so the
    /// caller returns at once and all outcomes surface through the bound properties and the final
    /// navigation.
    /// </summary>
    public RollbackProgressViewModel(
        MainWindowViewModel mainWindow,
        ValidationResult validationResult,
        List<string> selectedModules)
    {
        _mainWindow = mainWindow;
        _validationResult = validationResult;
        _selectedModules = selectedModules;
        ModuleProgress = new ObservableCollection<ModuleProgressItem>();

        // Initialize module progress
        foreach (var module in selectedModules)
        {
            // Each row starts as "Pending" with the hourglass icon, the same values
            // ModuleProgressItem uses as its field defaults.
            ModuleProgress.Add(new ModuleProgressItem
            {
                ModuleName = module,
                Status = "Pending",
                StatusIcon = "⏳"
            });
        }

        // Start rollback execution
        _ = Task.Run(async () => await ExecuteRollbackAsync());
    }

    /// <summary>
    /// Runs entirely off the UI thread. Step order: suite version restore, then the transactional
    /// module rollback, then per-module row updates, then the summary, completion and navigation.
    /// Any exception outside the suite step's own catch falls to the outer catch, which still
    /// completes the screen and navigates.
    /// </summary>
    private async Task ExecuteRollbackAsync()
    {
        // Filled by TryGetValue only when the backup holds a "__SUITE__" entry.
        string? prevSuiteVersion = null;
        // Set only after the suite write is verified, so RevertSuiteVersion does nothing unless
        // this run actually changed the registry value.
        string? patchedSuiteVersion = null;
        var result = new RollbackOperationResult
        {
            StartTime = DateTime.UtcNow
        };

        try
        {
            // Reconfigure logging to use rollback-specific log file
            if (_validationResult.BackupInfo != null)
            {
                // Skipped when BackupInfo is null; the loggers below are created after this call.
                Program.ReconfigureLoggingForRollback(_validationResult.BackupInfo.BackupId, _validationResult.BackupInfo.Timestamp);
            }

            // Create required components
            using var loggerFactory = Microsoft.Extensions.Logging.LoggerFactory.Create(builder => builder.AddSerilog());
            // The factory is disposed when the try block ends. The loggers it creates forward to
            // Serilog through AddSerilog.
            var snapshotLogger = loggerFactory.CreateLogger<SnapshotManager>();
            var snapshotManager = new SnapshotManager(snapshotLogger);
            
            // IMPORTANT: Use UI-enabled service dialog for rollback so users can handle service issues
            var serviceDialogLogger = loggerFactory.CreateLogger<ServiceOperationDialogService>();
            // Given to the engine so that service stop and restart problems can be handled through
            // the dialog that ServiceOperationDialogViewModel backs.
            var serviceDialogService = new ServiceOperationDialogService(serviceDialogLogger);
            
            var rollbackLogger = loggerFactory.CreateLogger<TransactionalRollbackEngine>();
            // The engine shares the snapshot manager and the service dialog service built just
            // above.
            var transactionalEngine = new TransactionalRollbackEngine(rollbackLogger, snapshotManager, serviceDialogService);

            // Check if we should restore Tool Suite version
            if (_validationResult.BackupInfo?.PreviousModuleVersions?.TryGetValue("__SUITE__", out prevSuiteVersion) == true)
            {
                // Marked as attempted as soon as a saved entry exists, even when no registry
                // configuration is present and nothing is written below.
                result.SuiteVersionAttempted = true;
                try
                {
                    // InvokeAsync is needed because this code runs on the thread pool, not on the
                    // UI thread.
                    await Dispatcher.UIThread.InvokeAsync(() => CurrentStatus = "Restoring Tool Suite version...");
                    
                    // Without a SuiteRegistryConfig, the suite step ends here and
                    // SuiteVersionRestored keeps its default.
                    var suiteConfig = _validationResult.BackupInfo.PatchConfiguration?.TargetProducts.SuiteRegistryConfig;
                    if (suiteConfig != null)
                    {
                        // Read current version BEFORE attempting to set the new value
                        string? currentVersion = null;
                        // The read uses a read-only key. A missing key or value leaves
                        // currentVersion null instead of failing.
                        try
                        {
                            using var readKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(suiteConfig.RegistryPath);
                            // A read failure is only logged, and currentVersion stays null for the
                            // comparison.
                            currentVersion = readKey?.GetValue(suiteConfig.KeyName)?.ToString();
                        }
                        catch (Exception ex)
                        {
                            Serilog.Log.Warning(ex, "Failed to read current suite version from registry");
                        }

                        Serilog.Log.Information("Suite Version Rollback - Current: {Current}, Previous: {Previous}", 
                            currentVersion ?? "N/A", prevSuiteVersion);

                        // Check if versions are the same - no need to update if already at target version
                        if (currentVersion == prevSuiteVersion)
                        {
                            // The comparison is an ordinal string equality. A null current value
                            // matches only a null saved entry, and a match skips the write without
                            // counting as a failure.
                            var skipMessage = $"Suite version rollback skipped - current version ({currentVersion}) matches previous version ({prevSuiteVersion}). " +
                                            "The patch may not have changed the suite version, or the backup captured the wrong version.";
                            Serilog.Log.Warning(skipMessage);
                            
                            // Mark as skipped rather than failed
                            result.SuiteVersionRestored = false;
                            result.SuiteVersionWarning = $"Suite version unchanged: {currentVersion} (backup version matched current version)";
                        }
                        else
                        {
                            // Versions differ - attempt to restore to previous version
                            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(suiteConfig.RegistryPath, true);
                            // OpenSubKey with writable true returns null when the key path does
                            // not exist, which is handled in the else branch below.
                            if (key != null)
                            {
                                // RegistryKey.SetValue throws on a null value, so a null saved
                                // version lands in the catch below.
                                key.SetValue(suiteConfig.KeyName, prevSuiteVersion, Microsoft.Win32.RegistryValueKind.String);

                                // Verify the value was actually written
                                var verifyValue = key.GetValue(suiteConfig.KeyName)?.ToString();
                                // Re-reading the value confirms that the write took effect before
                                // it is counted as restored.
                                if (verifyValue == prevSuiteVersion)
                                {
                                    result.SuiteVersionRestored = true;
                                    // Keeps the value that was present before the rollback, so it
                                    // can be written back if the module rollback fails.
                                    patchedSuiteVersion = currentVersion;
                                    Serilog.Log.Information("✓ Successfully restored Tool Suite version from {Current} to {Previous}", 
                                        currentVersion, prevSuiteVersion);
                                }
                                else
                                {
                                    result.SuiteVersionRestored = false;
                                    result.SuiteVersionWarning = $"Suite version verification failed. Expected: {prevSuiteVersion}, Got: {verifyValue}";
                                    Serilog.Log.Warning("Suite version verification failed after update. Expected: {Expected}, Got: {Actual}", 
                                        prevSuiteVersion, verifyValue);
                                }
                            }
                            else
                            {
                                result.SuiteVersionRestored = false;
                                result.SuiteVersionWarning = $"Failed to open registry key: {suiteConfig.RegistryPath}";
                                Serilog.Log.Warning("Failed to open registry key for suite version update: {Path}", suiteConfig.RegistryPath);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A suite failure never stops the module rollback; it is only recorded as a
                    // warning on the result.
                    Serilog.Log.Error(ex, "Failed to restore Tool Suite version");
                    result.SuiteVersionRestored = false;
                    result.SuiteVersionWarning = $"Error restoring suite version: {ex.Message}";
                }
            }
            
            // Progress tracking - update current status during operations
            var progressReporter = new Progress<(string Stage, string Message, int Percentage)>(report =>
            {
                // Progress<T> is created here on a thread-pool thread with no synchronization
                // context, so this handler also runs off the UI thread. Each UI change is
                // therefore posted, and the posts are not awaited.
                Dispatcher.UIThread.Post(() =>
                {
                    CurrentStatus = $"{report.Stage}: {report.Message}";
                    // Capped so the bar only reaches 100 in the completion block; for example, a
                    // report of 100 shows as 99.
                    ProgressPercentage = Math.Min(report.Percentage, 99); // Max 99% until completion
                });
                
                // Update module-level status based on what's happening
                if (report.Message.Contains("for") && report.Message.Contains("("))
                {
                    // Extract module name from message
                    var moduleName = _selectedModules.FirstOrDefault(m => report.Message.Contains(m));
                    // The first selected name that is a substring of the message wins. With
                    // modules "Core" then "CoreExt", a message about CoreExt updates the Core row.
                    // A message that has both "for" and "(" but matches no module gets only the
                    // top-level status and skips the general branch below.
                    if (moduleName != null)
                    {
                        // The row is looked up off the UI thread; only the status change itself is
                        // posted.
                        var moduleItem = ModuleProgress.FirstOrDefault(m => m.ModuleName == moduleName);
                        if (moduleItem != null)
                        {
                            // Map rollback status messages to user-friendly text
                            Dispatcher.UIThread.Post(() => {
                                // During revert, use revert-specific messages
                                if (report.Stage == "Undoing Changes")
                                {
                                    // During the "Undoing Changes" stage, the first matching
                                    // phrase picks the row text, and anything unmatched falls back
                                    // to "Undoing changes...".
                                    if (report.Message.Contains("Stopping services before revert"))
                                        moduleItem.Status = "Stopping services...";
                                    else if (report.Message.Contains("Stopping processes before revert"))
                                        moduleItem.Status = "Stopping processes...";
                                    else if (report.Message.Contains("Reverting"))
                                        moduleItem.Status = "Reverting files...";
                                    else if (report.Message.Contains("Restarting service"))
                                        moduleItem.Status = "Restarting services...";
                                    else
                                        moduleItem.Status = "Undoing changes...";
                                }
                                else
                                {
                                    // Other stages show the stage name with an ellipsis; for
                                    // example, stage "Restoring" becomes "Restoring...".
                                    moduleItem.Status = $"{report.Stage}...";
                                }
                                moduleItem.StatusIcon = "⏳";
                            });
                            return;
                        }
                    }
                }
                // For general revert messages, update every module that has not finished yet
                else if (report.Stage == "Undoing Changes")
                {
                    // Use generic revert message based on current stage
                    string revertStatus;
                    // Reached only for "Undoing Changes" messages that lack "for" or "(". The
                    // phrase checks here are broader than in the per-module branch, and "Starting"
                    // also maps to restarting.
                    if (report.Message.Contains("Stopping services"))
                        revertStatus = "Stopping services...";
                    else if (report.Message.Contains("Stopping processes"))
                        revertStatus = "Stopping processes...";
                    else if (report.Message.Contains("Reverting"))
                        revertStatus = "Reverting files...";
                    else if (report.Message.Contains("Restarting") || report.Message.Contains("Starting"))
                        revertStatus = "Restarting services...";
                    else
                        revertStatus = "Undoing changes...";
                    
                    // One post is queued per row. The closure captures each row separately, so
                    // every post updates its own row.
                    foreach (var moduleItem in ModuleProgress)
                    {
                        Dispatcher.UIThread.Post(() => {
                            // Rows whose text already begins with one of these result marks keep
                            // it.
                            if (!moduleItem.Status.StartsWith("✓") && 
                                !moduleItem.Status.StartsWith("✗") && 
                                !moduleItem.Status.StartsWith("↶"))
                            {
                                moduleItem.Status = revertStatus;
                                moduleItem.StatusIcon = "⏳";
                            }
                        });
                    }
                }
            });

            // The engine receives the backup, the module list and the progress reporter, and
            // returns overall success, per-module results and whether changes were reverted.
            var (success, moduleResults, wasReverted) = await transactionalEngine.RollbackModulesTransactionalAsync(
                _validationResult.BackupInfo!,
                _selectedModules,
                progressReporter
            );

            // Add module results
            result.ModuleResults.AddRange(moduleResults);
            // WasReverted feeds the summary flags and final status text below.
            result.WasReverted = wasReverted;

            // The modules stayed at, or went back to, the patched version: so does the Tool Suite
            if (!success)
            {
                // A failed module rollback puts the suite value back to what it was before this
                // run, so the suite version matches the modules.
                RevertSuiteVersion(result, patchedSuiteVersion);
            }

            // Update UI for each module result
            foreach (var moduleResult in moduleResults)
            {
                // Results whose module name has no row are ignored.
                var moduleItem = ModuleProgress.FirstOrDefault(m => m.ModuleName == moduleResult.ModuleName);
                if (moduleItem != null)
                {
                    // Each update is awaited, so rows change one at a time in result order.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        // The checks run in a fixed order: reverted, then aborted, then
                        // successful, and anything else counts as failed. A reverted module never
                        // shows as successful even if other flags are set.
                        if (moduleResult.WasReverted)
                        {
                            // Rollback was undone and the module returned to its patched state
                            if (moduleResult.FilesFailedToRevert > 0)
                            {
                                // Partial revert - threat gap exists
                                moduleItem.Status = $"⚠ CRITICAL: Revert incomplete ({moduleResult.FilesReverted} reverted, {moduleResult.FilesFailedToRevert} failed)";
                                // Any file that failed to revert marks the row critical, even if
                                // other files were reverted.
                                moduleItem.StatusIcon = "⚠";
                                moduleItem.IsSuccess = false;
                            }
                            else
                            {
                                moduleItem.Status = $"↶ Reverted to {moduleResult.PatchedVersion} ({moduleResult.FilesReverted} files restored from snapshot)";
                                moduleItem.StatusIcon = "↶";
                                moduleItem.IsSuccess = false; // Not successful rollback, but succeeded in reverting
                            }
                        }
                        else if (moduleResult.WasAborted)
                        {
                            // Module was aborted without changes
                            moduleItem.Status = "✗ Aborted - " + moduleResult.ErrorMessage;
                            // An aborted module shows the engine's error message after the aborted
                            // prefix.
                            moduleItem.StatusIcon = "✗";
                            moduleItem.IsSuccess = false;
                        }
                        else if (moduleResult.IsSuccessful)
                        {
                            // Module rollback succeeded
                            // Check if there are service start failures even though overall module succeeded
                            if (moduleResult.ServicesFailedToStart.Count > 0)
                            {
                                // For example, 12 files and 2 failed services show as "⚠ Completed
                                // (12 files, 2 service(s) need manual start)". The row still
                                // counts as a success.
                                moduleItem.Status = $"⚠ Completed ({moduleResult.FilesRestored} files, {moduleResult.ServicesFailedToStart.Count} service(s) need manual start)";
                                moduleItem.StatusIcon = "⚠"; // Warning instead of success checkmark
                                moduleItem.IsSuccess = true; // Still count files as restored
                            }
                            else
                            {
                                moduleItem.Status = $"✓ Completed ({moduleResult.FilesRestored} files)";
                                moduleItem.StatusIcon = "✓";
                                moduleItem.IsSuccess = true;
                            }
                        }
                        else
                        {
                            // Module rollback failed
                            moduleItem.Status = "✗ Failed - " + moduleResult.ErrorMessage;
                            moduleItem.StatusIcon = "✗";
                            moduleItem.IsSuccess = false;
                        }
                    });
                }
            }

            // EndTime is set only after the engine returned and every row was updated.
            result.EndTime = DateTime.UtcNow;
            // Successful = all modules successful AND we did NOT revert
            result.IsFullySuccessful = success && !wasReverted && result.ModuleResults.All(m => m.IsSuccessful);
            // Also true whenever the run is fully successful and has at least one result. It is
            // false for an empty result list.
            result.IsPartiallySuccessful = !wasReverted && result.ModuleResults.Any(m => m.IsSuccessful);

            // Store result and mark complete BEFORE setting progress to 100
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Stored on the UI thread before IsComplete flips, so the navigation below always
                // sees the finished result.
                _rollbackResult = result;
                IsComplete = true;

                // Enhanced status message based on outcome
                if (wasReverted)
                {
                    // Rollback failed and was reverted
                    var hasFailedReverts = result.ModuleResults.Any(m => m.FilesFailedToRevert > 0);
                    // Any module with a file that failed to revert outweighs the plain reverted
                    // message.
                    if (hasFailedReverts)
                    {
                        CurrentStatus = "⚠ CRITICAL: Rollback failed and revert incomplete - System may be in an inconsistent state";
                    }
                    else
                    {
                        // The version comes from the first module result only; "previous" is shown
                        // when there are no results or that version is null.
                        var patchedVersion = result.ModuleResults.FirstOrDefault()?.PatchedVersion ?? "previous";
                        CurrentStatus = $"↶ Rollback failed - System reverted to version {patchedVersion}";
                    }
                }
                else if (result.IsFullySuccessful)
                {
                    CurrentStatus = "✓ Rollback completed successfully!";
                }
                else
                {
                    CurrentStatus = "⚠ Rollback completed with warnings";
                }

                // Set last, after the status text, so 100 appears only once the final message is
                // in place.
                ProgressPercentage = 100;
            });

            // Brief delay to show 100% completion, then auto-navigate to results
            // Auto-navigation for both success and failure - failures DO auto-revert
            Serilog.Log.Information("Rollback completed, preparing to auto-navigate to Results screen");
            // Pauses for 800 milliseconds on this background task, so the UI stays responsive
            // while the finished state is shown.
            await Task.Delay(800); // Brief delay to let user see 100% completion
            
            Serilog.Log.Information("Auto-navigating to Results screen after rollback completion");
            try
            {
                await Dispatcher.UIThread.InvokeAsync(() => 
                {
                    Serilog.Log.Information("Executing navigation on UI thread - calling NavigateToResults");
                    // If navigation throws, the error is only logged and this screen stays up in
                    // its completed state.
                    _mainWindow.NavigateToResults(_rollbackResult);
                    Serilog.Log.Information("NavigateToResults call completed");
                });
            }
            catch (Exception navEx)
            {
                Serilog.Log.Error(navEx, "Failed to auto-navigate to Results screen");
            }
        }
        catch (Exception ex)
        {
            // Reached for exceptions from logging setup, the engine or the UI updates. Suite step
            // errors are caught earlier.
            Serilog.Log.Error(ex, "Rollback execution failed");
            // Results are empty when the engine itself threw, so the suite value is put back. If
            // any module had already succeeded, the restored suite value is kept.
            if (!result.ModuleResults.Any(m => m.IsSuccessful))
            {
                RevertSuiteVersion(result, patchedSuiteVersion);
            }

            // The success flags are not computed on this path.
            result.EndTime = DateTime.UtcNow;

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _rollbackResult = result;
                CurrentStatus = "✗ Rollback failed: " + ex.Message;
                // As on the success path, completion is set before the bar reaches 100.
                IsComplete = true;
                ProgressPercentage = 100;
            });

            // Also auto-navigate to results on error - failures auto-revert
            Serilog.Log.Information("Rollback failed, preparing to auto-navigate to Results screen");
            // Same 800 millisecond pause as the success path, so the error text is visible before
            // navigation.
            await Task.Delay(800); // Brief delay to let user see error status
            
            Serilog.Log.Information("Auto-navigating to Results screen after rollback failure");
            try
            {
                await Dispatcher.UIThread.InvokeAsync(() => 
                {
                    Serilog.Log.Information("Executing navigation on UI thread - calling NavigateToResults");
                    // Navigation happens on error too, passing the partial result with its EndTime
                    // set.
                    _mainWindow.NavigateToResults(_rollbackResult);
                    Serilog.Log.Information("NavigateToResults call completed");
                });
            }
            catch (Exception navEx)
            {
                Serilog.Log.Error(navEx, "Failed to auto-navigate to Results screen after error");
            }
        }
    }

    /// <summary>
    /// Puts the Tool Suite version back to the patched version read before the rollback restored it
    /// </summary>
    private void RevertSuiteVersion(RollbackOperationResult result, string? patchedSuiteVersion)
    {
        // Returns without any change when no verified suite write happened in this run or no
        // registry configuration exists.
        var suiteConfig = _validationResult.BackupInfo?.PatchConfiguration?.TargetProducts.SuiteRegistryConfig;
        if (patchedSuiteVersion == null || suiteConfig == null)
        {
            return;
        }

        try
        {
            // Uses a writable key, and a missing key is skipped silently.
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(suiteConfig.RegistryPath, true);
            if (key != null)
            {
                key.SetValue(suiteConfig.KeyName, patchedSuiteVersion, Microsoft.Win32.RegistryValueKind.String);
                // The result then reports the suite as not restored; any earlier
                // SuiteVersionWarning is left unchanged.
                result.SuiteVersionRestored = false;
                Serilog.Log.Information("Tool Suite version put back to {Patched}", patchedSuiteVersion);
            }
        }
        catch (Exception ex)
        {
            // A failure here is only logged, and the result is not changed.
            Serilog.Log.Error(ex, "Failed to put the Tool Suite version back to {Patched}", patchedSuiteVersion);
        }
    }
}

/// <summary>
/// Represents progress for a single module
/// </summary>
public class ModuleProgressItem : ReactiveObject
{
    /// <summary>
    /// The field defaults match the pending text and icon the progress view model assigns when it
    /// creates each row.
    /// </summary>
    private string _status = "Pending";
    private string _statusIcon = "⏳";
    private bool _isSuccess;

    /// <summary>
    /// Must be set in the object initializer; it is the key used to match progress messages and
    /// module results to this row.
    /// </summary>
    public required string ModuleName { get; set; }

    public string Status
    {
        get => _status;
        set => this.RaiseAndSetIfChanged(ref _status, value);
    }

    public string StatusIcon
    {
        get => _statusIcon;
        set => this.RaiseAndSetIfChanged(ref _statusIcon, value);
    }

    public bool IsSuccess
    {
        get => _isSuccess;
        set => this.RaiseAndSetIfChanged(ref _isSuccess, value);
    }
}
