namespace Velriro.PatchManager.Shared.Models;

/// <summary>
/// Represents the status of a module after patch operation
/// </summary>
public enum ModuleStatus
{
    /// <summary>
    /// Module was successfully patched
    /// </summary>
    PatchedSuccessfully,

    /// <summary>
    /// Module patch failed completely
    /// </summary>
    PatchFailed,

    /// <summary>
    /// Module was successfully rolled back to previous state
    /// </summary>
    RolledBackSuccessfully,

    /// <summary>
    /// Module was rolled back but with some warnings
    /// </summary>
    RolledBackWithWarning,

    /// <summary>
    /// Module rollback failed and patch is in inconsistent state
    /// </summary>
    RollbackFailed,

    /// <summary>
    /// Module was skipped (not applicable for this patch)
    /// </summary>
    Skipped
}
