/*
 * Shows the current toast of a ToastCenter taken from the DataContext. It listens to that object's
 * PropertyChanged for Current and re-renders the card each time, with a kind-specific brush and
 * icon, the message and an optional action button. Each render announces the card as a live region
 * and, when system animations are on, slides it down and fades it in.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using ElroRen.App.Services;

namespace ElroRen.App.Controls;

public partial class ToastHost : UserControl
{
    private ToastCenter? _center;

    public ToastHost()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        // Clicking runs the current toast's action, if any, and then hides the card here; this
        // handler does not change Current itself.
        ActionButton.Click += (_, _) => { _center?.Current?.Action?.Invoke(); Card.Visibility = Visibility.Collapsed; };
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaching from the old center keeps a replaced DataContext from still driving this card.
        if (_center is not null)
        {
            _center.PropertyChanged -= OnCenterChanged;
        }
        _center = e.NewValue as ToastCenter;
        if (_center is not null)
        {
            _center.PropertyChanged += OnCenterChanged;
        }
        Render(_center?.Current);
    }

    private void OnCenterChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ToastCenter.Current))
        {
            Render(_center?.Current);
        }
    }

    private void Render(Toast? toast)
    {
        if (toast is null)
        {
            Card.Visibility = Visibility.Collapsed;
            return;
        }

        (string brush, string icon) = toast.Kind switch
        {
            ToastKind.Success => ("Nx.Brush.Success", "Nx.Icon.CircleCheck"),
            ToastKind.Error => ("Nx.Brush.Danger", "Nx.Icon.AlertTriangle"),
            _ => ("Nx.Brush.Info", "Nx.Icon.Info"),
        };
        KindIcon.SetResourceReference(Control.ForegroundProperty, brush);
        KindIcon.SetResourceReference(NxIcon.GeometryProperty, icon);

        Message.Text = toast.Text;
        ActionButton.Content = toast.ActionText;
        // Only a null ActionText hides the button; an empty string still shows it.
        ActionButton.Visibility = toast.ActionText is null ? Visibility.Collapsed : Visibility.Visible;

        Card.Visibility = Visibility.Visible;
        AutomationProperties.SetName(Card, toast.Text);
        // The name is set before LiveRegionChanged is raised, so screen readers get the new
        // message to announce.
        UIElementAutomationPeer.FromElement(Card)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);

        SlideIn();
    }

    private const double SlideFrom = -16;

    private void SlideIn()
    {
        if (!SystemParameters.ClientAreaAnimation)
        {
            return;
        }

        var duration = (Duration)FindResource("Nx.Motion.Base");
        var easing = (IEasingFunction)FindResource("Nx.Ease.Out");

        // The card starts 16 units up and fully transparent, then eases into place over the shared
        // motion duration.
        Shift.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, new DoubleAnimation(SlideFrom, 0, duration)
        {
            EasingFunction = easing,
        });
        Card.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, duration)
        {
            EasingFunction = easing,
        });
    }
}
