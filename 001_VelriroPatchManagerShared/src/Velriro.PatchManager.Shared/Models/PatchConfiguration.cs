using System.Text.Json.Serialization;

namespace Velriro.PatchManager.Shared.Models;

/// <summary>
/// Manages module-specific registry configuration properties.
/// Supports separate registry paths for 32-bit and 64-bit views.
/// </summary>
public class ModuleRegistryConfig
{
	/// <summary>
	/// The registry path for 32-bit applications.
	/// If not specified, derives from RegistryPath by adding WOW6432Node for SOFTWARE paths.
	/// </summary>
	[JsonPropertyName("registryPath32")]
	public string? RegistryPath32 { get; set; }
	
	/// <summary>
	/// The registry key name for 32-bit applications.
	/// If not specified, uses the same value as KeyName.
	/// </summary>
	[JsonPropertyName("keyName32")]
	public string? KeyName32 { get; set; }
	
	/// <summary>
	/// The registry path for 64-bit applications.
	/// Uses the traditional registryPath value.
	/// </summary>
	[JsonPropertyName("registryPath")]
	public string? RegistryPath64 { get; set; }
	
	/// <summary>
	/// The registry key name for 64-bit applications.
	/// Uses the traditional keyName value.
	/// </summary>
	[JsonPropertyName("keyName")]
	public string? KeyName64 { get; set; }
	
	/// <summary>
	/// Registry path and value name of the module's install directory.
	/// </summary>
	[JsonPropertyName("installPath")]
	public RegistryPathConfig InstallPath { get; set; } = new();
	
	/// <summary>
	/// Registry path and value name of the module's version.
	/// </summary>
	[JsonPropertyName("version")]
	public RegistryPathConfig Version { get; set; } = new();
	
	/// <summary>
	/// Gets the effective registry path for the specified bit architecture.
	/// </summary>
	/// <param name="registryView32Bit">True for 32-bit applications, false for 64-bit applications</param>
	/// <returns>The registry path to use for the specified architecture</returns>
	public string GetEffectiveRegistryPath(bool registryView32Bit)
	{
		// Example: RegistryPath64 "SOFTWARE\Vendor\App" gives "SOFTWARE\WOW6432Node\Vendor\App"
		// for the 32-bit view, while "SYSTEM\Vendor\App" is returned unchanged. An empty
		// RegistryPath32 counts as unset.
		if (registryView32Bit)
		{
			// Use 32-bit specific path if specified
			if (!string.IsNullOrEmpty(RegistryPath32))
			{
				return RegistryPath32;
			}
			
			// Otherwise, derive 32-bit path from the unified path
			var basePath = RegistryPath64;
			if (!string.IsNullOrEmpty(basePath))
			{
				const string softwarePrefix = @"SOFTWARE\";
				// The prefix match ignores case, but the result always begins with upper-case
				// "SOFTWARE\WOW6432Node\".
				if (basePath.StartsWith(softwarePrefix, StringComparison.OrdinalIgnoreCase))
				{
					// Convert SOFTWARE\PATH to SOFTWARE\WOW6432Node\PATH for 32-bit
					return @"SOFTWARE\WOW6432Node\" + basePath[softwarePrefix.Length..];
				}
				// For non-SOFTWARE paths, 32-bit path is the same as 64-bit
				return basePath;
			}
			// Returns empty when neither path is set; the result is never null.
			return string.Empty;
		}
		else
		{
			// 64-bit applications always use the traditional registry path
			return RegistryPath64 ?? string.Empty;
		}
	}
	
	/// <summary>
	/// Gets the effective registry key name for the specified bit architecture.
	/// </summary>
	/// <param name="registryView32Bit">True for 32-bit applications, false for 64-bit applications</param>
	/// <returns>The registry key name to use for the specified architecture</returns>
	public string GetEffectiveKeyName(bool registryView32Bit)
	{
		// Only a null KeyName32 falls back to KeyName64. An empty KeyName32 is returned as it
		// stands.
		if (registryView32Bit)
		{
			// Use 32-bit specific key name if specified, otherwise use the traditional key name
			return KeyName32 ?? KeyName64 ?? string.Empty;
		}
		else
		{
			// 64-bit applications always use the traditional key name
			return KeyName64 ?? string.Empty;
		}
	}
	
	/// <summary>
	/// Gets all effective registry paths that should be checked (both 32-bit and 64-bit views)
	/// </summary>
	/// <returns>Array of registry paths in order of preference (32-bit first, then 64-bit)</returns>
	public string[] GetAllEffectiveRegistryPaths()
	{
		// The result holds at most two entries, 32-bit first. "SOFTWARE\Vendor\App" yields the
		// WOW6432Node path and then the original. "SYSTEM\Vendor\App" yields one entry, because
		// both views resolve to the same path.
		var paths = new List<string>();
		
		// Add 32-bit path if different from 64-bit
		var path32 = GetEffectiveRegistryPath(true);
		if (!string.IsNullOrEmpty(path32))
		{
			paths.Add(path32);
		}
		
		// Add 64-bit path if different from 32-bit
		var path64 = GetEffectiveRegistryPath(false);
		// The comparison ignores case, so two paths that differ only in case are listed once.
		if (!string.IsNullOrEmpty(path64) && !string.Equals(path32, path64, StringComparison.OrdinalIgnoreCase))
		{
			paths.Add(path64);
		}
		
		return [.. paths];
	}
	
