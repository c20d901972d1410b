using System.Text.Json.Serialization;

namespace Velriro.PatchManager.Shared.Models;

/// <summary>
/// Represents backup operation type
/// </summary>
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
    Directory
}
