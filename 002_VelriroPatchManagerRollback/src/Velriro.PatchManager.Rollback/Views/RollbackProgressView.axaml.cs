/*
 * Avalonia user control whose constructor loads its paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Velriro.PatchManager.Rollback.Views;

public partial class RollbackProgressView : UserControl
{
    public RollbackProgressView()
    {
        InitializeComponent();
    }
}
