/*
 * Rolls back one module of an applied patch on a Windows machine by reversing what a backup
 * recorded. RollbackModuleAsync runs a fixed sequence. It checks that the HKLM version equals the
 * patched version, stops the module's services through StopServiceWithRetryAsync and kills a fixed
 * set of background processes. It then restores or deletes files via RestoreModuleFilesAsync,
 * writes the previous version back through RestoreModuleVersionAsync, and restarts the stopped
 * services through StartServiceWithRetryAsync. A stop failure aborts before any file is touched
 * and restarts already-stopped services in reverse order; start, file and registry failures only
 * add warnings to the result.
 */
using System.ServiceProcess;
using Velriro.PatchManager.Rollback.Models;
using Velriro.PatchManager.Shared;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Velriro.PatchManager.Shared.Services;
using Velriro.PatchManager.Shared.Models;

namespace Velriro.PatchManager.Rollback.Core;

/// <summary>
/// Engine for performing hotfix rollbacks with per-module support
/// </summary>
public sealed class RollbackEngine
{
    private readonly ILogger<RollbackEngine> _logger;
    /// <summary>
    /// Consulted only in interactive mode, between retry rounds; when it is null there, a stop or
    /// start that fails its first round of four attempts ends without a second round.
    /// </summary>
    private readonly IServiceOperationDialogService? _dialogService;
    /// <summary>
    /// Fixed at construction; in silent mode each stop or start gets one round of four attempts and
    /// no dialog, otherwise up to three rounds.
    /// </summary>
    private readonly bool _isSilentMode;

    // Retry configuration
    private const int SERVICE_AUTOMATIC_RETRIES = 3; // Number of automatic retry attempts per dialog iteration
    /// <summary>
    /// The dialog appears only between rounds and not after the last one, so with three rounds the
    /// user sees at most two dialogs before the final failure.
    /// </summary>
    private const int SERVICE_MANUAL_RETRIES = 3;     // Number of times to show dialog and retry all automatic attempts
    /// <summary>
    /// Also used as the settle pause after each successful stop, start or restart and after the
    /// process-killing step, not only between retry attempts.
    /// </summary>
    private const int RETRY_DELAY_SECONDS = 10;

