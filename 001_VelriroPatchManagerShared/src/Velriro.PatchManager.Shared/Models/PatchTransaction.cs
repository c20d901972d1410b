/*
 * Data contracts for a patch run. XML-attributed records describe file and directory operations
 * with their paths, hashes and sizes. Other types hold progress reports, results per patch and per
 * module, and error records. RegistryPathConfig holds a registry location with 32-bit fallbacks,
 * and RollbackResult turns its flags and lists into user-facing text. The modify operations map
 * NewHash onto the inherited Hash, so one value serves both attribute names. The types are mostly
 * mutable property bags, except that PatchProgress is read-only after construction and clamps its
 * percentage.
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Xml.Serialization;
using Velriro.PatchManager.Shared.Extensions;

namespace Velriro.PatchManager.Shared.Models;

/// <summary>
/// Path and Hash are required members, so an object initializer must set both. Size is optional and
/// defaults to 0.
/// </summary>
public class FileOperation
{
	[XmlAttribute("path")] public required string Path { get; set; }

	[XmlAttribute("hash")] public required string Hash { get; set; }

	[XmlAttribute("size")] public long Size { get; set; }
}

/// <summary>
/// NewHash has no storage of its own. Reads and writes go to Hash, so serialization emits the same
/// value as both "hash" and "newHash", and whichever is assigned last wins.
/// </summary>
public sealed class ModifyFileOperation : FileOperation
{
	[XmlAttribute("originalHash")] public required string OriginalHash { get; set; }

	[XmlAttribute("newHash")]
	public string NewHash
	{
		get => Hash;
		// Assigning null stores an empty string, which keeps Hash non-null.
		set => Hash = value ?? string.Empty;
	}
}

/// <summary>
/// This type does not derive from FileOperation and has no size. ExpectedHash may be omitted.
/// </summary>
public sealed class DeleteFileOperation
{
	[XmlAttribute("path")] public required string Path { get; set; }

	[XmlAttribute("expectedHash")] public string? ExpectedHash { get; set; }
}

public class DirectoryOperation
{
	[XmlAttribute("path")] public required string Path { get; set; }

	[XmlAttribute("hash")] public string Hash { get; set; } = string.Empty;

	[XmlAttribute("size")] public long Size { get; set; }

	[XmlAttribute("fileCount")] public int FileCount { get; set; }

	/// <summary>
	/// Directories are recursive unless the attribute says otherwise.
	/// </summary>
	[XmlAttribute("recursive")] public bool Recursive { get; set; } = true;

	/// <summary>
	/// XmlElement on a list produces one repeated Exclude child element per pattern, with no
	/// wrapper element.
	/// </summary>
	[XmlElement("Exclude")] public List<string>? ExcludePatterns { get; set; }
}

public sealed class ModifyDirectoryOperation : DirectoryOperation
{
	[XmlAttribute("newHash")]
	public string NewHash
	{
		get => Hash;
		set => Hash = value ?? string.Empty;
	}

	[XmlAttribute("originalHash")] public string OriginalHash { get; set; } = string.Empty;
	/// <summary>
	/// Defaults to true and is serialized under the shorter name "preserveExtra".
	/// </summary>
	[XmlAttribute("preserveExtra")] public bool PreserveExtraSubdirectories { get; set; } = true;
}

public sealed class DeleteDirectoryOperation
{
	[XmlAttribute("path")] public required string Path { get; set; }

	[XmlAttribute("expectedHash")] public string? ExpectedHash { get; set; }

	[XmlAttribute("force")] public bool Force { get; set; }
}

public sealed class PatchProgress
{
	public string Message { get; }
	public int PercentComplete { get; }
	public long? BytesProcessed { get; }
	public long? TotalBytes { get; }
	public string? CurrentModule { get; }
	public string? CurrentOperation { get; }

	public PatchProgress(string message, int percentComplete, 
		long? bytesProcessed = null, long? totalBytes = null, 
		string? currentModule = null, string? currentOperation = null)
	{
		// A null message throws, so Message is always non-null.
		Message = message ?? throw new ArgumentNullException(nameof(message));
		// The percentage is clamped to 0–100, so 150 becomes 100 and -5 becomes 0.
		PercentComplete = Math.Max(0, Math.Min(100, percentComplete));
		BytesProcessed = bytesProcessed;
		TotalBytes = totalBytes;
		CurrentModule = currentModule;
		CurrentOperation = currentOperation;
	}

	// Factory methods for common scenarios
	public static PatchProgress Create(string message, int percent) =>
		new(message, percent);
		
	public static PatchProgress CreateWithBytes(string message, int percent, long bytesProcessed, long totalBytes) =>
		new(message, percent, bytesProcessed, totalBytes);
}

public sealed class PatchResult
{
	public bool IsSuccess { get; set; }

	public string? Message { get; set; }
	public BackupInfo? BackupInfo { get; set; }
	public RollbackResult? RollbackResult { get; set; }
	public DateTime StartTime { get; set; }
	public DateTime EndTime { get; set; }
	/// <summary>
	/// Both times default to DateTime.MinValue. Duration is zero until they are set, and negative
	/// if only StartTime is set.
	/// </summary>
	public TimeSpan Duration => EndTime - StartTime;
	public List<ModulePatchResult> ModuleResults { get; set; } = new();
	public List<PatchError> Errors { get; set; } = new();
}

public sealed class ModulePatchResult
{
	public required string ModuleName { get; set; }
	public bool IsSuccess { get; set; }
	public string? StatusMessage { get; set; }
	public DateTime StartTime { get; set; }
	public DateTime EndTime { get; set; }
	public TimeSpan Duration => EndTime - StartTime;

	// File operation counts
	public int FilesAdded { get; set; }
	public int FilesModified { get; set; }
	public int FilesDeleted { get; set; }

	// Directory operation counts  
	public int DirectoriesAdded { get; set; }
	public int DirectoriesModified { get; set; }
	public int DirectoriesDeleted { get; set; }

	// Service operation tracking
	public bool ServiceRestarted { get; set; }

	// Module patch status
	public bool WasPatched { get; set; }
	/// <summary>
	/// Default is the ModuleStatus member whose value is 0.
	/// </summary>
	public ModuleStatus Status { get; set; }

	// Rollback tracking
	public bool WasRolledBack { get; set; }
	public ModuleRollbackInfo? RollbackInfo { get; set; }

	public List<string> Errors { get; set; } = new();
}

public sealed class ModuleRollbackInfo
{
	public bool IsSuccessful { get; set; }
	public int FilesRestored { get; set; }
	public int FilesFailedToRestore { get; set; }
	public List<string> ServicesFailedToStart { get; set; } = new();
	public string? Message { get; set; }
}

public sealed class PatchError
{
	public required string ErrorCode { get; set; }
	public required string Message { get; set; }
	public string? Module { get; set; }
	public string? FilePath { get; set; }
	/// <summary>
	/// Stamped with the UTC time at which the record is created, unless the caller overrides it.
	/// </summary>
	public DateTime Timestamp { get; set; } = DateTime.UtcNow;
	public string? ExceptionDetails { get; set; }
}

public sealed class RegistryPathConfig
{
	[JsonPropertyName("registryPath")]
	public string RegistryPath { get; set; } = string.Empty;
	
	[JsonPropertyName("keyName")] 
	public string KeyName { get; set; } = string.Empty;
	
	[JsonPropertyName("registryPath32")]
	public string? RegistryPath32 { get; set; }
	
	[JsonPropertyName("keyName32")]
	public string? KeyName32 { get; set; }
	
	// Helper methods to get effective configuration
	public string GetEffectiveRegistryPath32()
	{
		// An explicit 32-bit path wins, but only when it is non-empty.
		if (!string.IsNullOrEmpty(RegistryPath32))
		{
			return RegistryPath32;
		}
		
		// Convert SOFTWARE path to SOFTWARE\WOW6432Node for 32-bit
		if (RegistryPath.StartsWith("SOFTWARE\\", StringComparison.OrdinalIgnoreCase))
		{
			// Replaces every occurrence, ignoring case, not just the prefix. For example,
			// "SOFTWARE\Foo\Bar" becomes "SOFTWARE\WOW6432Node\Foo\Bar".
			return RegistryPath.Replace("SOFTWARE\\", "SOFTWARE\\WOW6432Node\\", StringComparison.OrdinalIgnoreCase);
		}
		
		// Paths outside SOFTWARE, and an empty path, come back unchanged.
		return RegistryPath;
	}
	
	public string GetEffectiveKeyName32()
	{
		// Only null falls back to KeyName. An empty KeyName32 is returned as is, unlike the path
		// logic, which also treats empty as missing.
		return KeyName32 ?? KeyName;
	}
}

/// <summary>
/// Result of a rollback operation with detailed status information
/// </summary>
public sealed class RollbackResult
{
	[JsonPropertyName("isFullySuccessful")]
	public bool IsFullySuccessful { get; set; }
	
	[JsonPropertyName("filesRestoreSuccess")] 
	public bool FilesRestoreSuccess { get; set; }
	
	[JsonPropertyName("servicesFailedToStop")]
	public List<string> ServicesFailedToStop { get; set; } = new();
	
	[JsonPropertyName("servicesFailedToStart")]
	public List<string> ServicesFailedToStart { get; set; } = new();
	
	[JsonPropertyName("processesFailedToTerminate")]
	public List<string> ProcessesFailedToTerminate { get; set; } = new();
	
	[JsonPropertyName("failedFiles")]
	public List<string> FailedFiles { get; set; } = new();
	
	[JsonPropertyName("filesRestored")]
	public int FilesRestored { get; set; }
	
	[JsonPropertyName("filesFailedToRestore")]
	public int FilesFailedToRestore { get; set; }
	
	/// <summary>
	/// Gets comprehensive status message for user display
	/// </summary>
	public string GetUserMessage()
	{
		// The order of the checks decides the message. Full success comes first. Next, when files
		// were restored, start failures take precedence over stop failures.
		if (IsFullySuccessful)
		{
			return "All changes have been rolled back successfully.";
		}
		
		if (FilesRestoreSuccess && ServicesFailedToStart.Count > 0)
		{
			var failedServices = string.Join(", ", ServicesFailedToStart);
			// With failed starts ["SvcA", "SvcB"], this yields "Files restored but 2 service(s)
			// need manual restart: SvcA, SvcB. See log for details."
			return $"Files restored but {ServicesFailedToStart.Count} service(s) need manual restart: {failedServices}. See log for details.";
		}
		
		if (FilesRestoreSuccess && ServicesFailedToStop.Count > 0)
		{
			var failedServices = string.Join(", ", ServicesFailedToStop);
			return $"Rollback partially completed. {ServicesFailedToStop.Count} service(s) failed to stop: {failedServices}. See log for details.";
		}
		
		// Reached whenever file restore failed, whatever the service lists hold.
		if (!FilesRestoreSuccess)
		{
			return "⚠️ Rollback failed. See log for details.";
		}
		
		// Files were restored and both service lists are empty, yet the rollback was not fully
		// successful. For example, only a process failed to terminate.
		return "Rollback completed with warnings. See log for details.";
	}
	
	/// <summary>
	/// Gets detailed summary including counts
	/// </summary>
	public string GetSummary()
	{
		// Builds the summary from non-zero counts only; the FailedFiles names are not listed. For
		// example, 3 restored files and 1 failed start give "3 file(s) restored, 1 service(s)
		// failed to start".
		var parts = new List<string>();
		
		if (FilesRestored > 0)
			parts.Add($"{FilesRestored} file(s) restored");
		if (FilesFailedToRestore > 0)
			parts.Add($"{FilesFailedToRestore} file(s) failed to restore");
		if (ServicesFailedToStop.Count > 0)
			parts.Add($"{ServicesFailedToStop.Count} service(s) failed to stop");
		if (ServicesFailedToStart.Count > 0)
			parts.Add($"{ServicesFailedToStart.Count} service(s) failed to start");
		if (ProcessesFailedToTerminate.Count > 0)
			parts.Add($"{ProcessesFailedToTerminate.Count} process(es) failed to terminate");
		
		// "No issues" is returned when every count and list is zero or empty, even if
		// IsFullySuccessful is false.
		return parts.Count > 0 ? string.Join(", ", parts) : "No issues";
	}
}
