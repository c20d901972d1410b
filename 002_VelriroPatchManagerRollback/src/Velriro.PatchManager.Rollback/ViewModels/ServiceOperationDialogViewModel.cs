using ReactiveUI;
using System.Reactive;

namespace Velriro.PatchManager.Rollback.ViewModels
{
    /// <summary>
    /// ViewModel for service operation dialog
    /// </summary>
    public class ServiceOperationDialogViewModel : ViewModelBase
    {
        private string _serviceName = string.Empty;
        private string _operationType = string.Empty;
        private string _errorMessage = string.Empty;
        private string _dialogTitle = string.Empty;
        private string _dialogMessage = string.Empty;
        private string _icon = "\ue711"; // Warning icon

        public ServiceOperationDialogViewModel(
            string serviceName,
            string operationType,
            string errorMessage)
        {
            _serviceName = serviceName;
            _operationType = operationType;
            _errorMessage = errorMessage;
            _dialogTitle = "Service Operation Failed";
            // Built once here from the constructor arguments, so later changes to OperationType or
            // ServiceName do not update it. A null operationType throws at ToLower, which uses the
            // current culture. For example, "Restart" and "MyService" give "Failed to restart the
            // service 'MyService'."
            _dialogMessage = $"Failed to {operationType.ToLower()} the service '{serviceName}'.";

            // Neither command has a can-execute condition, so both stay enabled. If both run, the
            // last one sets DialogResult.
            RetryCommand = ReactiveCommand.Create(OnRetry);
            CancelCommand = ReactiveCommand.Create(OnCancel);
        }

        /// <summary>
        /// Name of the service
        /// </summary>
        public string ServiceName
        {
            get => _serviceName;
            set => this.RaiseAndSetIfChanged(ref _serviceName, value);
        }

        /// <summary>
        /// Type of operation (Stop or Restart)
        /// </summary>
        public string OperationType
        {
            get => _operationType;
            // Setting this leaves DialogMessage unchanged. It also raises no change notice for
            // InstructionMessage or ManualStepsMessage, so bound text keeps the old wording.
            set => this.RaiseAndSetIfChanged(ref _operationType, value);
        }

        /// <summary>
        /// Error message describing the failure
        /// </summary>
        public string ErrorMessage
        {
            get => _errorMessage;
            set => this.RaiseAndSetIfChanged(ref _errorMessage, value);
        }

        /// <summary>
        /// Title displayed in the dialog
        /// </summary>
        public string DialogTitle
        {
            get => _dialogTitle;
            set => this.RaiseAndSetIfChanged(ref _dialogTitle, value);
        }

        /// <summary>
        /// Detailed message about what happened
        /// </summary>
        public string DialogMessage
        {
            get => _dialogMessage;
            set => this.RaiseAndSetIfChanged(ref _dialogMessage, value);
        }

        /// <summary>
        /// Icon to display (warning triangle)
        /// </summary>
        public string Icon
        {
            get => _icon;
            set => this.RaiseAndSetIfChanged(ref _icon, value);
        }

        /// <summary>
        /// Instructions for the user
        /// </summary>
        public string InstructionMessage =>
            $"You can manually {_operationType.ToLower()} the service and click 'Retry', or click 'Cancel' to abort the rollback operation.";

        /// <summary>
        /// What needs to be done manually
        /// </summary>
        public string ManualStepsMessage =>
            $"To manually manage the service:\n1. Open Windows Services (services.msc)\n2. Locate the service '{_serviceName}'\n3. {_operationType} the service\n4. Click 'Retry' to continue";

        /// <summary>
        /// Command to retry the operation
        /// </summary>
        public ReactiveCommand<Unit, Unit> RetryCommand { get; }

        /// <summary>
        /// Command to cancel the operation
        /// </summary>
        public ReactiveCommand<Unit, Unit> CancelCommand { get; }

        /// <summary>
        /// Dialog result - true if Retry clicked, false if Cancel clicked
        /// </summary>
        public bool? DialogResult { get; private set; }

        /// <summary>
        /// DialogResult stays null until a command runs. It raises no change notification, so
        /// callers must read it after the command completes.
        /// </summary>
        private void OnRetry()
        {
            DialogResult = true;
        }

        private void OnCancel()
        {
            DialogResult = false;
        }
    }
}
