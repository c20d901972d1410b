/*
 * Dialog window whose result is true when the view model's retry command runs and false when its
 * cancel command runs.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;
using ReactiveUI;
using Velriro.PatchManager.Rollback.ViewModels;

namespace Velriro.PatchManager.Rollback.Views;

public class ServiceOperationDialog : ReactiveWindow<ServiceOperationDialogViewModel>
{
    public ServiceOperationDialog()
    {
        InitializeComponent();
        this.WhenActivated(disposables =>
        {
            // Subscriptions are made only if a view model is set at activation, and are disposed
            // on deactivation.
            if (ViewModel != null)
            {
                ViewModel.RetryCommand.Subscribe(_ => Close(true)).DisposeWith(disposables);
                ViewModel.CancelCommand.Subscribe(_ => Close(false)).DisposeWith(disposables);
            }
        });
    }

    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
