/*
 * Builds the list of backed-up modules the user may roll back. It creates one ModuleSelectionItem
 * per entry in the backup's previous-version map, skipping "__SUITE__". Each item is eligible
 * unless validation reported a version mismatch for it, and only eligible items start selected.
 * Continue is enabled while any item is selected and passes the selected names to the main
 * window's progress step. Back builds a fresh validation view for the same backup directory.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI;
using Velriro.PatchManager.Rollback.Models;
using Velriro.PatchManager.Shared.Models;
using Microsoft.Win32;

namespace Velriro.PatchManager.Rollback.ViewModels
{
    public class ModuleSelectionViewModel : ViewModelBase
    {
        private readonly MainWindowViewModel _mainWindow;
        private readonly ValidationResult _validationResult;

        /// <summary>
        /// Filled only in the constructor; later reads of the computed properties below see this
        /// fixed set.
        /// </summary>
        public ObservableCollection<ModuleSelectionItem> Modules { get; } = new();
        
        // Computed properties for empty state handling
        public bool HasIncompatibleModules => Modules.Any(m => !m.IsEligibleForRollback);
        /// <summary>
        /// These properties scan Modules on every read and raise no change notifications of their
        /// own.
        /// </summary>
        public bool HasEligibleModules => Modules.Any(m => m.IsEligibleForRollback);
        public IEnumerable<ModuleSelectionItem> IncompatibleModules => Modules.Where(m => !m.IsEligibleForRollback);
        public int IncompatibleModulesCount => Modules.Count(m => !m.IsEligibleForRollback);

        public ReactiveCommand<Unit, Unit> ContinueCommand { get; }
        public ReactiveCommand<Unit, Unit> BackCommand { get; }
        public ReactiveCommand<Unit, Unit> CancelCommand { get; }

        public ModuleSelectionViewModel(
            MainWindowViewModel mainWindow,
            ValidationResult validationResult)
        {
            _mainWindow = mainWindow;
            _validationResult = validationResult;

            // Initialize modules from backed up modules
            if (validationResult.BackupInfo?.PreviousModuleVersions != null)
            {
                foreach (var kvp in validationResult.BackupInfo.PreviousModuleVersions
                    .Where(kv => kv.Key != "__SUITE__")) // Exclude suite version from modules list
                {
                    // The map key is the module name shared with BackedUpFiles,
                    // ModuleVersionMismatches and the patch configuration.
                    var moduleName = kvp.Key;
                    var previousVersion = kvp.Value;
                    
                    // Count backed up files for this module
                    var fileCount = validationResult.BackupInfo.BackedUpFiles
                        .Count(f => f.Module == moduleName);

                    // Get current version
                    var currentVersion = GetCurrentVersion(moduleName);

                    // Check eligibility based on version mismatch
                    var isEligible = !validationResult.ModuleVersionMismatches.ContainsKey(moduleName);
                    // The reason is taken from the same mismatch entry that made the module
                    // ineligible; eligible modules get null.
                    var ineligibilityReason = validationResult.ModuleVersionMismatches.TryGetValue(moduleName, out var mismatch)
                        ? mismatch.ReasonMessage
                        : null;

                    // The _isSelected field defaults to true, so the explicit IsSelected =
                    // isEligible is what clears ineligible items. IsEligibleForRollback is
                    // assigned first so the setter's guard sees the final eligibility.
                    var item = new ModuleSelectionItem
                    {
                        ModuleName = moduleName,
                        PreviousVersion = previousVersion,
                        CurrentVersion = currentVersion,
                        FileCount = fileCount,
                        IsEligibleForRollback = isEligible,
                        IneligibilityReason = ineligibilityReason,
                        IsSelected = isEligible // only auto-select eligible modules
                    };

                    // Items keep the map's enumeration order, and that order carries through to
                    // the selected-module list.
                    Modules.Add(item);
                }
            }

            // Combines every item's IsSelected into one flag; for selections [false, true, false]
            // the result is true.
            var canContinue = Modules
                .Select(m => m.WhenAnyValue(x => x.IsSelected))
                .CombineLatest(selected => selected.Any(isSelected => isSelected));

            ContinueCommand = ReactiveCommand.Create(OnContinue, canContinue);
            BackCommand = ReactiveCommand.Create(OnBack);
            CancelCommand = ReactiveCommand.Create(OnCancel);
            
            // Update button visibility based on module eligibility
            UpdateButtonState();
        }

        /// <summary>
        /// Writes straight to the main window's button flags; when no module is eligible, Next is
        /// replaced by Close.
        /// </summary>
        private void UpdateButtonState()
        {
            if (!HasEligibleModules)
            {
                // All modules are incompatible - hide Continue, show Close
                _mainWindow.ShowNextButton = false;
                _mainWindow.ShowCloseButton = true;
            }
            else
            {
                // At least one module is eligible - show normal buttons
                _mainWindow.ShowNextButton = true;
                _mainWindow.ShowCloseButton = false;
                _mainWindow.NextButtonText = "Start Rollback";
            }
        }

        /// <summary>
        /// Looks the module up in the backup's patch configuration, preferring its own
        /// RegistryConfig over the effective one, then reads the version value under
        /// HKEY_LOCAL_MACHINE. It returns "Unknown" when the module is not configured, the key or
        /// value is missing, or anything throws.
        /// </summary>
        private string GetCurrentVersion(string moduleName)
        {
            try
            {
                if (_validationResult.BackupInfo?.PatchConfiguration?.TargetProducts.Modules.TryGetValue(
                    moduleName, out var moduleConfig) == true)
                {
                    var registryConfig = moduleConfig.RegistryConfig 
                        ?? moduleConfig.GetEffectiveRegistryConfig(moduleName);

                    using var key = Registry.LocalMachine.OpenSubKey(registryConfig.Version.RegistryPath);
                    return key?.GetValue(registryConfig.Version.KeyName)?.ToString() ?? "Unknown";
                }
            }
            catch
            {
                // Ignore errors
            }

            return "Unknown";
        }

        /// <summary>
        /// Only selected items are sent, and ineligible items can never be selected.
        /// </summary>
        private void OnContinue()
        {
            var selectedModules = Modules.Where(m => m.IsSelected).Select(m => m.ModuleName).ToList();
            _mainWindow.NavigateToProgress(_validationResult, selectedModules);
        }

        private void OnBack()
        {
            // Repeats NavigateToValidation's order: the view is set first, then the index.
            _mainWindow.CurrentView = new ValidationViewModel(_mainWindow, _validationResult.BackupDirectory);
            _mainWindow.CurrentStepIndex = 1;
        }

        private void OnCancel()
        {
            // Exits with code 0 without visiting the results step.
            Environment.Exit(0);
        }
    }

    /// <summary>
    /// One row in the selection list. IsSelected raises change notifications so the Continue
    /// availability updates as rows are ticked.
    /// </summary>
    public class ModuleSelectionItem : ReactiveObject
    {
        private bool _isSelected = true;

        public required string ModuleName { get; set; }
        public required string PreviousVersion { get; set; }
        public required string CurrentVersion { get; set; }
        public int FileCount { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Prevent selecting ineligible modules
                if (!IsEligibleForRollback && value)
                {
                    return; // silently ignore attempt to select incompatible module
                }
                this.RaiseAndSetIfChanged(ref _isSelected, value);
            }
        }

        /// <summary>
        /// Defaults to eligible; the constructor overrides it from the validation mismatches.
        /// </summary>
        public bool IsEligibleForRollback { get; set; } = true;
        public string? IneligibilityReason { get; set; }
    }
}
