/*
 * A user control whose constructor loads its layout from XAML through Avalonia's loader.
 */
namespace Velriro.PatchManager.Rollback.Views;

public class ModuleSelectionView : Avalonia.Controls.UserControl
{
    public ModuleSelectionView()
    {
        InitializeComponent(true);
    }

    /// <summary>
    /// Passing false skips the load, leaving the control without its markup content.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
    }
}
