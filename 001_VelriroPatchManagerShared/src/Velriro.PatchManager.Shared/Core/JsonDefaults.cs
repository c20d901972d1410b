using System.Text.Json;
using System.Text.Json.Serialization;

namespace Velriro.PatchManager.Shared.Core;

/// <summary>
/// Shared JSON serializer options used across the application
/// </summary>
public static class JsonDefaults
{
    /// <summary>
    /// Options for reading JSON content
    /// </summary>
    public static JsonSerializerOptions ReadOptions { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        WriteIndented = false
    };

    /// <summary>
    /// Options for writing indented JSON content
    /// </summary>
    public static JsonSerializerOptions WriteOptions { get; } = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };

    /// <summary>
    /// Options for writing compact JSON content
    /// </summary>
    public static JsonSerializerOptions CompactWriteOptions { get; } = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };
}
