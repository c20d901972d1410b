/*
 * Shows a modal retry-or-cancel dialog when a service operation fails and returns the user's
 * choice as a bool. The request is moved onto the Avalonia UI thread and the desktop main window
 * is looked up to own the dialog. The dialog's nullable result is collapsed so that only an
 * explicit true means retry.
 */
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using Velriro.PatchManager.Shared.Services;
using Velriro.PatchManager.Rollback.ViewModels;
using Velriro.PatchManager.Rollback.Views;

namespace Velriro.PatchManager.Rollback.Services;

/// <summary>
/// Service for showing service operation error dialogs in the rollback tool
/// </summary>
public class ServiceOperationDialogService : IServiceOperationDialogService
{
    private readonly ILogger<ServiceOperationDialogService> _logger;

    /// <summary>
    /// The logger is optional, and every log call below uses ?. so a null logger only drops the log
    /// lines.
    /// </summary>
    public ServiceOperationDialogService(ILogger<ServiceOperationDialogService>? logger = null)
    {
        _logger = logger!;
    }

    public async Task<bool> ShowServiceOperationFailureDialogAsync(string serviceName, string operationType, string? errorMessage = null)
    {
        _logger?.LogInformation("Preparing to show manual retry dialog for service '{ServiceName}' operation '{OperationType}'",
            serviceName, operationType);

        // Dialogs must be created and shown on the UI thread, so the whole body runs there while
        // the caller awaits its bool.
        return await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            _logger?.LogDebug("Attempting to get MainWindow on UI thread for service operation dialog");
            var mainWindow = GetMainWindow();
            if (mainWindow == null)
            {
                _logger?.LogError("CRITICAL: MainWindow is null - cannot show service operation dialog for '{ServiceName}'. Dialog will not appear and operation will fail automatically.", serviceName);
                // With no owner window nothing is shown and the caller gets false, which is the
                // same answer as Cancel.
                return false;
            }

            _logger?.LogInformation("MainWindow obtained successfully. Creating service operation dialog for '{ServiceName}'", serviceName);
            var viewModel = new ServiceOperationDialogViewModel(serviceName, operationType, errorMessage ?? "");
            var dialog = new ServiceOperationDialog
            {
                DataContext = viewModel,
                ViewModel = viewModel
            };

            _logger?.LogInformation("Showing service operation dialog to user for '{ServiceName}' (Operation: {OperationType})", serviceName, operationType);
            var result = await dialog.ShowDialog<bool?>(mainWindow);
            var userChoice = result == true ? "Retry" : "Cancel";
            _logger?.LogInformation("User clicked '{UserChoice}' in service operation dialog for '{ServiceName}'", userChoice, serviceName);

            // A dialog closed without a result yields null, which is treated as Cancel.
            return result ?? false;
        });
    }

    private Avalonia.Controls.Window? GetMainWindow()
    {
        // Only a classic desktop lifetime has a main window; any other lifetime, or no current
        // application, gives null.
        if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
        {
            return desktop.MainWindow;
        }
        return null;
    }
}
