using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ElroRen.App.Views;

public partial class RunningAppsDialog : UserControl
{
    public RunningAppsDialog()
    {
        InitializeComponent();
        // Focus the search box every time the view becomes visible.
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is true)
            {
                // Deferred to Input priority because the box may not accept focus yet.
                Dispatcher.BeginInvoke(DispatcherPriority.Input, () => SearchBox.Focus());
            }
        };
    }
}
