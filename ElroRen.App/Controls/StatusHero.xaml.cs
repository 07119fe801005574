/*
 * Renders a connection status. State picks the ring and icon colours, the icon geometry and which
 * of three looping storyboards may run, each behind a VisibilityGate keyed to one state. The text
 * properties feed a title and a detail line, which is rebuilt as inline runs and, when Connected,
 * joins server name, elapsed time and traffic. A one-second background timer, gated on
 * ConnectedSince having a value, rewrites only the elapsed run in place. Every rebuild also sets
 * the control's automation name from the title and the shown detail.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using ElroRen.App.ViewModels;

namespace ElroRen.App.Controls;

public partial class StatusHero : UserControl
{
    private static readonly TimeSpan ClockTick = TimeSpan.FromSeconds(1);

    public static readonly DependencyProperty StateProperty =
        DependencyProperty.Register(nameof(State), typeof(ConnectionView), typeof(StatusHero),
            new FrameworkPropertyMetadata(ConnectionView.Disconnected,
                (d, _) => ((StatusHero)d).ApplyState()));

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(StatusHero),
            new FrameworkPropertyMetadata(null, OnTextChanged));

    public static readonly DependencyProperty DetailProperty =
        DependencyProperty.Register(nameof(Detail), typeof(string), typeof(StatusHero),
            new FrameworkPropertyMetadata(null, OnTextChanged));

    public static readonly DependencyProperty ServerNameProperty =
        DependencyProperty.Register(nameof(ServerName), typeof(string), typeof(StatusHero),
            new FrameworkPropertyMetadata(null, OnTextChanged));

    public static readonly DependencyProperty TrafficProperty =
        DependencyProperty.Register(nameof(Traffic), typeof(string), typeof(StatusHero),
            new FrameworkPropertyMetadata(null, OnTextChanged));

    public static readonly DependencyProperty ConnectedSinceProperty =
        DependencyProperty.Register(nameof(ConnectedSince), typeof(DateTime?), typeof(StatusHero),
            new FrameworkPropertyMetadata(null, OnTextChanged));

    private readonly Storyboard _arcSpin;
    private readonly Storyboard _breath;
    private readonly Storyboard _pulse;

    private readonly VisibilityGate _arcGate, _breathGate, _pulseGate, _clockGate;

    private readonly DispatcherTimer _clock;

    private Run? _elapsedRun;
    private Run? _trafficRun;

    public StatusHero()
    {
        InitializeComponent();
        // The storyboards come from the XAML resources, so InitializeComponent must run before
        // these lookups.
        _arcSpin = (Storyboard)Resources["ArcSpin"];
        _breath = (Storyboard)Resources["Breath"];
        _pulse = (Storyboard)Resources["Pulse"];

        _clock = new DispatcherTimer(DispatcherPriority.Background) { Interval = ClockTick };
        _clock.Tick += (_, _) => TickClock();

        _arcGate = Loop(ConnectionView.Connecting, _arcSpin);
        _breathGate = Loop(ConnectionView.Connected, _breath);
        _pulseGate = Loop(ConnectionView.Reconnecting, _pulse);
        // The clock gate's condition is ConnectedSince having a value, and OnTextChanged updates
        // it when that property changes.
        _clockGate = new VisibilityGate(this, () => ConnectedSince is not null, _clock.Start, _clock.Stop, startNow: false);

        // Called directly because the State callback does not fire for the default Disconnected
        // value.
        ApplyState();
    }

    public ConnectionView State
    {
        get => (ConnectionView)GetValue(StateProperty);
        set => SetValue(StateProperty, value);
    }

    public string? Title
    {
        get => (string?)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string? Detail
    {
        get => (string?)GetValue(DetailProperty);
        set => SetValue(DetailProperty, value);
    }

    public string? ServerName
    {
        get => (string?)GetValue(ServerNameProperty);
        set => SetValue(ServerNameProperty, value);
    }

    public string? Traffic
    {
        get => (string?)GetValue(TrafficProperty);
        set => SetValue(TrafficProperty, value);
    }

    public DateTime? ConnectedSince
    {
        get => (DateTime?)GetValue(ConnectedSinceProperty);
        set => SetValue(ConnectedSinceProperty, value);
    }

    /// <summary>
    /// The condition compares State on each call, and ApplyState calls Update on every gate after
    /// each state change.
    /// </summary>
    private VisibilityGate Loop(ConnectionView state, Storyboard storyboard) =>
        new(this, () => State == state, () => storyboard.Begin(this, isControllable: true), () => storyboard.Stop(this), startNow: true);

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var hero = (StatusHero)d;
        if (e.Property == ConnectedSinceProperty)
        {
            hero._clockGate.Update();
        }
        // A non-empty Traffic value with an existing run is patched in place. An empty value or a
        // missing run needs a full rebuild so that the separator and run appear or vanish.
        if (e.Property == TrafficProperty && hero._trafficRun is not null && !string.IsNullOrEmpty(hero.Traffic))
        {
            hero._trafficRun.Text = hero.Traffic!;
        }
        else
        {
            hero.UpdateDetail();
        }
    }

    private void ApplyState()
    {
        (string strokeKey, string iconKey) = State switch
        {
            ConnectionView.Connecting => ("Nx.Brush.Accent", "Nx.Icon.Shield"),
            ConnectionView.Connected => ("Nx.Brush.Success", "Nx.Icon.ShieldCheck"),
            ConnectionView.Reconnecting => ("Nx.Brush.Warning", "Nx.Icon.RefreshCw"),
            ConnectionView.Error => ("Nx.Brush.Danger", "Nx.Icon.AlertTriangle"),
            ConnectionView.NoSubscription => ("Nx.Brush.Text3", "Nx.Icon.Lock"),
            _ => ("Nx.Brush.Text3", "Nx.Icon.ShieldOff"),
        };

        // Resource references are used instead of fixed values, so the colours and icon follow a
        // later swap of those resources.
        Ring.SetResourceReference(Shape.StrokeProperty, strokeKey);
        Icon.SetResourceReference(Control.ForegroundProperty, strokeKey);
        Icon.SetResourceReference(NxIcon.GeometryProperty, iconKey);

        // While Connecting, the ring is dimmed to 0.25 and the Arc is shown; the Halo is shown
        // only when Connected.
        Ring.Opacity = State == ConnectionView.Connecting ? 0.25 : 1;
        Arc.Visibility = State == ConnectionView.Connecting ? Visibility.Visible : Visibility.Collapsed;
        Halo.Visibility = State == ConnectionView.Connected ? Visibility.Visible : Visibility.Collapsed;

        _arcGate.Update();
        _breathGate.Update();
        _pulseGate.Update();
        _clockGate.Update();

        UpdateDetail();
    }

    private void UpdateDetail()
    {
        TitleText.Text = Title;

        // The cached runs are dropped before the inlines are cleared, so no later tick or traffic
        // update writes into a run that is no longer displayed.
        _elapsedRun = null;
        _trafficRun = null;
        DetailText.Inlines.Clear();

        if (State == ConnectionView.Connected)
        {
            AddConnectedDetail();
        }
        else
        {
            DetailText.Inlines.Add(new Run(Detail));
        }

        // The name is built from the text as shown. Title "Connecting…" with detail "Server A"
        // gives "Connecting. Server A"; with no detail the name is the Title alone, or empty.
        string shownDetail = new TextRange(DetailText.ContentStart, DetailText.ContentEnd).Text;
        AutomationProperties.SetName(this,
            string.IsNullOrEmpty(shownDetail) ? Title ?? string.Empty : $"{Title?.TrimEnd('…', '.')}. {shownDetail}");
    }

    private void TickClock()
    {
        // Without a cached elapsed run or a start time there is nothing to patch, so the whole
        // detail is rebuilt.
        if (_elapsedRun is not null && ConnectedSince is { } since)
        {
            // ConnectedSince is subtracted from DateTime.UtcNow, so it is expected to be a UTC
            // time.
            _elapsedRun.Text = FormatElapsed(DateTime.UtcNow - since);
        }
        else
        {
            UpdateDetail();
        }
    }

    private void AddConnectedDetail()
    {
        var parts = new List<Inline>();

        if (!string.IsNullOrEmpty(ServerName))
        {
            parts.Add(new Run(ServerName));
        }
        if (ConnectedSince is { } since)
        {
            _elapsedRun = Mono(FormatElapsed(DateTime.UtcNow - since));
            parts.Add(_elapsedRun);
        }
        if (!string.IsNullOrEmpty(Traffic))
        {
            _trafficRun = Mono(Traffic!);
            parts.Add(_trafficRun);
        }

        // Separators go only between present parts: server, 01:02:03 and traffic give "server ·
        // 01:02:03 · traffic", and a lone part has no separator.
        for (int i = 0; i < parts.Count; i++)
        {
            if (i > 0)
            {
                DetailText.Inlines.Add(new Run(" · "));
            }
            DetailText.Inlines.Add(parts[i]);
        }
    }

    private Run Mono(string text)
    {
        var run = new Run(text);
        run.SetResourceReference(TextElement.FontFamilyProperty, "Nx.Font.Mono");
        return run;
    }

    /// <summary>
    /// TotalHours keeps counting past a day, so 26 h 5 min 9 s shows as 26:05:09, and a start time
    /// in the future shows zeros.
    /// </summary>
    private static string FormatElapsed(TimeSpan t) => t < TimeSpan.Zero
        ? "00:00:00"
        : $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}";
}
