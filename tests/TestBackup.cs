/*
 * Builds, in one temporary folder, a patched install of the named modules, its backup copies and
 * manifest, and the registry values and service files the stubs read. The constructor points
 * VELRIRO_STUBS_DIR at this folder, then fills in each module and writes the manifest last. Later
 * changes to Backup reach the disk only if SaveManifest is called again.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Velriro.PatchManager.Shared.Core;
using Velriro.PatchManager.Shared.Models;

namespace Velriro.PatchManager.Tests;

/// <summary>
/// A patched install of some modules, the backup the installer left of it (version 7.6.0 patched to 8.0.1),
/// and the registry and services of the Windows stand-ins, all in one temporary folder.
/// Each module has app.dll modified, old.dll deleted and new.dll added by the patch, and a running service "module"Service.
/// </summary>
internal sealed class TestBackup : IDisposable
{
    public const string PatchedVersion = "8.0.1";
    public const string PreviousVersion = "7.6.0";

    /// <summary>
    /// Created before the constructor body runs, so BackupDirectory and the other paths built from
    /// it are usable there.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("velriro-test-").FullName;

    public TestBackup(params string[] modules)
    {
        // A process-wide variable: two instances alive together would share one registry and one
        // set of services, so tests run one at a time.
        Environment.SetEnvironmentVariable("VELRIRO_STUBS_DIR", Path.Combine(_root, "stubs"));
        var configuration = new PatchConfiguration
        {
            PatchInfo = { Version = PatchedVersion, Description = "Hotfix" },
            TargetProducts = { ProductFamily = "Velriro Forensic Tools", ProductVersion = PatchedVersion }
        };
        Backup = new BackupInfo
        {
            BackupId = "Patch_20261201_101500",
            Timestamp = new DateTime(2026, 12, 1, 10, 15, 0, DateTimeKind.Utc),
            BackupLocation = BackupDirectory,
            PatchConfiguration = configuration
        };

        foreach (var module in modules)
        {
            configuration.TargetProducts.Modules[module] = new ModuleConfiguration
            {
                MinVersion = PreviousVersion,
                ProductVersion = PatchedVersion,
                ServiceNames = [$"{module}Service"]
            };
            Backup.PreviousModuleVersions[module] = PreviousVersion;
            // app.dll: the patched text installed, the original in the backup; old.dll: only a
            // backup copy; new.dll: only installed.
            AddFile(module, "app.dll", BackupOperationType.Modified, installed: "patched app", backedUp: "original app");
            AddFile(module, "old.dll", BackupOperationType.Deleted, installed: null, backedUp: "original old");
            AddFile(module, "new.dll", BackupOperationType.Added, installed: "added by patch", backedUp: null);
            SetRegistryValue(module, "InstallDir", InstallDirectory(module));
            SetRegistryValue(module, "Version", PatchedVersion);
            SetService($"{module}Service", "Running");
        }

        // Written after every module, so the manifest lists all files and the final TotalSize.
        SaveManifest();
    }

    public BackupInfo Backup { get; }

    public string BackupDirectory => Path.Combine(_root, "backup");

    public string InstallDirectory(string module) => Path.Combine(_root, "install", module);

    /// <summary>
    /// Content of an installed file, null where it does not exist.
    /// </summary>
    public string? Installed(string module, string file)
    {
        var path = Path.Combine(InstallDirectory(module), file);
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    /// <summary>
    /// Uses the shared write options; ValidationTests reads back that enum values appear by name,
    /// as in operationType Modified.
    /// </summary>
    public void SaveManifest() =>
        File.WriteAllText(Path.Combine(BackupDirectory, "backup-manifest.json"), JsonSerializer.Serialize(Backup, JsonDefaults.WriteOptions));

    /// <summary>
    /// A value under HKLM\SOFTWARE\Velriro\"module", the legacy layout.
    /// </summary>
    public string RegistryValue(string module, string name) => File.ReadAllText(Path.Combine(RegistryKey(module), name));

    /// <summary>
    /// Creates the key folder first, so it also serves for a key the test removed or never had.
    /// </summary>
    public void SetRegistryValue(string module, string name, string value)
    {
        Directory.CreateDirectory(RegistryKey(module));
        File.WriteAllText(Path.Combine(RegistryKey(module), name), value);
    }

    /// <summary>
    /// A service's state: its status, then NotStoppable or Disabled where it refuses to stop or start.
    /// </summary>
    public string ServiceState(string name) => File.ReadAllText(ServiceFile(name)).Trim();

    public void SetService(string name, string state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ServiceFile(name))!);
        File.WriteAllText(ServiceFile(name), state);
    }

    /// <summary>
    /// Deletes the install, backup and stub state together; the environment variable still names
    /// the deleted folder until the next TestBackup.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// The folder of the stand-in registry key HKLM\SOFTWARE\Velriro\"module".
    /// </summary>
    public string RegistryKey(string module) => Path.Combine(_root, "stubs", "HKLM", "SOFTWARE", "Velriro", module);

    private string ServiceFile(string name) => Path.Combine(_root, "stubs", "services", name);

    /// <summary>
    /// A null installed text leaves no installed file; a null backedUp text leaves no backup copy,
    /// and then BackupPath and Hash are null too.
    /// </summary>
    private void AddFile(string module, string file, BackupOperationType operation, string? installed, string? backedUp)
    {
        var originalPath = Path.Combine(InstallDirectory(module), file);
        Directory.CreateDirectory(InstallDirectory(module));
        if (installed != null)
        {
            File.WriteAllText(originalPath, installed);
        }

        string? backupPath = null;
        if (backedUp != null)
        {
            backupPath = Path.Combine(BackupDirectory, "files", module, file);
            Directory.CreateDirectory(Path.GetDirectoryName(backupPath)!);
            File.WriteAllText(backupPath, backedUp);
        }

        // Size is the backed-up text's length, else the installed one's; the texts are ASCII, so
        // characters equal bytes. Per module: 12 + 12 + 14 = 38.
        var size = (backedUp ?? installed)!.Length;
        // Hash is Base64 of the SHA-256 of the backed-up text's UTF-8 bytes.
        Backup.BackedUpFiles.Add(new BackedUpFile
        {
            Module = module,
            OriginalPath = originalPath,
            BackupPath = backupPath,
            ManifestPath = file,
            Hash = backedUp == null ? null : Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(backedUp))),
            Size = size,
            OperationType = operation
        });
        Backup.TotalSize += size;
    }
}
