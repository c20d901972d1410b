namespace Velriro.PatchManager.Shared.Models;

/// <summary>
/// Tracks the current phase of the patch/rollback process for rollback vs revert decisions.
/// </summary>
public enum RollbackPhase
{
	/// <summary>
	/// Transaction has not started yet
	/// </summary>
	NotStarted,
	
	/// <summary>
	/// Preparation phase - transaction initialized but no changes made to system
	/// </summary>
	Prepare,
	
	/// <summary>    
	/// Snapshot phase - protecting existing files but still no system changes made
	/// </summary>
	Snapshot,
	
	/// <summary>
	/// Execute phase - patch operations are being performed (file modifications, deletions)
	/// System is now in a modified state that requires proper reverting
	/// </summary>
	Execute,
	
	/// <summary>
	/// Commit phase - finalizing changes, service restart phase
	/// System changes are being committed
	/// </summary>
	Commit,
	
	/// <summary>
	/// Revert phase - undoing changes made to the system
	/// </summary>
	Revert,
	
	/// <summary>
	/// Transaction completed successfully - no further rollback needed
	/// </summary>
	Complete
}

/// <summary>
/// Extensions for RollbackPhase to provide utility methods
/// </summary>
public static class RollbackPhaseExtensions
{
	/// <summary>
	/// Gets a user-friendly display name for the rollback phase
	/// </summary>
	public static string GetDisplayName(this RollbackPhase phase)
	{
		// The labels describe rollback steps, so Execute reads "Restoring Files" and Commit reads
		// "Starting Services". A value outside the declared members falls back to its number; for
		// example, (RollbackPhase)9 gives "9". NotStarted, value 0, is what a new SnapshotManifest
		// holds in CurrentPhase.
		return phase switch
		{
			RollbackPhase.NotStarted => "Not Started",
			RollbackPhase.Prepare => "Preparing",
			RollbackPhase.Snapshot => "Creating Safety Backup",
			RollbackPhase.Execute => "Restoring Files",
			RollbackPhase.Commit => "Starting Services",
			RollbackPhase.Revert => "Undoing Changes",
			RollbackPhase.Complete => "Complete",
			_ => phase.ToString()
		};
	}
}
