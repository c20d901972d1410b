/*
 * Drives a five-step rollback wizard (welcome, validation, module selection, progress, results) by
 * holding the active step's view model and its index. The shared Back, Next, Cancel and Close
 * commands forward to the active view's own commands. Button state is recomputed whenever the view
 * or the index changes. Child view models advance the wizard through the Navigate methods, which
 * set CurrentView first and CurrentStepIndex second. CanGoNext is also pushed from the validation
 * and module-selection views through subscriptions made when they become current.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive;
using Avalonia.Controls;
using Serilog;
using ReactiveUI;
using Velriro.PatchManager.Rollback.Models;

namespace Velriro.PatchManager.Rollback.ViewModels
{
    public class MainWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Assigned in the constructor before any binding reads it, so the null-forgiving default
        /// is never observed.
        /// </summary>
        private ViewModelBase _currentView = null!;
        private int _currentStepIndex;
        private bool _canGoBack;
        /// <summary>
        /// Starts true to match step 0, where Continue is always enabled.
        /// </summary>
        private bool _canGoNext = true;
        private bool _showNavigationButtons = true;
        private bool _showNextButton = true;
        private bool _showCloseButton;
        private string _nextButtonText = "Continue";
        private double _progress;
        private bool _isProcessing;
        /// <summary>
        /// Fallback only; the constructor replaces it with the assembly version.
        /// </summary>
        private string _applicationVersion = "1.0.0";

        public string Title => "Velriro Forensic Tools - Hotfix Rollback";

        /// <summary>
        /// Setting a view recomputes navigation using the index that is still current, then wires
        /// the new view's readiness signals into CanGoNext. This is why callers must set the view
        /// before the index.
        /// </summary>
        public ViewModelBase CurrentView
        {
            get => _currentView;
            set
            {
                this.RaiseAndSetIfChanged(ref _currentView, value);
                UpdateNavigationState();
                SubscribeToViewChanges();
            }
        }

        /// <summary>
        /// Refreshes the step indicator flags and then the button state; both run even when the
        /// value is unchanged.
        /// </summary>
        public int CurrentStepIndex
        {
            get => _currentStepIndex;
            set
            {
                this.RaiseAndSetIfChanged(ref _currentStepIndex, value);
                UpdateStepStatus();
                UpdateNavigationState();
            }
        }

        public bool CanGoBack
        {
            get => _canGoBack;
            set => this.RaiseAndSetIfChanged(ref _canGoBack, value);
        }

        public bool CanGoNext
        {
            get => _canGoNext;
            set => this.RaiseAndSetIfChanged(ref _canGoNext, value);
        }

        public bool ShowNavigationButtons
        {
            get => _showNavigationButtons;
            set => this.RaiseAndSetIfChanged(ref _showNavigationButtons, value);
        }

        public bool ShowNextButton
        {
            get => _showNextButton;
            set => this.RaiseAndSetIfChanged(ref _showNextButton, value);
        }

        public bool ShowCloseButton
        {
            get => _showCloseButton;
            set => this.RaiseAndSetIfChanged(ref _showCloseButton, value);
        }

        public string NextButtonText
        {
            get => _nextButtonText;
            set => this.RaiseAndSetIfChanged(ref _nextButtonText, value);
        }

        public double Progress
        {
            get => _progress;
            set => this.RaiseAndSetIfChanged(ref _progress, value);
        }

        public bool IsProcessing
        {
            get => _isProcessing;
            set => this.RaiseAndSetIfChanged(ref _isProcessing, value);
        }

        public string ApplicationVersion
        {
            get => _applicationVersion;
            set => this.RaiseAndSetIfChanged(ref _applicationVersion, value);
        }

        /// <summary>
        /// Index values 0 to 4 must line up with the CurrentStepIndex cases in
        /// UpdateNavigationState.
        /// </summary>
        public List<StepInfo> Steps { get; }

        public ReactiveCommand<Unit, Unit> GoBackCommand { get; }
        public ReactiveCommand<Unit, Unit> GoNextCommand { get; }
        public ReactiveCommand<Unit, Unit> CancelCommand { get; }
        public ReactiveCommand<Unit, Unit> CloseCommand { get; }

        public MainWindowViewModel()
        {
            Steps = new List<StepInfo>
            {
                new StepInfo { Index = 0, Title = "Welcome", Icon = "📋" },
                new StepInfo { Index = 1, Title = "Validation", Icon = "🔍" },
                new StepInfo { Index = 2, Title = "Module Selection", Icon = "☑" },
                new StepInfo { Index = 3, Title = "Rollback Progress", Icon = "⏳" },
                new StepInfo { Index = 4, Title = "Results", Icon = "✓" }
            };

            // The can-execute observables are the CanGoBack and CanGoNext properties, so the
            // buttons disable themselves whenever those flags change.
            GoBackCommand = ReactiveCommand.Create(GoBack, this.WhenAnyValue(x => x.CanGoBack));
            GoNextCommand = ReactiveCommand.Create(GoNext, this.WhenAnyValue(x => x.CanGoNext));
            CancelCommand = ReactiveCommand.Create(Cancel);
            CloseCommand = ReactiveCommand.Create(Close);

            // Load application version from assembly
            LoadApplicationVersion();

            // Get backup directory from environment or current directory
            var backupDir = Environment.GetEnvironmentVariable("ROLLBACK_BACKUP_DIR") 
                           ?? Directory.GetCurrentDirectory();

            UpdateStepStatus();
            // The welcome view receives the backup directory from ROLLBACK_BACKUP_DIR, or the
            // working directory when that variable is unset.
            CurrentView = new WelcomeViewModel(this, backupDir);
            // Runs the step and navigation updates for step 0 after the welcome view is in place.
            CurrentStepIndex = 0;
        }

        private void LoadApplicationVersion()
        {
            try
            {
                // Get version from assembly
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                var version = assembly.GetName().Version;
                
                if (version != null)
                {
                    ApplicationVersion = $"{version.Major}.{version.Minor}.{version.Build}";
                }
                else
                {
                    ApplicationVersion = "1.0.0";
                }
            }
            catch
            {
                ApplicationVersion = "1.0.0";
            }
        }

        /// <summary>
        /// ReactiveCommand.Execute returns an observable that does nothing until subscribed, hence
        /// the Subscribe call. Only the validation and module-selection views react; on every other
        /// step Back does nothing.
        /// </summary>
        private void GoBack()
        {
            if (CurrentView is ValidationViewModel validationVm)
            {
                validationVm.BackCommand.Execute().Subscribe();
            }
            else if (CurrentView is ModuleSelectionViewModel moduleVm)
            {
                moduleVm.BackCommand.Execute().Subscribe();
            }
        }

        /// <summary>
        /// Forwards to whichever view owns the current step; the progress and results views have no
        /// Continue, so Next is a no-op there.
        /// </summary>
        private void GoNext()
        {
            if (CurrentView is WelcomeViewModel welcomeVm)
            {
                welcomeVm.ContinueCommand.Execute().Subscribe();
            }
            else if (CurrentView is ValidationViewModel validationVm)
            {
                validationVm.ContinueCommand.Execute().Subscribe();
            }
            else if (CurrentView is ModuleSelectionViewModel moduleVm)
            {
                moduleVm.ContinueCommand.Execute().Subscribe();
            }
        }

        /// <summary>
        /// Ends the process immediately with exit code 0, whatever step is active.
        /// </summary>
        private void Cancel()
        {
            Environment.Exit(0);
        }

        /// <summary>
        /// On the results step the results view chooses the exit code; on any other step the
        /// process exits with 0.
        /// </summary>
        private void Close()
        {
            if (CurrentView is ResultsViewModel resultsVm)
            {
                resultsVm.CloseCommand.Execute().Subscribe();
            }
            else
            {
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Worked example for step 2: Back is enabled, CanGoNext keeps the value already pushed by
        /// the module view, Next reads "Start Rollback", and navigation stays visible. For step 4:
        /// Back is off, Next is hidden and Close is shown.
        /// </summary>
        private void UpdateNavigationState()
        {
            // Back is allowed only on steps 1 and 2.
            CanGoBack = CurrentStepIndex > 0 && CurrentStepIndex < 3; // Can't go back during progress or results
            
            // CanGoNext handled by individual views
            CanGoNext = CurrentStepIndex switch
            {
                0 => true, // Welcome - always can continue
                1 => false, // Validation - handled by ValidationViewModel
                2 => CanGoNext, // Module selection - handled by ModuleSelectionViewModel
                3 => true, // Progress - navigation buttons hidden
                4 => false, // Results - no next
                _ => false
            };

            // Next is hidden only on the results step (index 4).
            ShowNextButton = CurrentStepIndex < 4; // Hide on last step
            ShowCloseButton = CurrentStepIndex == 4; // Show close on results step
            
            // Only the module-selection step relabels the button, because Next there starts the
            // rollback.
            NextButtonText = CurrentStepIndex switch
            {
                0 => "Continue",
                1 => "Continue",
                2 => "Start Rollback",
                _ => "Continue"
            };

            // Progress view handles its own buttons
            ShowNavigationButtons = CurrentStepIndex != 3;
        }

        /// <summary>
        /// These subscriptions are made when the view is assigned, before the index changes. Each
        /// later emission overrides the per-step default that UpdateNavigationState chose.
        /// </summary>
        private void SubscribeToViewChanges()
        {
            // Subscribe to validation completion to enable Continue button
            if (CurrentView is ValidationViewModel validationVm)
            {
                // Continue is enabled only when validation has finished, returned a non-null valid
                // result, and is not running again.
                validationVm.WhenAnyValue(
                    x => x.ValidationComplete,
                    x => x.ValidationResult,
                    x => x.IsValidating,
                    (complete, result, validating) => 
                        complete && result != null && result.IsValid && !validating)
                    .Subscribe(isValid => CanGoNext = isValid);
            }
            else if (CurrentView is ModuleSelectionViewModel moduleVm)
            {
                // Mirrors the module view's Continue availability, which is true while at least
                // one module is selected.
                moduleVm.ContinueCommand.CanExecute.Subscribe(canContinue => CanGoNext = canContinue);
            }
        }

        /// <summary>
        /// Called by the welcome view; sets the view before the index, like every other Navigate
        /// method.
        /// </summary>
        public void NavigateToValidation(string backupDirectory)
        {
            CurrentView = new ValidationViewModel(this, backupDirectory);
            CurrentStepIndex = 1;
        }

        public void NavigateToModuleSelection(ValidationResult validationResult)
        {
            CurrentView = new ModuleSelectionViewModel(this, validationResult);
            CurrentStepIndex = 2;
        }

        /// <summary>
        /// Each progress percentage is copied into Progress before the view becomes current.
        /// IsProcessing is set after the index so the step change happens first.
        /// </summary>
        public void NavigateToProgress(ValidationResult validationResult, List<string> selectedModules)
        {
            var progressViewModel = new RollbackProgressViewModel(this, validationResult, selectedModules);
            progressViewModel.WhenAnyValue(x => x.ProgressPercentage).Subscribe(percentage => Progress = percentage);
            CurrentView = progressViewModel;
            CurrentStepIndex = 3;
            IsProcessing = true;
        }

        /// <summary>
        /// Called when the progress step finishes; ends the processing state and shows the outcome.
        /// </summary>
        public void NavigateToResults(RollbackOperationResult result)
        {
            Log.Information("NavigateToResults called - creating ResultsViewModel");
            
            var resultsViewModel = new ResultsViewModel(this, result);
            Log.Information("ResultsViewModel created - updating CurrentView");
            
            // Update all navigation state before raising property change
            CurrentView = resultsViewModel;
            CurrentStepIndex = 4;
            IsProcessing = false; // Ensure UI is no longer in processing state
            
            Log.Information("Navigation state updated: CurrentStepIndex={Index}, IsProcessing={IsProcessing}", 
                CurrentStepIndex, IsProcessing);
            
            // Raises the CurrentView change a second time, so bindings read the view again after
            // the index and IsProcessing have been updated.
            this.RaisePropertyChanged(nameof(CurrentView));
            Log.Information("CurrentView property change notification raised");
        }

        /// <summary>
        /// For index 2, steps 0 and 1 are completed, step 2 is current, and steps 3 and 4 are
        /// neither.
        /// </summary>
        private void UpdateStepStatus()
        {
            foreach (var step in Steps)
            {
                step.IsCurrent = step.Index == CurrentStepIndex;
                step.IsCompleted = step.Index < CurrentStepIndex;
            }
        }
    }

    /// <summary>
    /// One entry in the step indicator. Index, Title and Icon are set once at creation; only the
    /// two status flags change, so only they raise notifications.
    /// </summary>
    public class StepInfo : ViewModelBase
    {
        private bool _isCompleted;
        private bool _isCurrent;

        public int Index { get; set; }
        public string Title { get; set; } = string.Empty;
        public string Icon { get; set; } = string.Empty;
        
        public bool IsCompleted
        {
            get => _isCompleted;
            set => this.RaiseAndSetIfChanged(ref _isCompleted, value);
        }

        public bool IsCurrent
        {
            get => _isCurrent;
            set => this.RaiseAndSetIfChanged(ref _isCurrent, value);
        }
    }
}
