namespace Velriro.PatchManager.Rollback.Models;

/// <summary>
/// Represents the overall result of a rollback operation across multiple modules.
/// </summary>
public sealed class RollbackOperationResult
{
    /// <summary>
    /// Results for each module that was rolled back.
    /// </summary>
    public List<ModuleRollbackResult> ModuleResults { get; } = [];

    /// <summary>
    /// Whether all modules were successfully rolled back.
    /// </summary>
    public bool IsFullySuccessful { get; set; }

    /// <summary>
    /// Whether some modules were successfully rolled back (partial success).
    /// </summary>
    public bool IsPartiallySuccessful { get; set; }

    /// <summary>
    /// When the rollback operation started.
    /// </summary>
    public DateTime StartTime { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// When the rollback operation completed.
    /// </summary>
    public DateTime EndTime { get; set; }

    /// <summary>
    /// Duration of the rollback operation.
    /// </summary>
    public TimeSpan Duration => EndTime - StartTime;

    /// <summary>
    /// Whether the suite version was restored to predecessor version.
    /// </summary>
    public bool SuiteVersionRestored { get; set; }

    /// <summary>
    /// Whether we attempted restore the suite version (false if no version info existed).
    /// </summary>
    public bool SuiteVersionAttempted { get; set; }

    /// <summary>
    /// Warning message if suite version restore was attempted but failed.
    /// </summary>
    public string? SuiteVersionWarning { get; set; }

    #region Transaction Manager Properties

    /// <summary>
    /// Indicates if the overall rollback was reverted due to a failure.
    /// </summary>
    public bool WasReverted { get; set; }

    #endregion

    /// <summary>
    /// Total number of successfully rolled back modules.
    /// </summary>
    public int SuccessfulModules => ModuleResults.Count(m => m.IsSuccessful);

    /// <summary>
    /// Total number of failed modules.
    /// </summary>
    public int FailedModules => ModuleResults.Count(m => !m.IsSuccessful);

    /// <summary>
    /// Total files restored across all modules.
    /// </summary>
    public int TotalFilesRestored => ModuleResults.Sum(m => m.FilesRestored);

    /// <summary>
    /// Total files that failed to restore across all modules.
    /// </summary>
    public int TotalFilesFailed => ModuleResults.Sum(m => m.FilesFailedToRestore);

    /// <summary>
    /// User-friendly summary of the rollback operation.
    /// </summary>
    public string GetSummary()
    {
        // Revert is checked first, so the success flags are ignored once WasReverted is set.
        if (WasReverted)
        {
            // One module with an unreverted file makes the whole summary critical; the counts are
            // summed across all modules.
            var hasFailedReverts = ModuleResults.Any(m => m.FilesFailedToRevert > 0);
            if (hasFailedReverts)
            {
                var revertedFromSnapshot = ModuleResults.Sum(m => m.FilesReverted);
                var failedReverts = ModuleResults.Sum(m => m.FilesFailedToRevert);
                return $"⚠ CRITICAL: Rollback failed and revert incomplete. {revertedFromSnapshot} files reverted from snapshot, {failedReverts} files failed to revert. System may be in an inconsistent state. Please review the transaction log and contact support.";
            }

            var reverted = ModuleResults.Sum(m => m.FilesReverted);
            // The version comes from the first module only; with no modules or a null
            // PatchedVersion it reads "previous".
            var restoredVersion = ModuleResults.FirstOrDefault()?.PatchedVersion ?? "previous";
            return $"↶ Rollback failed and was automatically undone. System remains at version {restoredVersion}. {reverted} files restored to maintain system integrity.";
        }

        // IsFullySuccessful and IsPartiallySuccessful are plain settable flags, not derived from
        // ModuleResults, so whoever sets them must keep them consistent with the counts shown.
        if (IsFullySuccessful)
        {
            return $"✓ Rollback completed successfully for all {ModuleResults.Count} module(s). {TotalFilesRestored} files restored.";
        }

        if (IsPartiallySuccessful)
        {
            // For example, 2 successful results out of 3 give "2/3 module(s) rolled back".
            return $"⚠ Partial rollback: {SuccessfulModules}/{ModuleResults.Count} module(s) rolled back. {TotalFilesRestored} files restored, {TotalFilesFailed} failed.";
        }

        // Reached when neither flag is set, including an empty ModuleResults list, which reports 0
        // files failed.
        return $"✗ Rollback failed for all modules. {TotalFilesFailed} files failed to restore.";
    }
}
