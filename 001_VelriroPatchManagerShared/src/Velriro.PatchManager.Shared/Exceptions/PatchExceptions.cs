namespace Velriro.PatchManager.Shared.Exceptions;

/// <summary>
/// Base exception for all patch-related errors
/// </summary>
public class PatchException : Exception
{
	public string ErrorCode { get; }
	public string? ModuleName { get; }

	public PatchException() => ErrorCode = "GENERAL_ERROR";
	
	public PatchException(string message) : base(message) => ErrorCode = "GENERAL_ERROR";
	
	public PatchException(string message, Exception innerException) : base(message, innerException) => 
		ErrorCode = "GENERAL_ERROR";
		
	public PatchException(string errorCode, string message, string? moduleName = null, Exception? innerException = null) 
		: base(message, innerException)
	{
		ErrorCode = errorCode;
		ModuleName = moduleName;
	}
}

/// <summary>
/// Thrown when a required module is not found
/// </summary>
public sealed class ModuleNotFoundException : PatchException
{
	public ModuleNotFoundException() : base("MODULE_NOT_FOUND", "Module not found.") { }
	
	public ModuleNotFoundException(string moduleName) 
		: base("MODULE_NOT_FOUND", $"Module '{moduleName}' is not installed on this system.", moduleName) { }

	public ModuleNotFoundException(string moduleName, Exception innerException) 
		: base("MODULE_NOT_FOUND", $"Module '{moduleName}' is not installed on this system.", moduleName, innerException) { }
}

/// <summary>
/// Thrown when a module version is incompatible
/// </summary>
public sealed class VersionIncompatibleException : PatchException
{
	public Version InstalledVersion { get; }
	public Version RequiredVersion { get; }
	
	public VersionIncompatibleException() : base("VERSION_INCOMPATIBLE", "Version is incompatible.") =>
		InstalledVersion = RequiredVersion = new Version(0, 0, 0, 0);

	public VersionIncompatibleException(string message) : base("VERSION_INCOMPATIBLE", message) => 
		InstalledVersion = RequiredVersion = new Version(0, 0, 0, 0);

	public VersionIncompatibleException(string message, Exception innerException) 
		: base("VERSION_INCOMPATIBLE", message, null, innerException) => 
		InstalledVersion = RequiredVersion = new Version(0, 0, 0, 0);

	public VersionIncompatibleException(string moduleName, Version installedVersion, Version requiredVersion) 
		: base("VERSION_INCOMPATIBLE", $"Module '{moduleName}' version {installedVersion} is not compatible. Minimum required version is {requiredVersion}.", moduleName)
	{
		InstalledVersion = installedVersion;
		RequiredVersion = requiredVersion;
	}
}

/// <summary>
/// Thrown when hash validation fails
/// </summary>
public sealed class HashValidationException : PatchException
{
	public string FilePath { get; }
	
	public HashValidationException() : base("HASH_VALIDATION_FAILED", "Hash validation failed.") => 
		FilePath = string.Empty;
		
	public HashValidationException(string message) : base("HASH_VALIDATION_FAILED", message) => 
		FilePath = string.Empty;
		
	public HashValidationException(string message, Exception innerException) : base("HASH_VALIDATION_FAILED", message, null, innerException) => 
		FilePath = string.Empty;
	
	public HashValidationException(string filePath, string? moduleName = null) 
		: base("HASH_VALIDATION_FAILED", $"Hash validation failed for file: {filePath}", moduleName)
	{
		FilePath = filePath;
	}
}

/// <summary>
/// Thrown when backup operations fail
/// </summary>
public sealed class BackupException : PatchException
{
	public BackupException() : base("BACKUP_FAILED", "Backup operation failed.") { }
	
	public BackupException(string message) : base("BACKUP_FAILED", message) { }
	
	public BackupException(string message, Exception innerException) : base("BACKUP_FAILED", message, null, innerException) { }
	
	public BackupException(string message, string moduleName, Exception? innerException = null) 
		: base("BACKUP_FAILED", message, moduleName, innerException) { }
}

/// <summary>
/// Thrown when service control operations fail
/// </summary>
public sealed class ServiceControlException : PatchException
{
	public string ServiceName { get; }
	
	public ServiceControlException() : base("SERVICE_CONTROL_FAILED", "Service control operation failed.") => 
		ServiceName = string.Empty;

	public ServiceControlException(string message) : base("SERVICE_CONTROL_FAILED", message) => 
		ServiceName = string.Empty;
		
	public ServiceControlException(string message, Exception innerException) : base("SERVICE_CONTROL_FAILED", message, null, innerException) => 
		ServiceName = string.Empty;
	
	public ServiceControlException(string serviceName, string message, Exception? innerException = null) 
		: base("SERVICE_CONTROL_FAILED", message, null, innerException)
	{
		ServiceName = serviceName;
	}
}
