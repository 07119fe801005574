/*
 * Drives the screen that lists programs whose traffic bypasses the VPN. It reads and writes the
 * excluded paths through the settings store and builds display rows on a background thread.
 * Entries can be added from a file picker or from a checklist of running windowed programs. Each
 * edit goes through BypassAppsPolicy.Clean or TryAdd, and AfterChange then raises Changed and
 * reloads the rows. Notes about the selected server and about reconnecting come from the home view
 * model, and this class re-raises them when the home view model reports a matching property
 * change. A removal can be undone from a toast, which puts the path back at its old position.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElroRen.App.Services;
using ElroRen.Core;

namespace ElroRen.App.ViewModels;

/// <summary>
/// «Исключения»: программы, чей трафик идёт мимо VPN.
/// </summary>
public sealed partial class ExcludedAppsViewModel : ObservableObject
{
    private readonly SettingsStore _settings;
    private readonly MainViewModel _home;
    private readonly ToastCenter _toasts;

    [ObservableProperty]
    private IReadOnlyList<ExcludedAppItem> _items = [];

    /// <summary>Список грузится в фоне — пока идёт, показывать «исключений нет» нельзя.</summary>
    [ObservableProperty]
    private bool _itemsLoading;

    /// <summary>Версия загрузки: побеждает последнее открытие вкладки, а не последнее завершение.</summary>
    private int _loadVersion;

    [ObservableProperty]
    private bool _pickerOpen;

    /// <summary>Полный список открытых окон, отфильтрованный по <see cref="PickerQuery"/>.</summary>
    [ObservableProperty]
    private IReadOnlyList<RunningAppItem> _runningApps = [];

    /// <summary>
    /// Unfiltered picker rows. RunningApps is a filtered copy, but CheckedCount and AddChecked read
    /// this list, so checked rows hidden by the query still count and still get added.
    /// </summary>
    private IReadOnlyList<RunningAppItem> _allRunning = [];

    [ObservableProperty]
    private bool _pickerLoading;

    [ObservableProperty]
    private string _pickerQuery = "";

    public ExcludedAppsViewModel(SettingsStore settings, MainViewModel home, ToastCenter toasts)
    {
        _settings = settings;
        _home = home;
        _toasts = toasts;
        _home.PropertyChanged += OnHomePropertyChanged;
    }

    public event Action? BackRequested;
    public event Action? Changed;

    /// <summary>
    /// Stays false while a load runs, so the empty state only shows once loading has actually
    /// finished.
    /// </summary>
    public bool IsEmpty => !ItemsLoading && Items.Count == 0;
    public bool HasItems => Items.Count > 0;

    public string? AwgNoteText => Items.Count > 0 && _home.SelectedServerIsAwg
        ? $"Для сервера «{_home.ServerLabel}» исключения не действуют — выберите другой сервер."
        : null;

    public string? CoreNoteText => Items.Count > 0 && _home.BypassUnavailable
        ? "Исключения не применились в этой версии. Обновите приложение."
        : null;

    public string? ReconnectText => _home.BypassReconnectNeeded
        ? "Изменения применятся после переподключения"
        : null;

    private void OnHomePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.BypassReconnectNeeded):
                OnPropertyChanged(nameof(ReconnectText));
                break;
            case nameof(MainViewModel.BypassUnavailable):
                OnPropertyChanged(nameof(CoreNoteText));
                break;
            case nameof(MainViewModel.SelectedServerIsAwg):
                OnPropertyChanged(nameof(AwgNoteText));
                break;
        }
    }

    [RelayCommand]
    private void Back()
    {
        PickerOpen = false;
        BackRequested?.Invoke();
    }

    [RelayCommand]
    private void AddProgram()
    {
        var paths = ExePicker.Pick();
        // With an empty selection nothing is saved and no reload starts.
        if (paths.Count == 0) return;

        // Count calls TryAdd on each path in order. Each call re-reads settings, so a path added
        // earlier in the batch is seen as a duplicate later, and each rejected path shows its own
        // toast. The reload runs once, after the whole batch.
        var added = paths.Count(TryAdd);
        if (added > 0) AfterChange();
    }

    [RelayCommand]
    private void Remove(ExcludedAppItem? item)
    {
        if (item is null) return;

        // The position is taken from the cleaned list before removal so that Restore can put the
        // path back in the same place. If the path is not found, FindIndex gives -1, which Restore
        // clamps to 0.
        var before = BypassAppsPolicy.Clean(_settings.Current.ExcludedApps);
        var index = before.ToList().FindIndex(p => p.Equals(item.FullPath, StringComparison.OrdinalIgnoreCase));

        _settings.Update(s => s with
        {
            ExcludedApps = before.Where(p => !p.Equals(item.FullPath, StringComparison.OrdinalIgnoreCase)).ToList(),
        });

        // Only this row is dropped, matched by reference, instead of rebuilding all rows through
        // LoadAsync.
        Items = Items.Where(i => !ReferenceEquals(i, item)).ToList();
        Changed?.Invoke();

        // The undo action captures the path and its old index, not the row object.
        _toasts.Show(new Toast($"Удалено: {item.Name}", ToastKind.Info, "Вернуть", () => Restore(item.FullPath, index)));
    }

    private void Restore(string path, int index)
    {
        var current = BypassAppsPolicy.Clean(_settings.Current.ExcludedApps).ToList();
        // If the path is already present again, for example because it was re-added in the
        // meantime, undo does nothing.
        if (current.Contains(path, StringComparer.OrdinalIgnoreCase)) return;

        // The list may have shrunk since the removal. For example, index 5 with 3 remaining paths
        // inserts at position 3, the end.
        current.Insert(Math.Clamp(index, 0, current.Count), path);
        _settings.Update(s => s with { ExcludedApps = current });
        AfterChange();
    }

    [RelayCommand]
    private Task ReconnectNowAsync() => _home.ReconnectNowAsync();

    /// <summary>Добавляет путь по правилам <see cref="BypassAppsPolicy"/>.</summary>
    private bool TryAdd(string path)
    {
        var current = BypassAppsPolicy.Clean(_settings.Current.ExcludedApps);

        // The duplicate check ignores case, so C:\A.exe and c:\a.exe count as the same entry and
        // only an info toast is shown.
        if (current.Contains(path, StringComparer.OrdinalIgnoreCase))
        {
            _toasts.Info($"Уже в списке: {Path.GetFileName(path)}");
            return false;
        }

        var result = BypassAppsPolicy.TryAdd(current, path);
        // A non-null Error means the policy rejected the path; the settings stay unchanged and the
        // message is shown as an error toast.
        if (result.Error is not null)
        {
            _toasts.Error(result.Error);
            return false;
        }

        _settings.Update(s => s with { ExcludedApps = result.Updated });
        return true;
    }

    private void AfterChange()
    {
        Changed?.Invoke();
        // The reload is not awaited; LoadAsync catches its own exceptions, so failures end up in
        // the log and fallback rows rather than an unobserved task.
        _ = LoadAsync();
    }

    /// <summary>
    /// Готовит строки списка в фоне; сам await — в потоке UI.
    /// Список заменяется целиком одним значением.
    /// </summary>
    public async Task LoadAsync()
    {
        var version = ++_loadVersion;
        // Paths are captured before the await, so the background work uses the settings as they
        // were when this load started.
        var paths = BypassAppsPolicy.Clean(_settings.Current.ExcludedApps);
        ItemsLoading = true;

        try
        {
            var loaded = await Task.Run(() => paths.Select(ExcludedAppItem.From).ToList());
            if (version != _loadVersion) return;
            Items = loaded;
        }
        catch (Exception ex)
        {
            AppLog.Error("Не удалось подготовить список приложений мимо VPN", ex);
            if (version != _loadVersion) return;
            // Fallback rows built without the background work: the file name serves as the display
            // name and null is passed for the third field.
            Items = paths.Select(p => new ExcludedAppItem(p, Path.GetFileName(p), null, p)).ToList();
        }
        finally
        {
            // Only the newest load clears the flag, so an older load that finishes late cannot end
            // the loading state of a newer one.
            if (version == _loadVersion) ItemsLoading = false;
        }
    }

    // MARK: - Выбор запущенных программ

    /// <summary>Сколько отмечено в окне выбора — для подписи кнопки «Добавить (N)».</summary>
    public int CheckedCount => _allRunning.Count(a => a.IsChecked && !a.IsAdded);

    public string AddCheckedText => CheckedCount > 0 ? $"Добавить ({CheckedCount})" : "Добавить";

    /// <summary>Загрузка закончилась, а в фильтре нет ни одной строки.</summary>
    public bool PickerEmpty => !PickerLoading && RunningApps.Count == 0;

    /// <summary>
    /// Separates "no windowed programs at all" from "the query filtered every row out".
    /// </summary>
    public string PickerEmptyText => _allRunning.Count == 0
        ? "Запущенных программ с окнами не найдено"
        : "Ничего не нашлось — попробуйте другое название";

    [RelayCommand]
    private async Task OpenPickerAsync()
    {
        // Список очищается до подгрузки: показывать чужие иконки и строки без связи с действием нельзя.
        SetRunning([]);
        PickerQuery = "";
        PickerLoading = true;
        PickerOpen = true;

        try
        {
            // The current exclusions are passed in so that matching running programs are marked as
            // already added.
            var added = BypassAppsPolicy.Clean(_settings.Current.ExcludedApps);
            var loaded = await Task.Run(() => ListRunning(added));
            SetRunning(loaded);
        }
        catch (Exception ex)
        {
            AppLog.Error("Не удалось получить список запущенных программ", ex);
            // On failure the picker closes and the user is pointed to the file picker instead.
            PickerOpen = false;
            _toasts.Error("Не удалось получить список запущенных программ. Добавьте файл .exe вручную.");
        }
        finally
        {
            PickerLoading = false;
        }
    }

    /// <summary>
    /// Runs on the thread pool through Task.Run; IsAdded is set by a case-insensitive path match
    /// against the exclusions.
    /// </summary>
    private static List<RunningAppItem> ListRunning(IReadOnlyList<string> added) =>
        RunningProcesses.List()
            .Select(a => new RunningAppItem(
                a.Path,
                a.WindowTitle,
                ExeIcons.Get(a.Path),
                added.Contains(a.Path, StringComparer.OrdinalIgnoreCase)))
            .ToList();

    [RelayCommand]
    private void CancelPicker() => PickerOpen = false;

    /// <summary>
    /// Gates AddCheckedCommand; OnCheckedChanged calls NotifyCanExecuteChanged so the button state
    /// follows the checkboxes.
    /// </summary>
    private bool CanAddChecked => CheckedCount > 0;

    [RelayCommand(CanExecute = nameof(CanAddChecked))]
    private void AddChecked()
    {
        var chosen = _allRunning.Where(a => a.IsChecked && !a.IsAdded).ToList();
        // ToList runs TryAdd for every chosen row right away, keeping only the rows that were
        // actually saved.
        var added = chosen.Where(a => TryAdd(a.FullPath)).ToList();
        // The picker closes even when every row was rejected; the rejection toasts from TryAdd
        // remain.
        PickerOpen = false;

        if (added.Count == 0) return;
        AfterChange();
        _toasts.Show(new Toast(
            added.Count == 1 ? $"Добавлено: {added[0].Name}" : $"Добавлено программ: {added.Count}",
            ToastKind.Success));
    }

    private void SetRunning(IReadOnlyList<RunningAppItem> items)
    {
        // Handlers are detached from the old rows, so replaced items no longer trigger count
        // updates on this view model.
        foreach (var old in _allRunning) old.PropertyChanged -= OnRunningItemChanged;
        _allRunning = items;
        foreach (var item in _allRunning) item.PropertyChanged += OnRunningItemChanged;

        ApplyFilter();
        // Counts are refreshed after the swap, since the new rows may already carry checked
        // states.
        OnCheckedChanged();
    }

    private void ApplyFilter() =>
        RunningApps = _allRunning.Where(a => a.Matches(PickerQuery)).ToList();

    /// <summary>
    /// Every change to the query re-filters the full list rather than the previous result, so
    /// clearing the text brings all rows back.
    /// </summary>
    partial void OnPickerQueryChanged(string value) => ApplyFilter();

    private void OnRunningItemChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(RunningAppItem.IsChecked)) OnCheckedChanged();
    }

    private void OnCheckedChanged()
    {
        OnPropertyChanged(nameof(CheckedCount));
        OnPropertyChanged(nameof(AddCheckedText));
        AddCheckedCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Items drives several computed properties, so each of them is raised whenever the list is
    /// replaced.
    /// </summary>
    partial void OnItemsChanged(IReadOnlyList<ExcludedAppItem> value)
    {
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(HasItems));
        OnPropertyChanged(nameof(AwgNoteText));
        OnPropertyChanged(nameof(CoreNoteText));
    }

    partial void OnItemsLoadingChanged(bool value) => OnPropertyChanged(nameof(IsEmpty));

    partial void OnPickerLoadingChanged(bool value) => OnPropertyChanged(nameof(PickerEmpty));
    partial void OnRunningAppsChanged(IReadOnlyList<RunningAppItem> value)
    {
        OnPropertyChanged(nameof(PickerEmpty));
        OnPropertyChanged(nameof(PickerEmptyText));
    }
}
