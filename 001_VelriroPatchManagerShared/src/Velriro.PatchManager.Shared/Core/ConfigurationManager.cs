using System.Text.Json;
using Velriro.PatchManager.Shared.Models;
using Microsoft.Extensions.Logging;

namespace Velriro.PatchManager.Shared.Core;

/// <summary>
/// Manages patch configuration loading, validation, and updating
/// </summary>
public sealed class ConfigurationManager
{
    private readonly ILogger<ConfigurationManager> _logger;
    
    /// <summary>
    /// Reading is lenient so hand-edited files still parse: key case is ignored, and trailing
    /// commas and comments are accepted.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip
    };

    /// <summary>
    /// Saved output is camelCase and indented. Any comments or trailing commas in a loaded file are
    /// lost, because the file is rewritten from the object.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Initializes a new instance of the ConfigurationManager
    /// </summary>
    /// <param name="logger">Logger instance</param>
    public ConfigurationManager(ILogger<ConfigurationManager> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Loads patch configuration from the specified file path
    /// </summary>
    /// <param name="configPath">Path to the patch-config.json file</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Loaded patch configuration</returns>
    /// <exception cref="ArgumentNullException">Thrown when configPath is null</exception>
    /// <exception cref="FileNotFoundException">Thrown when configuration file is not found</exception>
    /// <exception cref="InvalidOperationException">Thrown when configuration is invalid or JSON parsing fails</exception>
    public async Task<PatchConfiguration> LoadConfigurationAsync(
        string configPath, 
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(configPath);

        // This check is outside the try, so this exception reaches the caller without being
        // logged. If the file disappears after the check, the read below throws and that error is
        // logged.
        if (!File.Exists(configPath))
        {
            throw new FileNotFoundException($"Configuration file not found: {configPath}");
        }

        try
        {
            _logger.LogInformation("Loading patch configuration from: {ConfigPath}", configPath);

            var jsonContent = await File.ReadAllTextAsync(configPath, cancellationToken).ConfigureAwait(false);
            
            // This returns null when the whole document is the literal null. Empty or malformed
            // text throws JsonException instead.
            var config = JsonSerializer.Deserialize<PatchConfiguration>(jsonContent, ReadOptions);
            
            if (config == null)
            {
                throw new InvalidOperationException("Failed to deserialize patch configuration");
            }

            // Validation errors are InvalidOperationException, so the general catch logs them and
            // rethrows them unchanged.
            await ValidateConfigurationAsync(config).ConfigureAwait(false);

            _logger.LogInformation(
                "Successfully loaded configuration for patch {PatchVersion} targeting {ModuleCount} modules",
                config.PatchInfo.Version,
                config.TargetProducts.Modules.Count);

            return config;
        }
        catch (JsonException ex)
        {
            _logger.LogError(ex, "Failed to parse JSON configuration file: {ConfigPath}", configPath);
            throw new InvalidOperationException($"Invalid JSON in configuration file: {ex.Message}", ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load configuration from: {ConfigPath}", configPath);
            throw;
        }
    }

    /// <summary>
    /// Validates the loaded configuration for completeness and correctness
    /// </summary>
    /// <param name="config">Configuration to validate</param>
    /// <returns>Task representing the validation operation</returns>
    /// <exception cref="InvalidOperationException">Thrown when configuration validation fails</exception>
    private async Task ValidateConfigurationAsync(PatchConfiguration config)
    {
        // All problems are collected and thrown once, so the caller sees every error together, not
        // only the first.
        var errors = new List<string>();

        // Validate patch info
        if (string.IsNullOrWhiteSpace(config.PatchInfo.Version))
        {
            errors.Add("Patch version is required");
        }

        if (string.IsNullOrWhiteSpace(config.PatchInfo.Description))
        {
            errors.Add("Patch description is required");
        }

        // Validate target products
        if (string.IsNullOrWhiteSpace(config.TargetProducts.ProductFamily))
        {
            errors.Add("Product family is required");
        }

        if (string.IsNullOrWhiteSpace(config.TargetProducts.ProductVersion))
        {
            errors.Add("Product version is required");
        }

        // An empty map adds this error, and then the per-module loop does nothing.
        if (config.TargetProducts.Modules.Count == 0)
        {
            errors.Add("At least one target module must be specified");
        }

        // Validate each module configuration
        foreach (var (moduleName, moduleConfig) in config.TargetProducts.Modules)
        {
            await ValidateModuleConfigurationAsync(moduleName, moduleConfig, errors).ConfigureAwait(false);
        }

        if (errors.Count > 0)
        {
            // Example message: "Configuration validation failed:\n- Patch version is required\n-
            // Module 'FTK': MinVersion is required".
            var errorMessage = "Configuration validation failed:\n" + 
                              string.Join("\n", errors.Select(e => $"- {e}"));
            _logger.LogError("Configuration validation failed: {Errors}", string.Join("; ", errors));
            throw new InvalidOperationException(errorMessage);
        }

        _logger.LogDebug("Configuration validation completed successfully");
    }

    /// <summary>
    /// Validates a specific module configuration
    /// </summary>
    /// <param name="moduleName">Name of the module</param>
    /// <param name="moduleConfig">Module configuration to validate</param>
    /// <param name="errors">List to add validation errors to</param>
    /// <returns>Task representing the validation operation</returns>
    private async Task ValidateModuleConfigurationAsync(
        string moduleName, 
        ModuleConfiguration moduleConfig, 
        List<string> errors)
    {
        // Validate version requirements
        if (string.IsNullOrWhiteSpace(moduleConfig.MinVersion))
        {
            errors.Add($"Module '{moduleName}': MinVersion is required");
        }
        else
        {
            try
            {
                _ = new Version(moduleConfig.MinVersion);
            }
            catch
            {
                errors.Add($"Module '{moduleName}': MinVersion '{moduleConfig.MinVersion}' is not a valid version format");
            }
        }

        // MaxVersion is optional and is checked only when it is not blank.
        if (!string.IsNullOrWhiteSpace(moduleConfig.MaxVersion))
        {
            try
            {
                _ = new Version(moduleConfig.MaxVersion);
            }
            catch
            {
                errors.Add($"Module '{moduleName}': MaxVersion '{moduleConfig.MaxVersion}' is not a valid version format");
            }
        }

        // Validate registry configuration
        var registryConfig = moduleConfig.GetEffectiveRegistryConfig(moduleName);
        
        // IsValid and the field checks below can both report the same gap, so one missing field
        // may add two messages.
        if (!registryConfig.IsValid())
        {
            errors.Add($"Module '{moduleName}': Invalid registry configuration - InstallPath and Version configurations are required");
        }

        if (string.IsNullOrWhiteSpace(registryConfig.InstallPath.RegistryPath))
        {
            errors.Add($"Module '{moduleName}': InstallPath registry path is required");
        }

        if (string.IsNullOrWhiteSpace(registryConfig.InstallPath.KeyName))
        {
            errors.Add($"Module '{moduleName}': InstallPath key name is required");
        }

        if (string.IsNullOrWhiteSpace(registryConfig.Version.RegistryPath))
        {
            errors.Add($"Module '{moduleName}': Version registry path is required");
        }

        if (string.IsNullOrWhiteSpace(registryConfig.Version.KeyName))
        {
            errors.Add($"Module '{moduleName}': Version key name is required");
        }

        // This keeps the async signature. The method always completes synchronously.
        await Task.CompletedTask.ConfigureAwait(false);
    }

    /// <summary>
    /// Saves patch configuration to the specified file path
    /// </summary>
    /// <param name="config">Configuration to save</param>
    /// <param name="configPath">Path to save the configuration file</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Task representing the save operation</returns>
    /// <exception cref="ArgumentNullException">Thrown when config or configPath is null</exception>
    public async Task SaveConfigurationAsync(
        PatchConfiguration config, 
        string configPath, 
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(configPath);

        try
        {
            _logger.LogInformation("Saving patch configuration to: {ConfigPath}", configPath);

            // No validation happens on save, so a config that Load would reject can still be
            // written. An existing file is overwritten.
            var jsonContent = JsonSerializer.Serialize(config, WriteOptions);
            
            await File.WriteAllTextAsync(configPath, jsonContent, cancellationToken).ConfigureAwait(false);
            
            _logger.LogInformation("Successfully saved configuration to: {ConfigPath}", configPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save configuration to: {ConfigPath}", configPath);
            throw;
        }
    }
}
