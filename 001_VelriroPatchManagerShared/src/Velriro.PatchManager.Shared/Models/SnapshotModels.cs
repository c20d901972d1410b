namespace Velriro.PatchManager.Shared.Models;

/// <summary>
/// Represents a single file that has been snapshotted (copied) before modification/deletion.
/// Used for rollback that preserves user-added files while undoing patch changes.
/// </summary>
public class SnapshotFile
{
	/// <summary>
	/// Original file path where the file was located before patching
	/// </summary>
	public string OriginalPath { get; set; } = default!;
	
	/// <summary>
	/// Path to the snapshotted copy in the transaction snapshot directory
	/// </summary>
	public string SnapshotPath { get; set; } = default!;
	
	/// <summary>
	/// Hash of the file at the time of snapshot (original hash before patch modification)
	/// </summary>
	public string Hash { get; set; } = default!;
	
	/// <summary>
	/// Size of the snapshotted file
	/// </summary>
	public long Size { get; set; }
	
	/// <summary>
	/// Indicates whether this file has been successfully snapshotted
	/// </summary>
	public bool IsSnapshotted { get; set; }
	
	/// <summary>
	/// Error message if snapshotting failed for this file
	/// </summary>
	public string? ErrorMessage { get; set; }
}

/// <summary>
/// Represents the snapshot state for a single module before/after patch operations.
/// Contains all snapshotted files and module metadata needed for rollback.
/// </summary>
public class ModuleSnapshot
{
	/// <summary>
	/// Module name identifier
	/// </summary>
	public string ModuleName { get; set; } = default!;
	
	/// <summary>
	/// Version of the module as patched, read before the rollback
	/// </summary>
	public string PatchedVersion { get; set; } = default!;
	
	/// <summary>
	/// Qualifier of the patched version
	/// </summary>
	public string? PatchedVersionQualifier { get; set; }
	
	/// <summary>
	/// Target version this snapshot was built for
	/// </summary>
	public string TargetVersion { get; set; } = default!;
	
	/// <summary>
	/// Registry key path for module metadata
	/// </summary>
	public string RegistryKeyPath { get; set; } = default!;
	
	/// <summary>
	/// Registry key name for module metadata
	/// </summary>
	public string RegistryKeyName { get; set; } = default!;
	
	/// <summary>
	/// List of snapshotted files for this module
	/// </summary>
	public List<SnapshotFile> Files { get; set; } = new();
	
	/// <summary>
	/// Services that were running/stopped for this module during snapshot
	/// </summary>
	public List<string> StoppedServices { get; set; } = new();
	
	/// <summary>
	/// Total size of all snapshotted files for this module
	/// </summary>
	public long TotalSize { get; set; }
	
	/// <summary>
	/// Indicates whether snapshot completed successfully for this module
	/// </summary>
	public bool IsComplete { get; set; }
	
	/// <summary>
	/// Timestamp when snapshot was created
	/// </summary>
	public DateTime SnapshotTimestamp { get; set; }
}

/// <summary>
/// Snapshot manifest that includes module tracking for rollback.
/// </summary>
public class SnapshotManifest
{
	/// <summary>
	/// Unique transaction ID this snapshot belongs to
	/// </summary>
	public Guid TransactionId { get; set; }
	
	/// <summary>
	/// Timestamp when the transaction was started
	/// </summary>
	public DateTime TransactionStartTime { get; set; }
	
	/// <summary>
	/// Version the system was being patched from
	/// </summary>
	public string? RollbackFromVersion { get; set; }
	
	/// <summary>
	/// Version the system was being patched to
	/// </summary>
	public string? RollbackToVersion { get; set; }
	
	/// <summary>
	/// Suite version that was patched (if applicable)
	/// </summary>
	public string? SuitePatchedVersion { get; set; }
	
	/// <summary>
	/// Suite patch target version (if applicable)
	/// </summary>
	public string? SuiteTargetVersion { get; set; }
	
	/// <summary>
	/// List of modules that were snapshotted
	/// </summary>
	public List<ModuleSnapshot> ModuleSnapshots { get; set; } = new();
	
	/// <summary>
	/// Operations that would trigger a revert decision
	/// </summary>
	public List<string> RevertTriggers { get; set; } = new();
	
	/// <summary>
	/// Current phase of the transaction (for rollback decisions)
	/// </summary>
	public RollbackPhase CurrentPhase { get; set; }
	
	/// <summary>
	/// Path to the root snapshot directory for this transaction
	/// </summary>
	public string SnapshotRootPath { get; set; } = default!;
	
	/// <summary>
	/// Total size of all module snapshots
	/// </summary>
	public long TotalSnapshotSize { get; set; }
	
