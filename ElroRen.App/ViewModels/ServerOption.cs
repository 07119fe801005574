using CommunityToolkit.Mvvm.ComponentModel;
using ElroRen.Core.Models;

namespace ElroRen.App.ViewModels;

/// <summary>Строка списка выбора сервера: либо «Авто», либо конкретный сервер с пингом.</summary>
public sealed partial class ServerOption : ObservableObject
{
    public const string AutoTitle = "Авто: самый быстрый";

    /// <summary>
    /// Instances come only from Auto and For, so a null Server always means the "Auto" row.
    /// </summary>
    private ServerOption(PublicServer? server, string title)
    {
        Server = server;
        Title = title;
    }

    public static ServerOption Auto() => new(null, AutoTitle);

    /// <summary>
    /// The title is fixed from server.ToString() at creation and does not follow later changes to
    /// the server.
    /// </summary>
    public static ServerOption For(PublicServer server) => new(server, server.ToString());

    /// <summary><c>null</c> у «Авто».</summary>
    public PublicServer? Server { get; }

    /// <summary>Пинг сервера, не свой интернет. Меняется по мере измерения.</summary>
    [ObservableProperty] private string? _pingText;

    public bool IsAuto => Server is null;

    public string Title { get; }

    /// <summary>ISO-код страны сервера; <c>null</c>, если его не удалось взять.</summary>
    public string? CountryCode => Server?.EffectiveCountryCode;

    /// <summary>Город сервера; <c>null</c>, если его нет у сервера.</summary>
    public string? City => Server is { Name: not null, City: { Length: > 0 } city } ? city : null;

    public override string ToString() => Title;
}
