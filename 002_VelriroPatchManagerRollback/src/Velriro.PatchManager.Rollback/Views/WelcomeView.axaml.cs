/*
 * Avalonia user control whose constructor just loads its layout from the accompanying markup.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace Velriro.PatchManager.Rollback.Views;

public partial class WelcomeView : UserControl
{
    public WelcomeView()
    {
        InitializeComponent();
    }
}
