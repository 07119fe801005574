namespace ElroRen.App.Controls;

/// <summary>Тон полосы-баннера на главном экране.</summary>
public enum BannerKind
{
    /// <summary>
    /// First member, so a default BannerKind is Info.
    /// </summary>
    Info,
    Warning,
    Danger,
}