    public RollbackEngine(ILogger<RollbackEngine> logger, IServiceOperationDialogService? dialogService = null, bool isSilentMode = false)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _dialogService = dialogService;
        _isSilentMode = isSilentMode;
        _logger.LogInformation("RollbackEngine initialized. Silent mode: {IsSilentMode}, Dialog service available: {HasDialog}",
            _isSilentMode, _dialogService != null);
    }

    /// <summary>
    /// Rolls back a specific module from a patch backup
    /// </summary>
    public async Task<ModuleRollbackResult> RollbackModuleAsync(BackupInfo backup, string moduleName, IProgress<string>? progress = null)
    {
        // ModuleName is set before any check so every early return still identifies the module;
        // IsSuccessful is only assigned near the end or in the outer catch, so early returns leave
        // it at the result type's default.
        var result = new ModuleRollbackResult { ModuleName = moduleName };

        _logger.LogInformation("Starting rollback for module: {Module}", moduleName);
        progress?.Report($"{moduleName}: Preparing rollback...");

        // The outer catch turns any exception not handled by an inner block into a failed result
        // carrying the exception message, so problems are reported through the result rather than
        // thrown to the caller.
        try
        {
            // Get module configuration
            if (backup.PatchConfiguration?.TargetProducts.Modules == null ||
                !backup.PatchConfiguration.TargetProducts.Modules.ContainsKey(moduleName))
            {
                // A null configuration, a null module map or an absent key all end here, before
                // any service, file or registry value is changed.
                result.ErrorMessage = "Module not found in backup configuration";
                _logger.LogError("Module {Module} not found in backup configuration", moduleName);
                return result;
            }

            var module = backup.PatchConfiguration.TargetProducts.Modules[moduleName];

            // An explicit RegistryConfig on the module wins, otherwise one is derived from the
            // module name; the same config is used both to read the current version in step 0 and
            // to write the previous one in step 4.
            var registryConfig = module.RegistryConfig ?? module.GetEffectiveRegistryConfig(moduleName);
            // Resolved once here; step 1 stops exactly these names, in this order, and step 5
            // starts the ones that stopped in the same order.
            var serviceNames = module.EffectiveServiceNames;

            // STEP 0: Version validation - verify current version matches patched version before rolling back
            _logger.LogInformation("STEP 0: Validating version compatibility for module {Module}", moduleName);
            progress?.Report($"{moduleName}: Validating version compatibility...");

            // Read the patched version from PatchConfiguration (version we're rolling back FROM)
            var patchedVersion = module.ProductVersion;
            // patchedVersion is the version being rolled back from; without it the registry
            // comparison below cannot be made, so the method stops before touching anything.
            if (string.IsNullOrEmpty(patchedVersion))
            {
                result.ErrorMessage = "Product version not specified in patch configuration";
                _logger.LogError("Product version not specified for module {Module}", moduleName);
                return result;
            }

            // Validate we have backup data to rollback TO (safety check)
            if (!backup.PreviousModuleVersions.TryGetValue(moduleName, out var previousVersion))
            {
                // previousVersion is the value step 4 writes back; checking for it now means no
                // service is stopped when the target version is unknown.
                result.ErrorMessage = "Module version information not found in backup";
                _logger.LogError("Module {Module} version not found in backup manifest", moduleName);
                return result;
            }

            // Only rollback if current version matches the patched version
            try
            {
                // OpenSubKey returns null when the path does not exist, which leads to the
                // empty-version error below instead of an exception.
                using var versionKey = Registry.LocalMachine.OpenSubKey(registryConfig.Version.RegistryPath);
                var currentVersion = versionKey?.GetValue(registryConfig.Version.KeyName)?.ToString();

                // Covers both a missing key and a key without the named value, as well as a value
                // whose text is empty.
                if (string.IsNullOrEmpty(currentVersion))
                {
                    result.ErrorMessage = "Unable to read current version from registry";
                    _logger.LogError("Unable to read current version for module {Module} from registry", moduleName);
                    return result;
                }

                // This is an exact, case-sensitive string comparison: for example a registry value
                // of 5.2.0 against a configured 5.2 counts as a mismatch and nothing is rolled
                // back.
                if (currentVersion != patchedVersion)
                {
                    result.ErrorMessage = $"Version mismatch - cannot rollback. Current version: {currentVersion}, Expected version: {patchedVersion}";
                    _logger.LogError("Version mismatch for module {Module}: current={Current}, expected patched version={ProductVersion}",
                        moduleName, currentVersion, patchedVersion);
                    progress?.Report($"{moduleName}: Version mismatch - rollback aborted");
                    return result;
                }

                _logger.LogInformation("Version verified for module {Module}: {Version} (matches patched version, will rollback to {PreviousVersion})",
                    moduleName, currentVersion, previousVersion);
                progress?.Report($"{moduleName}: Version verified: {currentVersion}");
            }
            catch (Exception ex)
            {
                // Any exception while reading the version stops the rollback here, before any
                // service is touched.
                result.ErrorMessage = $"Error validating module version: {ex.Message}";
                _logger.LogError(ex, "Error validating version for module {Module}", moduleName);
                return result;
            }

            // STEP 1: Stop services
            _logger.LogInformation("STEP 1: Stopping services for module {Module}", moduleName);
            progress?.Report($"{moduleName}: Stopping services...");

            // Holds every service whose stop call reported success, including ones that were
            // already stopped; names skipped as missing are not added, so they are not restarted
            // later.
            var successfullyStoppedServices = new List<string>();

            foreach (var serviceName in serviceNames)
            {
                // Blank or whitespace-only entries in the service list are skipped without a
                // warning.
                if (string.IsNullOrWhiteSpace(serviceName)) continue;

                try
                {
                    // A missing service is a warning, not an abort, and it is not recorded as
                    // stopped.
                    if (!ServiceExists(serviceName))
                    {
                        _logger.LogWarning("Service {Service} not found - skipping", serviceName);
                        progress?.Report($"{moduleName}: Service '{serviceName}' not found");
                        continue;
                    }

                    // Attempt to stop service with retry logic
                    var stopSuccess = await StopServiceWithRetryAsync(serviceName, moduleName, progress);

                    // False comes either after all retry rounds or when the user cancels at the
                    // dialog; in both cases no file or registry value has been written yet.
                    if (!stopSuccess)
                    {
                        // Service failed to stop after all retries
                        result.ServicesFailedToStop.Add(serviceName);
                        result.ErrorMessage = $"Failed to stop service '{serviceName}' after all retry attempts. Rollback aborted to prevent system instability.";
                        result.WasAborted = true; // Set abort flag to prevent file restoration
                        _logger.LogError("ABORTING ROLLBACK: Failed to stop service {Service} for module {Module}. Files were not modified.", serviceName, moduleName);
                        progress?.Report($"{moduleName}: Failed to stop '{serviceName}' - ABORTING ROLLBACK");

                        // Restart any services that were successfully stopped to restore original state
                        if (successfullyStoppedServices.Count > 0)
                        {
                            _logger.LogInformation("Attempting to restart {Count} previously stopped services to restore original state", successfullyStoppedServices.Count);
                            progress?.Report($"{moduleName}: Restoring services to original state...");

                            // Restarts run in reverse order with one attempt each; the service
                            // that failed to stop is not in the list and is left in whatever state
                            // it reached.
                            await RestartStoppedServicesAsync(successfullyStoppedServices, moduleName, progress);
                        }

                        // Returns without restoring files or the registry, so the module stays on
                        // the patched version.
                        return result;
                    }

                    // Track successfully stopped service
                    successfullyStoppedServices.Add(serviceName);
                    _logger.LogInformation("Successfully stopped service: {Service}", serviceName);

                    // Wait 10 seconds after stopping each service
                    _logger.LogInformation("Waiting 10 seconds after stopping service {Service}...", serviceName);
                    // The pause runs after every stopped service, so with three services it adds
                    // 30 seconds even when each stop succeeds on the first attempt.
                    await Task.Delay(TimeSpan.FromSeconds(RETRY_DELAY_SECONDS));
                }
                catch (Exception ex)
                {
                    // Any exception escaping the stop steps is treated like a failed stop: the
                    // abort flag is set, already-stopped services are restarted, and no file is
                    // changed.
                    result.ServicesFailedToStop.Add(serviceName);
                    result.ErrorMessage = $"Unexpected error stopping service '{serviceName}': {ex.Message}";
                    result.WasAborted = true; // Set abort flag
                    _logger.LogError(ex, "ABORTING ROLLBACK: Unexpected error stopping service {Service}", serviceName);
                    progress?.Report($"{moduleName}: Error stopping '{serviceName}' - ABORTING");

                    // Restart any services that were successfully stopped to restore original state
                    if (successfullyStoppedServices.Count > 0)
                    {
                        await RestartStoppedServicesAsync(successfullyStoppedServices, moduleName, progress);
                    }

                    return result;
                }
            }

            // Store list of services that were successfully stopped for restart in STEP 5
            result.ServicesSuccessfullyStopped = successfullyStoppedServices;
            // Reached only when no stop failed; the list assigned just above is what step 5
            // iterates.
            _logger.LogInformation("All {Count} services stopped successfully for module {Module}", successfullyStoppedServices.Count, moduleName);
            progress?.Report($"{moduleName}: All services stopped");

            // STEP 2: Kill module-specific background processes
            _logger.LogInformation("STEP 2: Checking for module-specific processes...");
            // Process killing runs even when the module has no services, and every failure inside
            // KillProcessIfRunning is only logged, so this step cannot abort the rollback.
            progress?.Report($"{moduleName}: Checking for background processes...");

            // Kill common processes
            KillProcessIfRunning("ProcessingHost.exe");
            KillProcessIfRunning("ftk.exe");

            // Kill module-specific processes
            if (moduleName == "DPM" || moduleName == "DPE" || moduleName == "EP")
            {
                // The extra processes depend on exact, case-sensitive module names; any other
                // module gets only the two common ones.
                KillProcessIfRunning("ProcessingManager.exe");
                KillProcessIfRunning("ProcessingEngine.exe");
            }
            else if (moduleName == "FTK")
            {
                KillProcessIfRunning("FTKPlus.exe");
                KillProcessIfRunning("FTKPlusLite.exe");
            }

            // Wait 10 seconds after killing processes to ensure file locks are released
            _logger.LogInformation("Waiting 10 seconds after killing processes...");
            // This pause runs even when no process was found or killed.
            await Task.Delay(TimeSpan.FromSeconds(RETRY_DELAY_SECONDS));

            progress?.Report($"{moduleName}: Background processes checked");

            // STEP 3: Restore files
            _logger.LogInformation("STEP 3: Restoring files for module {Module}", moduleName);
            progress?.Report($"{moduleName}: Restoring files...");

            // File failures are counted, not thrown, so the registry write in step 4 still runs
            // after a partial restore.
            var fileResult = await RestoreModuleFilesAsync(backup, moduleName, progress);
            result.FilesRestored = fileResult.filesRestored;
            result.FilesFailedToRestore = fileResult.filesFailed;

            if (!fileResult.success)
            {
                result.Warnings.Add($"File restoration partially failed: {fileResult.filesFailed} files could not be restored");
                _logger.LogWarning("File restoration partially failed for {Module}: {Failed} files failed", moduleName, fileResult.filesFailed);
            }

            progress?.Report($"{moduleName}: Files restored ({fileResult.filesRestored} files)");

            // STEP 4: Restore registry version
            _logger.LogInformation("STEP 4: Restoring registry version for module {Module}", moduleName);
            progress?.Report($"{moduleName}: Restoring registry version...");

            // Recorded before the write so the result names the target version even if the write
            // fails.
            result.PreviousVersion = previousVersion;
            // RestoreModuleVersionAsync does its work synchronously and hands back an already
            // completed task.
            var versionRestored = await RestoreModuleVersionAsync(
                registryConfig.Version.RegistryPath,
                registryConfig.Version.KeyName,
                previousVersion);

            result.VersionRestored = versionRestored;

            if (!versionRestored)
            {
                result.Warnings.Add("Failed to restore registry version");
                _logger.LogWarning("Failed to restore registry version for {Module}", moduleName);
            }
            else
            {
                _logger.LogInformation("Successfully restored registry version for {Module} to {Version}", moduleName, previousVersion);
            }

            progress?.Report($"{moduleName}: Registry version restored");

            // STEP 5: Start services
            _logger.LogInformation("STEP 5: Starting services for module {Module}", moduleName);
            progress?.Report($"{moduleName}: Starting services...");

            // Restart only the services that were successfully stopped in STEP 1
            if (result.ServicesSuccessfullyStopped != null && result.ServicesSuccessfullyStopped.Count > 0)
            {
                _logger.LogInformation("Attempting to start {Count} services that were successfully stopped", result.ServicesSuccessfullyStopped.Count);

                // Services start in the same order they were stopped, unlike the abort path, which
                // restarts them in reverse.
                foreach (var serviceName in result.ServicesSuccessfullyStopped)
                {
                    if (string.IsNullOrWhiteSpace(serviceName)) continue;

                    try
                    {
                        // A service that vanished while files were restored is skipped without
                        // being listed as failed to start.
                        if (!ServiceExists(serviceName))
                        {
                            _logger.LogWarning("Service {Service} no longer exists - skipping start", serviceName);
                            progress?.Report($"{moduleName}: Service '{serviceName}' not found");
                            continue;
                        }

                        // A failed start never aborts; it is recorded as a warning and the loop
                        // moves on to the next service.
                        var startSuccess = await StartServiceWithRetryAsync(serviceName, moduleName, progress);

                        if (!startSuccess)
                        {
                            // Service failed to start - add as warning but continue with other services
                            result.ServicesFailedToStart.Add(serviceName);
                            result.Warnings.Add($"Service '{serviceName}' could not be started. Please start it manually using services.msc.");
                            _logger.LogWarning("Service {Service} failed to start after all retries - continuing with warning", serviceName);
                            progress?.Report($"{moduleName}: Failed to start '{serviceName}' - manual start required");
                            continue; // Continue with next service instead of aborting
                        }

                        _logger.LogInformation("Successfully started service: {Service}", serviceName);

                        // Wait 10 seconds after starting each service
                        _logger.LogInformation("Waiting 10 seconds after starting service {Service}...", serviceName);
                        // The pause follows only successful starts, so a failed service adds no
                        // extra wait here beyond its retry delays.
                        await Task.Delay(TimeSpan.FromSeconds(RETRY_DELAY_SECONDS));
                    }
                    catch (Exception ex)
                    {
                        // Exceptions are handled like a failed start: recorded as warnings and the
                        // loop continues.
                        result.ServicesFailedToStart.Add(serviceName);
                        result.Warnings.Add($"Error starting service '{serviceName}': {ex.Message}. Please start it manually.");
                        _logger.LogError(ex, "Unexpected error starting service {Service} - continuing with warning", serviceName);
                        progress?.Report($"{moduleName}: Error starting '{serviceName}' - manual start required");
                        // Continue with next service instead of aborting
                    }
                }
            }
            else
            {
                _logger.LogInformation("No services to start (none were stopped in STEP 1)");
            }

            // Report service startup result
            if (result.ServicesFailedToStart.Count > 0)
            {
                progress?.Report($"{moduleName}: Service restart completed with warnings");
            }
            else
            {
                progress?.Report($"{moduleName}: All services started");
            }

            // Set final result
            result.IsSuccessful = !result.WasAborted && fileResult.success && versionRestored && result.ServicesFailedToStop.Count == 0;
            // Every abort path returns earlier, so the success flag set just above depends only on
            // every file restoring and the registry write verifying; service start failures do not
            // change it.
            _logger.LogInformation("Rollback completed for {Module}: Success={Success}, Aborted={Aborted}, FilesRestored={Files}, ServicesFailedToStart={FailedStart}, Warnings={Warnings}",
                moduleName, result.IsSuccessful, result.WasAborted, result.FilesRestored, result.ServicesFailedToStart.Count, result.Warnings.Count);

            // Start failures only change the progress wording; IsSuccessful can be true while
            // services still need a manual start.
            if (result.IsSuccessful && result.ServicesFailedToStart.Count > 0)
            {
                progress?.Report($"{moduleName}: Rollback completed with warnings - {result.ServicesFailedToStart.Count} service(s) need manual start");
            }
            else if (result.IsSuccessful)
            {
                progress?.Report($"{moduleName}: Rollback completed successfully");
            }
            else if (result.WasAborted)
            {
                progress?.Report($"{moduleName}: Rollback aborted");
            }
            else
            {
                progress?.Report($"{moduleName}: Rollback completed with errors");
            }

            return result;
        }
        catch (Exception ex)
        {
            // Set explicitly because the exception can arrive after partial work, such as files
            // already restored.
            result.IsSuccessful = false;
            result.ErrorMessage = ex.Message;
            _logger.LogError(ex, "Rollback failed for module {Module}", moduleName);
            progress?.Report($"{moduleName}: Rollback failed - {ex.Message}");
            return result;
        }
    }

    /// <summary>
    /// Restores files for a specific module
    /// </summary>
    private async Task<(bool success, int filesRestored, int filesFailed)> RestoreModuleFilesAsync(BackupInfo backup, string moduleName, IProgress<string>? progress)
    {
        // The returned success is true only when nothing counted as failed; skipped entries change
        // neither count.
        int filesRestored = 0;
        int filesFailed = 0;

        // Get files for this module
        var moduleBackupFiles = backup.BackedUpFiles
            .Where(f => f.Module == moduleName)
            .ToList();

        // Matching is exact on the Module field; a module with no recorded files yields (true, 0,
        // 0).
        _logger.LogInformation("Found {Count} files to restore for module {Module}", moduleBackupFiles.Count, moduleName);

        // Restore files
        foreach (var backupFile in moduleBackupFiles)
        {
            // Each file is handled on its own, so one failure is counted and the loop carries on
            // with the next entry.
            try
            {
                // Skip font files: they are system-protected files that require special permissions
                if (IsFontFile(backupFile.OriginalPath))
                {
                    // Checked before the operation type, so a font file added by the patch is left
                    // in place rather than deleted.
                    _logger.LogInformation("Skipping font file (system-protected): {Path}", backupFile.OriginalPath);
                    continue;
                }

                // Check if this was a newly added file (no backup)
                if (backupFile.OperationType == BackupOperationType.Added)
                {
                    // Delete the file that was added
                    if (File.Exists(backupFile.OriginalPath))
                    {
                        // An added file counts as restored when it is deleted; if it is already
                        // gone, nothing is counted either way.
                        File.Delete(backupFile.OriginalPath);
                        filesRestored++;
                        _logger.LogDebug("Deleted added file: {Path}", backupFile.OriginalPath);
                    }
                    continue;
                }

                // Validate backup exists
                if (string.IsNullOrEmpty(backupFile.BackupPath))
                {
                    // A non-added entry without a backup path is skipped and counted as neither
                    // restored nor failed.
                    _logger.LogDebug("Skipping file with no backup: {Path}", backupFile.OriginalPath);
                    continue;
                }

                if (!File.Exists(backupFile.BackupPath))
                {
                    _logger.LogError("Backup file missing, cannot restore: {Path}", backupFile.BackupPath);
                    // A missing backup copy counts as a failure, which makes the returned success
                    // false.
                    filesFailed++;
                    continue;
                }

                // Validate backup integrity if hash is available
                if (!string.IsNullOrEmpty(backupFile.Hash))
                {
                    // Integrity is checked only when a hash was recorded; entries without one are
                    // copied without a check, and a mismatch counts as a failure without touching
                    // the target.
                    var hashValid = await HashValidator.ValidateFileHashAsync(backupFile.BackupPath, backupFile.Hash);
                    if (!hashValid)
                    {
                        _logger.LogError("Backup file corrupted (hash mismatch): {Path}", backupFile.BackupPath);
                        filesFailed++;
                        continue;
                    }
                }

                // Ensure target directory exists
                var targetDir = Path.GetDirectoryName(backupFile.OriginalPath);
                // Recreates a missing parent directory so File.Copy has a destination folder; a
                // path with no directory part skips this.
                if (!string.IsNullOrEmpty(targetDir) && !Directory.Exists(targetDir))
                {
                    Directory.CreateDirectory(targetDir);
                }

                // Restore the file (overwrite existing)
                File.Copy(backupFile.BackupPath, backupFile.OriginalPath, true);
                // Overwrite is true, so the current file is replaced; a file still held open by a
                // running process makes Copy throw, and the catch counts it as failed.
                filesRestored++;
                _logger.LogDebug("Restored file: {Path}", backupFile.OriginalPath);
            }
            catch (Exception ex)
            {
                filesFailed++;
                _logger.LogError(ex, "Failed to restore file: {Path}", backupFile.OriginalPath);
            }
        }

        var success = filesFailed == 0;
        _logger.LogInformation("File restoration for {Module}: {Restored} restored, {Failed} failed", moduleName, filesRestored, filesFailed);

        return (success, filesRestored, filesFailed);
    }

    /// <summary>
    /// Restores version in the registry
    /// </summary>
    private Task<bool> RestoreModuleVersionAsync(string registryPath, string keyName, string version)
    {
        try
        {
            _logger.LogInformation("Restoring version in registry: HKLM\\{Path}\\{Key} = {Version}", registryPath, keyName, version);

            // Opened writable under HKLM; a missing path yields null rather than an exception, and
            // the key is not created.
            using var key = Registry.LocalMachine.OpenSubKey(registryPath, writable: true);

            if (key == null)
            {
                _logger.LogWarning("Registry key not found: {Path}", registryPath);
                return Task.FromResult(false);
            }

            // Written as a string value, matching how step 0 reads and compares versions as
            // strings.
            key.SetValue(keyName, version, RegistryValueKind.String);

            // Verify the value was set correctly
            var verifyValue = key.GetValue(keyName)?.ToString();
            // Reads the value back; only an exact string match with the requested version reports
            // success.
            if (verifyValue == version)
            {
                _logger.LogInformation("Registry version restored and verified: {Version}", version);
                return Task.FromResult(true);
            }
            else
            {
                _logger.LogWarning("Version verification failed. Expected: {Expected}, Got: {Actual}", version, verifyValue);
                return Task.FromResult(false);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error restoring registry version");
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Checks if a Windows service exists
    /// </summary>
    private bool ServiceExists(string serviceName)
    {
        try
        {
            // Constructing a ServiceController does not contact the service; reading Status does,
            // and it throws when the name is unknown.
            using var sc = new ServiceController(serviceName);
            _ = sc.Status; // Access status to verify service exists
            return true;
        }
        catch
        {
            // Any failure reading the status, not only an unknown name, is reported as missing,
            // which callers treat as skip rather than abort.
            return false;
        }
    }

    /// <summary>
    /// Stops a Windows service
    /// </summary>
    private async Task<bool> StopServiceAsync(string serviceName)
    {
        // Runs synchronously; the result depends only on whether Stop and WaitForStatus complete
        // without throwing.
        try
        {
            using var sc = new ServiceController(serviceName);

            // Check if service is already stopped
            if (sc.Status == ServiceControllerStatus.Stopped)
            {
                _logger.LogInformation("Service {Service} is already stopped", serviceName);
                return true;
            }

            // Check if service is in a pending state
            if (sc.Status == ServiceControllerStatus.StopPending)
            {
                _logger.LogInformation("Service {Service} is already stopping, waiting...", serviceName);
                // WaitForStatus throws a timeout exception after 30 seconds, which the catch turns
                // into false.
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                return true;
            }

            _logger.LogInformation("Stopping service: {Service}", serviceName);
            // When the service cannot accept a stop, Stop throws; the catch logs it and returns
            // false so the retry helper can try again.
            sc.Stop();
            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            _logger.LogInformation("Service {Service} stopped successfully", serviceName);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to stop service {Service}", serviceName);
            return false;
        }
    }

    /// <summary>
    /// Starts a Windows service
    /// </summary>
    private async Task<bool> StartServiceAsync(string serviceName)
    {
        try
        {
            // Mirrors StopServiceAsync: already running counts as success, a pending start is
            // waited on for up to 30 seconds, and any exception yields false.
            using var sc = new ServiceController(serviceName);

            // Check if service is already running
            if (sc.Status == ServiceControllerStatus.Running)
            {
                _logger.LogInformation("Service {Service} is already running", serviceName);
                return true;
            }

            // Check if service is in a pending state
            if (sc.Status == ServiceControllerStatus.StartPending)
            {
                _logger.LogInformation("Service {Service} is already starting, waiting...", serviceName);
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                return true;
            }

            _logger.LogInformation("Starting service: {Service}", serviceName);
            sc.Start();
            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            _logger.LogInformation("Service {Service} started successfully", serviceName);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start service {Service}", serviceName);
            return false;
        }
    }

    /// <summary>
    /// Kills a process if it's running (checks for .exe files)
    /// </summary>
    private void KillProcessIfRunning(string processName)
    {
        try
        {
            // Remove .exe extension if present
            var procName = Path.GetFileNameWithoutExtension(processName);
            // GetFileNameWithoutExtension turns ProcessingHost.exe into ProcessingHost, the form
            // GetProcessesByName expects; every matching instance on the local machine is
            // returned.
            var processes = System.Diagnostics.Process.GetProcessesByName(procName);

            if (processes.Length > 0)
            {
                _logger.LogInformation("Found {Count} instance(s) of {Process}, terminating...", processes.Length, processName);
                foreach (var proc in processes)
                {
                    try
                    {
                        proc.Kill();
                        // Waits up to five seconds per instance; the result is not checked, so a
                        // slow exit is still logged as killed.
                        proc.WaitForExit(5000);
                        _logger.LogInformation("Killed process: {Process} (PID: {PID})", processName, proc.Id);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to kill process: {Process} (PID: {PID})", processName, proc.Id);
                    }
                    finally
                    {
                        proc.Dispose();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Lookup errors are only warnings, so the rollback never stops because of this step.
            _logger.LogWarning(ex, "Error checking for process {Process}", processName);
        }
    }

    /// <summary>
    /// Stops a Windows service with retry logic based on mode (silent or interactive)
    /// </summary>
    private async Task<bool> StopServiceWithRetryAsync(string serviceName, string moduleName, IProgress<string>? progress)
    {
        // Silent mode: 4 attempts total (1 initial + 3 retries)
        // Interactive mode: Up to 12 attempts (4 attempts per dialog × 3 dialogs)
        int manualAttempt = 0;
        // Silent mode gets one round; interactive mode gets up to three rounds.
        int maxManualRetries = _isSilentMode ? 1 : SERVICE_MANUAL_RETRIES;
        // Each round has four attempts, so silent gives 1 × 4 = 4 and interactive gives 3 × 4 =
        // 12; the value is used only in log messages.
        int totalPossibleAttempts = maxManualRetries * (SERVICE_AUTOMATIC_RETRIES + 1);

        _logger.LogInformation("Starting service stop with retry: {Service} (Silent mode: {Silent}, Max total attempts: {Total})",
            serviceName, _isSilentMode, totalPossibleAttempts);

        while (manualAttempt < maxManualRetries)
        {
            manualAttempt++;

            // Automatic retries (4 attempts: 1 initial + 3 retries)
            for (int autoRetry = 0; autoRetry <= SERVICE_AUTOMATIC_RETRIES; autoRetry++)
            {
                // The first attempt of a round runs at once and the next three each wait ten
                // seconds, so a fully failing round spends 30 seconds in pauses plus up to 30
                // seconds waiting inside each attempt.
                if (autoRetry > 0)
                {
                    _logger.LogInformation("Waiting {Delay} seconds before automatic retry {Retry}/{Max} for service: {Service}",
                        RETRY_DELAY_SECONDS, autoRetry, SERVICE_AUTOMATIC_RETRIES, serviceName);
                    progress?.Report($"{moduleName}: Waiting {RETRY_DELAY_SECONDS}s before retry ({autoRetry}/{SERVICE_AUTOMATIC_RETRIES})...");
                    await Task.Delay(TimeSpan.FromSeconds(RETRY_DELAY_SECONDS));
                }

                _logger.LogInformation("Attempting to stop service: {Service} (Manual attempt {Manual}/{MaxManual}, Automatic retry {Auto}/{MaxAuto})",
                    serviceName, manualAttempt, maxManualRetries, autoRetry, SERVICE_AUTOMATIC_RETRIES);
                // The label shows round and zero-based attempt, so 2-3 is the fourth attempt of
                // the second round.
                progress?.Report($"{moduleName}: Stopping service '{serviceName}' (attempt {manualAttempt}-{autoRetry})...");

                var success = await StopServiceAsync(serviceName);

                if (success)
                {
                    _logger.LogInformation("Successfully stopped service: {Service} on attempt {Manual}-{Auto}",
                        serviceName, manualAttempt, autoRetry);
                    progress?.Report($"{moduleName}: Service '{serviceName}' stopped successfully");
                    return true;
                }

                // Log failure but continue to next retry automatically
                if (autoRetry < SERVICE_AUTOMATIC_RETRIES)
                {
                    _logger.LogWarning("Failed to stop service: {Service}, will retry automatically (Attempt {Auto}/{Max})",
                        serviceName, autoRetry + 1, SERVICE_AUTOMATIC_RETRIES);
                }
            }

            // Calculate current total attempt number
            int currentTotalAttempt = ((manualAttempt - 1) * (SERVICE_AUTOMATIC_RETRIES + 1)) + (SERVICE_AUTOMATIC_RETRIES + 1);

            // All automatic retries exhausted for this dialog iteration
            _logger.LogWarning("Failed to stop service: {Service} after {Auto} automatic retries (Manual attempt {Manual}/{MaxManual}, Total attempt {Current}/{Total})",
                serviceName, SERVICE_AUTOMATIC_RETRIES + 1, manualAttempt, maxManualRetries, currentTotalAttempt, totalPossibleAttempts);
            // The attempt total computed above counts whole rounds: in round 2 it is (2 - 1) × 4 +
            // 4 = 8.
            progress?.Report($"{moduleName}: Failed to stop '{serviceName}' after {SERVICE_AUTOMATIC_RETRIES + 1} attempts");

            // Silent mode: Exit after all automatic retries without showing dialog
            if (_isSilentMode)
            {
                _logger.LogError("Silent mode: Service {Service} failed to stop after {Attempts} automatic retry attempts",
                    serviceName, currentTotalAttempt);
                progress?.Report($"{moduleName}: Service '{serviceName}' failed to stop (silent mode)");
                return false;
            }

            // Interactive mode: Check if this was the last manual attempt
            if (manualAttempt >= maxManualRetries)
            {
                // All manual attempts exhausted, each with all automatic retries
                _logger.LogError("Failed to stop service: {Service} after {Manual} manual attempts with {Auto} automatic retries each",
                    serviceName, maxManualRetries, SERVICE_AUTOMATIC_RETRIES + 1);
                // Reached after the third round in interactive mode; no dialog follows the last
                // round.
                progress?.Report($"{moduleName}: Service '{serviceName}' failed to stop after all retries");
                return false;
            }

            // Show dialog to user asking to retry or cancel (interactive mode only)
            if (_dialogService != null)
            {
                // True starts another full round of four attempts; false cancels, and the caller
                // turns that into an aborted rollback.
                var userChoice = await _dialogService.ShowServiceOperationFailureDialogAsync(
                    serviceName: serviceName,
                    operationType: "Stop",
                    errorMessage: $"The service could not be stopped after {SERVICE_AUTOMATIC_RETRIES + 1} automatic retry attempts for module '{moduleName}'. " +
                             $"The rollback cannot proceed until this service is stopped. Manual attempt {manualAttempt}/{maxManualRetries}.");

                if (userChoice)
                {
                    _logger.LogInformation("User chose to manually retry stopping service: {Service}", serviceName);
                    progress?.Report($"{moduleName}: User retrying to stop '{serviceName}'...");
                    // Loop continues for next manual attempt with fresh automatic retries
                }
                else
                {
                    _logger.LogError("User cancelled rollback when service {Service} failed to stop", serviceName);
                    progress?.Report($"{moduleName}: User cancelled - service '{serviceName}' could not be stopped");
                    return false;
                }
            }
            else
            {
                // Interactive mode without a dialog service ends after the first round, giving
                // four attempts like silent mode but logged as an error.
                _logger.LogError("No dialog service available in interactive mode for service {Service}", serviceName);
                return false;
            }
        }

        // Should not reach here, but return false as fallback
        return false;
    }

    /// <summary>
    /// Starts a Windows service with retry logic based on mode (silent or interactive)
    /// Failures here are NON-BLOCKING and return false with warning instead of aborting
    /// </summary>
    private async Task<bool> StartServiceWithRetryAsync(string serviceName, string moduleName, IProgress<string>? progress)
    {
        // Silent mode: 4 attempts total (1 initial + 3 retries)
        // Interactive mode: Up to 12 attempts (4 attempts per dialog × 3 dialogs)
        int manualAttempt = 0;
        // Same round structure and attempt counts as StopServiceWithRetryAsync; only what a final
        // false means to the caller differs.
        int maxManualRetries = _isSilentMode ? 1 : SERVICE_MANUAL_RETRIES;
        int totalPossibleAttempts = maxManualRetries * (SERVICE_AUTOMATIC_RETRIES + 1);

        _logger.LogInformation("Starting service start with retry: {Service} (Silent mode: {Silent}, Max total attempts: {Total})",
            serviceName, _isSilentMode, totalPossibleAttempts);

        while (manualAttempt < maxManualRetries)
        {
            manualAttempt++;

            // Automatic retries (4 attempts: 1 initial + 3 retries)
            for (int autoRetry = 0; autoRetry <= SERVICE_AUTOMATIC_RETRIES; autoRetry++)
            {
                if (autoRetry > 0)
                {
                    _logger.LogInformation("Waiting {Delay} seconds before automatic retry {Retry}/{Max} for service: {Service}",
                        RETRY_DELAY_SECONDS, autoRetry, SERVICE_AUTOMATIC_RETRIES, serviceName);
                    progress?.Report($"{moduleName}: Waiting {RETRY_DELAY_SECONDS}s before retry ({autoRetry}/{SERVICE_AUTOMATIC_RETRIES})...");
                    await Task.Delay(TimeSpan.FromSeconds(RETRY_DELAY_SECONDS));
                }

                _logger.LogInformation("Attempting to start service: {Service} (Manual attempt {Manual}/{MaxManual}, Automatic retry {Auto}/{MaxAuto})",
                    serviceName, manualAttempt, maxManualRetries, autoRetry, SERVICE_AUTOMATIC_RETRIES);
                progress?.Report($"{moduleName}: Starting service '{serviceName}' (attempt {manualAttempt}-{autoRetry})...");

                var success = await StartServiceAsync(serviceName);

                if (success)
                {
                    _logger.LogInformation("Successfully started service: {Service} on attempt {Manual}-{Auto}",
                        serviceName, manualAttempt, autoRetry);
                    progress?.Report($"{moduleName}: Service '{serviceName}' started successfully");
                    return true;
                }

                // Log failure but continue to next retry automatically
                if (autoRetry < SERVICE_AUTOMATIC_RETRIES)
                {
                    _logger.LogWarning("Failed to start service: {Service}, will retry automatically (Attempt {Auto}/{Max})",
                        serviceName, autoRetry + 1, SERVICE_AUTOMATIC_RETRIES);
                }
            }

            // Calculate current total attempt number
            int currentTotalAttempt = ((manualAttempt - 1) * (SERVICE_AUTOMATIC_RETRIES + 1)) + (SERVICE_AUTOMATIC_RETRIES + 1);

            // All automatic retries exhausted for this dialog iteration
            _logger.LogWarning("Failed to start service: {Service} after {Auto} automatic retries (Manual attempt {Manual}/{MaxManual}, Total attempt {Current}/{Total})",
                serviceName, SERVICE_AUTOMATIC_RETRIES + 1, manualAttempt, maxManualRetries, currentTotalAttempt, totalPossibleAttempts);
            progress?.Report($"{moduleName}: Failed to start '{serviceName}' after {SERVICE_AUTOMATIC_RETRIES + 1} attempts");

            // Silent mode: Warn and continue after all automatic retries without blocking
            if (_isSilentMode)
            {
                // The caller records this false as a warning and keeps the rollback going.
                _logger.LogWarning("Silent mode: Service {Service} failed to start after {Attempts} automatic retry attempts (rollback will continue with warning)",
                    serviceName, currentTotalAttempt);
                progress?.Report($"{moduleName}: Service '{serviceName}' failed to start (silent mode) - manual start required");
                // Return false but don't abort - let rollback complete with warning
                return false;
            }

            // Interactive mode: Check if this was the last manual attempt
            if (manualAttempt >= maxManualRetries)
            {
                // All manual attempts exhausted - but don't block, just warn
                _logger.LogWarning("Failed to start service: {Service} after {Manual} manual attempts with {Auto} automatic retries each (rollback will continue with warning)",
                    serviceName, maxManualRetries, SERVICE_AUTOMATIC_RETRIES + 1);
                progress?.Report($"{moduleName}: Service '{serviceName}' failed to start - manual start required");
                // Return false but don't abort - let rollback complete with warning
                return false;
            }

            // Show dialog to user asking to retry or continue anyway (interactive mode only)
            if (_dialogService != null)
            {
                // False from this dialog means skip this service, not cancel the rollback; files
                // and registry are already restored at this point.
                var userChoice = await _dialogService.ShowServiceOperationFailureDialogAsync(
                    serviceName: serviceName,
                    operationType: "Start",
                    errorMessage: $"The service could not be started after {SERVICE_AUTOMATIC_RETRIES + 1} automatic retry attempts for module '{moduleName}'. " +
                             $"The files have been rolled back successfully, but the service needs to be started. Manual attempt {manualAttempt}/{maxManualRetries}.");

                if (userChoice)
                {
                    _logger.LogInformation("User chose to manually retry starting service: {Service}", serviceName);
                    progress?.Report($"{moduleName}: User retrying to start '{serviceName}'...");
                    // Loop continues for next manual attempt with fresh automatic retries
                }
                else
                {
                    // Unlike stop failures, start failures don't abort rollback
                    // User chose to skip starting this service - it will need manual start
                    _logger.LogWarning("User chose to skip starting service {Service} - rollback will complete with warning", serviceName);
                    progress?.Report($"{moduleName}: User skipped - service '{serviceName}' needs manual start");
                    return false;
                }
            }
            else
            {
                // No dialog service in interactive mode - just warn and continue
                _logger.LogWarning("No dialog service available in interactive mode for service {Service} - rollback will continue", serviceName);
                return false;
            }
        }

        // Should not reach here, but return false as fallback
        return false;
    }

    /// <summary>
    /// Restarts previously stopped services to restore original state after a rollback abort
    /// </summary>
    private async Task RestartStoppedServicesAsync(List<string> stoppedServices, string moduleName, IProgress<string>? progress)
    {
        // A null or empty list is accepted and returns at once.
        if (stoppedServices == null || stoppedServices.Count == 0)
        {
            _logger.LogInformation("No services to restart");
            return;
        }

        _logger.LogInformation("Attempting to restart {Count} previously stopped services to restore original state", stoppedServices.Count);
        progress?.Report($"{moduleName}: Restarting {stoppedServices.Count} previously stopped service(s)...");

        // Restart in reverse order to handle service dependencies properly
        for (int i = stoppedServices.Count - 1; i >= 0; i--)
        {
            // Walks the list from the end, so services come back in the opposite order to how they
            // were stopped; with [A, B, C], C starts first.
            var serviceName = stoppedServices[i];

            try
            {
                if (!ServiceExists(serviceName))
                {
                    _logger.LogWarning("Service {Service} no longer exists - skipping restart attempt", serviceName);
                    continue;
                }

                // The displayed position counts upward: with three services, i = 2 shows 1/3 and i
                // = 0 shows 3/3.
                _logger.LogInformation("Attempting to restart service: {Service} ({Index}/{Total})",
                    serviceName, (stoppedServices.Count - i), stoppedServices.Count);
                progress?.Report($"{moduleName}: Restarting '{serviceName}' ({stoppedServices.Count - i}/{stoppedServices.Count})...");

                // One call to StartServiceAsync per service, with no retry rounds or dialog.
                var success = await StartServiceAsync(serviceName);

                if (success)
                {
                    _logger.LogInformation("Successfully restarted service: {Service}", serviceName);
                    progress?.Report($"{moduleName}: Service '{serviceName}' restarted");

                    // Wait 10 seconds after restarting each service
                    await Task.Delay(TimeSpan.FromSeconds(RETRY_DELAY_SECONDS));
                }
                else
                {
                    _logger.LogWarning("Failed to restart service: {Service} - may need manual intervention", serviceName);
                    progress?.Report($"{moduleName}: Failed to restart '{serviceName}'");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error attempting to restart service: {Service}", serviceName);
                progress?.Report($"{moduleName}: Error restarting '{serviceName}'");
                // Continue with other services even if one fails to restart
            }
        }

        _logger.LogInformation("Completed restart attempts for previously stopped services");
        progress?.Report($"{moduleName}: Completed service restart attempts");
    }

    /// <summary>
    /// Determines if a file is a font file based on its path and extension.
    /// Font files should be skipped during rollback because they are system-protected.
    /// </summary>
    /// <param name="filePath">The original file path to check</param>
    /// <returns>True if the file is a font file, false otherwise</returns>
    private bool IsFontFile(string filePath)
    {
        // Check filename patterns
        var fileName = Path.GetFileName(filePath).ToLowerInvariant();
        // Only the immediate parent folder's name is checked; for C:\App\Fonts\x.dll it is fonts,
        // which contains font.
        var directoryName = Path.GetFileName(Path.GetDirectoryName(filePath) ?? string.Empty).ToLowerInvariant();

        // Font file patterns: font directories or font file extensions
        var isFontDirectory = directoryName.Contains("font") || directoryName.Contains("_font");
        // Extensions are matched on the lowercased name, so A.TTF matches .ttf; a folder such as
        // fontcache also passes the directory test above.
        var isFontExtension = new[] { ".ttf", ".otf", ".fon", ".ttc", ".woff", ".woff2", ".eot" }.Any(ext => fileName.EndsWith(ext));

        return isFontDirectory || isFontExtension;
    }
}
