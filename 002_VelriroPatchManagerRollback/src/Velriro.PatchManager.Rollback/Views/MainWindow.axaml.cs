/*
 * Keeps a rollback from being closed by accident: when the window starts closing while the current
 * view is a rollback progress view that is not complete, the close is cancelled and a modal dialog
 * built in code asks the user to confirm. Choosing "Close Anyway" sets a bypass flag and calls
 * Close again, and that second pass through OnClosing goes straight to the base behaviour. Any
 * other state, including a finished rollback or a different view, closes normally.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Velriro.PatchManager.Rollback.ViewModels;
using System.Threading.Tasks;

namespace Velriro.PatchManager.Rollback.Views;

public class MainWindow : Window
{
    /// <summary>
    /// Once set to true it is never cleared, so every later close attempt skips the progress check.
    /// </summary>
    private bool _bypassClosingCheck = false;

    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Cancel has to be set before the first await, because the method runs synchronously only up
    /// to that point and the closing logic reads the event args when it returns.
    /// </summary>
    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        // If bypassing check (user confirmed close), allow the close
        if (_bypassClosingCheck)
        {
            base.OnClosing(e);
            return;
        }

        // Check if rollback is in progress
        if (DataContext is MainWindowViewModel vm && vm.CurrentView is RollbackProgressViewModel progressVm)
        {
            // A completed rollback falls through to the base call below, so the window closes
            // without asking.
            if (!progressVm.IsComplete)
            {
                // Cancel the close event
                e.Cancel = true;

                // Show confirmation dialog
                bool result = await ShowCloseConfirmationDialog();

                if (result)
                {
                    // User confirmed - set bypass flag and close
                    _bypassClosingCheck = true;
                    // This raises the closing sequence again; setting the flag first makes that
                    // pass return through the early branch instead of showing the dialog a second
                    // time.
                    Close();
                }
                return;
            }
        }

        base.OnClosing(e);
    }

    /// <summary>
    /// Returns true only when "Close Anyway" is clicked; "Continue Rollback", or closing the dialog
    /// any other way, leaves the result at false.
    /// </summary>
    private async Task<bool> ShowCloseConfirmationDialog()
    {
        var dialog = new Window
        {
            Title = "Close Rollback Installer?",
            Width = 500,
            Height = 240,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            SystemDecorations = SystemDecorations.BorderOnly,
            ShowInTaskbar = false
        };

        // Captured by both button handlers, so the last button clicked decides the returned value.
        bool result = false;

        var panel = new StackPanel { Margin = new Thickness(24) };

        // Header
        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Margin = new Thickness(0, 0, 0, 16)
        };

        var warningIcon = new TextBlock
        {
            Text = "\uE7BA", // Warning icon
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 32,
            Foreground = Brushes.Orange,
            VerticalAlignment = VerticalAlignment.Center
        };

        var titleText = new TextBlock
        {
            Text = "Close Rollback Installer?",
            FontSize = 18,
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };

        header.Children.Add(warningIcon);
        header.Children.Add(titleText);

        // Message
        var message = new TextBlock
        {
            Text = "Closing the installer while the rollback operation is in progress may leave your system in an inconsistent state and could cause data corruption or service interruption.\n\nAre you sure you want to close?",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            FontSize = 14,
            Margin = new Thickness(0, 0, 0, 24),
            LineHeight = 20
        };

        // Buttons
        var buttonPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 12
        };

        // As the default button it is the one Enter triggers, so the keyboard path keeps the
        // rollback running.
        var continueButton = new Button
        {
            Content = "Continue Rollback",
            Padding = new Thickness(20, 10),
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
            Background = Brushes.DodgerBlue,
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            CornerRadius = new Avalonia.CornerRadius(6),
            IsDefault = true
        };
        continueButton.Click += (s, e) =>
        {
            result = false;
            dialog.Close();
        };

        var closeButton = new Button
        {
            Content = "Close Anyway",
            Padding = new Thickness(20, 10),
            BorderThickness = new Thickness(1),
            BorderBrush = Brushes.Gray,
            CornerRadius = new Avalonia.CornerRadius(6)
        };
        closeButton.Click += (s, e) =>
        {
            result = true;
            dialog.Close();
        };

        buttonPanel.Children.Add(continueButton);
        buttonPanel.Children.Add(closeButton);

        panel.Children.Add(header);
        panel.Children.Add(message);
        panel.Children.Add(buttonPanel);

        dialog.Content = panel;

        // Shows the dialog modally over this window and waits until one of the handlers closes it.
        await dialog.ShowDialog(this);

        return result;
    }

    /// <summary>
    /// Passing false skips loading the markup, so the window is left without its XAML-defined
    /// content.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if(loadXaml)
            AvaloniaXamlLoader.Load(this);
    }
}
