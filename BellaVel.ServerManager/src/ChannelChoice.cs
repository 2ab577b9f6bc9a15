/*
 * One channel offered as a checkbox in the access policy list. Ticking or unticking it notifies the
 * checkbox binding and then calls back, so the window can re-read the states that depend on the
 * chosen channels.
 */
using System.ComponentModel;
using BellaVel.Core.Management;

namespace BellaVel.ServerManager;

public sealed class ChannelChoice(ChannelInfo channel, Action changed) : INotifyPropertyChanged
{
    private bool _isSelected;
    public event PropertyChangedEventHandler? PropertyChanged;
    public Guid Id => channel.Id;
    public string Name => channel.Name;

    /// <summary>
    /// Setting the value it already has changes nothing and calls nobody.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new(nameof(IsSelected)));
            changed();
        }
    }
}
