namespace Velriro.PatchManager.Shared.Models;

/// <summary>
/// Phases of a transactional patch operation
/// </summary>
public enum RollbackPhase
{
    NotStarted,
    Prepare,
    Snapshot,
    Execute,
    Commit,
    Revert,
    Complete
}
