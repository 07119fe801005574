/*
 * Renew plans panel code-behind, doing nothing beyond loading its XAML markup.
 */
using System.Windows.Controls;

namespace ElroRen.App.Views;

public partial class RenewPlansPanel : UserControl
{
    public RenewPlansPanel()
    {
        InitializeComponent();
    }
}
