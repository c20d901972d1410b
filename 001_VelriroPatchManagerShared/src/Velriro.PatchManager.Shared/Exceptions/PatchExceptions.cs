namespace Velriro.PatchManager.Shared.Exceptions;

/// <summary>
/// Base exception for all patch-related errors
/// </summary>
public class PatchException : Exception
{
	/// <summary>
	/// Set by every constructor. The three standard constructors fall back to the general error
	/// code.
	/// </summary>
	public string ErrorCode { get; }
	public string? ModuleName { get; }

	public PatchException() => ErrorCode = Constants.ErrorCodes.GeneralError;
	
	public PatchException(string message) : base(message) => ErrorCode = Constants.ErrorCodes.GeneralError;
	
	public PatchException(string message, Exception innerException) : base(message, innerException) => 
		ErrorCode = Constants.ErrorCodes.GeneralError;
		
	/// <summary>
	/// This is the only constructor that lets the caller pick the code, and every subclass goes
	/// through it. With two string arguments, overload resolution chooses this constructor, so the
	/// first string becomes the code and the second the message.
	/// </summary>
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
	public ModuleNotFoundException() : base(Constants.ErrorCodes.ModuleNotFound, "Module not found.") { }
	
	/// <summary>
	/// The argument is a module name, not a message. It is inserted into the fixed text and also
	/// stored in ModuleName.
	/// </summary>
	public ModuleNotFoundException(string moduleName) 
		: base(Constants.ErrorCodes.ModuleNotFound, $"Module '{moduleName}' is not installed on this system.", moduleName) { }

	public ModuleNotFoundException(string moduleName, Exception innerException) 
		: base(Constants.ErrorCodes.ModuleNotFound, $"Module '{moduleName}' is not installed on this system.", moduleName, innerException) { }
}

/// <summary>
/// Thrown when a module version is incompatible
/// </summary>
public sealed class VersionIncompatibleException : PatchException
{
	public Version InstalledVersion { get; }
	public Version RequiredVersion { get; }
	
	public VersionIncompatibleException() : base(Constants.ErrorCodes.VersionIncompatible, "Version is incompatible.") =>
		InstalledVersion = RequiredVersion = new Version(0, 0, 0, 0);

	public VersionIncompatibleException(string message) : base(Constants.ErrorCodes.VersionIncompatible, message) => 
		InstalledVersion = RequiredVersion = new Version(0, 0, 0, 0);

	public VersionIncompatibleException(string message, Exception innerException) 
		: base(Constants.ErrorCodes.VersionIncompatible, message, null, innerException) => 
		InstalledVersion = RequiredVersion = new Version(0, 0, 0, 0);

	/// <summary>
	/// Example: "Core" with 1.2.0 installed and 1.3.0 required gives "Module 'Core' version 1.2.0
	/// is not compatible. Minimum required version is 1.3.0."
	/// </summary>
	public VersionIncompatibleException(string moduleName, Version installedVersion, Version requiredVersion) 
		: base(Constants.ErrorCodes.VersionIncompatible, $"Module '{moduleName}' version {installedVersion} is not compatible. Minimum required version is {requiredVersion}.", moduleName)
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
	
	public HashValidationException() : base(Constants.ErrorCodes.HashValidationFailed, "Hash validation failed.") => 
		FilePath = string.Empty;
		
	public HashValidationException(string message) : base(Constants.ErrorCodes.HashValidationFailed, message) => 
		FilePath = string.Empty;
		
	public HashValidationException(string message, Exception innerException) : base(Constants.ErrorCodes.HashValidationFailed, message, null, innerException) => 
		FilePath = string.Empty;
	
	/// <summary>
	/// A single string argument binds to the message overload, because that overload needs no
	/// default parameter. To set FilePath, pass moduleName as well or use a named argument. Two
	/// strings land here, with the file path first.
	/// </summary>
	public HashValidationException(string filePath, string? moduleName = null) 
		: base(Constants.ErrorCodes.HashValidationFailed, $"Hash validation failed for file: {filePath}", moduleName)
	{
		FilePath = filePath;
	}
}

/// <summary>
/// Thrown when backup operations fail
/// </summary>
public sealed class BackupException : PatchException
{
	public BackupException() : base(Constants.ErrorCodes.BackupFailed, "Backup operation failed.") { }
	
	public BackupException(string message) : base(Constants.ErrorCodes.BackupFailed, message) { }
	
	public BackupException(string message, Exception innerException) : base(Constants.ErrorCodes.BackupFailed, message, null, innerException) { }
	
	/// <summary>
	/// Unlike the base constructor, the message comes before the module name. Two strings select
	/// this overload.
	/// </summary>
	public BackupException(string message, string moduleName, Exception? innerException = null) 
		: base(Constants.ErrorCodes.BackupFailed, message, moduleName, innerException) { }
}

/// <summary>
/// Thrown when service control operations fail
/// </summary>
public sealed class ServiceControlException : PatchException
{
	public string ServiceName { get; }
	
	public ServiceControlException() : base(Constants.ErrorCodes.ServiceControlFailed, "Service control operation failed.") => 
		ServiceName = string.Empty;

	public ServiceControlException(string message) : base(Constants.ErrorCodes.ServiceControlFailed, message) => 
		ServiceName = string.Empty;
		
	public ServiceControlException(string message, Exception innerException) : base(Constants.ErrorCodes.ServiceControlFailed, message, null, innerException) => 
		ServiceName = string.Empty;
	
	/// <summary>
	/// The service name comes first and ModuleName stays null. A call with two strings picks this
	/// overload rather than the message-only one.
	/// </summary>
	public ServiceControlException(string serviceName, string message, Exception? innerException = null) 
		: base(Constants.ErrorCodes.ServiceControlFailed, message, null, innerException)
	{
		ServiceName = serviceName;
	}
}
