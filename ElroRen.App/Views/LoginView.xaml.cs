using System.Windows;
using System.Windows.Controls;

namespace ElroRen.App.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
        // Focus the email box every time the view becomes visible so the form is usable
        // from the keyboard right away.
        IsVisibleChanged += (_, e) =>
        {
            // Focusing a hidden email box would have no effect, so it is skipped.
            if (e.NewValue is true && EmailBox.IsVisible)
            {
                // Deferred to Input priority so focus lands after the view is laid out.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input,
                    () => EmailBox.Focus());
            }
        };
    }
}
