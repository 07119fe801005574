/*
 * Wraps payment plans and payment methods as display records for view binding: kopeck amounts go
 * through Money.Rub for text, and method kinds map to icon keys.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElroRen.App.Services;
using ElroRen.Core;
using ElroRen.Core.Models;

namespace ElroRen.App.ViewModels;

public sealed record PlanOption(PublicPlan Plan)
{
    public string Title => Plan.PeriodLabel;
    public string PriceText => Money.Rub(Plan.TotalPriceKop);
    /// <summary>
    /// Plans of one month or less show only the device limit; longer plans prefix the monthly
    /// price.
    /// </summary>
    public string MetaText => Plan.Months <= 1
        ? DevicesText
        : $"{Money.Rub(Plan.MonthlyPriceKop)}/мес · {DevicesText}";

    /// <summary>
    /// A null or non-positive limit is shown as unlimited devices.
    /// </summary>
    public string DevicesText => Plan.MaxDevices switch
    {
        null or < 1 => "без ограничения устройств",
        1 => "1 устройство",
        _ => $"до {Plan.MaxDevices} устройств"
    };

    /// <summary>
    /// Savings are the monthly difference times the months, e.g. baseline 300, monthly 250, 3
    /// months gives 150 kopecks; null without a higher baseline.
    /// </summary>
    public string SavingText => Plan.BaselineMonthlyPriceKop is { } baseline && baseline > Plan.MonthlyPriceKop
        ? $"Экономия {Money.Rub((baseline - Plan.MonthlyPriceKop) * Plan.Months)}"
        : null;

    public string PopularText => Plan.Popular ? "Выбирают чаще всего" : null;
    public override string ToString() => $"{Title}, {PriceText}";
}

public sealed record MethodOption(PaymentMethodInfo Method)
{
    public const string Manual = "manual";

    public string Provider => Method.Provider;
    public string Label => Method.Label;
    public string Sub => Method.Sub;
    public bool IsManual => Method.Provider == Manual;

    /// <summary>
    /// Unrecognised kinds fall back to the card icon.
    /// </summary>
    public string IconKey => Method.Kind switch
    {
        "transfer" => "Nx.Icon.Landmark",
        "crypto" => "Nx.Icon.Bitcoin",
        _ => "Nx.Icon.CreditCard"
    };

    public override string ToString() => Label;
}

public sealed record StepItem(int Number, string Text);
