using System.Text.Json.Serialization;

namespace Velriro.PatchManager.Shared.Models;

/// <summary>
/// Represents backup operation type
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<BackupOperationType>))]
public enum BackupOperationType
{
    /// <summary>
    /// File was modified
    /// </summary>
    Modified,

    /// <summary>
    /// File was deleted
    /// </summary>
    Deleted,

    /// <summary>
    /// File was added (for rollback removal)
    /// </summary>
    Added,

    /// <summary>
    /// Directory was created
    /// </summary>
    Directory,

    /// <summary>
    /// File was swapped for the patch's copy
    /// </summary>
    FileSwap,

    /// <summary>
    /// File was replaced by the patch's copy
    /// </summary>
    Replaced,

    /// <summary>
    /// File was replaced by a newer version
    /// </summary>
    NewerVersion
}

/// <summary>
/// Backup the patch installer left behind, read from backup-manifest.json
/// </summary>
public sealed class BackupInfo
{
    public string BackupId { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }

    /// <summary>
    /// Directory holding the backup (the rollback keeps its transaction folder here)
    /// </summary>
    public string BackupLocation { get; set; } = string.Empty;

    public PatchConfiguration? PatchConfiguration { get; set; }

    /// <summary>
    /// Module name to its version before the patch; "__SUITE__" holds the tool suite version
    /// </summary>
    public Dictionary<string, string> PreviousModuleVersions { get; set; } = new();

    public List<BackedUpFile> BackedUpFiles { get; set; } = new();
    public long TotalSize { get; set; }
}

/// <summary>
/// One file the patch touched, with its backup copy
/// </summary>
public sealed class BackedUpFile
{
    public string Module { get; set; } = string.Empty;
    public string OriginalPath { get; set; } = string.Empty;
    public string? BackupPath { get; set; }

    /// <summary>
    /// Path of the file within its module
    /// </summary>
    public string ManifestPath { get; set; } = string.Empty;

    /// <summary>
    /// Base64 SHA-256 of the backup copy
    /// </summary>
    public string? Hash { get; set; }

    public long Size { get; set; }
    /// <summary>
    /// The string enum converter stores this by member name. Renaming a member breaks reading
    /// existing manifests, but reordering members does not.
    /// </summary>
    public BackupOperationType OperationType { get; set; }
}
