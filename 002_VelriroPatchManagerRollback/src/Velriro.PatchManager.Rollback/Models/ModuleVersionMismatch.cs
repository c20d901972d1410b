namespace Velriro.PatchManager.Rollback.Models;

/// <summary>
/// Represents a version mismatch detected during rollback pre-validation.
/// </summary>
public sealed class ModuleVersionMismatch
{
    /// <summary>
    /// Module display name.
    /// </summary>
    public required string ModuleName { get; set; }

    /// <summary>
    /// Version the user expects to rollback from (from version table).
    /// </summary>
    public required string ExpectedVersion { get; set; }

    /// <summary>
    /// Actual version found in the file system.
    /// </summary>
    public required string CurrentVersion { get; set; }

    /// <summary>
    /// User-friendly explanation of the mismatch.
    /// </summary>
    public string ReasonMessage => $"Cannot rollback - current version ({CurrentVersion}) does not match the expected patched version. Pre-patch version was {ExpectedVersion}.";
}
