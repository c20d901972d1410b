/*
 * Holds the patch manager's fixed values as compile-time constants, grouped into nested static
 * classes: module names, error codes, user messages, file-system paths, registry locations and
 * security limits. The file holds no state and runs no logic; other code reads these values
 * directly. Because most members are const, other assemblies copy the values into their own code
 * when they are built, so a changed value reaches them only after they are rebuilt.
 */
namespace Velriro.PatchManager.Shared;

/// <summary>
/// Application-wide constants for the Patch Manager
/// </summary>
public static class Constants
{
    /// <summary>
    /// Application name and version information
    /// </summary>
    public const string ApplicationName = "Velriro Forensic Tools Patch Manager";
    public const string ApplicationVersion = "1.0.0";
    public const string CompanyName = "Velriro Inc";

    /// <summary>
    /// Known Velriro module names
    /// </summary>
    public static class Modules
    {
        public const string FTK = "FTK";
        public const string VelriroConnector = "VelriroConnector";
        public const string DPM = "DPM";
        public const string EP = "EP";
        public const string DesktopViewer = "DesktopViewer";
        public const string FTKPlus = "FTKPlus";
        public const string SS = "SS";
        
        /// <summary>
        /// Lists the seven module names above, in declaration order. A new module constant must
        /// also be added here, or any loop over All will skip it.
        /// </summary>
        public static readonly string[] All = 
        {
            FTK, VelriroConnector, DPM, EP, DesktopViewer, FTKPlus, SS
        };
    }

    /// <summary>
    /// Error codes used throughout the application
    /// </summary>
    public static class ErrorCodes
    {
        /// <summary>
        /// Each code is the upper snake-case form of its member name, for example ModuleNotFound
        /// becomes MODULE_NOT_FOUND.
        /// </summary>
        public const string GeneralError = "GENERAL_ERROR";
        public const string ModuleNotFound = "MODULE_NOT_FOUND";
        public const string VersionIncompatible = "VERSION_INCOMPATIBLE";
        public const string ServiceControlFailed = "SERVICE_CONTROL_FAILED";
        public const string ProcessTerminationFailed = "PROCESS_TERMINATION_FAILED";
        public const string FileAccessDenied = "FILE_ACCESS_DENIED";
        public const string BackupFailed = "BACKUP_FAILED";
        public const string HashValidationFailed = "HASH_VALIDATION_FAILED";
        public const string PatchApplicationFailed = "PATCH_APPLICATION_FAILED";
        public const string RollbackFailed = "ROLLBACK_FAILED";
        public const string ConfigurationInvalid = "CONFIGURATION_INVALID";
        public const string SignatureInvalid = "SIGNATURE_INVALID";
        public const string InsufficientPermissions = "INSUFFICIENT_PERMISSIONS";
        public const string DiskSpaceInsufficient = "DISK_SPACE_INSUFFICIENT";
    }

    /// <summary>
    /// User-facing messages and prompts
    /// </summary>
    public static class Messages
    {
        public const string LicenseAgreementTitle = "License Agreement";
        public const string LicenseAgreementText = "By using this software, you agree to the terms and conditions...";
        public const string DetectingModules = "Detecting installed Velriro Forensic Tools modules...";
        /// <summary>
        /// The {0} placeholder is meant for string.Format with one argument, so formatting this
        /// with "DPM" gives "Applying patch to DPM...".
        /// </summary>
        public const string ApplyingPatch = "Applying patch to {0}...";
        public const string PatchSuccessful = "Patch applied successfully!";
        public const string PatchFailed = "Patch application failed. Please check the logs.";
        public const string RollbackSuccessful = "Rollback completed successfully!";
        public const string RollbackFailed = "Rollback failed. See log for details.";
        public const string InsufficientPermissions = "This application requires administrator privileges.";
        public const string BackupInProgress = "Creating backup...";
        /// <summary>
        /// Takes the service name in {0}, as do the next three service messages.
        /// </summary>
        public const string ServiceStopping = "Stopping {0} service...";
        public const string ServiceStarting = "Starting {0} service...";
        /// <summary>
        /// Offers the user a choice to proceed, which matches the proceed-or-cancel result of the
        /// service operation failure dialog.
        /// </summary>
        public const string ServiceStopFailed = "Failed to stop service '{0}'. Please stop the service manually or proceed to continue patch installation.";
        public const string ServiceStartFailed = "Failed to start service '{0}'. The patch files have been updated, but the service needs to be started manually.";
        public const string ServiceOperationRetry = "Retry the service operation after fixing the issue, or proceed to continue without the service operation.";
    }

    /// <summary>
    /// File and directory paths used by the system
    /// </summary>
    public static class Paths
    {
        /// <summary>
        /// Formatting this with a DateTime gives "Patch_" followed by a four-digit year, then month
        /// and day, an underscore, and the 24-hour time to the second. With this fixed-width
        /// layout, folder names sort by text in the same order as by time.
        /// </summary>
        public const string BackupDirectoryFormat = "Patch_{0:yyyyMMdd_HHmmss}";
        public const string DefaultBackupRoot = @"C:\Velriro\Backups";
        /// <summary>
        /// This path has no root, unlike DefaultBackupRoot, so it must be joined to a base
        /// directory before use.
        /// </summary>
        public const string LogDirectory = "VelriroPatchManager\\Logs";
        public const string RollbackManifestFile = "rollback.json";
        public const string PatchConfigFile = "patch-config.json";
        public const string PatchManifestFile = "patch-manifest.xml";
    }

    /// <summary>
    /// Registry paths and keys for Windows detection
    /// </summary>
    public static class Registry
    {
        /// <summary>
        /// Both key paths are relative to a registry hive. The WOW6432Node form is the view 32-bit
        /// programs see on 64-bit Windows.
        /// </summary>
        public const string BasePath = @"SOFTWARE\Velriro";
        public const string BasePath32 = @"SOFTWARE\WOW6432Node\Velriro";
        public const string InstallDirValue = "InstallDir";
        public const string VersionValue = "Version";
        public const string ProductNameValue = "ProductName";
        
        // Uninstall registry paths
        public const string UninstallBasePath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// InstallLocation and DisplayVersion are the standard value names found under each entry
        /// of the Windows Uninstall key.
        /// </summary>
        public const string InstallLocationValue = "InstallLocation";
        public const string DisplayVersionValue = "DisplayVersion";

    }

    /// <summary>
    /// Security and validation constants
    /// </summary>
    public static class Security
    {
        public const string HashAlgorithm = "SHA256";
        public const string CodeSigningThumbprint = "";
        /// <summary>
        /// The product 500 * 1024 * 1024 = 524,288,000 bytes is computed in int before it is
        /// widened to long. It fits, because it stays below int.MaxValue, which is 2,147,483,647.
        /// </summary>
        public const long MaxPatchFileSize = 500 * 1024 * 1024; // 500 MB max patch size
    }
}
