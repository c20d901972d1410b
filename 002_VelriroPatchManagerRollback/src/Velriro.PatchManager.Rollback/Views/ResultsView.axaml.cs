using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Velriro.PatchManager.Rollback.Views;

/// <summary>
/// Panel displaying rollback results: module results, service status, errors.
/// </summary>
public partial class ResultsView : UserControl
{
    public ResultsView()
    {
        // Loads the paired XAML; named controls stay null until this runs.
        InitializeComponent();
    }
}
