/*
 * Runs the validation engine on a TestBackup's folder and checks IsValid, the error and info
 * messages, the version mismatches, and how ModuleSelectionViewModel offers modules for selection.
 * Each test breaks at most one thing first: a backup copy's content, the manifest file, or one
 * module's registry version.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Velriro.PatchManager.Rollback.Core;
using Velriro.PatchManager.Rollback.Models;
using Velriro.PatchManager.Rollback.ViewModels;

namespace Velriro.PatchManager.Tests;

public class ValidationTests
{
    /// <summary>
    /// Takes only the folder, so it sees what is on disk, not the in-memory Backup.
    /// </summary>
    private static Task<ValidationResult> ValidateAsync(string backupDirectory) =>
        new ValidationEngine(NullLogger<ValidationEngine>.Instance).ValidateBackupAsync(backupDirectory);

    [Fact]
    public async Task GoodBackupPassesEveryCheck()
    {
        using var backup = new TestBackup("FTK", "EP");

        var result = await ValidateAsync(backup.BackupDirectory);

        Assert.True(result.IsValid, string.Join("; ", result.Errors));
        Assert.Empty(result.Errors);
        Assert.Equal("Patch_20261201_101500", result.BackupInfo!.BackupId);
        // Two modules with two backup copies each make 4; new.dll has none.
        Assert.Contains("All 4 backup files verified successfully", result.Info);
        Assert.Contains($"Module EP found at: {backup.InstallDirectory("EP")}", result.Info);
        Assert.Contains("All 2 module(s) have matching versions", result.Info);
        // The manifest on disk names the operation type as text.
        Assert.Contains("\"operationType\": \"Modified\"", File.ReadAllText(Path.Combine(backup.BackupDirectory, "backup-manifest.json")));
    }

    [Fact]
    public async Task TamperedBackupFileFailsTheIntegrityCheck()
    {
        using var backup = new TestBackup("FTK");
        // BackedUpFiles[0] is FTK's app.dll, the first file AddFile recorded.
        File.WriteAllText(backup.Backup.BackedUpFiles[0].BackupPath!, "tampered");

        var result = await ValidateAsync(backup.BackupDirectory);

        Assert.False(result.IsValid);
        // One error per corrupted file, then a summary with missing and corrupted counts.
        Assert.Equal(["Backup file corrupted (hash mismatch): app.dll", "Backup integrity check failed: 0 missing, 1 corrupted"], result.Errors);
    }

    [Fact]
    public async Task MissingManifestFails()
    {
        using var backup = new TestBackup("FTK");
        File.Delete(Path.Combine(backup.BackupDirectory, "backup-manifest.json"));

        var result = await ValidateAsync(backup.BackupDirectory);

        Assert.False(result.IsValid);
        // No manifest yields exactly this one error.
        Assert.Equal(["Backup manifest file (backup-manifest.json) not found"], result.Errors);
    }

    [Fact]
    public async Task ModuleAtAnotherVersionFailsAsAMismatch()
    {
        using var backup = new TestBackup("FTK", "EP");
        backup.SetRegistryValue("EP", "Version", "8.0.2");

        var result = await ValidateAsync(backup.BackupDirectory);

        Assert.False(result.IsValid);
        Assert.StartsWith("Version compatibility check failed: 1 module(s)", result.Errors[0]);
        var mismatch = Assert.Single(result.ModuleVersionMismatches).Value;
        // The mismatch is keyed by module and holds the patched version as expected and the
        // registry value as current.
        Assert.Equal(("EP", "8.0.1", "8.0.2"), (mismatch.ModuleName, mismatch.ExpectedVersion, mismatch.CurrentVersion));
    }

    [Fact]
    public async Task ModuleSelectionListsEachModuleWithItsFilesAndVersions()
    {
        using var backup = new TestBackup("FTK", "EP");
        backup.SetRegistryValue("EP", "Version", "8.0.2");
        var result = await ValidateAsync(backup.BackupDirectory);

        var selection = new ModuleSelectionViewModel(new MainWindowViewModel(), result);

        var modules = selection.Modules.Select(m => (m.ModuleName, m.FileCount, m.CurrentVersion, m.PreviousVersion, m.IsSelected));
        // FileCount is 3 because new.dll, with no backup copy, still counts; EP, at 8.0.2, is not
        // selected.
        Assert.Equal([("FTK", 3, "8.0.1", "7.6.0", true), ("EP", 3, "8.0.2", "7.6.0", false)], modules);
        // EP is also listed as incompatible, with its current version in the reason.
        Assert.Contains("current version (8.0.2)", selection.IncompatibleModules.Single().IneligibilityReason);
    }
}
