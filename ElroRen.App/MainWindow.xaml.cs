/*
 * Main window code-behind: the buttons minimize or close, and closing is always cancelled, hiding
 * the window and notifying the app unless it is really exiting.
 */
using System.Windows;
using ElroRen.App.ViewModels;

namespace ElroRen.App;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void OnClose(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Close = hide to tray.
        e.Cancel = true;
        Hide();
        if (!App.Current.ShouldReallyExit)
        {
            App.Current.OnWindowHiddenToTray();
        }
        base.OnClosing(e);
    }
}
