/*
 * Runs the transactional and the plain rollback engines on TestBackup installs, then checks files,
 * registry values, service states and result messages. Each test breaks at most one piece: a
 * service that will not start or stop, a deleted backup copy, a missing previous version, or a
 * changed or vanished registry version. It then expects either the restored 7.6.0 state or the
 * patched state back.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Velriro.PatchManager.Rollback.Core;
using Velriro.PatchManager.Rollback.Models;

namespace Velriro.PatchManager.Tests;

/// <summary>
/// The engines wait 10 s after each service and process step by design: these tests take minutes.
/// </summary>
public class RollbackEngineTests
{
    /// <summary>
    /// Builds a fresh engine and snapshot manager on each call; the params collection lets a test
    /// list modules inline.
    /// </summary>
    private static Task<(bool Success, List<ModuleRollbackResult> Results, bool WasReverted)> RollbackTransactionalAsync(TestBackup backup, params List<string> modules) =>
        new TransactionalRollbackEngine(NullLogger<TransactionalRollbackEngine>.Instance, new SnapshotManager(NullLogger<SnapshotManager>.Instance))
            .RollbackModulesTransactionalAsync(backup.Backup, modules);

    /// <summary>
    /// The patched install as TestBackup leaves it, expected after an abort or a revert; old.dll is
    /// left to the tests that need it absent.
    /// </summary>
    private static void AssertPatchedState(TestBackup backup, string module)
    {
        Assert.Equal("patched app", backup.Installed(module, "app.dll"));
        Assert.Equal("added by patch", backup.Installed(module, "new.dll"));
        Assert.Equal(TestBackup.PatchedVersion, backup.RegistryValue(module, "Version"));
    }

    [Fact]
    public async Task TransactionalRollbackRestoresEveryModule()
    {
        using var backup = new TestBackup("FTK", "EP");

        var (success, results, wasReverted) = await RollbackTransactionalAsync(backup, "FTK", "EP");

        Assert.True(success);
        Assert.False(wasReverted);
        foreach (var module in new[] { "FTK", "EP" })
        {
            Assert.Equal("original app", backup.Installed(module, "app.dll"));
            Assert.Equal("original old", backup.Installed(module, "old.dll"));
            Assert.Null(backup.Installed(module, "new.dll"));
            Assert.Equal(TestBackup.PreviousVersion, backup.RegistryValue(module, "Version"));
            Assert.Equal("Running", backup.ServiceState($"{module}Service"));
            var result = results.Single(r => r.ModuleName == module);
            Assert.True(result.IsSuccessful);
            // Per module, app.dll and old.dll have backup copies and new.dll came with the patch:
            // two restored, one deleted.
            Assert.Equal((2, 1), (result.FilesRestored, result.FilesDeleted));
            // 7.6.0 is TestBackup.PreviousVersion, the version recorded before the patch.
            Assert.StartsWith("Rolled back successfully to version 7.6.0", result.GetStatusMessage());
        }
        // The transaction's working folder under the backup must be gone after a successful run.
        Assert.False(Directory.Exists(Path.Combine(backup.BackupDirectory, ".rollback-transaction")));
    }

    [Fact]
    public async Task ServiceThatWontStartMakesTheEngineRevert()
    {
        using var backup = new TestBackup("FTK");
        // Running lets the stop succeed; the Disabled mark makes the stub's Start throw.
        backup.SetService("FTKService", "Running Disabled");

        var (success, results, wasReverted) = await RollbackTransactionalAsync(backup, "FTK");

        Assert.False(success);
        Assert.True(wasReverted);
        AssertPatchedState(backup, "FTK");
        var result = Assert.Single(results);
        Assert.Equal(["FTKService"], result.ServicesFailedToStart);
        // The message names the patched version 8.0.1, the state the revert returned to.
        Assert.Equal("Rollback failed and reverted to version 8.0.1 (2 files restored from snapshot)", result.GetStatusMessage());
    }

    [Fact]
    public async Task ServiceThatWontStopAbortsWithNoFileTouched()
    {
        using var backup = new TestBackup("FTK");
        // The module gets a second service, listed after FTKService, whose NotStoppable mark makes
        // Stop throw.
        backup.Backup.PatchConfiguration!.TargetProducts.Modules["FTK"].ServiceNames = ["FTKService", "FTKHelper"];
        backup.SetService("FTKHelper", "Running NotStoppable");

        var (success, results, wasReverted) = await RollbackTransactionalAsync(backup, "FTK");

        Assert.False(success);
        Assert.False(wasReverted);
        AssertPatchedState(backup, "FTK");
        // old.dll still absent shows that no backup copy was written back.
        Assert.Null(backup.Installed("FTK", "old.dll"));
        Assert.Equal("Running", backup.ServiceState("FTKService"));
        var result = Assert.Single(results);
        Assert.True(result.WasAborted);
        Assert.Equal("Rollback aborted - Failed to stop service 'FTKHelper'", result.GetStatusMessage());
    }

    [Fact]
    public async Task MissingBackupCopyMakesTheEngineRevert()
    {
        using var backup = new TestBackup("FTK");
        // Removes app.dll's backup copy from disk while the manifest still lists it.
        File.Delete(backup.Backup.BackedUpFiles.First(f => f.ManifestPath == "app.dll").BackupPath!);

        var (success, results, wasReverted) = await RollbackTransactionalAsync(backup, "FTK");

        Assert.False(success);
        Assert.True(wasReverted);
        AssertPatchedState(backup, "FTK");
        // Only app.dll fails, yet the whole module goes back to its patched state.
        Assert.Equal(1, Assert.Single(results).FilesFailedToRestore);
    }

    [Fact]
    public async Task ErrorBeforeExecuteRestartsServicesAndRemovesTheSnapshot()
    {
        using var backup = new TestBackup("FTK");
        // Dropping FTK's recorded previous version makes the transaction fail before it executes:
        // nothing is reverted, services are expected running and the snapshot folder removed.
        backup.Backup.PreviousModuleVersions.Remove("FTK");

        var (success, _, wasReverted) = await RollbackTransactionalAsync(backup, "FTK");

        Assert.False(success);
        Assert.False(wasReverted);
        AssertPatchedState(backup, "FTK");
        Assert.Equal("Running", backup.ServiceState("FTKService"));
        Assert.False(Directory.Exists(Path.Combine(backup.BackupDirectory, ".rollback-transaction")));
    }

    [Fact]
    public async Task RollbackEngineRollsOneModuleBack()
    {
        using var backup = new TestBackup("FTK");

        var result = await new RollbackEngine(NullLogger<RollbackEngine>.Instance).RollbackModuleAsync(backup.Backup, "FTK");

        Assert.True(result.IsSuccessful, result.ErrorMessage);
        Assert.Equal("original app", backup.Installed("FTK", "app.dll"));
        Assert.Equal("original old", backup.Installed("FTK", "old.dll"));
        Assert.Null(backup.Installed("FTK", "new.dll"));
        Assert.Equal(TestBackup.PreviousVersion, backup.RegistryValue("FTK", "Version"));
        Assert.Equal("Running", backup.ServiceState("FTKService"));
    }

    [Fact]
    public async Task RollbackEngineCountsAMissingBackupCopyAsFailed()
    {
        using var backup = new TestBackup("FTK");
        File.Delete(backup.Backup.BackedUpFiles.First(f => f.ManifestPath == "app.dll").BackupPath!);

        var result = await new RollbackEngine(NullLogger<RollbackEngine>.Instance).RollbackModuleAsync(backup.Backup, "FTK");

        Assert.False(result.IsSuccessful);
        // The other two file operations still count as restored; app.dll, without a copy, stays
        // patched.
        Assert.Equal((2, 1), (result.FilesRestored, result.FilesFailedToRestore));
        Assert.Equal("patched app", backup.Installed("FTK", "app.dll"));
    }

    [Fact]
    public async Task RollbackEngineFailsWhenTheVersionCannotBeRestored()
    {
        using var backup = new TestBackup("FTK");

        // Held, not awaited, so the test can act while the engine runs.
        var rollback = new RollbackEngine(NullLogger<RollbackEngine>.Instance).RollbackModuleAsync(backup.Backup, "FTK");
        // The module's registry key goes after the version was checked, while the services are stopped
        while (backup.ServiceState("FTKService") != "Stopped")
        {
            // FTKService reading Stopped tells this poll, every 50 ms, that the version check is
            // past.
            await Task.Delay(50);
        }
        // Deleting the key's folder removes both its values, so the engine can no longer write
        // Version.
        Directory.Delete(backup.RegistryKey("FTK"), recursive: true);
        var result = await rollback;

        Assert.False(result.IsSuccessful);
        Assert.False(result.VersionRestored);
        // Files are restored anyway; only the version step fails.
        Assert.Equal("original app", backup.Installed("FTK", "app.dll"));
    }

    [Fact]
    public async Task RollbackEngineRefusesAModuleAtAnotherVersion()
    {
        using var backup = new TestBackup("FTK");
        // 8.0.2 differs from the backup's patched 8.0.1, so the engine must refuse before stopping
        // the service or touching files.
        backup.SetRegistryValue("FTK", "Version", "8.0.2");

        var result = await new RollbackEngine(NullLogger<RollbackEngine>.Instance).RollbackModuleAsync(backup.Backup, "FTK");

        Assert.False(result.IsSuccessful);
        Assert.Equal("Version mismatch - cannot rollback. Current version: 8.0.2, Expected version: 8.0.1", result.ErrorMessage);
        Assert.Equal("patched app", backup.Installed("FTK", "app.dll"));
        Assert.Equal("Running", backup.ServiceState("FTKService"));
    }
}
