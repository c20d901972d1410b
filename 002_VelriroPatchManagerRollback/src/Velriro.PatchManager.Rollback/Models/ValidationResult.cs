using Velriro.PatchManager.Shared.Models;

namespace Velriro.PatchManager.Rollback.Models;

/// <summary>
/// Outcome of the pre-flight validation of a backup.
/// </summary>
public sealed class ValidationResult
{
    /// <summary>
    /// Backup directory that was validated.
    /// </summary>
    public string BackupDirectory { get; set; } = string.Empty;

    /// <summary>
    /// Backup read from the manifest, once it parsed.
    /// </summary>
    public BackupInfo? BackupInfo { get; set; }

    /// <summary>
    /// Whether the rollback may proceed.
    /// </summary>
    public bool IsValid { get; set; }

    /// <summary>
    /// Adding errors never changes IsValid; set it separately.
    /// </summary>
    public List<string> Errors { get; } = [];

    public List<string> Warnings { get; } = [];

    public List<string> Info { get; } = [];

    /// <summary>
    /// Modules whose installed version is not the patched one, by module name.
    /// </summary>
    public Dictionary<string, ModuleVersionMismatch> ModuleVersionMismatches { get; } = [];

    public void AddError(string message) => Errors.Add(message);

    public void AddWarning(string message) => Warnings.Add(message);

    public void AddInfo(string message) => Info.Add(message);
}
