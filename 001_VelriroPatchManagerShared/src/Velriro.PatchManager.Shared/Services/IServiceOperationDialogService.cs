namespace Velriro.PatchManager.Shared.Services;

/// <summary>
/// Service for displaying dialogs when service operations fail during patching or rollback.
/// </summary>
public interface IServiceOperationDialogService
{
    /// <summary>
    /// Shows a dialog when a Windows service operation fails, asking user if they want to proceed anyway.
    /// </summary>
    /// <param name="serviceName">The name of the service that failed.</param>
    /// <param name="operationType">The operation that failed (e.g., "stop", "start").</param>
    /// <param name="errorMessage">The error message from the failed operation.</param>
    /// <returns>True if user chooses to proceed anyway, false if user cancels the operation.</returns>
    Task<bool> ShowServiceOperationFailureDialogAsync(string serviceName, string operationType, string? errorMessage = null);
}
