using Velriro.PatchManager.Shared.Models;

namespace Velriro.PatchManager.Shared.Extensions;

/// <summary>
/// Extension methods for PatchConfiguration to help with registry configuration access
/// </summary>
public static class PatchConfigurationExtensions
{
	/// <summary>
	/// Gets a ModuleRegistryConfig for all modules in the patch configuration
	/// </summary>
	/// <param name="patchConfiguration">The patch configuration to extract registry configs from</param>
	/// <returns>Dictionary of module names to their registry configurations</returns>
	public static Dictionary<string, ModuleRegistryConfig> GetModuleRegistryConfigurations(this PatchConfiguration patchConfiguration)
	{
		ArgumentNullException.ThrowIfNull(patchConfiguration);
		
		var result = new Dictionary<string, ModuleRegistryConfig>();
		
		// Yields one entry per configured module. Legacy modules get a freshly built config on
		// every call; modules with RegistryConfig set return their stored instance.
		foreach (var (moduleName, moduleConfig) in patchConfiguration.TargetProducts.Modules)
		{
			var registryConfig = moduleConfig.GetEffectiveRegistryConfig(moduleName);
			result[moduleName] = registryConfig;
		}
		
		return result;
	}
	
	/// <summary>
	/// Checks if the patch configuration uses the new RegistryConfig format
	/// </summary>
	/// <param name="patchConfiguration">The patch configuration to check</param>
	/// <returns>True if any module uses the new format, false if all use legacy format</returns>
	public static bool UsesNewRegistryFormat(this PatchConfiguration patchConfiguration)
	{
		ArgumentNullException.ThrowIfNull(patchConfiguration);
		
		// Returns false when there are no modules. A single module with RegistryConfig set is
		// enough for true.
		return patchConfiguration.TargetProducts.Modules.Values.Any(module => module.RegistryConfig != null);
	}
	
	/// <summary>
	/// Validates all registry configurations in the patch configuration
	/// </summary>
	/// <param name="patchConfiguration">The patch configuration to validate</param>
	/// <returns>Collection of validation error messages, empty if all configs are valid</returns>
	public static List<string> ValidateRegistryConfigurations(this PatchConfiguration patchConfiguration)
	{
		ArgumentNullException.ThrowIfNull(patchConfiguration);
		
		var errors = new List<string>();
		
		foreach (var (moduleName, moduleConfig) in patchConfiguration.TargetProducts.Modules)
		{
			// Errors are caught per module, so one failing module does not stop the rest from
			// being checked. An empty list is also returned when there are no modules.
			try
			{
				var registryConfig = moduleConfig.GetEffectiveRegistryConfig(moduleName);
				
				if (!registryConfig.IsValid())
				{
					errors.Add($"Module '{moduleName}': Invalid registry configuration");
				}
			}
			catch (Exception ex)
			{
				errors.Add($"Module '{moduleName}': Error validating registry configuration - {ex.Message}");
			}
		}
		
		return errors;
	}
}
