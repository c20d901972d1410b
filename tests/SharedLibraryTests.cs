/*
 * Exercises the shared library: loading, validating and saving a patch configuration, and
 * resolving module registry locations in the legacy and the new layout. It also covers copying a
 * stream while hashing it, telling rollback results apart by message, and writing a transaction
 * log. Each test instance gets its own temporary folder, removed by Dispose.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Velriro.PatchManager.Rollback.Core;
using Velriro.PatchManager.Shared.Core;
using Velriro.PatchManager.Shared.Extensions;
using Velriro.PatchManager.Shared.Models;

namespace Velriro.PatchManager.Tests;

public class SharedLibraryTests : IDisposable
{
    // FTK in the legacy registry layout, EP with a registryConfig of its own.
    private const string ValidConfiguration = """
        {
          "patchInfo": { "version": "8.0.1", "description": "Hotfix 8.0.1" },
          "targetProducts": {
            "productFamily": "Velriro Forensic Tools",
            "productVersion": "8.0.1",
            "modules": {
              "FTK": { "minVersion": "7.6.0", "productVersion": "8.0.1", "serviceNames": ["FTKService"] },
              "EP": {
                "minVersion": "7.6.0",
                "registryConfig": {
                  "registryPath": "SOFTWARE\\Velriro\\Enterprise",
                  "keyName": "Version",
                  "installPath": { "registryPath": "SOFTWARE\\Velriro\\Enterprise", "keyName": "InstallDir" },
                  "version": { "registryPath": "SOFTWARE\\Velriro\\Enterprise", "keyName": "Version" }
                }
              }
            }
          }
        }
        """;

    private readonly string _folder = Directory.CreateTempSubdirectory("velriro-shared-").FullName;
    private readonly ConfigurationManager _configurationManager = new(NullLogger<ConfigurationManager>.Instance);

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private Task<PatchConfiguration> LoadAsync(string json)
    {
        var path = Path.Combine(_folder, "patch-config.json");
        File.WriteAllText(path, json);
        return _configurationManager.LoadConfigurationAsync(path);
    }

    [Fact]
    public async Task ValidConfigurationLoads()
    {
        var configuration = await LoadAsync(ValidConfiguration);

        Assert.Equal("8.0.1", configuration.PatchInfo.Version);
        // Module keys keep the order they have in the JSON.
        Assert.Equal(["FTK", "EP"], configuration.TargetProducts.Modules.Keys);
        Assert.Equal(["FTKService"], configuration.TargetProducts.Modules["FTK"].EffectiveServiceNames);
        // EP lists no serviceNames and gets an empty list.
        Assert.Empty(configuration.TargetProducts.Modules["EP"].EffectiveServiceNames);
    }

    [Fact]
    public async Task InvalidConfigurationFailsWithEveryErrorInOneMessage()
    {
        // Three faults at once: the patch version goes, and FTK's minVersion becomes "seven"
        // (FTK's is the only minVersion followed by productVersion). The keyName line directly
        // under EP's registryConfig also goes, the only match because the nested Version keyName
        // has no trailing comma.
        var json = ValidConfiguration
            .Replace("\"version\": \"8.0.1\", ", "")
            .Replace("\"minVersion\": \"7.6.0\", \"productVersion\"", "\"minVersion\": \"seven\", \"productVersion\"")
            .Replace("\"keyName\": \"Version\",\n", "");

        // Loading must collect every problem and throw one exception listing each on a "- " line.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => LoadAsync(json));

        Assert.Contains("- Patch version is required", error.Message);
        Assert.Contains("- Module 'FTK': MinVersion 'seven' is not a valid version format", error.Message);
        Assert.Contains("- Module 'EP': Invalid registry configuration", error.Message);
    }

    [Fact]
    public async Task SavedConfigurationLoadsTheSame()
    {
        var configuration = await LoadAsync(ValidConfiguration);
        var savedPath = Path.Combine(_folder, "saved.json");

        await _configurationManager.SaveConfigurationAsync(configuration, savedPath);
        var reloaded = await _configurationManager.LoadConfigurationAsync(savedPath);

        // Compares both objects' default JSON, so any property that saving drops or alters makes
        // the strings differ.
        Assert.Equal(JsonSerializer.Serialize(configuration), JsonSerializer.Serialize(reloaded));
    }

    [Fact]
    public async Task LegacyAndNewFormatModulesResolveToTheirRegistryConfigurations()
    {
        var configuration = await LoadAsync(ValidConfiguration);

        var registryConfigurations = configuration.GetModuleRegistryConfigurations();

        var legacy = registryConfigurations["FTK"];
        // FTK has no registryConfig, so its settings are derived from the legacy key
        // SOFTWARE\Velriro\FTK, with Version and InstallDir as value names.
        Assert.Equal((@"SOFTWARE\Velriro\FTK", "Version"), (legacy.Version.RegistryPath, legacy.Version.KeyName));
        Assert.Equal((@"SOFTWARE\Velriro\FTK", "InstallDir"), (legacy.InstallPath.RegistryPath, legacy.InstallPath.KeyName));
        // The 32-bit view puts WOW6432Node right after SOFTWARE.
        Assert.Equal(@"SOFTWARE\WOW6432Node\Velriro\FTK", legacy.GetEffectiveRegistryPath(registryView32Bit: true));
        var newFormat = registryConfigurations["EP"];
        // A module with its own registryConfig gets that very object back, not a copy.
        Assert.Same(configuration.TargetProducts.Modules["EP"].RegistryConfig, newFormat);
        Assert.Equal("InstallDir", newFormat.InstallPath.KeyName);
        Assert.Equal([@"SOFTWARE\WOW6432Node\Velriro\Enterprise", @"SOFTWARE\Velriro\Enterprise"], newFormat.GetAllEffectiveRegistryPaths());
        Assert.True(configuration.UsesNewRegistryFormat());
        Assert.Empty(configuration.ValidateRegistryConfigurations());
    }

    [Fact]
    public async Task StreamCopiedWithHashGivesTheHashOfTheCopy()
    {
        var content = new byte[600_000];
        Random.Shared.NextBytes(content);
        var copyPath = Path.Combine(_folder, "copy.bin");
        var progress = new RecordingProgress();

        string hash;
        // The destination is disposed before the file is read and hashed again, so all written
        // bytes are on disk.
        await using (var destination = File.Create(copyPath))
        {
            hash = await new MemoryStream(content).CopyToWithHashAndProgressAsync(destination, content.Length, progress);
        }

        Assert.Equal(content, File.ReadAllBytes(copyPath));
        // The returned hash must equal HashValidator's hash of the written file, in the same text
        // form.
        Assert.Equal(await HashValidator.GenerateFileHashAsync(copyPath), hash);
        Assert.Equal(content.Length, progress.Reports[^1]);
    }

    [Fact]
    public void RollbackResultTellsEachOutcomeApart()
    {
        // Five results: full success, files restored with a service not started, files restored
        // with a service not stopped, files not restored, and files restored alone.
        var messages = new[]
        {
            new RollbackResult { IsFullySuccessful = true },
            new RollbackResult { FilesRestoreSuccess = true, ServicesFailedToStart = ["FTKService"] },
            new RollbackResult { FilesRestoreSuccess = true, ServicesFailedToStop = ["EPService"] },
            new RollbackResult { FilesRestoreSuccess = false },
            new RollbackResult { FilesRestoreSuccess = true }
        }.Select(result => result.GetUserMessage()).ToList();

        Assert.Equal(messages.Count, messages.Distinct().Count());
        Assert.Contains("need manual restart: FTKService", messages[1]);
        Assert.Contains("failed to stop: EPService", messages[2]);
    }

    [Fact]
    public void TransactionLoggerWritesStartPhasesAndEnd()
    {
        var transactionId = Guid.NewGuid();
        // The logger writes transaction.log into the folder it is given; disposing it before the
        // read leaves the file complete.
        using (var logger = new TransactionLogger(Path.Combine(_folder, ".rollback-transaction")))
        {
            logger.LogTransactionStart(transactionId, "8.0.1", "7.6.0", ["FTK", "EP"]);
            logger.LogPhaseStart("Prepare");
            logger.LogPhaseEnd("Prepare", success: true);
            logger.LogTransactionComplete(success: true, reverted: false, "7.6.0");
        }

        var log = File.ReadAllText(Path.Combine(_folder, ".rollback-transaction", "transaction.log"));
        // IndexOf gives -1 for a missing line; the positions must all exist and rise in the order
        // the calls were made, with the phase name upper-cased in its heading.
        var positions = new[]
        {
            $"Transaction ID: {transactionId}", "Modules selected: FTK, EP", "=== PHASE: PREPARE ===",
            "Phase Prepare COMPLETED SUCCESSFULLY", "Transaction COMPLETED SUCCESSFULLY", "System rolled back to version: 7.6.0"
        }.Select(line => log.IndexOf(line, StringComparison.Ordinal)).ToList();
        Assert.DoesNotContain(-1, positions);
        Assert.Equal(positions.Order(), positions);
    }

    /// <summary>
    /// Adds each report at once on the calling thread, so Reports is complete when the copy
    /// returns; Progress&lt;long&gt; would post its callbacks, which might not have run yet.
    /// </summary>
    private sealed class RecordingProgress : IProgress<long>
    {
        public List<long> Reports { get; } = [];

        public void Report(long value) => Reports.Add(value);
    }
}
