/*
 * Code-behind for the settings view that only loads its XAML-defined content.
 */
using ElroRen.App.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace ElroRen.App.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
