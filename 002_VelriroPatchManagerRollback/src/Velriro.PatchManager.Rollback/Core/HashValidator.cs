using System.Security.Cryptography;

namespace Velriro.PatchManager.Rollback.Core;

/// <summary>
/// Validates file hashes during rollback for security and integrity.
/// </summary>
public static class HashValidator
{
    /// <summary>
    /// Validates the SHA-256 hash of a file against an expected value.
    /// </summary>
    public static async Task<bool> ValidateFileHashAsync(string filePath, string expectedHash)
    {
        // A missing or unnamed file fails before any hashing, even when no expected hash is given.
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            return false;
        }

        // An empty expected hash counts as a pass, but only after the file has been found to
        // exist.
        if (string.IsNullOrEmpty(expectedHash))
        {
            return true; // No hash to validate against
        }

        try
        {
            var actualHash = await GenerateFileHashAsync(filePath);
            return string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Any read or hashing exception is reported as a mismatch rather than thrown to the
            // caller.
            return false;
        }
    }

    /// <summary>
    /// Generates a SHA-256 hash for a file.
    /// </summary>
    public static async Task<string> GenerateFileHashAsync(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        using var sha256 = SHA256.Create();
        var hashBytes = await sha256.ComputeHashAsync(stream);
        // The result is Base64, not hex: the 32 SHA-256 bytes become 44 characters, so expected
        // hashes must be stored in the same form.
        return Convert.ToBase64String(hashBytes);
    }
}
