/*
 * Home view code-behind that only loads the markup defined in XAML.
 */
using System.Windows.Controls;

namespace ElroRen.App.Views;

public partial class HomeView : UserControl
{
    public HomeView()
    {
        InitializeComponent();
    }
}
