namespace ElroRen.App.ViewModels;

/// <summary>Что пользователь видит на главном экране: одно из семи состояний героя.</summary>
public enum ConnectionView
{
    Disconnected,
    Connecting,
    Connected,
    Reconnecting,
    Disconnecting,
    Error,
    NoSubscription,
}
