/*
 * Code-behind for the excluded apps view; it only loads its markup.
 */
using System.Windows.Controls;

namespace ElroRen.App.Views;

public partial class ExcludedAppsView : UserControl
{
    public ExcludedAppsView()
    {
        InitializeComponent();
    }
}
