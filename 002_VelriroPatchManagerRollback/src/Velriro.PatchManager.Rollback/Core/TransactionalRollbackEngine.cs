using Velriro.PatchManager.Shared.Models;
using Velriro.PatchManager.Shared.Services;
using Velriro.PatchManager.Rollback.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System.IO;
using System.ServiceProcess;
using System.Diagnostics;

namespace Velriro.PatchManager.Rollback.Core;

/// <summary>
/// Orchestrates transactional multi-module rollback operations.
/// Implements atomic all-or-nothing guarantee: ALL modules succeed OR ALL revert.
/// </summary>
public sealed class TransactionalRollbackEngine
{
    private readonly ILogger<TransactionalRollbackEngine> _logger;
    private readonly SnapshotManager _snapshotManager;
    private readonly IServiceOperationDialogService? _dialogService;
    private readonly bool _isSilentMode;
    /// <summary>
    /// This is replaced at the start of every transaction and read by the phase helpers, so one
    /// instance may run only one transaction at a time.
    /// </summary>
    private SnapshotManifest? _snapshotManifest;

    // Constants for service stopping retry logic
    private const int SERVICE_AUTOMATIC_RETRIES = 3;
    // Manual retries: GUI mode = 3, Silent mode = 1 (fail immediately)
    private const int SERVICE_MANUAL_RETRIES = 3; // Used for GUI mode only
    /// <summary>
    /// In seconds. It is used both as the pause between automatic retries and as the settle time
    /// after each service stop or start and after process kills.
    /// </summary>
    private const int RETRY_DELAY_SECONDS = 10;

    /// <summary>
    /// Initializes a new instance of the TransactionalRollbackEngine class.
    /// </summary>
    /// <param name="logger">Logger for diagnostic messages</param>
    /// <param name="snapshotManager">Snapshot manager for creating and restoring snapshots</param>
    /// <param name="dialogService">Optional dialog service for interactive error handling. If null, operates in silent mode.</param>
    public TransactionalRollbackEngine(ILogger<TransactionalRollbackEngine> logger, SnapshotManager snapshotManager, IServiceOperationDialogService? dialogService = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _snapshotManager = snapshotManager ?? throw new ArgumentNullException(nameof(snapshotManager));
        _dialogService = dialogService;
        // Silent mode depends only on the absence of a dialog service. It cuts the retrying start
        // and stop methods to a single round.
        _isSilentMode = dialogService == null;
        _logger.LogInformation("TransactionalRollbackEngine initialized. Silent mode: {IsSilentMode}, Dialog service available: {HasDialog}", _isSilentMode, _dialogService != null);
    }

