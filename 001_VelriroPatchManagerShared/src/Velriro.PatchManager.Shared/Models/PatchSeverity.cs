namespace Velriro.PatchManager.Shared.Models;

/// <summary>
/// Patch severity levels for priority indication
/// </summary>
public enum PatchSeverity
{
    /// <summary>
    /// Members are declared from least to most severe (0 to 3), so numeric comparison ranks
    /// severity.
    /// </summary>
    Low,
    Medium,
    High,
    Critical
}
