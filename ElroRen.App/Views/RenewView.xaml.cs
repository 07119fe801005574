/*
 * Renew view code-behind; its constructor only loads the XAML content.
 */
using System.Windows.Controls;

namespace ElroRen.App.Views;

public partial class RenewView : UserControl
{
    public RenewView()
    {
        InitializeComponent();
    }
}
