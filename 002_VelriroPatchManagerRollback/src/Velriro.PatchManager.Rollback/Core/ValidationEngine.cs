/*
 * Decides whether a backup folder can be used for rollback by running a fixed sequence of checks
 * in ValidateBackupAsync and recording each finding as info, warning or error on a
 * ValidationResult. Four checks act as gates: the directory, the backup-manifest.json file, its
 * JSON parse and its patch configuration; failing any one returns the result at once, before
 * IsValid is assigned. After the gates, the checks always run in full and only add messages:
 * backed-up file presence and hashes, HKLM registry install paths and versions, free disk space
 * and a running installer process. At the end IsValid is true exactly when no error was added, and
 * warnings never block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;
using Velriro.PatchManager.Shared;
using Velriro.PatchManager.Shared.Core;
using Velriro.PatchManager.Shared.Models;
using Velriro.PatchManager.Rollback.Models;

namespace Velriro.PatchManager.Rollback.Core;

public sealed class ValidationEngine
{
    private readonly ILogger<ValidationEngine> _logger;

    /// <summary>
    /// The logger is required; a null one fails at construction rather than on first use.
    /// </summary>
    public ValidationEngine(ILogger<ValidationEngine> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Failures in reading the manifest, hashing files, reading the registry and checking disk
    /// space are caught and recorded as messages, so callers read IsValid, Errors and Warnings
    /// rather than catching exceptions.
    /// </summary>
    public async Task<ValidationResult> ValidateBackupAsync(string backupDirectory)
    {
        var result = new ValidationResult
        {
            BackupDirectory = backupDirectory
        };

        _logger.LogInformation("Starting validation for backup directory: {BackupDirectory}", backupDirectory);
        // Findings go both to the logger and into the result's lists; the logger calls have no
        // effect on the outcome.
        result.AddInfo($"Validating backup in: {backupDirectory}");

        // Check if backup directory exists
        _logger.LogInformation("Checking backup directory exists...");
        // Without the directory nothing else can be checked, so the result is returned with this
        // single error.
        if (!Directory.Exists(backupDirectory))
        {
            result.AddError($"Backup directory does not exist: {backupDirectory}");
            _logger.LogError("Backup directory not found: {BackupDirectory}", backupDirectory);
            return result;
        }
        
        result.AddInfo("Backup directory found");
        _logger.LogInformation("Backup directory verified");

        // Check for backup manifest
        _logger.LogInformation("Checking for backup manifest file...");
        // The manifest name is fixed and it must sit directly in the backup directory, not in a
        // subfolder.
        var manifestPath = Path.Combine(backupDirectory, "backup-manifest.json");
        if (!File.Exists(manifestPath))
        {
            result.AddError("Backup manifest file (backup-manifest.json) not found");
            _logger.LogError("Manifest file not found at: {ManifestPath}", manifestPath);
            return result;
        }
        
        result.AddInfo("Backup manifest file found");
        _logger.LogInformation("Manifest file verified at: {ManifestPath}", manifestPath);

        // Try to parse the manifest
        _logger.LogInformation("Parsing backup manifest...");
        BackupInfo? backup;
        try
        {
            var manifestJson = await File.ReadAllTextAsync(manifestPath);
            // Deserialize returns null when the file holds the JSON literal null, which is why the
            // null check below is needed on top of the JsonException catch.
            backup = JsonSerializer.Deserialize<BackupInfo>(manifestJson, JsonDefaults.ReadOptions);
            
            if (backup == null)
            {
                result.AddError("Failed to parse backup manifest - invalid JSON format");
                _logger.LogError("Failed to deserialize backup manifest");
                return result;
            }

            // BackupInfo is attached only after a non-null parse, so it is set on every result
            // that got past parsing, including one later rejected for missing configuration.
            result.BackupInfo = backup;
            result.AddInfo($"Manifest parsed successfully (Backup ID: {backup.BackupId})");
            result.AddInfo($"  Backup created: {backup.Timestamp:yyyy-MM-dd HH:mm:ss} UTC");
            result.AddInfo($"  Files tracked: {backup.BackedUpFiles.Count}");
            // TotalSize is treated as bytes and divided by 1024 twice: 5,242,880 prints as 5.00
            // MB.
            result.AddInfo($"  Total size: {backup.TotalSize / 1024.0 / 1024.0:F2} MB");
            
            _logger.LogInformation("Manifest parsed successfully - Backup ID: {BackupId}, Files: {FileCount}, Size: {SizeMB:F2} MB", 
                backup.BackupId, backup.BackedUpFiles.Count, backup.TotalSize / 1024.0 / 1024.0);
        }
        catch (JsonException jsonEx)
        {
            // Malformed JSON gets its own message; this catch has to precede the general one, and
            // both end validation.
            result.AddError($"Invalid JSON in backup manifest: {jsonEx.Message}");
            _logger.LogError(jsonEx, "JSON parsing error in manifest");
            return result;
        }
        catch (Exception ex)
        {
            result.AddError($"Error reading backup manifest: {ex.Message}");
            _logger.LogError(ex, "Error reading manifest file");
            return result;
        }

        // Validate patch configuration is present
        _logger.LogInformation("Validating manifest structure...");
        
        // The registry and version stages read TargetProducts from this configuration, so
        // validation cannot go on without it.
        if (backup.PatchConfiguration == null)
        {
            result.AddError("Backup manifest is missing patch configuration data - this backup was created by an older version and cannot be used for user-initiated rollback");
            _logger.LogError("Patch configuration missing from backup manifest");
            return result;
        }
        
        result.AddInfo("Patch configuration data present");
        _logger.LogInformation("Patch configuration data validated");

        // Validate previous versions are present
        if (backup.PreviousModuleVersions == null || backup.PreviousModuleVersions.Count == 0)
        {
            // Only a warning: with no version data the two module loops below have nothing to
            // iterate and add no messages.
            result.AddWarning("No previous version information found - registry versions will not be restored");
            _logger.LogWarning("Previous module versions missing from backup manifest");
        }
        else
        {
            // This count and listing include the __SUITE__ entry, which the registry and version
            // loops below skip.
            result.AddInfo($"Previous version data found for {backup.PreviousModuleVersions.Count} module(s)");
            
            _logger.LogInformation("Found version data for {ModuleCount} module(s)", backup.PreviousModuleVersions.Count);
            foreach (var kvp in backup.PreviousModuleVersions)
            {
                result.AddInfo($"  {kvp.Key}: {kvp.Value}");
                _logger.LogInformation("  Module: {ModuleName} -> Version: {Version}", kvp.Key, kvp.Value);
            }
        }

        // Validate files exist in backup
        if (backup.BackedUpFiles.Count == 0)
        {
            // An empty file list warns but does not stop; the integrity loop then does nothing and
            // the summary reports "All 0 backup files verified".
            result.AddWarning("No files found in backup - nothing to restore");
            _logger.LogWarning("Backup contains no files");
        }

        // Verify backup file integrity
        _logger.LogInformation("Validating backup file integrity...");
        result.AddInfo("Validating backup files...");
        
        int missingFiles = 0;
        int corruptedFiles = 0;
        // validatedFiles counts only files whose hash was checked and matched; a file with no Hash
        // passes silently and is not counted. Example: one matching hashed file, one unhashed file
        // and one entry with no BackupPath give "All 1 backup files verified".
        int validatedFiles = 0;
        
        foreach (var file in backup.BackedUpFiles)
        {
            // Entries with no BackupPath are skipped with no message and no count.
            if (string.IsNullOrEmpty(file.BackupPath))
                continue;
                
            if (!File.Exists(file.BackupPath))
            {
                result.AddError($"Backup file missing: {file.ManifestPath}");
                _logger.LogError("Backup file not found: {BackupPath}", file.BackupPath);
                missingFiles++;
                continue;
            }
            
            // Validate hash if available
            if (!string.IsNullOrEmpty(file.Hash))
            {
                try
                {
                    // A thrown hashing error is treated like a mismatch: it adds an error and
                    // counts as corrupted.
                    bool hashValid = await HashValidator.ValidateFileHashAsync(file.BackupPath, file.Hash);
                    if (!hashValid)
                    {
                        result.AddError($"Backup file corrupted (hash mismatch): {file.ManifestPath}");
                        _logger.LogError("Hash validation failed for: {BackupPath}", file.BackupPath);
                        corruptedFiles++;
                        continue;
                    }
                    
                    validatedFiles++;
                }
                catch (Exception ex)
                {
                    result.AddError($"Error validating file hash: {file.ManifestPath} - {ex.Message}");
                    _logger.LogError(ex, "Error during hash validation for: {BackupPath}", file.BackupPath);
                    corruptedFiles++;
                    continue;
                }
            }
        }
        
        if (missingFiles > 0 || corruptedFiles > 0)
        {
            // This summary error comes on top of the per-file errors above; any one of those
            // already makes IsValid false.
            result.AddError($"Backup integrity check failed: {missingFiles} missing, {corruptedFiles} corrupted");
            _logger.LogError(
                "Backup validation failed: {Missing} missing files, {Corrupted} corrupted files",
                missingFiles,
                corruptedFiles
            );
        }
        else
        {
            result.AddInfo($"All {validatedFiles} backup files verified successfully");
            _logger.LogInformation("All {ValidatedFiles} backup files verified successfully", validatedFiles);
        }

        // Check current system state - which modules are installed
        _logger.LogInformation("Checking module installation status...");
        result.AddInfo("Checking current system state...");
        int modulesChecked = 0;
        
        // The null-conditional with Enumerable.Empty lets the loop run over a missing dictionary;
        // the __SUITE__ entry gets no per-module registry check.
        foreach (var kvp in backup.PreviousModuleVersions?.Where(kv => kv.Key != "__SUITE__") ?? Enumerable.Empty<KeyValuePair<string, string>>())
        {
            var moduleName = kvp.Key;
            
            if (!backup.PatchConfiguration.TargetProducts.Modules.ContainsKey(moduleName))
            {
                result.AddWarning($"Module {moduleName} not found in patch configuration");
                _logger.LogWarning("Module {Module} not found in patch configuration", moduleName);
                continue;
            }
            
            var moduleConfig = backup.PatchConfiguration.TargetProducts.Modules[moduleName];
            // An explicit RegistryConfig wins; otherwise GetEffectiveRegistryConfig derives one
            // from the module name.
            var registryConfig = moduleConfig.RegistryConfig ?? moduleConfig.GetEffectiveRegistryConfig(moduleName);
            
            try
            {
                // OpenSubKey returns null for an absent key, and the null-conditionals turn that
                // into an empty installPath, which is handled as a warning below.
                using var key = Registry.LocalMachine.OpenSubKey(registryConfig.InstallPath.RegistryPath);
                var installPath = key?.GetValue(registryConfig.InstallPath.KeyName)?.ToString();
                
                // This whole installation pass yields only warnings and info, so an uninstalled
                // module does not fail validation; modulesChecked is only logged.
                if (string.IsNullOrEmpty(installPath))
                {
                    result.AddWarning($"Module {moduleName} no longer found in registry - may have been uninstalled");
                    _logger.LogWarning("Module {Module} not found in registry", moduleName);
                    continue;
                }
                
                result.AddInfo($"Module {moduleName} found at: {installPath}");
                _logger.LogInformation("Module {Module} found at: {InstallPath}", moduleName, installPath);
                modulesChecked++;
            }
            catch (Exception ex)
            {
                result.AddWarning($"Error checking module {moduleName} registry: {ex.Message}");
                _logger.LogWarning(ex, "Error checking registry for module {Module}", moduleName);
            }
        }
        
        _logger.LogInformation("Completed module installation status check - {ModulesChecked} modules verified", modulesChecked);
        
        // Validate product versions match for all modules
        _logger.LogInformation("Validating module versions for rollback compatibility...");
        result.AddInfo("Checking version compatibility...");
        int compatibleModules = 0;
        int incompatibleModules = 0;
        
        // Second pass with the same filters; a module missing from the configuration is only
        // logged here because the first pass already warned about it.
        foreach (var kvp in backup.PreviousModuleVersions?.Where(kv => kv.Key != "__SUITE__") ?? Enumerable.Empty<KeyValuePair<string, string>>())
        {
            var moduleName = kvp.Key;
            var previousVersion = kvp.Value;
            
            if (!backup.PatchConfiguration.TargetProducts.Modules.ContainsKey(moduleName))
            {
                _logger.LogWarning("Module {Module} not found in patch configuration - skipping version check", moduleName);
                continue;
            }
            
            var moduleConfig = backup.PatchConfiguration.TargetProducts.Modules[moduleName];
            var registryConfig = moduleConfig.RegistryConfig ?? moduleConfig.GetEffectiveRegistryConfig(moduleName);
            
            // The expected version is ProductVersion from the backed-up patch configuration, not
            // the PreviousModuleVersions value held in previousVersion.
            var productVersion = moduleConfig.ProductVersion;
                
            if (string.IsNullOrEmpty(productVersion))
            {
                result.AddWarning($"Module {moduleName} - Product version not specified in patch configuration");
                _logger.LogWarning("Product version not specified for module {Module}", moduleName);
                continue;
            }
            
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(registryConfig.Version.RegistryPath);
                var currentVersion = key?.GetValue(registryConfig.Version.KeyName)?.ToString();
                
                if (string.IsNullOrEmpty(currentVersion))
                {
                    result.AddWarning($"Module {moduleName} - Unable to read current version from registry");
                    _logger.LogWarning("Unable to read current version for module {Module}", moduleName);
                    continue;
                }
                
                // Compare current version in registry with product version from the patch configuration
                if (currentVersion != productVersion)
                {
                    // Each mismatch is stored with its expected and current versions, so callers
                    // get structured data per module, not just the warning text.
                    result.ModuleVersionMismatches[moduleName] = new ModuleVersionMismatch
                    {
                        ModuleName = moduleName,
                        ExpectedVersion = productVersion,
                        CurrentVersion = currentVersion
                    };
                    
                    result.AddWarning($"Module {moduleName} version mismatch:");
                    result.AddWarning($"  Expected (from backup): {productVersion}");
                    result.AddWarning($"  Current (installed):    {currentVersion}");
                    result.AddWarning("  This module cannot be rolled back (version mismatch)");
                    
                    _logger.LogWarning(
                        "Version mismatch for module {Module}: product version {ProductVersion}, current {Current}",
                        moduleName, productVersion, currentVersion);
                    
                    incompatibleModules++;
                    continue;
                }
                
                result.AddInfo($"Module {moduleName} version verified: {currentVersion}");
                _logger.LogInformation("Version match for module {Module}: {Version}", moduleName, currentVersion);
                compatibleModules++;
            }
            catch (Exception ex)
            {
                // A registry exception counts as neither compatible nor incompatible, so on its
                // own it cannot fail this stage.
                result.AddWarning($"Error checking version for module {moduleName}: {ex.Message}");
                _logger.LogWarning(ex, "Error checking version for module {Module}", moduleName);
            }
        }
        
        // A single mismatch fails validation; when no module could be compared at all, neither
        // branch runs and no summary is added.
        if (incompatibleModules > 0)
        {
            result.AddError($"Version compatibility check failed: {incompatibleModules} module(s) have version mismatches and cannot be rolled back");
            result.AddError("All modules must have matching versions to proceed with rollback");
            _logger.LogError(
                "Version compatibility check failed: {Compatible} compatible, {Incompatible} incompatible",
                compatibleModules,
                incompatibleModules
            );
        }
        else if (compatibleModules > 0)
        {
            result.AddInfo($"All {compatibleModules} module(s) have matching versions");
            _logger.LogInformation("All {Compatible} module(s) have matching versions", compatibleModules);
        }
        
        // Check available disk space for transactional rollback
        // Transactional rollback needs space for snapshots of modified/deleted files during operation
        // Formula: 4x snapshot size (snapshot + work area + buffer for rollback + operation)
        // The snapshot size = sum of all file sizes that will be modified/deleted during rollback
        _logger.LogInformation("Checking available disk space for transactional rollback...");
        try
        {
            // Free space is measured on the drive that holds the backup directory; any exception
            // in this block, including building DriveInfo, becomes an error, so an unverifiable
            // disk fails validation.
            var driveInfo = new DriveInfo(Path.GetPathRoot(backupDirectory));
            
            // Calculate snapshot size: sum of all files that will be modified or deleted
            long snapshotSize = 0;
            
            // Add sizes of files that will be modified or deleted (these form the snapshot)
            foreach (var file in backup.BackedUpFiles)
            {
                // Only FileSwap, Modified and Deleted entries whose OriginalPath still exists add
                // to the snapshot; other operation types and absent originals add nothing.
                if (file.OperationType == BackupOperationType.FileSwap)
                {
                    // Count the original file that will be snapshotted
                    if (File.Exists(file.OriginalPath))
                    {
                        try
                        {
                            snapshotSize += new FileInfo(file.OriginalPath).Length;
                        }
                        catch 
                        { 
                            // An unreadable FileSwap original falls back to a fixed 1,048,576-byte
                            // guess, whereas Modified and Deleted fall back to the recorded Size.
                            snapshotSize += 1024 * 1024; // 1MB default estimate
                        }
                    }
                }
                else if (file.OperationType == BackupOperationType.Modified || 
                    file.OperationType == BackupOperationType.Deleted)
                {
                    // Count the original file that will be snapshotted
                    if (File.Exists(file.OriginalPath))
                    {
                        try
                        {
                            snapshotSize += new FileInfo(file.OriginalPath).Length;
                        }
                        catch 
                        { 
                            // If we can't read the file, estimate based on backup size
                            snapshotSize += file.Size;
                        }
                    }
                }
            }
            
            // Formula: 4x snapshot size
            // - 1x for the snapshot itself
            // - 1x for working space (copying, writing)
            // - 1x for rollback buffer (if rollback needs to happen)
            // - 1x for operation buffer (concurrent operations, safety margin)
            long requiredSpace = snapshotSize * 4;
            
            // Example: originals of 10 MB and 5 MB give a 15 MB snapshot and 60 MB required; with
            // 40 MB available the check fails and asks to free 20 MB.
            result.AddInfo($"Snapshot size calculation: {snapshotSize / 1024.0 / 1024.0:F2} MB");
            result.AddInfo($"Required free space (4x): {requiredSpace / 1024.0 / 1024.0:F2} MB");
            result.AddInfo($"Available free space: {driveInfo.AvailableFreeSpace / 1024.0 / 1024.0:F2} MB");
            
            _logger.LogInformation(
                "Disk space check: Snapshot size {SnapshotMB:F2} MB, Required {RequiredMB:F2} MB (4x), Available {AvailableMB:F2} MB",
                snapshotSize / 1024.0 / 1024.0,
                requiredSpace / 1024.0 / 1024.0,
                driveInfo.AvailableFreeSpace / 1024.0 / 1024.0
            );
            
            // AvailableFreeSpace is the space usable by the current user, which can be below the
            // drive's total free space when quotas apply.
            if (driveInfo.AvailableFreeSpace < requiredSpace)
            {
                result.AddError("Insufficient disk space for transactional rollback");
                result.AddError($"  Available: {driveInfo.AvailableFreeSpace / 1024.0 / 1024.0:F2} MB");
                result.AddError($"  Required: {requiredSpace / 1024.0 / 1024.0:F2} MB (4x snapshot size for transaction safety)");
                // The shortfall is required minus available, which is positive only in this
                // branch.
                result.AddError($"  Please free up at least {(requiredSpace - driveInfo.AvailableFreeSpace) / 1024.0 / 1024.0:F2} MB of disk space");
                
                _logger.LogError(
                    "Insufficient disk space: {AvailableMB:F2} MB available, {RequiredMB:F2} MB required for transactional rollback",
                    driveInfo.AvailableFreeSpace / 1024.0 / 1024.0,
                    requiredSpace / 1024.0 / 1024.0
                );
            }
            else
            {
                result.AddInfo("Disk space check: PASSED");
                _logger.LogInformation(
                    "Disk space check PASSED: {AvailableMB:F2} MB available, {RequiredMB:F2} MB required",
                    driveInfo.AvailableFreeSpace / 1024.0 / 1024.0,
                    requiredSpace / 1024.0 / 1024.0
                );
            }
        }
        catch (Exception ex)
        {
            result.AddError($"Could not verify disk space: {ex.Message}");
            _logger.LogError(ex, "Error checking disk space");
        }
        
        // Check for conflicting processes
        _logger.LogInformation("Checking for conflicting processes...");
        // Only the current process name is needed; the using declaration disposes the object when
        // the method returns.
        using var currentProcess = Process.GetCurrentProcess();
        var currentProcessName = currentProcess.ProcessName;
        // Matches are dropped when their name equals this program's own process name, so if this
        // program itself runs under the searched name, every match is filtered out and nothing is
        // reported.
        var installerProcesses = Process.GetProcessesByName("VelriroForensicToolsPatch");
        var conflictingProcesses = installerProcesses
            .Where(p => p.ProcessName != currentProcessName)
            .ToList();
        if (conflictingProcesses.Any())
        {
            result.AddError("Another patch installer is currently running - close it before performing rollback");
            _logger.LogError("Patch installer is running - found {ProcessCount} conflicting processes", conflictingProcesses.Count);
            
            // Conflicting Process objects are disposed here and the rest by the loop below, so
            // each object returned by GetProcessesByName is disposed once.
            foreach (var process in conflictingProcesses)
            {
                process.Dispose();
            }
        }
        else
        {
            result.AddInfo("No conflicting patch processes detected");
            _logger.LogInformation("No conflicting patch processes detected");
        }

        foreach (var process in installerProcesses.Except(conflictingProcesses))
        {
            process.Dispose();
        }



        // Final validation result (module installation state is checked but doesn't affect validity)
        result.IsValid = result.Errors.Count == 0;
        
        // Only on this path, past all four gates, is IsValid assigned; the early returns above
        // leave it at ValidationResult's default.
        _logger.LogInformation(
            "Validation complete: {Result}, {Errors} errors, {Warnings} warnings",
            result.IsValid ? "PASSED" : "FAILED",
            result.Errors.Count,
            result.Warnings.Count
        );

        return result;
    }
}
