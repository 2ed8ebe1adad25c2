/*
 * Backs a dialog that loads candidate items for a scope and environment through an operation,
 * groups them into two-level rows, lets the user filter and check them, and runs the operation on
 * the checked set. The session keeps the selection as a set of candidate ids. Rows ask the session
 * for their checked state and send changes back through SetChecked, so SelectionChanged
 * re-notifies every row and command after each change. LoadAsync must succeed before checking,
 * selecting or executing is allowed, and ExplorerSearch turns "updated:" tokens into the time
 * window that ApplyFilter compares against modified-on dates.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Data;
using CommunityToolkit.Mvvm.Input;
using BraneNia.DataverseExplorer.Models;
using BraneNia.DataverseExplorer.Services;
using BraneNia.Logging.Compatibility;
using BraneNia.UI;

namespace BraneNia.DataverseExplorer.ViewModels;

internal sealed class ExplorerCollectionSession : ViewModelBase, IDisposable {
    /// <summary>
    /// Parent of every load token and the token used by ExecuteAsync; Dispose cancels it, which
    /// stops both kinds of work.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Candidate ids, not rows, so a selection survives a reload; LoadAsync prunes ids that are no
    /// longer returned.
    /// </summary>
    private readonly HashSet<string> _selected = new(StringComparer.Ordinal);
    private readonly IExplorerCollectionOperation _operation;
    private readonly ExplorerNodeBase _scope;
    private readonly Uri _environment;
    private readonly ILogger _logger;
    private readonly Action _close;
    /// <summary>
    /// Replaced on each LoadAsync so an earlier, slower load sees its own token cancelled and
    /// leaves the rows and busy state to the newer one.
    /// </summary>
    private CancellationTokenSource? _load;
    private string _search = string.Empty;
    private bool _busy;
    /// <summary>
    /// True only after a load completes without error; SetChecked, SelectMatching and
    /// ExecuteCommand all require it.
    /// </summary>
    private bool _ready;
    private bool _disposed;
    /// <summary>
    /// Set while the operation runs so a refresh cannot rebuild Groups underneath the candidates
    /// being processed.
    /// </summary>
    private bool _executing;
    private string _status = string.Empty;
    private bool _matchCase;
    /// <summary>
    /// Null means no age filter; otherwise only rows modified within this span stay visible.
    /// </summary>
    private TimeSpan? _updatedWithin;
    private bool _includeDocumentation;

    public ObservableCollection<ExplorerCollectionRow> Groups { get; } = new();
    public string Title => _operation.Title;
    public string ActionLabel => _operation.ActionLabel;
    public string Context => _scope.DisplayName + " · " + _environment.Host;
    public ICollectionView VisibleGroups { get; }

    public bool IsBusy {
        get => _busy;
        private set {
            if (SetProperty(ref _busy, value)) {
                UpdateCommands();
            }
        }
    }
    public string Status { get => _status; private set => SetProperty(ref _status, value); }
    /// <summary>
    /// Counts leaf rows only, because Rows flattens group children; the selected count can include
    /// items hidden by the current filter.
    /// </summary>
    public string SelectionSummary => $"{_selected.Count} selected · {Rows.Count(r => r.IsVisible)} matching";

    public string SearchText {
        get => _search;
        set {
            if (SetProperty(ref _search, value)) {
                ApplyFilter();
            }
        }
    }

    public ExplorerCollectionSession(IExplorerCollectionOperation operation, ExplorerNodeBase scope, Uri environment, ILogger logger, Action close) {
        _operation = operation;
        _scope = scope;
        _environment = environment;
        _logger = logger;
        _close = close;
        // IsVisible raises no change notification, so ApplyFilter must call Refresh after changing
        // it or the view keeps showing stale rows.
        VisibleGroups = new ListCollectionView(Groups) { Filter = item => ((ExplorerCollectionRow)item).IsVisible };
        // Each CanExecute mirrors the guard inside its handler; UpdateCommands has to run whenever
        // busy, ready, disposed or selection state changes.
        ExecuteCommand = new AsyncRelayCommand(ExecuteAsync, () => !_disposed && _ready && !IsBusy && _selected.Count > 0);
        SelectMatchingCommand = new RelayCommand(SelectMatching, () => !_disposed && _ready && !IsBusy);
        ClearSelectionCommand = new RelayCommand(() => {
            if (_disposed || IsBusy) {
                return;
            }
            _selected.Clear();
            SelectionChanged();
        }, () => !_disposed && !IsBusy && _selected.Count > 0);
        CancelCommand = new RelayCommand(close, () => !_disposed);
        ToggleDocumentationCommand = new RelayCommand(() => {
            if (_disposed || IsBusy || !SupportsDocumentation) {
                return;
            }
            _ = SetProperty(ref _includeDocumentation, !_includeDocumentation, nameof(IncludeDocumentation));
        }, () => !_disposed && !IsBusy && SupportsDocumentation);
    }

    public async Task LoadAsync() {
        if (_disposed || _executing) {
            return;
        }
        _load?.Cancel();
        _load?.Dispose();
        _load = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        CancellationToken token = _load.Token;
        IsBusy = true;
        // Clearing readiness while loading blocks check changes and commands against rows about to
        // be replaced.
        _ready = false;
        Status = "Loading available items…";
        try {
            // ConfigureAwait(true) resumes on the captured context, which the bound Groups
            // collection and property notifications need.
            IReadOnlyList<ExplorerCollectionCandidate> candidates = await _operation.LoadAsync(_scope, _environment, token).ConfigureAwait(true);
            // Covers an operation that returned despite cancellation, so superseded results never
            // overwrite a newer load.
            token.ThrowIfCancellationRequested();
            HashSet<string> ids = new(candidates.Select(c => c.Id), StringComparer.Ordinal);
            // Selection is keyed by Id, so duplicates are rejected: three candidates with two
            // distinct ids throw, and the handler below shows the message with a retry hint.
            if (ids.Count != candidates.Count) {
                throw new InvalidOperationException("Candidate identities must be unique.");
            }
            int discarded = _selected.RemoveWhere(id => !ids.Contains(id));
            // Expansion is captured by group id before clearing; groups not seen before keep the
            // row default of expanded.
            Dictionary<string, bool> expanded = Groups.ToDictionary(g => g.GroupId, g => g.IsExpanded, StringComparer.Ordinal);
            Groups.Clear();
            // Ordinal ordering is case-sensitive, so a group named "B" sorts before one named "a";
            // the group id breaks ties between equal names.
            foreach (IGrouping<string, ExplorerCollectionCandidate> group in candidates.GroupBy(c => c.GroupId).OrderBy(g => g.First().GroupName, StringComparer.Ordinal).ThenBy(g => g.Key, StringComparer.Ordinal)) {
                ExplorerCollectionRow groupRow = new(this, group.First().GroupName, null, group.Key);
                if (expanded.TryGetValue(group.Key, out bool previous)) {
                    groupRow.IsExpanded = previous;
                }
                foreach (ExplorerCollectionCandidate candidate in group.OrderBy(c => c.DisplayName, StringComparer.Ordinal).ThenBy(c => c.UniqueName, StringComparer.Ordinal)) {
                    groupRow.Children.Add(new ExplorerCollectionRow(this, candidate.DisplayName, candidate));
                }
                Groups.Add(groupRow);
            }
            _ready = true;
            // Empty scope wins over the discard notice; for example, two pruned ids give "2
            // previously selected items are no longer available."
            Status = candidates.Count == 0 ? "No eligible items in this scope." : discarded > 0 ? discarded + " previously selected items are no longer available." : string.Empty;
            ApplyFilter();
        } catch (OperationCanceledException) when (token.IsCancellationRequested) {
        } catch (Exception ex) {
            _logger.LogError(ex, "Collection discovery failed.");
            if (!_disposed && !token.IsCancellationRequested) {
                Status = "Unable to load items. " + ex.Message + " Use Refresh to retry.";
            }
        } finally {
            // A cancelled load skips this because a newer load or Dispose owns the busy state;
            // after a failure _ready stays false, so commands remain disabled until a successful
            // reload.
            if (!_disposed && !token.IsCancellationRequested) {
                IsBusy = false;
                SelectionChanged();
            }
        }
    }

    private async Task ExecuteAsync() {
        if (_disposed || !_ready || IsBusy || _selected.Count == 0) {
            return;
        }
        CancellationToken token = _lifetime.Token;
        // Snapshot in display order, group then name, including selected items currently hidden by
        // the filter.
        ExplorerCollectionCandidate[] selected = Rows.Where(r => r.Candidate is not null && _selected.Contains(r.Candidate.Id)).Select(r => r.Candidate!).ToArray();
        _executing = true;
        IsBusy = true;
        Status = "Working…";
        try {
            // The documentation variant is used only when the toggle is on and the operation
            // implements the extra interface.
            if (IncludeDocumentation && _operation is IExplorerCollectionDocumentationOperation documentedOperation) {
                await documentedOperation.ExecuteWithDocumentationAsync(selected, _environment, token).ConfigureAwait(true);
            } else {
                await _operation.ExecuteAsync(selected, _environment, token).ConfigureAwait(true);
            }
            token.ThrowIfCancellationRequested();
            // Closes only on success; on failure the dialog stays open with the error status and
            // the selection intact.
            _close();
        } catch (OperationCanceledException) when (token.IsCancellationRequested) {
        } catch (Exception ex) {
            _logger.LogError(ex, "Collection operation failed.");
            if (!_disposed && !token.IsCancellationRequested) {
                Status = "Unable to complete the operation. " + ex.Message;
            }
        } finally {
            // Reset even after Dispose, so the flag never stays set once the operation returns.
            _executing = false;
            if (!_disposed) {
                IsBusy = false;
                SelectionChanged();
            }
        }
    }

    public AsyncRelayCommand ExecuteCommand { get; }
    public RelayCommand SelectMatchingCommand { get; }
    public RelayCommand ClearSelectionCommand { get; }
    public RelayCommand CancelCommand { get; }
    public bool SupportsDocumentation => _operation is IExplorerCollectionDocumentationOperation;
    public bool IncludeDocumentation => _includeDocumentation;
    public RelayCommand ToggleDocumentationCommand { get; }

    private IEnumerable<ExplorerCollectionRow> Rows => Groups.SelectMany(g => g.Children);
    internal bool IsChecked(string id) => _selected.Contains(id);

    internal void SetChecked(ExplorerCollectionRow row, bool value) {
        if (_disposed || IsBusy || !_ready) {
            return;
        }
        // A group row changes only its visible children, leaving hidden ones as they were; the
        // null-forgiving access relies on group children always being leaf rows.
        IEnumerable<ExplorerCollectionCandidate> changed = row.Candidate is not null ? new[] { row.Candidate } : row.Children.Where(c => c.IsVisible).Select(c => c.Candidate!);
        foreach (ExplorerCollectionCandidate candidate in changed) {
            if (value) {
                _ = _selected.Add(candidate.Id);
            } else {
                _ = _selected.Remove(candidate.Id);
            }
        }
        SelectionChanged();
    }

    private void SelectMatching() {
        if (_disposed || IsBusy || !_ready) {
            return;
        }
        // Adds every visible leaf to the existing selection without clearing items that are
        // hidden.
        foreach (ExplorerCollectionRow row in Rows.Where(r => r.IsVisible)) {
            _ = _selected.Add(row.Candidate!.Id);
        }
        SelectionChanged();
    }

    /// <summary>
    /// Sets the options and the text together and filters once; assigning the field directly skips
    /// the SearchText setter, which would filter a second time. Returns the number of matching leaf
    /// rows.
    /// </summary>
    internal uint ApplySearch(string text, bool matchCase, TimeSpan? updatedWithin) {
        _matchCase = matchCase;
        _updatedWithin = updatedWithin;
        _ = SetProperty(ref _search, text, nameof(SearchText));
        ApplyFilter();
        return (uint)Rows.Count(r => r.IsVisible);
    }

    private void ApplyFilter() {
        StringComparison comparison = _matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        DateTimeOffset? cutoff = ExplorerSearch.Cutoff(_updatedWithin);
        foreach (ExplorerCollectionRow group in Groups) {
            // A match on the group name shows all its children, still subject to the date cutoff;
            // an empty SearchText matches everything because IndexOf of an empty string returns 0.
            bool groupMatch = group.DisplayName.IndexOf(SearchText, comparison) >= 0;
            foreach (ExplorerCollectionRow row in group.Children) {
                // When a cutoff is active, rows without a ModifiedOn value are hidden.
                row.IsVisible = (groupMatch || row.DisplayName.IndexOf(SearchText, comparison) >= 0 || row.UniqueName.IndexOf(SearchText, comparison) >= 0)
                    && (!cutoff.HasValue || (row.Candidate?.ModifiedOn is DateTimeOffset modifiedOn && modifiedOn >= cutoff.Value));
            }
            // A group with no visible children, including an empty group, is hidden.
            group.IsVisible = group.Children.Any(r => r.IsVisible);
            // Groups are expanded while a search is active so matches are seen; clearing the
            // search does not collapse them again.
            if (group.IsVisible && !string.IsNullOrWhiteSpace(SearchText)) {
                group.IsExpanded = true;
            }
            group.VisibleChildren.Refresh();
        }
        VisibleGroups.Refresh();
        SelectionChanged();
    }

    private void SelectionChanged() {
        foreach (ExplorerCollectionRow group in Groups) {
            group.NotifySelection();
            foreach (ExplorerCollectionRow child in group.Children) {
                child.NotifySelection();
            }
        }
        OnPropertyChanged(nameof(SelectionSummary));
        UpdateCommands();
    }

    private void UpdateCommands() {
        ExecuteCommand.NotifyCanExecuteChanged();
        ToggleDocumentationCommand.NotifyCanExecuteChanged();
        SelectMatchingCommand.NotifyCanExecuteChanged();
        ClearSelectionCommand.NotifyCanExecuteChanged();
    }

    public void Dispose() {
        if (_disposed) {
            return;
        }
        _disposed = true;
        _lifetime.Cancel();
        _load?.Cancel();
        _load?.Dispose();
        _lifetime.Dispose();
        UpdateCommands();
        CancelCommand.NotifyCanExecuteChanged();
    }
}

/// <summary>
/// Serves as a group row, with Children and no Candidate, or as a leaf row, with a Candidate.
/// Checked state always lives in the owning session.
/// </summary>
internal sealed class ExplorerCollectionRow : ViewModelBase {
    private readonly ExplorerCollectionSession _session;
    private bool _isExpanded = true;

    public ExplorerCollectionCandidate? Candidate { get; }
    public string DisplayName { get; }
    public string GroupId { get; }
    public string UniqueName => Candidate?.UniqueName ?? string.Empty;
    public string SelectionHint => Candidate is not null ? "Select " + DisplayName + " (" + UniqueName + ")" : "Select matching items in " + DisplayName;
    public ObservableCollection<ExplorerCollectionRow> Children { get; } = new();
    public ICollectionView VisibleChildren { get; }
    public bool IsVisible { get; set; } = true;
    public bool IsExpanded {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }
    /// <summary>
    /// Tri-state for groups: true when every visible child is checked, false when none is, null
    /// when mixed; a group with no visible children reports false.
    /// </summary>
    public bool? IsChecked {
        get {
            if (Candidate is not null) {
                return _session.IsChecked(Candidate.Id);
            }
            ExplorerCollectionRow[] visible = Children.Where(c => c.IsVisible).ToArray();
            int checkedCount = visible.Count(c => c.IsChecked == true);
            return checkedCount == 0 ? false : checkedCount == visible.Length ? true : (bool?)null;
        }
        // Null, as sent by a three-state checkbox cycling, is treated as checking the row.
        set => _session.SetChecked(this, value ?? true);
    }

    public ExplorerCollectionRow(
        ExplorerCollectionSession session,
        string name,
        ExplorerCollectionCandidate? candidate = null,
        string groupId = "") {
        _session = session;
        DisplayName = name;
        Candidate = candidate;
        GroupId = groupId;
        VisibleChildren = new ListCollectionView(Children) { Filter = item => ((ExplorerCollectionRow)item).IsVisible };
    }

    internal void NotifySelection() => OnPropertyChanged(nameof(IsChecked));
}

internal static class ExplorerSearch {
    /// <summary>
    /// Matches a standalone token such as updated:2h or updated:"15m", bounded by whitespace or the
    /// string ends, and also consumes the whitespace that follows it.
    /// </summary>
    private static readonly Regex UpdatedFilter = new(@"(?<!\S)updated:(?:""(?<duration>[0-9]+[hm])""|(?<duration>[0-9]+[hm]))(?!\S)\s*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    internal static (string Text, TimeSpan? UpdatedWithin) Parse(string query) {
        TimeSpan? updatedWithin = null;
        // Every token is stripped from the text, and the smallest window wins; "foo updated:2h
        // updated:30m" gives text "foo" and a window of 30 minutes.
        string text = UpdatedFilter.Replace(query, match => {
            string duration = match.Groups["duration"].Value;
            long unit = char.ToLowerInvariant(duration[duration.Length - 1]) == 'h' ? TimeSpan.TicksPerHour : TimeSpan.TicksPerMinute;
            // NumberStyles.None accepts digits only; a count that overflows long or the tick range
            // becomes TimeSpan.MaxValue, which Cutoff treats as no lower bound.
            TimeSpan candidate = long.TryParse(duration.Substring(0, duration.Length - 1), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long units) && units <= TimeSpan.MaxValue.Ticks / unit ? TimeSpan.FromTicks(units * unit) : TimeSpan.MaxValue;
            if (updatedWithin is null || candidate < updatedWithin.Value) {
                updatedWithin = candidate;
            }
            return string.Empty;
        }).Trim();
        return (text, updatedWithin);
    }

    internal static DateTimeOffset? Cutoff(TimeSpan? updatedWithin) {
        if (updatedWithin is not TimeSpan duration) {
            return null;
        }
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // A window longer than the current tick count maps to MinValue, so every dated row passes
        // and Subtract never goes below the minimum date.
        return duration.Ticks >= now.Ticks ? DateTimeOffset.MinValue : now.Subtract(duration);
    }
}