    /// <summary>
    /// Executes transactional multi-module rollback with atomic all-or-nothing guarantee.
    /// Either ALL modules roll back successfully OR ALL modules revert to patched state.
    /// </summary>
    /// <param name="backup">Backup information containing module patch data</param>
    /// <param name="moduleNames">Names of modules to roll back</param>
    /// <param name="progress">Progress reporter for UI updates</param>
    /// <returns>Tuple containing: success status, list of per-module results, whether revert was performed</returns>
    public async Task<(bool Success, List<ModuleRollbackResult> Results, bool WasReverted)> RollbackModulesTransactionalAsync(
        BackupInfo backup,
        List<string> moduleNames,
        IProgress<(string Phase, string Status, int Percentage)>? progress = null)
    {
        // There is one result per entry in moduleNames, in the same order. That order drives every
        // phase, and revert and restart walk it backwards. An empty list makes every phase a
        // no-op, and the method reports success.
        var results = new List<ModuleRollbackResult>();

        // Initialize results for each module
        foreach (var moduleName in moduleNames)
        {
            results.Add(new ModuleRollbackResult { ModuleName = moduleName });
        }

        // Create transaction manifest
        var transactionId = Guid.NewGuid();
        // The folder name is fixed, so every transaction against the same backup uses the same
        // directory. That is why old snapshots are checked and cleaned first.
        var snapshotRootPath = Path.Combine(backup.BackupLocation, ".rollback-transaction");
        // Both versions come from the first dictionary entry in enumeration order, falling back to
        // "Unknown". With several modules only that one value is logged and stored in the
        // manifest.
        var currentVersion = backup.PatchConfiguration?.TargetProducts.Modules.Values.FirstOrDefault()?.ProductVersion ?? "Unknown";
        var previousVersion = backup.PreviousModuleVersions.Values.FirstOrDefault() ?? "Unknown";

        _logger.LogInformation("TRANSACTIONAL ROLLBACK STARTED");
        _logger.LogInformation("Transaction ID: {TransactionId}", transactionId);
        _logger.LogInformation("Rolling back FROM version: {FromVersion} TO version: {ToVersion}",
            currentVersion, previousVersion);
        _logger.LogInformation("Modules selected: {Modules}", string.Join(", ", moduleNames));
        
        _snapshotManifest = new SnapshotManifest
        {
            TransactionId = transactionId,
            TransactionStartTime = DateTime.Now,
            RollbackFromVersion = backup.PatchConfiguration?.TargetProducts.Modules.Values.FirstOrDefault()?.ProductVersion ?? "Unknown",
            RollbackToVersion = backup.PreviousModuleVersions.Values.FirstOrDefault() ?? "Unknown",
            SnapshotRootPath = snapshotRootPath,
            CurrentPhase = RollbackPhase.Prepare
        };

        // Check and clean up old snapshots before creating new one
        try
        {
            // A cleanup failure is logged and ignored; it never blocks the rollback.
            await _snapshotManager.CheckAndCleanOldSnapshotsAsync(backup.BackupLocation);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to check and clean old snapshots, continuing with rollback");
        }

        bool overallRevertTriggered = false;
        
        try
        {
            // PHASE 1: PREPARE - Stop services for all modules
            _logger.LogInformation("PHASE: PREPARE - Stopping services for {ModuleCount} modules", moduleNames.Count);
            _snapshotManifest.CurrentPhase = RollbackPhase.Prepare;
            progress?.Report((RollbackPhase.Prepare.GetDisplayName(), "Preparing rollback (stopping services)...", 5));

            // Services are stopped and processes killed before any snapshot is taken, so the
            // snapshot copies files that nothing holds open. A failure here leaves all files
            // untouched; only the services already stopped need restarting.
            var prepareResult = await PrepareAllModulesAsync(backup, moduleNames, results, progress);
            if (!prepareResult.Success)
            {
                _logger.LogError("PREPARE phase failed: {ErrorMessage}", prepareResult.ErrorMessage);
                
                // Restart services before abort
                await RestartAllStoppedServicesAsync(results, progress);

                // WasReverted is false because no file or registry value has changed at this
                // point.
                _logger.LogWarning("Transactional rollback ABORTED - system unchanged");
                return (false, results, false);
            }
            _logger.LogInformation("PHASE PREPARE completed successfully");

            // PHASE 1b: SNAPSHOT - Create safety snapshots for all modules
            _logger.LogInformation("PHASE: SNAPSHOT - Creating safety snapshots for {ModuleCount} modules", moduleNames.Count);
            _snapshotManifest.CurrentPhase = RollbackPhase.Snapshot;
            progress?.Report((RollbackPhase.Snapshot.GetDisplayName(), "Creating safety snapshots...", 20));

            // This is created before any module snapshot; CreateDirectory does nothing when the
            // directory already exists.
            Directory.CreateDirectory(snapshotRootPath);
            
            var snapshotResult = await CreateSnapshotsForAllModulesAsync(backup, moduleNames, results, progress);
            if (!snapshotResult.Success)
            {
                _logger.LogError("SNAPSHOT phase failed: {ErrorMessage}", snapshotResult.ErrorMessage);
                
                // Cleanup snapshot directory
                await _snapshotManager.CleanupSnapshotAsync(snapshotRootPath);
                
                // Restart services before abort
                await RestartAllStoppedServicesAsync(results, progress);

                _logger.LogWarning("Transactional rollback ABORTED - system unchanged");
                return (false, results, false);
            }
            _logger.LogInformation("PHASE SNAPSHOT completed successfully - {SnapshotSize} MB captured",
                _snapshotManifest.TotalSnapshotSize / (1024.0 * 1024.0));

            // The manifest is saved after every module snapshot exists and before any file is
            // touched. A persisted record of the snapshots therefore exists once EXECUTE begins.
            await _snapshotManager.SaveSnapshotManifestAsync(_snapshotManifest);

            // PHASE 2: EXECUTE - Perform rollback for all modules
            _logger.LogInformation("PHASE: EXECUTE - Restoring files and registry for {ModuleCount} modules", moduleNames.Count);
            _snapshotManifest.CurrentPhase = RollbackPhase.Execute;
            progress?.Report((RollbackPhase.Execute.GetDisplayName(), "Rolling back files...", 40));

            // EXECUTE does not stop at the first failing module. Every module is attempted, and
            // the revert below covers all modules, not only the one that failed.
            var executeResult = await ExecuteRollbackForAllModulesAsync(backup, moduleNames, results, progress);
            if (!executeResult.Success)
            {
                _logger.LogError("EXECUTE phase failed: {ErrorMessage}", executeResult.ErrorMessage);
                _logger.LogWarning("EXECUTE phase failed - triggering REVERT to restore patched state");
                overallRevertTriggered = true;

                // Revert restores patched files and versions and restarts services itself, so only
                // the snapshot directory is left to remove.
                await RevertAllModulesAsync(backup, results, progress);

                // Cleanup snapshot directory
                await _snapshotManager.CleanupSnapshotAsync(snapshotRootPath);

                _logger.LogWarning("Transactional rollback REVERTED - system restored to version {Version}",
                    _snapshotManifest.RollbackFromVersion);
                return (false, results, true);
            }
            _logger.LogInformation("PHASE EXECUTE completed successfully");

            // PHASE 3: COMMIT - Restart all services for all modules
            _logger.LogInformation("PHASE: COMMIT - Starting services for {ModuleCount} modules", moduleNames.Count);
            _snapshotManifest.CurrentPhase = RollbackPhase.Commit;
            progress?.Report((RollbackPhase.Commit.GetDisplayName(), "Starting services...", 80));

            var commitResult = await CommitRollbackForAllModulesAsync(results, progress);
            if (!commitResult.Success)
            {
                _logger.LogError("COMMIT phase failed: {ErrorMessage}", commitResult.ErrorMessage);
                _logger.LogWarning("COMMIT phase failed - triggering REVERT to restore patched state");
                overallRevertTriggered = true;

                await RevertAllModulesAsync(backup, results, progress);

                // Cleanup snapshot directory
                await _snapshotManager.CleanupSnapshotAsync(snapshotRootPath);

                _logger.LogWarning("Transactional rollback REVERTED - system restored to version {Version}",
                    _snapshotManifest.RollbackFromVersion);
                return (false, results, true);
            }
            _logger.LogInformation("PHASE COMMIT completed successfully");

            // ALL PHASES SUCCEEDED - Mark as successful and cleanup
            _snapshotManifest.CurrentPhase = RollbackPhase.Complete;
            _snapshotManifest.IsSuccessful = true;
            _snapshotManifest.TransactionEndTime = DateTime.Now;

            progress?.Report((RollbackPhase.Complete.GetDisplayName(), "Cleaning up...", 95));
            // On success the snapshot is deleted, so a completed rollback cannot be reverted from
            // it.
            await _snapshotManager.CleanupSnapshotAsync(snapshotRootPath);

            _logger.LogInformation("TRANSACTIONAL ROLLBACK COMPLETED SUCCESSFULLY");
            _logger.LogInformation("System rolled back to version: {ToVersion}", _snapshotManifest.RollbackToVersion);
            _logger.LogInformation("Modules rolled back: {Modules}", string.Join(", ", moduleNames));

            progress?.Report((RollbackPhase.Complete.GetDisplayName(), "Rollback completed successfully!", 100));

            return (true, results, false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during transactional rollback");

            // Attempt revert if snapshot exists
            if (_snapshotManifest != null &&
                (_snapshotManifest.CurrentPhase == RollbackPhase.Execute ||
                 _snapshotManifest.CurrentPhase == RollbackPhase.Commit))
            {
                overallRevertTriggered = true;
                await RevertAllModulesAsync(backup, results, progress);
            }
            else
            {
                // Cleanup snapshot directory and restart services before abort
                await _snapshotManager.CleanupSnapshotAsync(snapshotRootPath);
                await RestartAllStoppedServicesAsync(results, progress);
            }

            // WasReverted is true only when a revert was attempted from EXECUTE or COMMIT.
            return (false, results, overallRevertTriggered);
        }
    }

    /// <summary>
    /// Prepares all modules by stopping their services.
    /// </summary>
    private async Task<(bool Success, string? ErrorMessage)> PrepareAllModulesAsync(
        BackupInfo backup,
        List<string> moduleNames,
        List<ModuleRollbackResult> results,
        IProgress<(string Phase, string Status, int Percentage)>? progress)
    {
        var moduleIndex = 0;
        foreach (var moduleName in moduleNames)
        {
            moduleIndex++;
            // First binds the earliest result with that name. A module listed twice therefore
            // keeps all phase data in one entry, while the second entry keeps its defaults.
            var result = results.First(r => r.ModuleName == moduleName);
            result.CurrentPhase = RollbackPhase.Prepare;

            _logger.LogInformation("Stopping services for module {ModuleName} ({Index}/{Total})",
                moduleName, moduleIndex, moduleNames.Count);

            // Integer division happens after the multiplication. With 3 modules the reports are 8,
            // 11 and 15 (5 + 10/3, 5 + 20/3, 5 + 30/3), which stays in the 5–15 band before
            // SNAPSHOT starts at 20.
            progress?.Report((RollbackPhase.Prepare.GetDisplayName(), $"Stopping services for {moduleName} ({moduleIndex}/{moduleNames.Count})...",
                5 + 10 * moduleIndex / moduleNames.Count));

            // Get module configuration
            var moduleConfig = backup.PatchConfiguration!.TargetProducts.Modules[moduleName];

            // Stop all services for this module
            var serviceNames = moduleConfig.EffectiveServiceNames;
            foreach (var serviceName in serviceNames)
            {
                if (string.IsNullOrWhiteSpace(serviceName))
                    continue;

                // Check if service exists before attempting to stop it
                if (!ServiceExists(serviceName))
                {
                    _logger.LogWarning("Service {ServiceName} does not exist on this system, skipping", serviceName);
                    continue;
                }

                _logger.LogInformation("Stopping service: {ServiceName} for module {ModuleName}", serviceName, moduleName);
                var stopSuccess = await StopServiceWithRetryAsync(serviceName, moduleName);

                // The first service that cannot be stopped ends PREPARE at once, and later
                // services and modules are left running. The failed service is not added to the
                // stopped list, so the abort path does not restart it.
                if (!stopSuccess)
                {
                    result.ServicesFailedToStop.Add(serviceName);
                    result.WasAborted = true;
                    result.ErrorMessage = $"Failed to stop service '{serviceName}'";
                    _logger.LogError("Failed to stop service {ServiceName} after all retry attempts", serviceName);
                    return (false, $"Failed to stop service '{serviceName}' for module '{moduleName}'");
                }

                result.ServicesSuccessfullyStopped.Add(serviceName);
                _logger.LogInformation("Successfully stopped service: {ServiceName}", serviceName);

                // Wait 10 seconds after stopping each service before proceeding to the next task
                _logger.LogDebug("Waiting 10 seconds after stopping service {ServiceName}...", serviceName);
                // RETRY_DELAY_SECONDS is also the settle time after each stopped service, so
                // changing it changes both this pause and the retry spacing.
                await Task.Delay(TimeSpan.FromSeconds(RETRY_DELAY_SECONDS));
            }

            _logger.LogInformation("Checking for running processes to terminate for module {ModuleName}", moduleName);

            // Kill processes used by all modules
            KillProcessIfRunning("ProcessingHost.exe");
            KillProcessIfRunning("ftk.exe");

            // Module names are matched exactly and case-sensitively. Any other module only gets
            // the two shared kills above.
            switch (moduleName)
            {
                case "DPM":
                case "DPE":
                case "EP":
                    _logger.LogInformation("Module {ModuleName} requires terminating DPM/DPE/EP specific processes", moduleName);
                    KillProcessIfRunning("ProcessingManager.exe");
                    KillProcessIfRunning("ProcessingEngine.exe");
                    break;

                case "FTK":
                    _logger.LogInformation("Module {ModuleName} requires terminating FTK specific processes", moduleName);
                    KillProcessIfRunning("FTKPlus.exe");
                    KillProcessIfRunning("FTKPlusLite.exe");
                    break;
            }

            // Add additional 10 second wait after killing processes to ensure file handles are released
            _logger.LogDebug("Waiting 10 seconds after process termination...");
            await Task.Delay(TimeSpan.FromSeconds(RETRY_DELAY_SECONDS));
        }

        return (true, null);
    }

    /// <summary>
    /// Creates snapshots for all modules.
    /// </summary>
    private async Task<(bool Success, string? ErrorMessage)> CreateSnapshotsForAllModulesAsync(
        BackupInfo backup,
        List<string> moduleNames,
        List<ModuleRollbackResult> results,
        IProgress<(string Phase, string Status, int Percentage)>? progress)
    {
        var moduleIndex = 0;
        foreach (var moduleName in moduleNames)
        {
            moduleIndex++;
            var result = results.First(r => r.ModuleName == moduleName);
            result.CurrentPhase = RollbackPhase.Snapshot;

            _logger.LogInformation("Creating snapshot for module {ModuleName} ({Index}/{Total})",
                moduleName, moduleIndex, moduleNames.Count);

            // This spans 20–35; with 2 modules the reports are 27 and 35.
            progress?.Report((RollbackPhase.Snapshot.GetDisplayName(), $"Creating snapshot for {moduleName} ({moduleIndex}/{moduleNames.Count})...",
                20 + 15 * moduleIndex / moduleNames.Count));

            // Get module config
            var moduleConfig = backup.PatchConfiguration!.TargetProducts.Modules[moduleName];
            // An explicit RegistryConfig wins over the one derived from the module name. EXECUTE
            // makes the same choice, so both phases read and write the same key.
            var registryConfig = moduleConfig.RegistryConfig ?? moduleConfig.GetEffectiveRegistryConfig(moduleName);

            // Get current patched version
            string? patchedVersion = null;
            try
            {
                // If the key or value is missing or the read throws, patchedVersion stays null.
                // The snapshot still proceeds, but revert will then not rewrite this module's
                // registry version.
                using var moduleKey = Registry.LocalMachine.OpenSubKey(registryConfig.Version.RegistryPath);
                patchedVersion = moduleKey?.GetValue(registryConfig.Version.KeyName)?.ToString();
            }
            catch (Exception)
            {
                // If we can't read the patched version, proceed with snapshot anyway
                // The snapshot will still capture files even if registry version read fails
            }

            // Create module snapshot
            var moduleSnapshot = new ModuleSnapshot
            {
                ModuleName = moduleName,
                PatchedVersion = patchedVersion,
                TargetVersion = backup.PreviousModuleVersions[moduleName],
                RegistryKeyPath = registryConfig.Version.RegistryPath,
                RegistryKeyName = registryConfig.Version.KeyName,
                StoppedServices = new List<string>(result.ServicesSuccessfullyStopped)
            };

            // Create file and registry snapshots
            var snapshotResult = await _snapshotManager.CreateModuleSnapshotAsync(
                moduleName,
                backup,
                _snapshotManifest!.SnapshotRootPath,
                moduleSnapshot);

            // Snapshotting stops at the first failing module. Only modules already added to
            // ModuleSnapshots can later be reverted.
            if (!snapshotResult.IsSuccessful)
            {
                result.ErrorMessage = snapshotResult.ErrorMessage;
                return (false, $"Failed to create snapshot for module '{moduleName}': {snapshotResult.ErrorMessage}");
            }

            result.SnapshotCreated = true;
            result.FilesSnapshotted = snapshotResult.FilesSnapshotted;
            result.PatchedVersion = patchedVersion;

            _snapshotManifest.ModuleSnapshots.Add(moduleSnapshot);
            // TotalSnapshotSize is in bytes; 52,428,800 bytes is logged as 50 MB.
            _snapshotManifest.TotalSnapshotSize += snapshotResult.TotalSize;

            _logger.LogInformation("Module {ModuleName} snapshot created: {FileCount} files, {SizeMB:F2} MB",
                moduleName, snapshotResult.FilesSnapshotted, snapshotResult.TotalSize / (1024.0 * 1024.0));
        }

        return (true, null);
    }

    /// <summary>
    /// Executes rollback (file restore + registry restore) for all modules.
    /// </summary>
    private async Task<(bool Success, string? ErrorMessage)> ExecuteRollbackForAllModulesAsync(
        BackupInfo backup,
        List<string> moduleNames,
        List<ModuleRollbackResult> results,
        IProgress<(string Phase, string Status, int Percentage)>? progress)
    {
        var anyFailures = false;
        string? firstErrorMessage = null;
        var moduleIndex = 0;
        
        foreach (var moduleName in moduleNames)
        {
            moduleIndex++;
            var result = results.First(r => r.ModuleName == moduleName);
            result.CurrentPhase = RollbackPhase.Execute;

            _logger.LogInformation("Restoring files for module {ModuleName} ({Index}/{Total})",
                moduleName, moduleIndex, moduleNames.Count);

            // This spans 40–75; with 2 modules the reports are 57 and 75.
            progress?.Report((RollbackPhase.Execute.GetDisplayName(), $"Restoring files for {moduleName} ({moduleIndex}/{moduleNames.Count})...",
                40 + 35 * moduleIndex / moduleNames.Count));

            // Restore files for this module
            var (filesSuccess, filesRestored, filesFailed, filesSkipped, filesDeleted) = await RestoreModuleFilesAsync(backup, moduleName);

            result.FilesRestored = filesRestored;
            result.FilesFailedToRestore = filesFailed;
            result.FilesSkipped = filesSkipped;
            result.FilesDeleted = filesDeleted;

            // Only files counted as failed make this false. Skipped files (fonts, absent added
            // files, entries without a backup path) do not.
            if (!filesSuccess)
            {
                anyFailures = true;
                if (firstErrorMessage == null)
                {
                    firstErrorMessage = $"File restoration failed for module '{moduleName}' ({filesFailed} files failed)";
                }
            }
            else
            {
                _logger.LogInformation("Module {ModuleName} files restored: {FileCount} files", moduleName, filesRestored);
            }

            // Restore registry version for this module
            var moduleConfig = backup.PatchConfiguration!.TargetProducts.Modules[moduleName];
            var registryConfig = moduleConfig.RegistryConfig ?? moduleConfig.GetEffectiveRegistryConfig(moduleName);
            var previousVersion = backup.PreviousModuleVersions[moduleName];

            var versionSuccess = await RestoreModuleVersionAsync(
                registryConfig.Version.RegistryPath,
                registryConfig.Version.KeyName,
                previousVersion);

            result.VersionRestored = versionSuccess;
            result.PreviousVersion = previousVersion;

            if (!versionSuccess)
            {
                anyFailures = true;
                if (firstErrorMessage == null)
                {
                    firstErrorMessage = $"Registry version restoration failed for module '{moduleName}'";
                }
            }
            else
            {
                _logger.LogInformation("Module {ModuleName} registry version restored to: {Version}",
                    moduleName, previousVersion);
            }
        }

        if (anyFailures)
        {
            return (false, firstErrorMessage);
        }
        return (true, null);
    }

    /// <summary>
    /// Commits rollback by restarting services for all modules.
    /// </summary>
    private async Task<(bool Success, string? ErrorMessage)> CommitRollbackForAllModulesAsync(
        List<ModuleRollbackResult> results,
        IProgress<(string Phase, string Status, int Percentage)>? progress)
    {
        var anyFailures = false;
        string? firstErrorMessage = null;
        var moduleIndex = 0;
        
        foreach (var result in results)
        {
            moduleIndex++;
            result.CurrentPhase = RollbackPhase.Commit;

            _logger.LogInformation("Starting services for module {ModuleName} ({Index}/{Total})",
                result.ModuleName, moduleIndex, results.Count);

            // This spans 80–90; with 2 modules the reports are 85 and 90.
            progress?.Report((RollbackPhase.Commit.GetDisplayName(), $"Starting services for {result.ModuleName} ({moduleIndex}/{results.Count})...",
                80 + 10 * moduleIndex / results.Count));

            // Restart services
            foreach (var serviceName in result.ServicesSuccessfullyStopped)
            {
                if (string.IsNullOrWhiteSpace(serviceName))
                    continue;

                // Check if service exists before attempting to start it
                if (!ServiceExists(serviceName))
                {
                    _logger.LogWarning("Service {ServiceName} no longer exists, skipping start", serviceName);
                    continue;
                }

                _logger.LogInformation("Starting service: {ServiceName} for module {ModuleName}", serviceName, result.ModuleName);
                
                // COMMIT uses the retrying start with its dialog, unlike the restart paths after
                // an abort or revert.
                var startSuccess = await StartServiceWithRetryAsync(serviceName, result.ModuleName);
                
                if (!startSuccess)
                {
                    result.ServicesFailedToStart.Add(serviceName);
                    anyFailures = true;
                    _logger.LogError("Failed to start service {ServiceName} after all retry attempts",
                        serviceName);
                    if (firstErrorMessage == null)
                    {
                        firstErrorMessage = $"Failed to start service '{serviceName}' for module '{result.ModuleName}'";
                    }
                }
                else
                {
                    _logger.LogInformation("Successfully started service: {ServiceName}", serviceName);

                    // Wait 10 seconds after starting each service before proceeding to the next task
                    _logger.LogDebug("Waiting 10 seconds after starting service {ServiceName}...", serviceName);
                    await Task.Delay(TimeSpan.FromSeconds(RETRY_DELAY_SECONDS));
                }
            }
        }

        // IsSuccessful is set for every module only when all starts succeeded. On any failure no
        // module is marked, and the caller reverts all of them, including modules whose services
        // did start.
        if (anyFailures)
        {
            return (false, firstErrorMessage);
        }

        foreach (var result in results)
        {
            result.IsSuccessful = true;
        }

        return (true, null);
    }

    /// <summary>
    /// Reverts all modules to their patched state using snapshots.
    /// </summary>
    private async Task RevertAllModulesAsync(
        BackupInfo backup,
        List<ModuleRollbackResult> results,
        IProgress<(string Phase, string Status, int Percentage)>? progress)
    {
        _logger.LogWarning("PHASE: REVERT - Restoring patched state from snapshots");
        _snapshotManifest!.CurrentPhase = RollbackPhase.Revert;
        _snapshotManifest.RequiresRevert = true;

        progress?.Report((RollbackPhase.Revert.GetDisplayName(), "Reverting to previous state...", 50));

        // Stop all services before revert to change patched version
        _logger.LogInformation("Stopping all services before revert operation");
        progress?.Report((RollbackPhase.Revert.GetDisplayName(), "Stopping services before revert...", 50));

        // Stop all services for all modules that were stopped during rollback
        foreach (var result in results)
        {
            // Find the snapshot for this module to get the list of stopped services
            var moduleSnapshot = _snapshotManifest.GetModuleSnapshot(result.ModuleName);
            // Services are stopped again from the snapshot's copy of the stop list, so a module
            // whose snapshot was never created has nothing stopped here. A stop failure is logged,
            // and the revert continues with the process kills that follow.
            if (moduleSnapshot != null && moduleSnapshot.StoppedServices.Count > 0)
            {
                _logger.LogInformation("Stopping services for module {ModuleName}", result.ModuleName);
                foreach (var serviceName in moduleSnapshot.StoppedServices)
                {
                    if (string.IsNullOrWhiteSpace(serviceName))
                        continue;

                    // Check if service exists before attempting to stop it
                    if (!ServiceExists(serviceName))
                    {
                        _logger.LogWarning("Service {ServiceName} does not exist on this system, skipping", serviceName);
                        continue;
                    }

                    _logger.LogInformation("Stopping service: {ServiceName} for module {ModuleName}", serviceName, result.ModuleName);
                    var stopSuccess = await StopServiceWithAutomaticRetryAsync(serviceName);
                    if (!stopSuccess)
                    {
                        _logger.LogWarning("Failed to stop service {ServiceName} - will attempt to kill processes anyway", serviceName);
                    }
                    else
                    {
                        _logger.LogInformation("Successfully stopped service: {ServiceName}", serviceName);
                    }

                    // Wait at least 10 seconds after stopping each service before proceeding to the next task
                    await Task.Delay(TimeSpan.FromSeconds(RETRY_DELAY_SECONDS));
                }
            }
        }

        // Kill all processes after stopping services
        _logger.LogInformation("Killing all module processes before revert operation");
        progress?.Report((RollbackPhase.Revert.GetDisplayName(), "Stopping processes before revert...", 50));

        // Wait at least 10 seconds after stopping services before killing processes
        await Task.Delay(TimeSpan.FromSeconds(RETRY_DELAY_SECONDS));

        // Kill processes for all modules that were affected
        KillProcessIfRunning("ProcessingHost.exe");
        KillProcessIfRunning("ftk.exe");

        // Kills run once per module. Modules that share process names find nothing left on the
        // second pass.
        foreach (var result in results)
        {
            switch (result.ModuleName)
            {
                case "DPM":
                case "DPE":
                case "EP":
                    _logger.LogInformation("Killing DPM/DPE/EP specific processes for module {ModuleName}", result.ModuleName);
                    KillProcessIfRunning("ProcessingManager.exe");
                    KillProcessIfRunning("ProcessingEngine.exe");
                    break;

                case "FTK":
                    _logger.LogInformation("Killing FTK specific processes for module {ModuleName}", result.ModuleName);
                    KillProcessIfRunning("FTKPlus.exe");
                    KillProcessIfRunning("FTKPlusLite.exe");
                    break;
            }
        }

        // Add additional 10 second wait after killing processes to ensure file handles are released
        _logger.LogDebug("Waiting 10 seconds after process termination...");
        await Task.Delay(TimeSpan.FromSeconds(RETRY_DELAY_SECONDS));

        // Restore files and version for all modules
        // Reverse order to ensure proper dependency order
        for (int i = results.Count - 1; i >= 0; i--)
        {
            var result = results[i];
            result.CurrentPhase = RollbackPhase.Revert;
            result.WasReverted = true;

            _logger.LogInformation("Reverting module {ModuleName} ({Index}/{Total})",
                result.ModuleName, results.Count - i, results.Count);

            // This spans 50–70, rising as i falls. With 3 modules, i = 2, 1, 0 give 56, 63 and 70.
            var progressValue = 50 + (20 * (results.Count - i) / results.Count);
            progress?.Report((RollbackPhase.Revert.GetDisplayName(), $"Reverting {result.ModuleName} ({results.Count - i}/{results.Count})...", progressValue));

            var moduleSnapshot = _snapshotManifest.GetModuleSnapshot(result.ModuleName);
            if (moduleSnapshot == null || !moduleSnapshot.IsComplete)
            {
                result.ErrorMessage = "Snapshot not available for revert";
                continue;
            }

            // Perform revert
            var revertResult = await _snapshotManager.RestoreModuleFromSnapshotAsync(moduleSnapshot, isFinalRevert: true);
            result.FilesReverted = revertResult.FilesReverted;
            result.FilesFailedToRevert = revertResult.FilesFailed;
            
            // A failed file revert is only recorded in RevertTriggers. The loop continues, and the
            // registry version below is still rewritten.
            if (!revertResult.IsSuccessful)
            {
                _snapshotManifest.RevertTriggers.Add($"Module {result.ModuleName}: {revertResult.ErrorMessage}");
            }

            // Restore registry version to patched state
            if (!string.IsNullOrEmpty(moduleSnapshot.PatchedVersion))
            {
                var versionRestored = await RestoreModuleVersionAsync(
                    moduleSnapshot.RegistryKeyPath,
                    moduleSnapshot.RegistryKeyName,
                    moduleSnapshot.PatchedVersion);

                if (versionRestored)
                {
                    _logger.LogInformation("Module {ModuleName} registry restored to patched version: {Version}",
                        result.ModuleName, moduleSnapshot.PatchedVersion);
                }
                else
                {
                    _logger.LogWarning("Failed to restore registry for module {ModuleName} to patched version: {Version}",
                        result.ModuleName, moduleSnapshot.PatchedVersion);
                }
            }
        }

        // Revert Tool Suite version registry back to patched version
        if (backup.PreviousModuleVersions?.TryGetValue("__SUITE__", out var previousSuiteVersion) == true)
        {
            _logger.LogInformation("Reverting Tool Suite version registry back to patched version");
            progress?.Report((RollbackPhase.Revert.GetDisplayName(), "Reverting suite version registry...", 80));

            var suiteRegistryConfig = backup.PatchConfiguration?.TargetProducts.SuiteRegistryConfig;
            if (suiteRegistryConfig != null)
            {
                try
                {
                    var patchedSuiteVersion = backup.PatchConfiguration?.TargetProducts.Modules.Values
                        .FirstOrDefault()?.ProductVersion; // This is the patched version from the backup

                    if (!string.IsNullOrEmpty(patchedSuiteVersion))
                    {
                        _logger.LogInformation("Restoring suite version from {Previous} back to {Patched}",
                            previousSuiteVersion, patchedSuiteVersion);

                        using var suiteKey = Registry.LocalMachine.OpenSubKey(suiteRegistryConfig.RegistryPath, true);
                        if (suiteKey != null)
                        {
                            suiteKey.SetValue(suiteRegistryConfig.KeyName, patchedSuiteVersion, RegistryValueKind.String);
                            var restoredValue = suiteKey.GetValue(suiteRegistryConfig.KeyName)?.ToString();
                            if (restoredValue == patchedSuiteVersion)
                            {
                                _logger.LogInformation("Successfully reverted Tool Suite version from {Previous} back to {Patched}",
                                    previousSuiteVersion, patchedSuiteVersion);
                            }
                            else
                            {
                                _logger.LogWarning("Suite version revert verification failed. Expected: {Expected}, Got: {Actual}",
                                    patchedSuiteVersion, restoredValue);
                            }
                        }
                        else
                        {
                            _logger.LogWarning("Failed to open registry key for suite version revert: {Path}", suiteRegistryConfig.RegistryPath);
                        }
                    }
                    else
                    {
                        _logger.LogWarning("Patched suite version not available in backup configuration, cannot revert suite version");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to revert Tool Suite version registry");
                }
            }
            else
            {
                _logger.LogWarning("Suite registry configuration not available, cannot revert suite version");
            }
        }
        
        // Restart all previously stopped services (in reverse order)
        await RestartAllStoppedServicesAsync(results, progress);

        _logger.LogWarning("PHASE REVERT completed - system restored to patched state");
    }

    /// <summary>
    /// Restarts all services that were stopped during rollback operation.
    /// Attempts to restore services to their original state to minimize disruption.
    /// </summary>
    /// <param name="results">List of rollback results containing information about stopped services</param>
    /// <param name="progress">Progress reporter for UI updates</param>
    /// <returns>Task representing the async operation</returns>
    private async Task RestartAllStoppedServicesAsync(
        List<ModuleRollbackResult> results,
        IProgress<(string Phase, string Status, int Percentage)>? progress)
    {
        _logger.LogInformation("Restarting all previously stopped services (in reverse order)");

        // Count total services to restart
        var totalServices = results.Sum(r => r.ServicesSuccessfullyStopped.Count);
        var serviceIndex = 0;

        _logger.LogInformation("Total services to restart: {Count}", totalServices);

        // Restart services in reverse module order (last stopped = first restarted)
        for (int i = results.Count - 1; i >= 0; i--)
        {
            var result = results[i];
            _logger.LogInformation("Restarting services for module {ModuleName} ({ServiceCount} services)",
                result.ModuleName, result.ServicesSuccessfullyStopped.Count);

            foreach (var serviceName in result.ServicesSuccessfullyStopped)
            {
                // serviceIndex also counts services that are skipped, so progress still reaches
                // the end when a service has disappeared.
                serviceIndex++;

                // Check if service exists before attempting to start it
                if (!ServiceExists(serviceName))
                {
                    _logger.LogWarning("Service {ServiceName} no longer exists, skipping restart", serviceName);
                    continue;
                }

                // Worked numbers: with 4 services the reports are 75, 80, 85 and 90. Math.Max
                // keeps the divisor at least 1.
                progress?.Report((RollbackPhase.Revert.GetDisplayName(), $"Restarting service {serviceName} ({serviceIndex}/{totalServices})...",
                    70 + (20 * serviceIndex / Math.Max(totalServices, 1)))); // Keep progress between 70-90%

                _logger.LogInformation("Restarting service {ServiceName} ({Index}/{Total})",
                    serviceName, serviceIndex, totalServices);

                // Each service gets a single start attempt here, with no retry and no dialog. A
                // failure is only logged and does not change the outcome.
                var startSuccess = await StartServiceAsync(serviceName);

                if (startSuccess)
                {
                    _logger.LogInformation("Service {ServiceName} restarted successfully", serviceName);
                    // Add additional wait after starting service to ensure it's fully operational
                    _logger.LogDebug("Waiting 10 seconds after starting service {ServiceName}...", serviceName);
                    await Task.Delay(TimeSpan.FromSeconds(RETRY_DELAY_SECONDS));
                }
                else
                {
                    _logger.LogWarning("Failed to restart service {ServiceName}", serviceName);
                }
            }
        }

        _logger.LogInformation("Service restart completed: {Total} services processed", totalServices);
    }

    /// <summary>
    /// Restores files for a specific module with detailed logging.
    /// </summary>
    private async Task<(bool Success, int FilesRestored, int FilesFailed, int FilesSkipped, int FilesDeleted)> RestoreModuleFilesAsync(
        BackupInfo backup,
        string moduleName)
    {
        int filesRestored = 0;
        int filesFailed = 0;
        int filesSkippedFont = 0;
        int filesSkippedAddedNotExist = 0;
        int filesSkippedNoBackup = 0;
        int filesDeleted = 0;

        // Get files that belong to this module
        var moduleFiles = backup.BackedUpFiles.Where(f => f.Module == moduleName).ToList();

        _logger.LogInformation("Starting file restoration for module {Module}: {FileCount} files in manifest",
            moduleName, moduleFiles.Count);

        foreach (var backupFile in moduleFiles)
        {
            try
            {
                // Special: Never touch font files - they're protected by the system
                if (IsFontFile(backupFile.OriginalPath))
                {
                    filesSkippedFont++;
                    _logger.LogDebug("Skipping font file (system-protected): {Path}", backupFile.OriginalPath);
                    continue;
                }

                // For "added" files: DELETE them (they were added by patch, not part of original)
                if (backupFile.OperationType == BackupOperationType.Added)
                {
                    // Added files are deleted rather than restored. An added file that is already
                    // absent is counted as skipped, not failed.
                    if (File.Exists(backupFile.OriginalPath))
                    {
                        _logger.LogInformation("Deleting added file: {Path} (size: {Size} bytes)",
                            backupFile.OriginalPath, new FileInfo(backupFile.OriginalPath).Length);
                        File.Delete(backupFile.OriginalPath);
                        filesDeleted++;
                        _logger.LogInformation("Successfully deleted: {Path}", backupFile.OriginalPath);
                    }
                    else
                    {
                        filesSkippedAddedNotExist++;
                        _logger.LogDebug("Added file does not exist (already deleted or never created): {Path}", backupFile.OriginalPath);
                    }
                    continue;
                }

                // For modified/locked files: Restore from backup
                if (string.IsNullOrEmpty(backupFile.BackupPath))
                {
                    filesSkippedNoBackup++;
                    _logger.LogWarning("Backup file not found, skipping restore: {Path}", backupFile.OriginalPath);
                    continue;
                }

                if (!File.Exists(backupFile.BackupPath))
                {
                    _logger.LogError("Backup file missing, cannot restore: {Path}", backupFile.BackupPath);
                    filesFailed++;
                    continue;
                }

                // Log what we're restoring
                _logger.LogInformation("Restoring {OperationType} file: {Path} (size: {Size} bytes, hash: {Hash})",
                    backupFile.OperationType, backupFile.OriginalPath, backupFile.Size,
                    string.IsNullOrEmpty(backupFile.Hash) ? "N/A" : backupFile.Hash.Substring(0, Math.Min(16, backupFile.Hash.Length)) + "...");

                // Validate hash of backup file
                if (!string.IsNullOrEmpty(backupFile.Hash))
                {
                    _logger.LogDebug("Validating backup file hash: {Path}", backupFile.BackupPath);
                    var isValid = await HashValidator.ValidateFileHashAsync(backupFile.BackupPath, backupFile.Hash);

                    if (!isValid)
                    {
                        _logger.LogError("Hash validation FAILED for backup file: {Path}", backupFile.BackupPath);
                        filesFailed++;
                        continue;
                    }

                    _logger.LogDebug("Hash validation passed for backup file");
                }

                // Ensure target directory exists
                var targetDir = Path.GetDirectoryName(backupFile.OriginalPath);
                if (!string.IsNullOrEmpty(targetDir) && !Directory.Exists(targetDir))
                {
                    _logger.LogDebug("Creating target directory: {Dir}", targetDir);
                    Directory.CreateDirectory(targetDir);
                }

                // Restore the file (force overwrite)
                File.Copy(backupFile.BackupPath, backupFile.OriginalPath, overwrite: true);
                filesRestored++;

                // Log success
                _logger.LogInformation("Successfully restored: {Path}", backupFile.OriginalPath);
            }
            catch (Exception ex)
            {
                filesFailed++;
                _logger.LogError(ex, "Failed to restore file: {Path} - {ErrorType}: {ErrorMessage}",
                    backupFile.OriginalPath, ex.GetType().Name, ex.Message);
            }
        }

        // Report summary
        bool allSucceeded = filesFailed == 0;
        // Deleted added files count as processed alongside restored ones. The skipped total
        // returned to the caller is the sum of all three skip kinds.
        int totalProcessed = filesRestored + filesDeleted;
        int totalSkipped = filesSkippedFont + filesSkippedAddedNotExist + filesSkippedNoBackup;
        
        _logger.LogInformation("File Restoration Summary for Module {Module}", moduleName);
        _logger.LogInformation("Total files in manifest: {Total}", moduleFiles.Count);
        _logger.LogInformation("Files restored from backup: {Restored}", filesRestored);
        _logger.LogInformation("Added files deleted: {Deleted}", filesDeleted);
        _logger.LogInformation("Files failed: {Failed}", filesFailed);
        
        if (totalSkipped > 0)
        {
            _logger.LogInformation("Files Skipped (not applicable for restoration)");
            if (filesSkippedFont > 0)
                _logger.LogInformation("  Font files (system-protected): {Count}", filesSkippedFont);
            if (filesSkippedAddedNotExist > 0)
                _logger.LogInformation("  Added files that don't exist: {Count}", filesSkippedAddedNotExist);
            if (filesSkippedNoBackup > 0)
                _logger.LogInformation("  Files without backup: {Count}", filesSkippedNoBackup);
            _logger.LogInformation("Total skipped: {TotalSkipped}", totalSkipped);
        }
        
        _logger.LogInformation("Summary: {Processed} files processed, {Skipped} skipped, {Failed} failed",
            totalProcessed, totalSkipped, filesFailed);

        return (allSucceeded, filesRestored, filesFailed, totalSkipped, filesDeleted);
    }

    /// <summary>
    /// Restores the module version in the registry with verification to ensure permission issues are properly reported.
    /// This method attempts to restore the module version and verifies that the restoration was successful by
    /// reading back the value. If the registry key cannot be opened or written to (which happens due to permission
    /// issues), the method will return false to properly indicate failure instead of incorrectly reporting success.
    /// </summary>
    /// <param name="registryPath">Registry path to the module's HKLM version key</param>
    /// <param name="keyName">Registry value name for version</param>
    /// <param name="version">New version value to restore</param>
    /// <returns>True if version was successfully restored and matches expected value, False if operation failed (e.g., due to permission issues)</returns>
    private async Task<bool> RestoreModuleVersionAsync(string registryPath, string keyName, string version)
    {
        try
        {
            // OpenSubKey returns null when the key does not exist, and that is reported as
            // failure; the key is never created here. The value is always written as a string.
            using var moduleKey = Registry.LocalMachine.OpenSubKey(registryPath, writable: true);
            if (moduleKey == null)
                return false;

            moduleKey.SetValue(keyName, version, RegistryValueKind.String);
            
            // Verify the value was actually set correctly
            var currentValue = moduleKey.GetValue(keyName)?.ToString();
            // Reading the value back catches a write that did not take effect. The comparison is
            // ordinal and case-sensitive.
            return currentValue == version;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Checks if a service exists on the system.
    /// </summary>
    /// <param name="serviceName">Name of the service to check</param>
    /// <returns>True if the service exists, false otherwise</returns>
    private bool ServiceExists(string serviceName)
    {
        try
        {
            using var controller = new ServiceController(serviceName);
            // ServiceController does not check the name when it is constructed; reading Status is
            // what queries the service. Any exception here, including one from missing rights
            // rather than a missing service, returns false, and every caller then skips the
            // service.
            _ = controller.Status; // Accessing the status property will throw an exception if the service doesn't exist
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Stops a Windows service with extended wait period to ensure service fully stops.
    /// </summary>
    private async Task<bool> StopServiceAsync(string serviceName)
    {
        try
        {
            using var controller = new ServiceController(serviceName);
            _logger.LogDebug("Current status of service {ServiceName}: {Status}", serviceName, controller.Status);

            // A service that was already stopped counts as a success. Prepare then records it in
            // ServicesSuccessfullyStopped, so COMMIT and every restart path will later try to
            // start it.
            if (controller.Status == ServiceControllerStatus.Stopped)
            {
                _logger.LogDebug("Service {ServiceName} is already stopped", serviceName);
                return true;
            }

            // A pending stop is waited on rather than issued again.
            if (controller.Status == ServiceControllerStatus.StopPending)
            {
                _logger.LogDebug("Service {ServiceName} is already stopping, waiting for completion...", serviceName);
                // Wait for it to finish stopping
                controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                _logger.LogDebug("Service {ServiceName} stopped successfully", serviceName);
                return true;
            }

            _logger.LogDebug("Issuing stop command to service {ServiceName}", serviceName);
            controller.Stop();

            _logger.LogDebug("Waiting for service {ServiceName} to stop (timeout: 30 seconds)...", serviceName);
            // WaitForStatus throws a System.ServiceProcess.TimeoutException after 30 seconds. The
            // catch below turns that into false, and the retry loops act on that result.
            controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));

            _logger.LogDebug("Service {ServiceName} stopped successfully", serviceName);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error stopping service {ServiceName}: {ErrorType} - {ErrorMessage}",
                serviceName, ex.GetType().Name, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Starts a Windows service with extended wait period to ensure service fully starts.
    /// </summary>
    private async Task<bool> StartServiceAsync(string serviceName)
    {
        try
        {
            using var controller = new ServiceController(serviceName);
            _logger.LogDebug("Current status of service {ServiceName}: {Status}", serviceName, controller.Status);

            if (controller.Status == ServiceControllerStatus.Running)
            {
                _logger.LogDebug("Service {ServiceName} is already running", serviceName);
                return true;
            }

            if (controller.Status == ServiceControllerStatus.StartPending)
            {
                _logger.LogDebug("Service {ServiceName} is already starting, waiting for completion...", serviceName);
                // Wait for it to finish starting
                controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                _logger.LogDebug("Service {ServiceName} started successfully", serviceName);
                return true;
            }

            _logger.LogDebug("Issuing start command to service {ServiceName}", serviceName);
            controller.Start();

            _logger.LogDebug("Waiting for service {ServiceName} to start (timeout: 30 seconds)...", serviceName);
            controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));

            _logger.LogDebug("Service {ServiceName} started successfully", serviceName);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error starting service {ServiceName}: {ErrorType} - {ErrorMessage}",
                serviceName, ex.GetType().Name, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Attempts to stop a service with automatic retries and manual retries.
    /// Implements a dual-layered retry mechanism:
    /// 1. Automatic retry: up to 4 attempts with 10s delays between (silent, hardcoded)
    /// 2. Manual retry: GUI mode - 3 manual retries, Silent mode - 1 attempt only (fail fast)
    /// </summary>
    private async Task<bool> StopServiceWithRetryAsync(string serviceName, string moduleName)
    {
        // In silent mode, we'll use a different approach since no user interaction is possible
        int manualAttempt = 0;
        
        // Determine number of manual retries based on mode
        int maxManualRetries = _isSilentMode ? 1 : SERVICE_MANUAL_RETRIES; // Silent mode: 1 attempt only (fail fast for revert)
        // Worked numbers: GUI mode allows 3 × (3 + 1) = 12 stop attempts, silent mode 1 × 4 = 4.
        // Each attempt can block up to 30 seconds in StopServiceAsync, with three 10-second pauses
        // per round, so one round can take about 150 seconds.
        int totalPossibleAttempts = maxManualRetries * (SERVICE_AUTOMATIC_RETRIES + 1);

        _logger.LogInformation("Starting service stop with retry: {Service} (Silent mode: {Silent}, Max total attempts: {Total})",
            serviceName, _isSilentMode, totalPossibleAttempts);

        while (manualAttempt < maxManualRetries)
        {
            manualAttempt++;
            
            // Inner automatic retry loop
            for (int autoRetry = 0; autoRetry <= SERVICE_AUTOMATIC_RETRIES; autoRetry++)
            {
                // Wait 10 seconds before retry (except first attempt)
                if (autoRetry > 0)
                {
                    _logger.LogInformation("Waiting {Delay} seconds before automatic retry {Retry}/{Max} for service: {Service}",
                        RETRY_DELAY_SECONDS, autoRetry, SERVICE_AUTOMATIC_RETRIES, serviceName);
                    await Task.Delay(TimeSpan.FromSeconds(RETRY_DELAY_SECONDS));
                }

                _logger.LogInformation("Attempting to stop service: {Service} (Manual attempt {Manual}/{MaxManual}, Automatic retry {Auto}/{MaxAuto})",
                    serviceName, manualAttempt, maxManualRetries, autoRetry, SERVICE_AUTOMATIC_RETRIES);

                var success = await StopServiceAsync(serviceName);
                if (success)
                {
                    _logger.LogInformation("Successfully stopped service: {Service} on attempt {Manual}-{Auto}",
                        serviceName, manualAttempt, autoRetry);
                    return true;
                }

                // The last automatic attempt logs no warning here; the summary warning after the
                // loop covers it.
                if (autoRetry < SERVICE_AUTOMATIC_RETRIES)
                {
                    _logger.LogWarning("Failed to stop service: {Service}, will retry automatically (Attempt {Auto}/{Max})",
                        serviceName, autoRetry + 1, SERVICE_AUTOMATIC_RETRIES);
                }
            }

            // All automatic retries failed for this manual attempt
            var totalAttemptsMade = (manualAttempt - 1) * (SERVICE_AUTOMATIC_RETRIES + 1) + (SERVICE_AUTOMATIC_RETRIES + 1);
            // totalAttemptsMade is manualAttempt × 4; after the second round it reads 8 of 12.
            _logger.LogWarning("Failed to stop service: {Service} after {Auto} automatic retries (Manual attempt {Manual}/{MaxManual}, Total attempt {Current}/{Total})",
                serviceName, SERVICE_AUTOMATIC_RETRIES + 1, manualAttempt, maxManualRetries, totalAttemptsMade, totalPossibleAttempts);

            // In silent mode, we don't do manual retries - just fail
            if (_isSilentMode)
            {
                _logger.LogError("Silent mode: Service {Service} failed to stop after {Attempts} automatic retry attempts",
                    serviceName, totalAttemptsMade);
                return false;
            }

            // Check if we've reached the maximum manual retries
            if (manualAttempt >= maxManualRetries)
            {
                _logger.LogError("Failed to stop service: {Service} after {Manual} manual attempts with {Auto} automatic retries each",
                    serviceName, maxManualRetries, SERVICE_AUTOMATIC_RETRIES + 1);
                return false;
            }

            // Show dialog to ask user if they want to retry
            if (_dialogService != null)
            {
                var errorMessage = $"The service could not be stopped after {SERVICE_AUTOMATIC_RETRIES + 1} automatic retry attempts for module '{moduleName}'. " +
                                  $"The rollback cannot proceed until this service is stopped. Manual attempt {manualAttempt}/{maxManualRetries}.";

                // A true answer starts another full round of four automatic attempts.
                var userWantsRetry = await _dialogService.ShowServiceOperationFailureDialogAsync(
                    serviceName, "Stop", errorMessage);

                if (userWantsRetry)
                {
                    _logger.LogInformation("User chose to manually retry stopping service: {Service}", serviceName);
                    // Continue to next manual iteration
                }
                else
                {
                    _logger.LogError("User cancelled rollback when service {Service} failed to stop", serviceName);
                    return false;
                }
            }
            else
            {
                _logger.LogError("No dialog service available in interactive mode for service {Service}", serviceName);
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Attempts to stop a service with 3 automatic retries (hardcoded, always silent).
    /// </summary>
    private async Task<bool> StopServiceWithAutomaticRetryAsync(string serviceName)
    {
        // This variant makes SERVICE_AUTOMATIC_RETRIES attempts in total (3, with two 10-second
        // pauses) and never asks the user. That is one attempt fewer than a round of
        // StopServiceWithRetryAsync. Its caller in revert carries on even when it returns false.
        for (int attempt = 1; attempt <= SERVICE_AUTOMATIC_RETRIES; attempt++)
        {
            // Wait 10 seconds before retry (except first attempt)
            if (attempt > 1)
            {
                _logger.LogInformation("Waiting {Delay} seconds before automatic retry {Retry}/{Max} for service: {Service}",
                    RETRY_DELAY_SECONDS, attempt, SERVICE_AUTOMATIC_RETRIES, serviceName);
                await Task.Delay(TimeSpan.FromSeconds(RETRY_DELAY_SECONDS));
            }

            _logger.LogInformation("Attempting to stop service during revert: {Service} (Automatic attempt {Attempt}/{Max})",
                serviceName, attempt, SERVICE_AUTOMATIC_RETRIES);

            var success = await StopServiceAsync(serviceName);
            if (success)
            {
                _logger.LogInformation("Successfully stopped service during revert: {Service} on attempt {Attempt}",
                    serviceName, attempt);
                return true;
            }

            if (attempt < SERVICE_AUTOMATIC_RETRIES)
            {
                _logger.LogWarning("Failed to stop service during revert: {Service}, will retry automatically (Attempt {Attempt}/{Max})",
                    serviceName, attempt, SERVICE_AUTOMATIC_RETRIES);
            }
        }

        // All automatic retries exhausted
        _logger.LogWarning("Failed to stop service during revert: {Service} after {Attempts} automatic retry attempts",
            serviceName, SERVICE_AUTOMATIC_RETRIES);
        
        return false;
    }

    /// <summary>
    /// Attempts to start a service with automatic retries and manual retries.
    /// Implements a dual-layered retry mechanism:
    /// 1. Automatic retry: up to 4 attempts with 10s delays between (silent, hardcoded)
    /// 2. Manual retry: GUI mode - 3 manual retries, Silent mode - 1 attempt only (fail fast)
    /// CRITICAL: If service fails to start, returns false to trigger revert mechanism
    /// </summary>
    private async Task<bool> StartServiceWithRetryAsync(string serviceName, string moduleName)
    {
        // In silent mode, we'll use a different approach since no user interaction is possible
        int manualAttempt = 0;

        // Determine number of manual retries based on mode
        int maxManualRetries = _isSilentMode ? 1 : SERVICE_MANUAL_RETRIES; // Silent mode: 1 attempt only (fail fast for revert)
        // Same budget as stopping: 12 attempts in GUI mode, 4 in silent mode. Any false return
        // marks COMMIT as failed, and the caller then reverts every module.
        int totalPossibleAttempts = maxManualRetries * (SERVICE_AUTOMATIC_RETRIES + 1);

        _logger.LogInformation("Starting service start with retry: {Service} (Silent mode: {Silent}, Max total attempts: {Total})",
            serviceName, _isSilentMode, totalPossibleAttempts);

        while (manualAttempt < maxManualRetries)
        {
            manualAttempt++;

            // Inner automatic retry loop
            for (int autoRetry = 0; autoRetry <= SERVICE_AUTOMATIC_RETRIES; autoRetry++)
            {
                // Wait 10 seconds before retry (except first attempt)
                if (autoRetry > 0)
                {
                    _logger.LogInformation("Waiting {Delay} seconds before automatic retry {Retry}/{Max} for service: {Service}",
                        RETRY_DELAY_SECONDS, autoRetry, SERVICE_AUTOMATIC_RETRIES, serviceName);
                    await Task.Delay(TimeSpan.FromSeconds(RETRY_DELAY_SECONDS));
                }

                _logger.LogInformation("Attempting to start service: {Service} (Manual attempt {Manual}/{MaxManual}, Automatic retry {Auto}/{MaxAuto})",
                    serviceName, manualAttempt, maxManualRetries, autoRetry, SERVICE_AUTOMATIC_RETRIES);

                var success = await StartServiceAsync(serviceName);
                if (success)
                {
                    _logger.LogInformation("Successfully started service: {Service} on attempt {Manual}-{Auto}",
                        serviceName, manualAttempt, autoRetry);
                    return true;
                }

                if (autoRetry < SERVICE_AUTOMATIC_RETRIES)
                {
                    _logger.LogWarning("Failed to start service: {Service}, will retry automatically (Attempt {Auto}/{Max})",
                        serviceName, autoRetry + 1, SERVICE_AUTOMATIC_RETRIES);
                }
            }

            // All automatic retries failed for this manual attempt
            var totalAttemptsMade = (manualAttempt - 1) * (SERVICE_AUTOMATIC_RETRIES + 1) + (SERVICE_AUTOMATIC_RETRIES + 1);
            _logger.LogWarning("Failed to start service: {Service} after {Auto} automatic retries (Manual attempt {Manual}/{MaxManual}, Total attempt {Current}/{Total})",
                serviceName, SERVICE_AUTOMATIC_RETRIES + 1, manualAttempt, maxManualRetries, totalAttemptsMade, totalPossibleAttempts);

            // In silent mode, we don't do manual retries - just fail
            // CRITICAL: Service start failure MUST trigger revert in COMMIT phase
            if (_isSilentMode)
            {
                _logger.LogError("Silent mode: Service {Service} failed to start after {Attempts} automatic retry attempts (will trigger revert)",
                    serviceName, totalAttemptsMade);
                return false;
            }

            // Check if we've reached the maximum manual retries
            if (manualAttempt >= maxManualRetries)
            {
                _logger.LogError("Failed to start service: {Service} after {Manual} manual attempts with {Auto} automatic retries each (will trigger revert)",
                    serviceName, maxManualRetries, SERVICE_AUTOMATIC_RETRIES + 1);
                return false;
            }

            // Show dialog to ask user if they want to retry
            if (_dialogService != null)
            {
                var errorMessage = $"The service could not be started after {SERVICE_AUTOMATIC_RETRIES + 1} automatic retry attempts for module '{moduleName}'. " +
                                  $"The files have been rolled back, but the service needs to be started. Manual attempt {manualAttempt}/{maxManualRetries}. " +
                                  "If you cancel, the rollback will be reverted to the previous patched state.";

                var userWantsRetry = await _dialogService.ShowServiceOperationFailureDialogAsync(
                    serviceName, "Start", errorMessage);

                if (userWantsRetry)
                {
                    _logger.LogInformation("User chose to manually retry starting service: {Service}", serviceName);
                    // Continue to next manual iteration
                }
                else
                {
                    _logger.LogError("User cancelled when service {Service} failed to start - will trigger revert", serviceName);
                    return false;
                }
            }
            else
            {
                _logger.LogError("No dialog service available in interactive mode for service {Service} - will trigger revert", serviceName);
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Kills a process by name if it's running.
    /// </summary>
    private void KillProcessIfRunning(string processName)
    {
        try
        {
            // GetProcessesByName expects the name without its extension, so "ftk.exe" is searched
            // as "ftk". Every matching instance is killed.
            var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(processName));
            if (processes.Length > 0)
            {
                _logger.LogInformation("Found {Count} instance(s) of process {ProcessName} running, terminating...",
                    processes.Length, processName);

                foreach (var process in processes)
                {
                    try
                    {
                        _logger.LogInformation("Terminating process {ProcessName} (PID: {PID})",
                            processName, process.Id);
                        process.Kill();
                        // The wait is capped at 5 seconds per instance.
                        process.WaitForExit(5000); // Wait up to 5 seconds for process to exit
                        _logger.LogInformation("Process {ProcessName} (PID: {PID}) terminated successfully",
                            processName, process.Id);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to terminate process {ProcessName} (PID: {PID}): {ErrorMessage}",
                            processName, process.Id, ex.Message);
                    }
                    finally
                    {
                        process.Dispose();
                    }
                }
            }
            else
            {
                _logger.LogDebug("No instances of process {ProcessName} found running", processName);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error checking for process {ProcessName}: {ErrorMessage}",
                processName, ex.Message);
        }
    }

    /// <summary>
    /// Checks if a file is a font file or within a font directory.
    /// Font files should not be deleted as they are in use by the system.
    /// </summary>
    private bool IsFontFile(string filePath)
    {
        // Both checks are case-insensitive, and only the immediate parent folder is examined.
        // C:\App\Fonts\a.dll and C:\App\fontcache\a.dat both match; C:\App\Fonts\Sub\a.dll does
        // not.
        var fileName = Path.GetFileName(filePath).ToLowerInvariant();
        var directory = Path.GetFileName(Path.GetDirectoryName(filePath) ?? string.Empty).ToLowerInvariant();

        // Check if file is in a font directory
        bool isInFontDirectory = directory.Contains("font") ||
                                directory.Contains("_font");

        // Check if file has font extension
        var fontExtensions = new[] { ".ttf", ".otf", ".fon", ".ttc", ".woff", ".woff2", ".eot" };
        var hasFontExtension = fontExtensions.Any(ext => fileName.EndsWith(ext));

        return isInFontDirectory || hasFontExtension;
    }
}
