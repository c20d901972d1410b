using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Velriro.PatchManager.Rollback.Views;

/// <summary>
/// Interaction logic for ValidationView.axaml
/// View for the pre-flight validation step
/// </summary>
public partial class ValidationView : UserControl
{
    /// <summary>
    /// Initializes a new instance of the ValidationView class.
    /// </summary>
    public ValidationView()
    {
        // Loads the AXAML markup; controls declared there don't exist until this call returns.
        InitializeComponent();
    }
}
