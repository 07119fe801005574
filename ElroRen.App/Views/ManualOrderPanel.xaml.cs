/*
 * Manual order panel code-behind; the constructor just loads its XAML markup.
 */
using System.Windows.Controls;

namespace ElroRen.App.Views;

public partial class ManualOrderPanel : UserControl
{
    public ManualOrderPanel()
    {
        InitializeComponent();
    }
}
