/*
 * Copies the files a patch added or changed for one module into a snapshot folder, and can later
 * copy them back over their original paths after checking a hash of each copy.
 * CreateModuleSnapshotAsync copies each eligible file to <snapshot root>/<module>/files/<manifest
 * path>, hashes the copy and appends a SnapshotFile to the caller's ModuleSnapshot.
 * RestoreModuleFromSnapshotAsync walks that list, re-hashes each copy and copies it back. The
 * snapshot description can be saved to and reloaded from snapshot-manifest.json in the snapshot
 * root, and CleanupSnapshotAsync removes the root, deleting file by file when a sharing violation
 * blocks a single recursive delete. The class holds only the logger and JSON options; all progress
 * lives in the passed-in ModuleSnapshot and the returned result objects.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Velriro.PatchManager.Shared.Core;
using Velriro.PatchManager.Shared.Models;
using Microsoft.Extensions.Logging;

namespace Velriro.PatchManager.Rollback.Core;

/// <summary>
/// Manages snapshot creation and restoration for atomic module-level rollback
/// </summary>
public class SnapshotManager
{
    /// <summary>
    /// Used for every outcome, because most failures here are caught and turned into log entries
    /// plus result flags rather than thrown.
    /// </summary>
    private readonly ILogger<SnapshotManager> _logger;
    /// <summary>
    /// The same options serve both serializing and deserializing the manifest, so a saved manifest
    /// reads back with matching naming and settings.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions;
    /// <summary>
    /// Shared by both per-file retry loops: at most three attempts, and the third failure ends the
    /// loop with a failure result.
    /// </summary>
    private const int MaxRetryAttempts = 3;
    /// <summary>
    /// Compared against the low 16 bits of an IOException HResult; for example 0x80070020 &amp;
    /// 0xFFFF = 0x20 = 32.
    /// </summary>
    private const int SharingViolationError = 32; // Windows ERROR_SHARING_VIOLATION: the file is being used by another process
    /// <summary>
    /// Indexed by attempt - 1 in the restore loop, so a failed first attempt waits 10 s and a
    /// failed second attempt waits 30 s before trying again.
    /// </summary>
    private static readonly int[] RetryDelaysMs = { 10000, 30000, 60000 }; // 10s, 30s, 60s

    /// <summary>
    /// Initializes a new instance of the SnapshotManager class
    /// </summary>
    /// <param name="logger">Logger for diagnostic output</param>
    public SnapshotManager(ILogger<SnapshotManager> logger)
    {
        // Fails fast on a null logger, since every other member logs without a null check.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Takes the shared write settings from JsonDefaults instead of building options locally.
        _jsonOptions = JsonDefaults.WriteOptions;
    }

    /// <summary>
    /// Checks if there's an old snapshot folder from a previous rollback attempt and cleans it up
    /// Prevents permission issues on subsequent rollback attempts
    /// </summary>
    /// <param name="backupLocation">Backup directory location</param>
    /// <returns>True if no old snapshot exists or cleanup succeeded, false if cleanup failed</returns>
    public async Task<bool> CheckAndCleanOldSnapshotsAsync(string backupLocation)
    {
        // The outer catch covers failures in the existence check itself; the inner catch covers
        // failures of the delete.
        try
        {
            // The leftover folder is looked for under a fixed name, .rollback-transaction, inside
            // the backup location.
            var snapshotRootPath = Path.Combine(backupLocation, ".rollback-transaction");

            // A missing folder counts as success, so the method returns true both on a first run
            // and after a successful cleanup.
            if (Directory.Exists(snapshotRootPath))
            {
                _logger.LogWarning("Found existing snapshot folder from previous rollback attempt: {SnapshotPath}", snapshotRootPath);
                _logger.LogInformation("Attempting to clean up old snapshot folder");

                try
                {
                    // A recursive delete removes the whole leftover tree, including any manifest
                    // and per-module copies from the earlier attempt.
                    Directory.Delete(snapshotRootPath, recursive: true);
                    _logger.LogInformation("Successfully deleted old snapshot folder");
                    return true;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to delete old snapshot folder");
                    _logger.LogWarning("Continuing with rollback despite cleanup failure");
                    // False only reports that cleanup failed; nothing here stops the caller, so
                    // deciding whether to go on is left to it.
                    return false;
                }
            }

            _logger.LogDebug("No old snapshot folder found");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking for old snapshots");
            return false;
        }
    }

    /// <summary>
    /// Creates a snapshot of a module's files before any destructive operations
    /// </summary>
    public async Task<SnapshotResult> CreateModuleSnapshotAsync(
        string moduleName,
        BackupInfo backupInfo,
        string snapshotRootPath,
        ModuleSnapshot moduleSnapshot)
    {
        // Files are selected for the module by a case-insensitive name match, eligible ones are
        // copied with retries, and the totals and completion flag are written into moduleSnapshot
        // and returned.
        _logger.LogInformation("Creating snapshot for module: {ModuleName}", moduleName);

        // Starts as successful and is set false by any per-file failure, but the loop keeps going,
        // so one run reports every file that failed.
        var result = new SnapshotResult { IsSuccessful = true };
        // Counted only for the summary log; a missing file does not mark the snapshot as failed.
        var filesSkippedNotExist = 0; // Counter for files that don't exist
        // Font files are counted separately and never copied, in line with the same test used when
        // restoring and when sizing.
        var filesSkippedFont = 0; // Counter for font files (system-protected)

        try
        {
            // Create module-specific snapshot directory
            var moduleSnapshotPath = Path.Combine(snapshotRootPath, moduleName);
            // CreateDirectory does nothing if the folder already exists, so calling this again for
            // the same module reuses the folder, and copies inside it are overwritten.
            Directory.CreateDirectory(moduleSnapshotPath);

            _logger.LogInformation("Snapshot directory created: {SnapshotPath}", moduleSnapshotPath);

            // Get all files for this module
            var moduleFiles = backupInfo.BackedUpFiles
                .Where(f => f.Module.Equals(moduleName, StringComparison.OrdinalIgnoreCase))
                .ToList();

            _logger.LogInformation("Files in manifest for module {ModuleName}: {FileCount}", moduleName, moduleFiles.Count);

            // Operation types other than Added, Modified, Replaced and NewerVersion fall through
            // every branch and are neither copied nor counted as skipped.
            foreach (var backupFile in moduleFiles)
            {
                // Special handling for different operation types
                if (IsFontFile(backupFile.OriginalPath))
                {
                    // The font test runs before the operation-type checks, so a font file is
                    // skipped whatever its operation type.
                    filesSkippedFont++;
                    _logger.LogDebug("Skipping font file (system-protected): {Path}", backupFile.OriginalPath);
                }
                else if (backupFile.OperationType == BackupOperationType.Added)
                {
                    // ADDED operation: snapshot the patch-added file for revert safety
                    if (File.Exists(backupFile.OriginalPath))
                    {
                        _logger.LogInformation("Snapshotting ADDED file (for revert safety): {Path}", backupFile.OriginalPath);
                        // The file that exists now, after patching, is copied, so a later restore
                        // can put it back exactly as it is at this point.
                        var snapshotFile = await SnapshotSingleFileWithRetryAsync(
                            backupFile.OriginalPath,
                            moduleSnapshotPath,
                            backupFile.ManifestPath);

                        // A null result means every retry attempt failed; only successful copies
                        // are appended, so moduleSnapshot.Files holds only entries with
                        // IsSnapshotted set.
                        if (snapshotFile != null)
                        {
                            moduleSnapshot.Files.Add(snapshotFile);
                            result.FilesSnapshotted++;
                            result.TotalSize += snapshotFile.Size;

                            _logger.LogInformation("Snapshot created: {Path} (hash: {Hash}, size: {Size} bytes)",
                                backupFile.OriginalPath, snapshotFile.Hash.Substring(0, Math.Min(16, snapshotFile.Hash.Length)) + "...",
                                snapshotFile.Size);
                        }
                        else
                        {
                            // One failed file marks the whole module snapshot unsuccessful, yet
                            // the loop continues with the rest.
                            result.FilesFailed++;
                            result.FileErrors.Add($"Failed to snapshot added file: {backupFile.OriginalPath}");
                            result.IsSuccessful = false;

                            _logger.LogError("Failed to snapshot added file: {Path}", backupFile.OriginalPath);
                        }
                    }
                    else
                    {
                        // An added file already gone from disk has nothing to copy, and it is not
                        // treated as an error.
                        filesSkippedNotExist++;
                        _logger.LogDebug("Added file does not exist (may have been deleted): {FilePath}", backupFile.OriginalPath);
                    }
                }
                else if (backupFile.OperationType == BackupOperationType.Modified ||
                         backupFile.OperationType == BackupOperationType.Replaced ||
                         backupFile.OperationType == BackupOperationType.NewerVersion)
                {
                    // MODIFIED, REPLACED, NEWER_VERSION: snapshot the patch-modified version
                    if (File.Exists(backupFile.OriginalPath))
                    {
                        _logger.LogInformation("Snapshotting {OperationType} file: {Path}",
                            backupFile.OperationType.ToString().ToUpper(), backupFile.OriginalPath);
                        // Same copy-and-hash path as for added files; for these three operation
                        // types the current on-disk version is copied.
                        var snapshotFile = await SnapshotSingleFileWithRetryAsync(
                            backupFile.OriginalPath,
                            moduleSnapshotPath,
                            backupFile.ManifestPath);

                        if (snapshotFile != null)
                        {
                            moduleSnapshot.Files.Add(snapshotFile);
                            result.FilesSnapshotted++;
                            result.TotalSize += snapshotFile.Size;

                            _logger.LogInformation("Snapshot created: {Path} (hash: {Hash}, size: {Size} bytes)",
                                backupFile.OriginalPath, snapshotFile.Hash.Substring(0, Math.Min(16, snapshotFile.Hash.Length)) + "...",
                                snapshotFile.Size);
                        }
                        else
                        {
                            result.FilesFailed++;
                            result.FileErrors.Add($"Failed to snapshot file: {backupFile.OriginalPath}");
                            result.IsSuccessful = false;

                            _logger.LogError("Failed to snapshot {OperationType} file: {Path}",
                                backupFile.OperationType.ToString().ToUpper(), backupFile.OriginalPath);
                        }
                    }
                    else
                    {
                        // A missing modified or replaced file is only counted and logged, so the
                        // module can still finish as successful.
                        filesSkippedNotExist++;
                        _logger.LogDebug("File does not exist for snapshot: {FilePath}", backupFile.OriginalPath);
                    }
                }
            }

            // Finalize module snapshot
            moduleSnapshot.TotalSize = result.TotalSize;
            // IsComplete mirrors IsSuccessful, so it is false as soon as any single file failed,
            // even if others were copied.
            moduleSnapshot.IsComplete = result.IsSuccessful;
            // Local time is used for the stamp. On the exception path these fields are left
            // unchanged.
            moduleSnapshot.SnapshotTimestamp = DateTime.Now;

            // Comprehensive snapshot summary
            _logger.LogInformation("Snapshot Summary for Module {ModuleName}", moduleName);
            _logger.LogInformation("Total files in manifest: {Total}", moduleFiles.Count);
            _logger.LogInformation("Files successfully snapshotted: {Success}", result.FilesSnapshotted);
            _logger.LogInformation("Files failed to snapshot: {Failed}", result.FilesFailed);

            // Example: 2 fonts and 3 missing files give totalSkipped = 5; unmatched operation
            // types are not part of this count.
            var totalSkipped = filesSkippedNotExist + filesSkippedFont;
            if (totalSkipped > 0)
            {
                _logger.LogInformation("Files Skipped (not applicable for snapshot)");
                if (filesSkippedFont > 0)
                    _logger.LogInformation("  Font files (system-protected): {Count}", filesSkippedFont);
                if (filesSkippedNotExist > 0)
                    _logger.LogInformation("  Files that don't exist on disk: {Count}", filesSkippedNotExist);
                _logger.LogInformation("Total skipped: {TotalSkipped}", totalSkipped);
            }

            // Converts bytes to megabytes with two decimals; for example 5,242,880 bytes prints as
            // 5.00 MB.
            _logger.LogInformation("Total snapshot size: {SizeMB:F2} MB", result.TotalSize / (1024.0 * 1024.0));
            _logger.LogInformation("Snapshot statistics: {Success} snapshotted, {Skipped} skipped, {Failed} failed",
                result.FilesSnapshotted, totalSkipped, result.FilesFailed);

            // Each collected per-file error is logged again in the summary, so all failures show
            // up together at the end.
            if (!result.IsSuccessful)
            {
                // The message carries only the count; the individual paths stay in FileErrors.
                result.ErrorMessage = $"Failed to snapshot {result.FilesFailed} file(s) for module {moduleName}";
                _logger.LogError("Module {ModuleName} snapshot FAILED: {FailedCount} files failed",
                    moduleName, result.FilesFailed);

                foreach (var error in result.FileErrors)
                {
                    _logger.LogError("  - {Error}", error);
                }
            }
            else
            {
                _logger.LogInformation("Module {ModuleName} snapshot completed successfully", moduleName);
            }

            // The result is returned even on failure, so the caller decides whether to abort based
            // on IsSuccessful and FilesFailed.
            return result;
        }
        catch (Exception ex)
        {
            // An exception here, such as failing to create the module folder, ends the whole
            // module snapshot; moduleSnapshot may already hold entries for files copied before it.
            _logger.LogError(ex, "Failed to create snapshot for module {ModuleName}", moduleName);
            result.IsSuccessful = false;
            result.ErrorMessage = $"Exception during snapshot: {ex.Message}";
            return result;
        }
    }

    /// <summary>
    /// Restores a module from its snapshot (true atomic revert)
    /// </summary>
    public async Task<RevertResult> RestoreModuleFromSnapshotAsync(ModuleSnapshot moduleSnapshot, bool isFinalRevert = false)
    {
        // Files are restored one by one, each after a hash check of its copy. Every entry is
        // attempted even after a failure, and the module counts as reverted only if none failed.
        _logger.LogInformation("Starting REVERT operation for module {ModuleName} from snapshot", moduleSnapshot.ModuleName);
        _logger.LogInformation("Snapshot contains {FileCount} files to restore", moduleSnapshot.Files.Count);

        // Both flags start true, so a snapshot with no files ends as successful with zero files
        // reverted and ModulesReverted = 1.
        var result = new RevertResult { IsSuccessful = true, IsSystemConsistent = true };
        var filesSkippedFont = 0; // Counter for font files

        try
        {
            // Files are restored in the order they were added to the list during snapshot
            // creation.
            foreach (var snapshotFile in moduleSnapshot.Files)
            {
                // Entries never copied are skipped without counting as failures, so they do not
                // affect success.
                if (!snapshotFile.IsSnapshotted)
                {
                    _logger.LogWarning("Skipping file that was not successfully snapshotted: {FilePath}",
                        snapshotFile.OriginalPath);
                    continue;
                }

                // Skip font files - they can't be restored due to font cache locks
                if (IsFontFile(snapshotFile.OriginalPath))
                {
                    // Fonts are skipped here too; since creation never adds them, this mainly
                    // covers lists built or loaded elsewhere.
                    filesSkippedFont++;
                    _logger.LogDebug("Skipping font file during revert (system-protected): {Path}", snapshotFile.OriginalPath);
                    continue;
                }

                _logger.LogInformation("Reverting file from snapshot: {Path} (size: {Size} bytes, hash: {Hash})",
                    snapshotFile.OriginalPath, snapshotFile.Size, snapshotFile.Hash.Substring(0, Math.Min(16, snapshotFile.Hash.Length)) + "...");

                // isFinalRevert is passed down to the per-file restore.
                var restoreSuccess = await RestoreFileFromSnapshotWithRetryAsync(snapshotFile, isFinalRevert);

                if (restoreSuccess)
                {
                    result.FilesReverted++;
                    _logger.LogInformation("File successfully reverted: {Path}", snapshotFile.OriginalPath);
                }
                else
                {
                    // Any failed file marks the system as possibly inconsistent, because the other
                    // files in the module may already have been overwritten.
                    result.FilesFailed++;
                    result.CriticalErrors.Add($"Failed to revert file: {snapshotFile.OriginalPath}");
                    result.IsSystemConsistent = false;
                    result.IsSuccessful = false;

                    _logger.LogError("CRITICAL: Failed to revert file: {Path}", snapshotFile.OriginalPath);
                }
            }

            // Success needs every attempted file restored; skipped entries do not count against
            // it.
            if (result.IsSuccessful)
            {
                _logger.LogInformation("Module {ModuleName} successfully reverted from snapshot: {FileCount} files restored",
                    moduleSnapshot.ModuleName, result.FilesReverted);

                if (filesSkippedFont > 0)
                {
                    _logger.LogInformation("  Font files skipped (system-protected): {Count}", filesSkippedFont);
                }

                // Counts this single module; the caller can add these per-module results together.
                result.ModulesReverted++;
            }
            else
            {
                // The log gives succeeded and failed counts so the partly reverted state can be
                // judged.
                _logger.LogError("CRITICAL: Module {ModuleName} revert INCOMPLETE: {Success} succeeded, {Failed} FAILED",
                    moduleSnapshot.ModuleName, result.FilesReverted, result.FilesFailed);

                if (filesSkippedFont > 0)
                {
                    _logger.LogInformation("  Font files skipped (system-protected): {Count}", filesSkippedFont);
                }

                _logger.LogError("System may be in an INCONSISTENT state!");
                foreach (var error in result.CriticalErrors)
                {
                    _logger.LogError("  - {Error}", error);
                }

                // ModulesFailed and ErrorMessage are set only on this path and on the exception
                // path.
                result.ModulesFailed++;
                result.ErrorMessage = $"Failed to revert {result.FilesFailed} file(s) for module {moduleSnapshot.ModuleName}";
            }

            return result;
        }
        catch (Exception ex)
        {
            // An unexpected exception stops restoring the remaining files, so files after the
            // failure point keep their current content.
            _logger.LogError(ex, "Failed to restore module {ModuleName} from snapshot", moduleSnapshot.ModuleName);
            result.IsSuccessful = false;
            result.IsSystemConsistent = false;
            result.ModulesFailed++;
            result.ErrorMessage = $"Exception during revert: {ex.Message}";
            result.CriticalErrors.Add($"Module {moduleSnapshot.ModuleName}: {ex.Message}");
            return result;
        }
    }

    /// <summary>
    /// Saves snapshot manifest for tracking and validation
    /// </summary>
    public async Task SaveSnapshotManifestAsync(SnapshotManifest manifest)
    {
        try
        {
            // The file name is fixed and must match the one LoadSnapshotManifestAsync reads.
            var manifestPath = Path.Combine(manifest.SnapshotRootPath, "snapshot-manifest.json");
            // The whole manifest is serialized with the shared options; WriteAllTextAsync replaces
            // any existing file.
            var json = JsonSerializer.Serialize(manifest, _jsonOptions);
            await File.WriteAllTextAsync(manifestPath, json);

            _logger.LogDebug("Snapshot manifest saved: {ManifestPath}", manifestPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save snapshot manifest");
            // Unlike most methods here this rethrows, so the caller sees a failed save as an
            // exception.
            throw;
        }
    }

    /// <summary>
    /// Loads snapshot manifest for retry/recovery operations
    /// </summary>
    public async Task<SnapshotManifest> LoadSnapshotManifestAsync(string snapshotRootPath)
    {
        try
        {
            // Looks in the same location SaveSnapshotManifestAsync writes to.
            var manifestPath = Path.Combine(snapshotRootPath, "snapshot-manifest.json");

            // A missing manifest is logged as an error and yields null instead of throwing.
            if (!File.Exists(manifestPath))
            {
                _logger.LogError("Snapshot manifest not found: {ManifestPath}", manifestPath);
                // Despite the non-nullable return type, null is returned here, on a null
                // deserialization result and on any exception, so callers must check for it.
                return null!;
            }

            var json = await File.ReadAllTextAsync(manifestPath);
            // Deserialize can return null, for example when the file holds the JSON literal null.
            var manifest = JsonSerializer.Deserialize<SnapshotManifest>(json, _jsonOptions);

            if (manifest != null)
            {
                _logger.LogDebug("Snapshot manifest loaded: {TransactionId}", manifest.TransactionId);
            }

            return manifest!;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load snapshot manifest");
            // Read or parse errors are reduced to null with a log entry.
            return null!;
        }
    }

    /// <summary>
    /// Cleans up snapshot files after successful rollback completion
    /// </summary>
    public async Task<bool> CleanupSnapshotAsync(string snapshotRootPath)
    {
        try
        {
            _logger.LogInformation("Cleaning up snapshot folder: {SnapshotPath}", snapshotRootPath);

            // A missing folder is treated as already cleaned up.
            if (!Directory.Exists(snapshotRootPath))
            {
                _logger.LogInformation("Snapshot folder does not exist, nothing to clean up");
                return true;
            }

            // Try to delete the entire directory
            try
            {
                // A single recursive delete is tried first; only a sharing violation leads to the
                // slower per-entry cleanup.
                Directory.Delete(snapshotRootPath, recursive: true);
                _logger.LogInformation("Snapshot folder deleted successfully");
                return true;
            }
            catch (IOException ioEx) when ((ioEx.HResult & 0xFFFF) == SharingViolationError)
            {
                // Some files are locked (like font files being scanned)
                // Try to delete what we can and log the locked files
                _logger.LogWarning("Directory deletion failed due to file locks, attempting selective cleanup");

                // The selective result is returned directly, so true means the root was still
                // fully removed.
                return await CleanupSnapshotSelectiveAsync(snapshotRootPath);
            }
        }
        catch (Exception ex)
        {
            // Any other failure, including non-sharing IO errors, returns false and is logged as
            // non-critical.
            _logger.LogError(ex, "Failed to cleanup snapshot folder (non-critical)");
            _logger.LogWarning("Snapshot cleanup failed, but this is not critical. Folder can be manually deleted later.");
            return false;
        }
    }

    /// <summary>
    /// Performs selective cleanup of snapshot folder, deleting only files that can be deleted
    /// while logging files that are locked (safe to ignore after rollback)
    /// </summary>
    private async Task<bool> CleanupSnapshotSelectiveAsync(string snapshotRootPath)
    {
        try
        {
            // First, try to delete all files we can
            var allFiles = Directory.GetFiles(snapshotRootPath, "*.*", SearchOption.AllDirectories);

            // Each file is deleted on its own so that a locked file does not stop the others from
            // being removed.
            foreach (var file in allFiles)
            {
                try
                {
                    // Files that fail to delete are left in place and logged at debug level only.
                    File.Delete(file);
                }
                catch (Exception deleteEx)
                {
                    _logger.LogDebug("Failed to delete file {FilePath}: {ErrorMessage}", file, deleteEx.Message);
                }
            }

            // Then try to delete empty directories
            var allDirectories = Directory.GetDirectories(snapshotRootPath, "*", SearchOption.AllDirectories)
                .OrderByDescending(d => d.Length); // Delete deepest first

            // Sorted by descending path length, a child folder always comes before its parent
            // because its full path is longer.
            foreach (var dir in allDirectories)
            {
                try
                {
                    // Only empty folders are deleted; a folder that still holds a locked file, or
                    // a parent of one, stays.
                    if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
                    {
                        Directory.Delete(dir);
                    }
                }
                catch (Exception dirEx)
                {
                    _logger.LogDebug("Failed to delete directory {DirPath}: {ErrorMessage}", dir, dirEx.Message);
                }
            }

            // Finally, try to delete the root snapshot folder
            try
            {
                // Only the top level of the root is checked here, since the sweeps above have
                // already removed what they could below it.
                var remaining = Directory.GetFiles(snapshotRootPath);
                // The root is deleted only when it has neither files nor subfolders left.
                if (remaining.Length == 0 && !Directory.EnumerateDirectories(snapshotRootPath).Any())
                {
                    Directory.Delete(snapshotRootPath);
                    _logger.LogInformation("Snapshot folder cleaned up successfully (selective cleanup)");
                    return true;
                }
                else
                {
                    _logger.LogWarning("Snapshot folder not completely empty after selective cleanup: {SnapshotPath}", snapshotRootPath);
                    return false;
                }
            }
            catch (Exception rootEx)
            {
                _logger.LogWarning("Failed to delete root snapshot directory: {ErrorMessage}", rootEx.Message);
                return false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Selective cleanup failed");
            return false;
        }
    }

    /// <summary>
    /// Calculates how much disk space is needed for snapshots
    /// of the given modules.
    /// </summary>
    public long CalculateRequiredSnapshotSize(BackupInfo backupInfo, List<string> modulesToRollback)
    {
        // Sums the current on-disk size of every file that CreateModuleSnapshotAsync would copy
        // for the given modules.
        long requiredSize = 0;

        try
        {
            // Calculate size needed for all files that will be affected
            foreach (var module in modulesToRollback)
            {
                // The same case-insensitive module match as in snapshot creation, so the estimate
                // covers the same files.
                var moduleFiles = backupInfo.BackedUpFiles
                    .Where(f => f.Module.Equals(module, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                // Files that do not exist add nothing, matching the skipped-not-exist case in
                // snapshot creation.
                foreach (var backupFile in moduleFiles)
                {
                    // Skip font files - they're excluded from snapshot
                    if (IsFontFile(backupFile.OriginalPath))
                    {
                        continue;
                    }

                    // For ADDED files: include patch-added files (for revert safety)
                    if (backupFile.OperationType == BackupOperationType.Added)
                    {
                        if (File.Exists(backupFile.OriginalPath))
                        {
                            try
                            {
                                var fileInfo = new FileInfo(backupFile.OriginalPath);
                                // FileInfo.Length is the current byte size of the patched file
                                // that would be copied.
                                requiredSize += fileInfo.Length;
                            }
                            catch
                            {
                                // If we can't read file info, assume 1MB default
                                requiredSize += 1048576;
                            }
                        }
                    }
                    // For MODIFIED/REPLACED/NEWER_VERSION files: include patch-modified versions (current files)
                    else if (backupFile.OperationType == BackupOperationType.Modified ||
                             backupFile.OperationType == BackupOperationType.Replaced ||
                             backupFile.OperationType == BackupOperationType.NewerVersion)
                    {
                        if (File.Exists(backupFile.OriginalPath))
                        {
                            try
                            {
                                var fileInfo = new FileInfo(backupFile.OriginalPath);
                                // If reading the size fails, the size recorded at backup time is
                                // added instead; for added files a fixed 1 MiB is used.
                                requiredSize += fileInfo.Length;
                            }
                            catch
                            {
                                // If we can't read file info, use backup size as fallback
                                requiredSize += backupFile.Size;
                            }
                        }
                    }
                }
            }

            // The total is logged in readable form, for example 1,572,864 bytes as 1.5 MB.
            _logger.LogInformation("Calculated snapshot size for {ModuleCount} modules: {Size}",
                modulesToRollback.Count, FormatBytes(requiredSize));

            return requiredSize;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error calculating snapshot size");
            // On error the estimate is 0, which a caller cannot tell apart from having nothing to
            // copy.
            return 0;
        }
    }

    /// <summary>
    /// Formats bytes to human-readable format
    /// </summary>
    private string FormatBytes(long bytes)
    {
        // Unit labels step by powers of 1024; TB is the largest, so larger values stay in TB.
        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        double len = bytes;
        int order = 0;

        // Divides until the value drops below 1024 or the last unit is reached; 5,368,709,120
        // bytes takes three divisions and gives 5 GB.
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len /= 1024;
        }

        // The 0.## format drops trailing zeros: 1536 bytes prints as 1.5 KB and 2048 bytes as 2
        // KB.
        return $"{len:0.##} {sizes[order]}";
    }

    /// <summary>
    /// Determines if an exception is due to file locking
    /// </summary>
    private bool IsFileLockedException(Exception ex)
    {
        // Check for common file locking exceptions
        if (ex is IOException ioEx)
        {
            // Check HResult for sharing violation (0x80070020) and lock violation (0x80070021)
            var hResult = ioEx.HResult;
            // Unlike the cleanup filter, this compares the full HResult, so only these two exact
            // codes count as locked.
            return hResult == unchecked((int)0x80070020) || // ERROR_SHARING_VIOLATION
                   hResult == unchecked((int)0x80070021);   // ERROR_LOCK_VIOLATION
        }

        // Non-IO exceptions are never treated as locks, so the retry loops handle them through
        // their general catch.
        return false;
    }

    /// <summary>
    /// Determines if a file path corresponds to a Windows font file
    /// Font files are locked by Windows font cache and cannot be snapshotted/reverted
    /// </summary>
    private bool IsFontFile(string filePath)
    {
        // Lower-casing makes both the extension and folder tests case-insensitive.
        var fileName = Path.GetFileName(filePath).ToLowerInvariant();
        // Only the immediate parent folder's name is tested; for C:\Windows\Fonts\a.dat this is
        // "fonts", which matches.
        var directory = Path.GetFileName(Path.GetDirectoryName(filePath) ?? string.Empty).ToLowerInvariant();

        // Check if file is in a fonts directory
        var isFontDirectory = directory.Contains("font") || directory.Contains("_font");

        // Check for common font file extensions
        var fontExtensions = new[] { ".ttf", ".otf", ".fon", ".ttc", ".woff", ".woff2", ".eot" };
        var isFontExtension = fontExtensions.Any(ext => fileName.EndsWith(ext));

        // Either condition is enough, so any file inside a folder whose name contains "font" is
        // treated as a font.
        return isFontDirectory || isFontExtension;
    }

    /// <summary>
    /// Creates single file snapshot with retry logic and hash generation
    /// Retries after a 5s delay on failure
    /// </summary>
    private async Task<SnapshotFile> SnapshotSingleFileWithRetryAsync(
        string sourceFilePath,
        string moduleSnapshotPath,
        string manifestPath)
    {
        // Counts from 1; the third attempt either succeeds or returns null.
        int attempt = 1;

        // Each pass rebuilds the target path and redoes the copy, so a retry starts from a fresh
        // copy.
        while (attempt <= MaxRetryAttempts)
        {
            // Example: moduleSnapshotPath C:\b\.rollback-transaction\ModA and manifestPath
            // bin\app.dll give C:\b\.rollback-transaction\ModA\files\bin\app.dll; manifestPath
            // must be relative, because Path.Combine drops earlier parts when a later part is
            // rooted.
            try
            {
                // Generate snapshot file path preserving directory structure
                // Manifest paths are placed in the module's "files" subfolder
                var snapshotFilePath = Path.Combine(moduleSnapshotPath, "files", manifestPath);

                // Ensure target directory exists
                var snapshotDir = Path.GetDirectoryName(snapshotFilePath);
                // Creates the nested subfolders taken from the manifest path before copying into
                // them.
                if (!string.IsNullOrEmpty(snapshotDir) && !Directory.Exists(snapshotDir))
                {
                    Directory.CreateDirectory(snapshotDir);
                }

                // Copy file to snapshot
                File.Copy(sourceFilePath, snapshotFilePath, overwrite: true);

                // Generate hash of the snapshot copy
                var snapshotHash = await HashValidator.GenerateFileHashAsync(snapshotFilePath);
                // The size and hash come from the copy, so later restores check the copy against
                // exactly what was written.
                var snapshotFileInfo = new FileInfo(snapshotFilePath);

                // IsSnapshotted is set only here, on success, which is what the restore loop
                // checks before using an entry.
                var snapshotFile = new SnapshotFile
                {
                    OriginalPath = sourceFilePath,
                    SnapshotPath = snapshotFilePath,
                    Hash = snapshotHash,
                    Size = snapshotFileInfo.Length,
                    IsSnapshotted = true
                };

                _logger.LogDebug("Snapshot operation completed: {FilePath} → {SnapshotPath}",
                    sourceFilePath, snapshotFilePath);

                // Returning from inside the loop ends the retries on the first success.
                return snapshotFile;
            }
            catch (IOException ioEx) when (IsFileLockedException(ioEx) && attempt < MaxRetryAttempts)
            {
                _logger.LogWarning("File locked during snapshot, retry {Attempt}/{MaxAttempts}: {FilePath} - {ErrorMessage}",
                    attempt, MaxRetryAttempts, sourceFilePath, ioEx.Message);
                _logger.LogWarning("Waiting {DelayMs}ms before retry", 5000);

                // Wait 5 seconds before retry
                await Task.Delay(5000);
            }
            catch (Exception ex)
            {
                // Lock errors on the last attempt fail the filter above and land here, so every
                // kind of error ends at attempt 3.
                if (attempt == MaxRetryAttempts)
                {
                    _logger.LogError(ex, "Snapshot FAILED after {Attempts} attempts: {FilePath} - {ErrorType}: {ErrorMessage}",
                        MaxRetryAttempts, sourceFilePath, ex.GetType().Name, ex.Message);
                    // Null signals failure to CreateModuleSnapshotAsync, which records the file as
                    // failed.
                    return null!;
                }

                _logger.LogWarning("Snapshot error, retry {Attempt}/{MaxAttempts}: {FilePath} - {ErrorType}: {ErrorMessage}",
                    attempt, MaxRetryAttempts, sourceFilePath, ex.GetType().Name, ex.Message);
                // Non-lock errors also get the same fixed 5 s wait before the next attempt.
                await Task.Delay(5000);
            }

            // Reached only after a caught failure that did not return.
            attempt++;
        }

        _logger.LogError("Snapshot FAILED after {Attempts} retry attempts: {FilePath}", MaxRetryAttempts, sourceFilePath);
        return null!;
    }

    /// <summary>
    /// Restores a file from its snapshot location with retry logic
    /// </summary>
    private async Task<bool> RestoreFileFromSnapshotWithRetryAsync(SnapshotFile snapshotFile, bool isFinalRevert)
    {
        // Same three-attempt limit as snapshotting, but with the longer 10 s and 30 s waits from
        // RetryDelaysMs.
        int attempt = 1;

        while (attempt <= MaxRetryAttempts)
        {
            try
            {
                // Only retries are logged here; the first attempt is already announced by the
                // caller.
                if (attempt > 1)
                {
                    _logger.LogInformation("Retry attempt {Attempt}/{MaxAttempts} for reverting file: {FilePath}",
                        attempt, MaxRetryAttempts, snapshotFile.OriginalPath);
                }

                // Verify snapshot file exists and is valid
                if (!File.Exists(snapshotFile.SnapshotPath))
                {
                    _logger.LogError("CRITICAL: Snapshot file not found: {SnapshotPath}", snapshotFile.SnapshotPath);
                    _logger.LogError("Cannot revert {OriginalPath} - snapshot missing!",snapshotFile.OriginalPath);
                    return false;
                }

                // Verify snapshot integrity
                _logger.LogDebug("Verifying snapshot integrity: {SnapshotPath}", snapshotFile.SnapshotPath);

                // Re-hashing the copy catches any change to it since it was made; a mismatch
                // returns false immediately with no retry.
                var currentSnapshotHash = await HashValidator.GenerateFileHashAsync(snapshotFile.SnapshotPath);
                // Hashes are compared as exact strings, so the same HashValidator must produce
                // both values.
                if (currentSnapshotHash != snapshotFile.Hash)
                {
                    _logger.LogError("CRITICAL: Snapshot integrity check FAILED for: {SnapshotPath}",
                        snapshotFile.SnapshotPath);
                    _logger.LogError("Expected hash: {ExpectedHash}", snapshotFile.Hash);
                    _logger.LogError("Actual hash:   {ActualHash}", currentSnapshotHash);
                    _logger.LogError("Snapshot may be corrupted! Cannot safely revert {OriginalPath}", snapshotFile.OriginalPath);
                    return false;
                }

                _logger.LogDebug("Snapshot integrity verified");

                // Ensure target directory exists
                var targetDir = Path.GetDirectoryName(snapshotFile.OriginalPath);
                // Recreates missing parent folders, so a file whose folder was removed after
                // patching can still be restored.
                if (!string.IsNullOrEmpty(targetDir) && !Directory.Exists(targetDir))
                {
                    _logger.LogDebug("Creating target directory for revert: {Dir}", targetDir);
                    Directory.CreateDirectory(targetDir);
                }

                // Restore file from snapshot (overwrite existing)
                _logger.LogDebug("Copying snapshot → original: {SnapshotPath} → {OriginalPath}",
                    snapshotFile.SnapshotPath, snapshotFile.OriginalPath);

                // Overwrites whatever is at the original path now; if the original is gone, it is
                // created again.
                File.Copy(snapshotFile.SnapshotPath, snapshotFile.OriginalPath, overwrite: true);

                _logger.LogDebug("Revert operation completed successfully");

                return true;
            }
            catch (IOException ioEx) when (IsFileLockedException(ioEx) && attempt < MaxRetryAttempts)
            {
                // Example: a lock on attempt 1 waits RetryDelaysMs[0] = 10,000 ms, and a lock on
                // attempt 2 waits RetryDelaysMs[1] = 30,000 ms.
                var delayMs = RetryDelaysMs[attempt - 1];
                _logger.LogWarning("File locked during revert, retry {Attempt}/{MaxAttempts}: {FilePath}",
                    attempt, MaxRetryAttempts, snapshotFile.OriginalPath);
                _logger.LogWarning("Error: {ErrorMessage}", ioEx.Message);
                _logger.LogWarning("Waiting {DelaySeconds} seconds before retry...", delayMs / 1000);

                await Task.Delay(delayMs);
            }
            catch (Exception ex)
            {
                // A lock on the third attempt fails the filter above and is handled here as a
                // final failure.
                if (attempt == MaxRetryAttempts)
                {
                    _logger.LogError(ex, "CRITICAL: Revert FAILED after {MaxAttempts} attempts: {FilePath}", MaxRetryAttempts, snapshotFile.OriginalPath);
                    _logger.LogError("Error type: {ErrorType}, Message: {ErrorMessage}", ex.GetType().Name, ex.Message);
                    return false;
                }

                // Non-lock errors such as access denied use the same growing waits as lock errors.
                var delayMs = RetryDelaysMs[attempt - 1];
                _logger.LogWarning("Revert error, retry {Attempt}/{MaxAttempts}: {FilePath}", attempt, MaxRetryAttempts, snapshotFile.OriginalPath);
                _logger.LogWarning("Error type: {ErrorType}, Message: {ErrorMessage}", ex.GetType().Name, ex.Message);
                _logger.LogWarning("Waiting {DelaySeconds} seconds before retry...", delayMs / 1000);

                await Task.Delay(delayMs);
            }

            // Moves to the next index in RetryDelaysMs, so the wait grows with each retry.
            attempt++;
        }

        // Logs that the original may be left in its patched or partly written state.
        _logger.LogError("CRITICAL: Failed to revert file after {MaxAttempts} attempts: {FilePath}", MaxRetryAttempts, snapshotFile.OriginalPath);
        _logger.LogError("System may be in an INCONSISTENT state!");
        return false;
    }
}
