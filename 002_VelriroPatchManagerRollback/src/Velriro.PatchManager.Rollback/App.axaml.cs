/*
 * Loads the application's XAML and, once the framework is ready and only under a classic desktop
 * lifetime, opens the main window with a new main-window view model as its data context.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Velriro.PatchManager.Rollback.ViewModels;
using Velriro.PatchManager.Rollback.Views;

namespace Velriro.PatchManager.Rollback;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow { DataContext = new MainWindowViewModel() };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