	/// <summary>
	/// Gets all effective registry key names that should be checked (both 32-bit and 64-bit views)
	/// </summary>
	/// <returns>Array of registry key names in order of preference (32-bit first, then 64-bit)</returns>
	public string[] GetAllEffectiveKeyNames()
	{
		// Same shape as the path list. When KeyName32 is null, both views resolve to KeyName64 and
		// the result has a single entry.
		var keyNames = new List<string>();
		
		// Add 32-bit key name if different from 64-bit
		var keyName32 = GetEffectiveKeyName(true);
		if (!string.IsNullOrEmpty(keyName32))
		{
			keyNames.Add(keyName32);
		}
		
		// Add 64-bit key name if different from 32-bit
		var keyName64 = GetEffectiveKeyName(false);
		if (!string.IsNullOrEmpty(keyName64) && !string.Equals(keyName32, keyName64, StringComparison.OrdinalIgnoreCase))
		{
			keyNames.Add(keyName64);
		}
		
		return [.. keyNames];
	}
	
	/// <summary>
	/// Validates that the registry configuration is valid and complete
	/// </summary>
	/// <returns>True if valid, false otherwise</returns>
	public bool IsValid()
	{
		// Must have at least 64-bit path and key name (traditional values)
		return !string.IsNullOrEmpty(RegistryPath64) && !string.IsNullOrEmpty(KeyName64);
	}
}

/// <summary>
/// Patch configuration (patch-config.json) shared by the patch installer and the rollback.
/// </summary>
public class PatchConfiguration
{
	/// <summary>
	/// Both sections start initialised, so a new instance, or JSON that omits the section, still
	/// gives a non-null value.
	/// </summary>
	public PatchInfo PatchInfo { get; set; } = new();
	
	public TargetProducts TargetProducts { get; set; } = new();
}

/// <summary>
/// Identity of the patch.
/// </summary>
public class PatchInfo
{
	public string? Version { get; set; }
	
	public string? Description { get; set; }
}

/// <summary>
/// Product family, version and modules the patch targets.
/// </summary>
public class TargetProducts
{
	public string? ProductFamily { get; set; }
	
	public string? ProductVersion { get; set; }
	
	/// <summary>
	/// Module configurations by module name.
	/// </summary>
	public Dictionary<string, ModuleConfiguration> Modules { get; set; } = new();
	
	/// <summary>
	/// Registry path and value name of the tool suite version.
	/// </summary>
	public RegistryPathConfig? SuiteRegistryConfig { get; set; }
}

/// <summary>
/// Patch settings of one module.
/// </summary>
public class ModuleConfiguration
{
	public string? MinVersion { get; set; }
	
	public string? MaxVersion { get; set; }
	
	/// <summary>
	/// Version of the module that the patch installed.
	/// </summary>
	public string? ProductVersion { get; set; }
	
	/// <summary>
	/// Registry configuration in the new format; null for the legacy layout.
	/// </summary>
	public ModuleRegistryConfig? RegistryConfig { get; set; }
	
	/// <summary>
	/// Windows services of the module.
	/// </summary>
	public List<string>? ServiceNames { get; set; }
	
	/// <summary>
	/// The module's services; empty where the configuration names none.
	/// </summary>
	[JsonIgnore]
	public IReadOnlyList<string> EffectiveServiceNames => ServiceNames ?? [];
	
	/// <summary>
	/// Gets the module's registry configuration, the legacy layout under Constants.Registry where none is configured.
	/// </summary>
	public ModuleRegistryConfig GetEffectiveRegistryConfig(string moduleName)
	{
		// Returns the configured instance itself, so any change made through the result shows in
		// this module.
		if (RegistryConfig != null)
		{
			return RegistryConfig;
		}
		
		// Legacy layout: module "Core" maps to "{BasePath}\Core". The install-path and version
		// entries both read from this one key.
		var registryPath = $@"{Constants.Registry.BasePath}\{moduleName}";
		// A new instance is built on every call, so changes to it are not kept.
		return new ModuleRegistryConfig
		{
			RegistryPath64 = registryPath,
			KeyName64 = Constants.Registry.VersionValue,
			InstallPath = new RegistryPathConfig { RegistryPath = registryPath, KeyName = Constants.Registry.InstallDirValue },
			Version = new RegistryPathConfig { RegistryPath = registryPath, KeyName = Constants.Registry.VersionValue }
		};
	}
}
