using Velriro.PatchManager.Shared.Models;

namespace Velriro.PatchManager.Rollback.Models;

/// <summary>
/// Represents the result of rolling back a single module.
/// </summary>
public sealed class ModuleRollbackResult
{
    /// <summary>
    /// Module display name.
    /// </summary>
    public required string ModuleName { get; set; }

    /// <summary>
    /// Whether the rollback was successful.
    /// </summary>
    public bool IsSuccessful { get; set; }

    /// <summary>
    /// Number of files successfully restored.
    /// </summary>
    public int FilesRestored { get; set; }

    /// <summary>
    /// Number of files that failed to restore.
    /// </summary>
    public int FilesFailedToRestore { get; set; }

    /// <summary>
    /// Number of files skipped (already up-to-date).
    /// </summary>
    public int FilesSkipped { get; set; }

    /// <summary>
    /// Number of files deleted during rollback.
    /// </summary>
    public int FilesDeleted { get; set; }

    /// <summary>
    /// Total files processed (restored + deleted).
    /// </summary>
    public int FilesProcessed => FilesRestored + FilesDeleted;

    /// <summary>
    /// Services that failed to stop.
    /// </summary>
    public List<string> ServicesFailedToStop { get; } = [];

    /// <summary>
    /// Services that failed to start after rollback.
    /// </summary>
    public List<string> ServicesFailedToStart { get; } = [];

    /// <summary>
    /// Services that were successfully stopped before rollback and should be restarted.
    /// </summary>
    public List<string> ServicesSuccessfullyStopped { get; set; } = [];

    /// <summary>
    /// Indicates if the module rollback was aborted due to service issues.
    /// </summary>
    public bool WasAborted { get; set; }

    /// <summary>
    /// Warning messages that don't prevent rollback but should be displayed.
    /// </summary>
    public List<string> Warnings { get; } = [];

    /// <summary>
    /// Error message if rollback failed.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Whether the version info was restored.
    /// </summary>
    public bool VersionRestored { get; set; }

    /// <summary>
    /// Previous version after rollback.
    /// </summary>
    public string? PreviousVersion { get; set; }

    #region Transaction Manager Properties

    /// <summary>
    /// Whether a snapshot was created before rollback.
    /// </summary>
    public bool SnapshotCreated { get; set; }

    /// <summary>
    /// Number of files snapshotted for safety.
    /// </summary>
    public int FilesSnapshotted { get; set; }

    /// <summary>
    /// Whether the transaction was reverted due to a failure.
    /// </summary>
    public bool WasReverted { get; set; }

    /// <summary>
    /// Number of files reverted from snapshot.
    /// </summary>
    public int FilesReverted { get; set; }

    /// <summary>
    /// Number of directories reverted.
    /// </summary>
    public int DirectoriesReverted { get; set; }

    /// <summary>
    /// Number of files that failed to revert.
    /// </summary>
    public int FilesFailedToRevert { get; set; }

    /// <summary>
    /// Current rollback phase (for error handling).
    /// </summary>
    public RollbackPhase CurrentPhase { get; set; }

    /// <summary>
    /// Patched version that was restored if reverted.
    /// </summary>
    public string? PatchedVersion { get; set; }

    #endregion

    /// <summary>
    /// Formatted string showing file processing stats (processed, skipped, failed).
    /// </summary>
    private string FormatFileStats() => $"{FilesProcessed} files processed, {FilesSkipped} skipped, {FilesFailedToRestore} failed";

    /// <summary>
    /// User-friendly status summary.
    /// </summary>
    public string GetStatusMessage()
    {
        // Checks run in priority order (abort, revert, success, partial, failure), so reordering
        // changes which message wins when several flags are set together.
        if (WasAborted)
        {
            // A null ErrorMessage falls back to the service-stop text, since aborts come from
            // service issues.
            return $"Rollback aborted - {ErrorMessage ?? "Service could not be stopped"}";
        }

        // A reverted module returns here before the IsSuccessful checks, so it never reports
        // success.
        if (WasReverted)
        {
            // A single file that could not be reverted makes the message critical, however many
            // others were reverted.
            if (FilesFailedToRevert > 0)
            {
                return $"CRITICAL: Rollback failed and revert incomplete ({FilesReverted} files reverted, {FilesFailedToRevert} failed) - System may be inconsistent";
            }

            return $"Rollback failed and reverted to version {PatchedVersion} ({FilesReverted} files restored from snapshot)";
        }

        // Failed service starts leave the rollback counted as successful; this branch must precede
        // the plain success case or the manual-start hint would be lost.
        if (IsSuccessful && ServicesFailedToStart.Count > 0)
        {
            return $"Rolled back successfully ({FormatFileStats()}, {ServicesFailedToStart.Count} service(s) need manual start)";
        }

        if (IsSuccessful)
        {
            return $"Rolled back successfully to version {PreviousVersion} ({FormatFileStats()})";
        }

        // FilesRestored alone decides "partial"; deletions do not count here, although
        // FormatFileStats includes them. For example, 3 restored and 2 deleted shows "5 files
        // processed".
        if (FilesRestored > 0)
        {
            return $"Partially rolled back ({FormatFileStats()})";
        }

        // Reached when nothing was restored; a null ErrorMessage shows "Unknown error".
        return $"Rollback failed - {ErrorMessage ?? "Unknown error"}";
    }
}
