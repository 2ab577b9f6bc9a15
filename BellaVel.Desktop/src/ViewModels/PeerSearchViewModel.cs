/*
 * Shows the shared peers collection through a filtered live view. The constructor wraps the
 * collection in a ListCollectionView that uses Shows as its filter and re-checks a row when its
 * IsSelected or DisplayName changes. Changes to the collection decide, through OnCountChanged,
 * whether the search box is offered. Changing Text re-runs the filter, and Clear empties it.
 * _offered holds the cached answer that Shows reads.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BellaVel.Core.Localization;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;

namespace BellaVel.Desktop.ViewModels;

/// <summary>
/// Filters the room list by a search box, once there are more than <see cref="Threshold"/>
/// people in it. The filter lives here rather than in the view, so the rule can be read and tested
/// without standing any of it up, and so a search survives the control being taken off the screen
/// and put back.
/// </summary>
public sealed partial class PeerSearchViewModel : ObservableObject
{
    public const int Threshold = 15;
    private readonly ObservableCollection<PeerViewModel> _peers;
    private readonly ListCollectionView _visible;
    private bool _offered;

    public PeerSearchViewModel(ObservableCollection<PeerViewModel> peers)
    {
        _peers = peers;
        // The CollectionChanged handler only reacts to later changes, so the starting count is
        // checked here. The comparison is strictly greater: 15 people leaves the box hidden and 16
        // offers it.
        _offered = peers.Count > Threshold;
        _visible = new ListCollectionView(peers) { Filter = Shows };

        // A person keeps their seat when their row changes (PeerViewModel.RaiseAll swaps it in
        // place, and an OS contact's display name is set once against a placeholder), so a filter
        // that read DisplayName would keep showing them under the old one. Neither lands on an
        // INotifyCollectionChanged event, so the view has to be told.
        _visible.LiveFilteringProperties.Add(nameof(PeerViewModel.IsSelected));
        _visible.LiveFilteringProperties.Add(nameof(PeerViewModel.DisplayName));
        _visible.IsLiveFiltering = true;

        peers.CollectionChanged += (_, _) => OnCountChanged();
    }

    public ICollectionView Visible => _visible;

    [ObservableProperty]
    public partial string Text { get; set; } = string.Empty;

    /// <summary>Whether the box is on screen at all. Below the threshold there is nothing to filter,
    /// and hiding it leaves the roster looking as it always has.</summary>
    public bool IsOffered => _offered;

    [RelayCommand]
    private void Clear() => Text = string.Empty;

    /// <summary>
    /// The box itself; watching the collection, not the filter, is what keeps this up to date -
    /// anywhere that adds someone (the contact probe and its team snapshot both land on this same
    /// collection) is covered without knowing the search exists. Dropping below again clears what
    /// was typed, so coming back is to an empty box rather than to a list left half-filtered.
    /// </summary>
    private void OnCountChanged()
    {
        var offered = _peers.Count > Threshold;
        // A change that stays on the same side of the threshold returns early. The view already
        // runs Filter on the rows that were added.
        if (offered == _offered)
            return;
        _offered = offered;
        OnPropertyChanged(nameof(IsOffered));
        // Clearing Text raises OnTextChanged, which refreshes the view. Refreshing again here
        // would be redundant.
        if (!offered && Text.Length > 0)
            Text = string.Empty; // which refreshes the view by itself
        else
            _visible.Refresh();
    }

    // Below the threshold, or with nothing typed: everyone. Otherwise by name, which is the name
    // that is shown (the chosen name, else the OS contact's, else the GUID) - the same place the
    // sort looks, so the two agree on what a row is called. A selected person always stays.
    private bool Shows(object item) =>
        item is PeerViewModel p
        && (!_offered || Text.Trim() is not { Length: > 0 } text || p.IsSelected
            || p.DisplayName.Contains(text, StringComparison.CurrentCultureIgnoreCase));

    /// <summary>
    /// Runs after every change to Text and re-checks every row. Shows trims the text and matches
    /// anywhere in the name, ignoring case. With 20 people, typing " ann " matches "Joanne", while
    /// people who are selected stay visible whatever was typed.
    /// </summary>
    partial void OnTextChanged(string value) => _visible.Refresh();
}