	/// <summary>
	/// True if system has been modified and requires revert operations
	/// </summary>
	public bool RequiresRevert { get; set; }
	
	/// <summary>
	/// True if transaction completed successfully
	/// </summary>
	public bool IsSuccessful { get; set; }
	
	/// <summary>
	/// End time when transaction completed or failed
	/// </summary>
	public DateTime? TransactionEndTime { get; set; }
	
	/// <summary>
	/// Gets the total number of files snapshotted across all modules
	/// </summary>
	public int GetTotalFileCount()
	{
		// Counts every file entry, including those whose snapshot failed. Example: two modules
		// with 3 and 2 files, one of them failed, give 5 here and 4 from
		// GetSuccessfulSnapshotCount. The count is 0 when there are no modules.
		var count = 0;
		foreach (var module in ModuleSnapshots)
		{
			count += module.Files.Count;
		}
		return count;
	}
	
	/// <summary>
	/// Gets the successful snapshot count
	/// </summary>
	public int GetSuccessfulSnapshotCount()
	{
		var count = 0;
		// Only files flagged IsSnapshotted are counted. The difference from GetTotalFileCount is
		// therefore the number of files whose snapshot failed, the ones that may carry an
		// ErrorMessage.
		foreach (var module in ModuleSnapshots)
		{
			foreach (var file in module.Files)
			{
				if (file.IsSnapshotted)
				{
					count++;
				}
			}
		}
		return count;
	}
	
	/// <summary>
	/// Gets module snapshot by module name
	/// </summary>
	public ModuleSnapshot? GetModuleSnapshot(string moduleName)
	{
		// Matching ignores case, and the first entry in list order wins, so a later module whose
		// name differs only in case is never returned. A null moduleName matches nothing. Every
		// listed snapshot must have ModuleName set, because Equals is called on it.
		foreach (var module in ModuleSnapshots)
		{
			if (module.ModuleName.Equals(moduleName, StringComparison.OrdinalIgnoreCase))
			{
				return module;
			}
		}
		// Returns null when no module matches, including when ModuleSnapshots is empty. Callers
		// must check for null before reading files or versions.
		return null;
	}
}

/// <summary>
/// Result of a snapshot operation for a set of files
/// </summary>
public class SnapshotResult
{
	/// <summary>
	/// Indicates whether all files were successfully snapshotted
	/// </summary>
	public bool IsSuccessful { get; set; }
	
	/// <summary>
	/// Number of files successfully snapshotted
	/// </summary>
	public int FilesSnapshotted { get; set; }
	
	/// <summary>
	/// Number of files that failed to snapshot
	/// </summary>
	public int FilesFailed { get; set; }
	
	/// <summary>
	/// Total size of all snapshotted files
	/// </summary>
	public long TotalSize { get; set; }
	
	/// <summary>
	/// Detailed error information for failed files
	/// </summary>
	public List<string> FileErrors { get; set; } = new();
	
	/// <summary>
	/// Overall error message if operation failed
	/// </summary>
	public string? ErrorMessage { get; set; }
}

/// <summary>
/// Result of a revert operation that restores system to pre-patch state
/// </summary>
public class RevertResult
{
	/// <summary>
	/// Indicates whether revert operation was successful overall
	/// </summary>
	public bool IsSuccessful { get; set; }
	
	/// <summary>
	/// Number of snapshotted files that were successfully restored
	/// </summary>
	public int FilesReverted { get; set; }
	
	/// <summary>
	/// Number of directories that were reverted
	/// </summary>
	public int DirectoriesReverted { get; set; }
	
	/// <summary>
	/// Number of files that failed to be reverted
	/// </summary>
	public int FilesFailed { get; set; }
	
	/// <summary>
	/// Number of modules that were fully reverted
	/// </summary>
	public int ModulesReverted { get; set; }
	
	/// <summary>
	/// Number of modules that failed to revert completely
	/// </summary>
	public int ModulesFailed { get; set; }
	
	/// <summary>
	/// Number of services that were successfully started back up
	/// </summary>
	public int ServicesRestarted { get; set; }
	
	/// <summary>
	/// Number of services that failed to restart
	/// </summary>
	public int ServicesFailedToRestart { get; set; }
	
	/// <summary>
	/// System is in a consistent state after revert (all patchable components reverted)
	/// </summary>
	public bool IsSystemConsistent { get; set; }
	
	/// <summary>
	/// Non-critical issues encountered during revert
	/// </summary>
	public List<string> Warnings { get; set; } = new();
	
	/// <summary>
	/// Critical errors that indicate partial/failed revert
	/// </summary>
	public List<string> CriticalErrors { get; set; } = new();
	
	/// <summary>
	/// Overall detailed error message if revert failed
	/// </summary>
	public string? ErrorMessage { get; set; }
}
