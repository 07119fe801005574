namespace ElroRen.App.ViewModels;

/// <summary>Шаг экрана продления. Первый — до загрузки тарифов.</summary>
public enum RenewStep
{
    /// <summary>
    /// Default member, so the view model starts here before ActivateAsync runs.
    /// </summary>
    Loading,
    LoadError,
    Plans,
    Manual,
    ExternalWait,
    Success,
}
