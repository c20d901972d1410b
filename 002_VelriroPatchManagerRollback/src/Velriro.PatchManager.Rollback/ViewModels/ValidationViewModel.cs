/*
 * Drives the rollback wizard's validation step: it runs a backup validation in the background,
 * turns the result into eight checklist rows and decides which navigation buttons the main window
 * shows. The constructor builds the checklist and the commands, then starts RunValidationAsync on
 * a thread-pool task. Every change to bound state is pushed back through the UI dispatcher. Row
 * statuses come from matching substrings in the result's info, error and warning messages, so they
 * depend on the exact wording the engine emits.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using ReactiveUI;
using Velriro.PatchManager.Rollback.Core;
using Velriro.PatchManager.Rollback.Models;
using Microsoft.Extensions.Logging;
using Serilog;
using Avalonia.Threading;

namespace Velriro.PatchManager.Rollback.ViewModels;

public class ValidationViewModel : ViewModelBase
{
    private readonly MainWindowViewModel _mainWindow;
    private readonly string _backupDirectory;
    private bool _isValidating;
    private bool _validationComplete;
    private ValidationResult? _validationResult;
    private string _statusMessage = "Preparing validation...";

    public bool IsValidating
    {
        get => _isValidating;
        set => this.RaiseAndSetIfChanged(ref _isValidating, value);
    }

    public bool ValidationComplete
    {
        get => _validationComplete;
        set => this.RaiseAndSetIfChanged(ref _validationComplete, value);
    }

    public ValidationResult? ValidationResult
    {
        get => _validationResult;
        set => this.RaiseAndSetIfChanged(ref _validationResult, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => this.RaiseAndSetIfChanged(ref _statusMessage, value);
    }

    /// <summary>
    /// Rows are addressed by index 0 to 7 in UpdateValidationChecksFromResult, so their order in
    /// the constructor must match that mapping.
    /// </summary>
    public ObservableCollection<ValidationCheckItem> ValidationChecks { get; }

    /// <summary>
    /// These three properties are computed and raise no change notice of their own;
    /// RunValidationAsync raises them after setting the result. With a null result the lifted
    /// comparison is false.
    /// </summary>
    public bool HasVersionMismatches => ValidationResult?.ModuleVersionMismatches.Count > 0;
    public bool HasErrors => ValidationComplete && ValidationResult?.Errors.Count > 0;
    public bool HasWarnings => ValidationComplete && ValidationResult?.Warnings.Count > 0;
    
    // Check if there are no eligible modules for rollback (every module has a version mismatch)
    public bool AllModulesIncompatible
    {
        get
        {
            // No result, no backup info or no previous versions gives false, so the normal button
            // path is used.
            if (ValidationResult?.BackupInfo?.PreviousModuleVersions == null)
                return false;

            // Count modules with actual versions (excluding suite placeholder)
            var modulesWithVersions = ValidationResult.BackupInfo.PreviousModuleVersions
                .Count(kv => kv.Key != "__SUITE__");

            // Only the counts are compared, not the keys. Example: keys __SUITE__, A and B give 2
            // modules, so 2 mismatches returns true and 1 returns false. A backup with only the
            // suite key gives 0 and returns false.
            var mismatchCount = ValidationResult.ModuleVersionMismatches.Count;

            // If all modules are incompatible, return true
            return modulesWithVersions > 0 && modulesWithVersions == mismatchCount;
        }
    }

    public ReactiveCommand<Unit, Unit> ContinueCommand { get; }
    public ReactiveCommand<Unit, Unit> BackCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }

    public ValidationViewModel(MainWindowViewModel mainWindow, string backupDirectory)
    {
        _mainWindow = mainWindow;
        _backupDirectory = backupDirectory;

        ValidationChecks = new ObservableCollection<ValidationCheckItem>
        {
            new ValidationCheckItem { Description = "Checking backup directory...", Status = CheckStatus.Pending },
            new ValidationCheckItem { Description = "Verifying manifest file...", Status = CheckStatus.Pending },
            new ValidationCheckItem { Description = "Parsing backup manifest...", Status = CheckStatus.Pending },
            new ValidationCheckItem { Description = "Validating manifest structure...", Status = CheckStatus.Pending },
            new ValidationCheckItem { Description = "Verifying backup file integrity...", Status = CheckStatus.Pending },
            new ValidationCheckItem { Description = "Checking module installation status...", Status = CheckStatus.Pending },
            new ValidationCheckItem { Description = "Verifying disk space...", Status = CheckStatus.Pending },
            new ValidationCheckItem { Description = "Checking for conflicting processes...", Status = CheckStatus.Pending }
        };

        // The command is enabled only when validation has finished, the result is valid and no run
        // is in progress. WhenAnyValue re-evaluates this whenever any of the three values changes.
        ContinueCommand = ReactiveCommand.Create(
            OnContinue,
            this.WhenAnyValue(
                x => x.ValidationComplete,
                x => x.ValidationResult,
                x => x.IsValidating,
                (complete, result, validating) => complete && result?.IsValid == true && !validating));

        // Back is blocked while validation runs.
        BackCommand = ReactiveCommand.Create(
            OnBack,
            this.WhenAnyValue(x => x.IsValidating, validating => !validating));

        // Cancel has no can-execute condition, so it is always available.
        CancelCommand = ReactiveCommand.Create(OnCancel);

        // Run validation automatically
        Task.Run(async () => await RunValidationAsync());
    }

    /// <summary>
    /// Runs off the UI thread. The engine call is awaited on the pool thread, while every property
    /// change and row update is dispatched to the UI thread, where bound properties must change.
    /// </summary>
    private async Task RunValidationAsync()
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            IsValidating = true;
            StatusMessage = "Starting validation...";
            // Only the first row is shown as in progress; the rest stay Pending until the result
            // is mapped.
            ValidationChecks[0].Status = CheckStatus.InProgress;
        });

        try
        {
            // A Serilog-backed factory gives the engine a typed logger. The using disposes the
            // factory when the try block ends, after the result has been applied.
            using var loggerFactory = LoggerFactory.Create(builder =>
            {
                builder.AddSerilog();
            });

            var logger = loggerFactory.CreateLogger<ValidationEngine>();
            var engine = new ValidationEngine(logger);

            var result = await engine.ValidateBackupAsync(_backupDirectory);

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Update validation checks based on the result
                UpdateValidationChecksFromResult(result);

                ValidationResult = result;
                ValidationComplete = true;
                // The computed Has... properties and AllModulesIncompatible notify only here,
                // after ValidationResult and ValidationComplete are set, so bindings read the new
                // values.
                this.RaisePropertyChanged(nameof(HasVersionMismatches));
                this.RaisePropertyChanged(nameof(HasErrors));
                this.RaisePropertyChanged(nameof(HasWarnings));
                this.RaisePropertyChanged(nameof(AllModulesIncompatible));

                // Update main window navigation buttons
                UpdateButtonState();

                // A valid result still reports that no modules are eligible when every module has
                // a version mismatch. An invalid result reports its error count; for example, 2
                // errors gives "Validation failed with 2 error(s)".
                if (ValidationResult.IsValid)
                {
                    if (AllModulesIncompatible)
                    {
                        StatusMessage = "✓ Validation completed - No eligible modules for rollback";
                    }
                    else
                    {
                        StatusMessage = "✓ Validation completed successfully - ready to proceed";
                    }
                }
                else
                {
                    StatusMessage = $"✗ Validation failed with {ValidationResult.Errors.Count} error(s)";
                }
            });
        }
        catch (Exception ex)
        {
            // Any exception from the engine or the row mapping lands here and becomes a one-error
            // result, so the view still reaches a completed state.
            Log.Error(ex, "Validation failed with exception");
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Mark all pending/in-progress checks as failed
                foreach (var check in ValidationChecks)
                {
                    // Rows already marked Success keep that status; every other row, whether
                    // Pending, InProgress, Warning or Skipped, becomes Failed.
                    if (check.Status != CheckStatus.Success)
                    {
                        check.Status = CheckStatus.Failed;
                    }
                }

                ValidationResult = new ValidationResult();
                ValidationResult.AddError($"Validation error: {ex.Message}");
                ValidationComplete = true;
                this.RaisePropertyChanged(nameof(HasErrors));
                this.RaisePropertyChanged(nameof(HasWarnings));
                StatusMessage = "✗ Validation failed";
            });
        }
        finally
        {
            // Clearing IsValidating in finally re-enables Back and lets Continue re-evaluate on
            // both the success and exception paths.
            await Dispatcher.UIThread.InvokeAsync(() => IsValidating = false);
        }
    }

    /// <summary>
    /// Each row follows the same pattern: a matching info message marks Success, and otherwise a
    /// matching error marks Failed. Rows 4 to 7 can also inherit Success from the row before when
    /// no message matched, so a successful row 3 with no matching errors cascades down to row 7.
    /// </summary>
    private void UpdateValidationChecksFromResult(ValidationResult result)
    {
        // The messages are copied into lists once because each list is scanned many times below.
        var info = result.Info.ToList();
        var errors = result.Errors.ToList();

        // Check 0: Backup directory
        if (info.Any(m => m.Contains("Backup directory found")))
        {
            ValidationChecks[0].Status = CheckStatus.Success;
            ValidationChecks[0].Description = "Backup directory verified";
        }
        else if (errors.Any(m => m.Contains("Backup directory does not exist")))
        {
            ValidationChecks[0].Status = CheckStatus.Failed;
            ValidationChecks[0].Description = "Backup directory not found";
        }

        // Check 1: Manifest file
        if (info.Any(m => m.Contains("Backup manifest file found")))
        {
            ValidationChecks[1].Status = CheckStatus.Success;
            ValidationChecks[1].Description = "Manifest file verified";
        }
        else if (errors.Any(m => m.Contains("manifest") && m.Contains("not found")))
        {
            // Any error that contains both "manifest" and "not found" counts here, and the match
            // is case-sensitive.
            ValidationChecks[1].Status = CheckStatus.Failed;
            ValidationChecks[1].Description = "Manifest file not found";
        }

        // Check 2: Manifest parsing
        if (info.Any(m => m.Contains("Manifest parsed successfully")))
        {
            ValidationChecks[2].Status = CheckStatus.Success;
            ValidationChecks[2].Description = "Manifest parsed successfully";
        }
        else if (errors.Any(m => m.Contains("parse") || m.Contains("JSON")))
        {
            // Any error containing "parse" or "JSON" fails this row, whichever stage produced it.
            ValidationChecks[2].Status = CheckStatus.Failed;
            ValidationChecks[2].Description = "Failed to parse manifest";
        }

        // Check 3: Manifest structure
        if (info.Any(m => m.Contains("Patch configuration data present")))
        {
            ValidationChecks[3].Status = CheckStatus.Success;
            ValidationChecks[3].Description = "Manifest structure validated";
        }
        else if (errors.Any(m => m.Contains("missing patch configuration")))
        {
            ValidationChecks[3].Status = CheckStatus.Failed;
            ValidationChecks[3].Description = "Invalid manifest structure";
        }

        // Check 4: Backup file integrity
        if (info.Any(m => m.Contains("backup files verified successfully")))
        {
            ValidationChecks[4].Status = CheckStatus.Success;
            // The row shows the engine's own trimmed message and uses the fixed text only if none
            // is found.
            var backupInfoMsg = info.FirstOrDefault(m => m.Contains("backup files verified"))?.Trim();
            ValidationChecks[4].Description = backupInfoMsg ?? "Backup files verified";
        }
        else if (errors.Any(m => m.Contains("Backup file missing") || m.Contains("corrupted") || m.Contains("integrity check failed")))
        {
            ValidationChecks[4].Status = CheckStatus.Failed;
            ValidationChecks[4].Description = "Backup file integrity check failed";
        }
        else if (ValidationChecks[3].Status == CheckStatus.Success)
        {
            // If we reached this stage and it's valid, mark as success
            ValidationChecks[4].Status = CheckStatus.Success;
            ValidationChecks[4].Description = "Backup files verified";
        }

        // Check 5: Module installation status
        if (info.Any(m => m.Contains("Module") && m.Contains("found at:")))
        {
            ValidationChecks[5].Status = CheckStatus.Success;
            // Each matching info line counts as one module. For example, three "Module ... found
            // at:" lines give "Verified 3 module(s) installation status".
            var moduleCount = info.Count(m => m.Contains("Module") && m.Contains("found at:"));
            ValidationChecks[5].Description = $"Verified {moduleCount} module(s) installation status";
        }
        else if (ValidationChecks[4].Status == CheckStatus.Success)
        {
            ValidationChecks[5].Status = CheckStatus.Success;
            ValidationChecks[5].Description = "Module installation status checked";
        }

        // Check 6: Disk space
        if (info.Any(m => m.Contains("Sufficient disk space")))
        {
            ValidationChecks[6].Status = CheckStatus.Success;
            ValidationChecks[6].Description = "Sufficient disk space available";
        }
        else if (result.Warnings.Any(m => m.Contains("Low disk space")))
        {
            // The low-disk warning is checked before errors, so it shows as Warning when both are
            // present and no sufficient-space message exists.
            ValidationChecks[6].Status = CheckStatus.Warning;
            ValidationChecks[6].Description = "Low disk space detected";
        }
        else if (errors.Any(m => m.Contains("disk space")))
        {
            ValidationChecks[6].Status = CheckStatus.Failed;
            ValidationChecks[6].Description = "Disk space check failed";
        }
        else if (ValidationChecks[5].Status == CheckStatus.Success)
        {
            ValidationChecks[6].Status = CheckStatus.Success;
            ValidationChecks[6].Description = "Disk space verified";
        }

        // Check 7: Conflicting processes
        if (info.Any(m => m.Contains("No conflicting patch processes")))
        {
            ValidationChecks[7].Status = CheckStatus.Success;
            ValidationChecks[7].Description = "No conflicting processes detected";
        }
        else if (errors.Any(m => m.Contains("Another patch installer is currently running")))
        {
            ValidationChecks[7].Status = CheckStatus.Failed;
            ValidationChecks[7].Description = "Conflicting patch installer detected";
        }
        else if (ValidationChecks[6].Status == CheckStatus.Success)
        {
            ValidationChecks[7].Status = CheckStatus.Success;
            ValidationChecks[7].Description = "No conflicting processes";
        }

        // If validation failed, mark all still pending checks as skipped
        if (!result.IsValid)
        {
            // Only Pending rows become Skipped. Row 0, set to InProgress at the start, keeps that
            // status if neither of its messages matched.
            foreach (var check in ValidationChecks.Where(c => c.Status == CheckStatus.Pending))
            {
                check.Status = CheckStatus.Skipped;
            }
        }
    }

    /// <summary>
    /// The all-incompatible case takes priority over a valid result. For an invalid result neither
    /// branch runs, and the main window's buttons are left as they were.
    /// </summary>
    private void UpdateButtonState()
    {
        // Check for no eligible modules scenario first
        if (AllModulesIncompatible)
        {
            // Show Close button instead of Next/Continue
            _mainWindow.ShowNextButton = false;
            // Close replaces Next because no module is eligible for rollback.
            _mainWindow.ShowCloseButton = true;
        }
        else if (ValidationResult?.IsValid == true)
        {
            // Enable Next button to continue to module selection
            _mainWindow.ShowNextButton = true;
            _mainWindow.ShowCloseButton = false;
            _mainWindow.NextButtonText = "Continue";
        }
    }

    private void OnContinue()
    {
        // This repeats the validity test that the command's can-execute condition already applies.
        if (ValidationResult != null && ValidationResult.IsValid)
        {
            _mainWindow.NavigateToModuleSelection(ValidationResult);
        }
    }

    private void OnBack()
    {
        // Going back rebuilds the welcome step with the same directory, which rereads its
        // manifest, and resets the step indicator to the first step.
        _mainWindow.CurrentView = new WelcomeViewModel(_mainWindow, _backupDirectory);
        _mainWindow.CurrentStepIndex = 0;
    }

    private void OnCancel()
    {
        // Ends the process at once with exit code 0, with no confirmation or cleanup in this
        // class.
        Environment.Exit(0);
    }
}

/// <summary>
/// A single checklist row whose icon and color are derived from Status.
/// </summary>
public class ValidationCheckItem : ViewModelBase
{
    private string _description = string.Empty;
    private CheckStatus _status;

    public string Description
    {
        get => _description;
        set => this.RaiseAndSetIfChanged(ref _description, value);
    }

    public CheckStatus Status 
    { 
        get => _status; 
        set 
        { 
            // StatusIcon and StatusColor are computed, so they are raised on every set.
            // RaiseAndSetIfChanged notifies Status only when the value actually changes.
            this.RaiseAndSetIfChanged(ref _status, value);
            this.RaisePropertyChanged(nameof(StatusIcon));
            this.RaisePropertyChanged(nameof(StatusColor));
        } 
    }

    /// <summary>
    /// Any status outside the six listed values shows a question-mark icon.
    /// </summary>
    public string StatusIcon => Status switch
    {
        CheckStatus.Pending => "⏳",
        CheckStatus.InProgress => "🔄",
        CheckStatus.Success => "✅",
        CheckStatus.Failed => "❌",
        CheckStatus.Warning => "⚠\uFE0F",
        CheckStatus.Skipped => "⊘",
        _ => "❓"
    };

    /// <summary>
    /// Colors are hex strings for binding, and an unknown status falls back to the Pending gray.
    /// </summary>
    public string StatusColor => Status switch
    {
        CheckStatus.Pending => "#6C757D",
        CheckStatus.InProgress => "#2196F3",
        CheckStatus.Success => "#4CAF50",
        CheckStatus.Failed => "#DC3545",
        CheckStatus.Warning => "#FFC107",
        CheckStatus.Skipped => "#ADB5BD",
        _ => "#6C757D"
    };
}
