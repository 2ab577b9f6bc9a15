/*
 * Holds one roster row's state for binding. Apply copies a RosterEntry into observable properties,
 * and the constructor then adds channel badge data that later Apply calls never change. Derived
 * text and brushes have no backing field and are computed on every read. The partial change hooks
 * and RefreshHoverCard raise change notices for them so bindings re-read them. Row colours pick
 * among shared frozen brushes by the awaiting-delivery and selection flags. Selection, typing,
 * link state and link path are set by other code and left untouched by Apply.
 */
using System.Windows.Media;
using System.Windows.Media.Effects;
using CommunityToolkit.Mvvm.ComponentModel;
using BellaVel.Core.Localization;
using BellaVel.Core.Management;
using BellaVel.Core.Protocol;
using BellaVel.Core.Transport;

namespace BellaVel.Desktop.ViewModels;

/// <summary>An entry in the roster column. Mirrors one entry of the server's roster gram.</summary>
public sealed partial class PeerViewModel : ObservableObject
{
    [ObservableProperty] private string displayName = string.Empty;
    [ObservableProperty] private UserStatus status = UserStatus.Offline;
    [ObservableProperty] private ClientKind kind = ClientKind.Unknown;
    /// <summary>How the peer is currently reachable: via the server or a direct P2P link.</summary>
    [ObservableProperty] private LinkState linkState = LinkState.Connecting;
    /// <summary>The specific local link being used when a peer's current path is known.</summary>
    [ObservableProperty] private LinkPath? linkPath;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(RowBackground),
                                                 nameof(RowForeground),
                                                 nameof(RowMuted))]
    private bool isSelected;

    // ── Optimistic "Sending" highlight ───────────────────────────────────────
    // True from the moment Chat presents a message until the recipient *seems to
    // have* received it, confirmed by their online status or by a message, a knock,
    // or a typing-seen. Cleared by Chat; PeerListView paints a rich blue row on it.

    [ObservableProperty, NotifyPropertyChangedFor(nameof(RowBackground),
                                                 nameof(RowForeground),
                                                 nameof(RowMuted))]
    private bool isAwaitingDelivery;

    // Luminous highlight fills — durable rich colours in both themes. Pearl shell behind the
    // selected/sending states; the white rests over the aurora in their place.
    // Frozen so they can be shared statically across every peer's RowBackground getter.
    private static readonly Brush UnselectedFill = Frozen(255, 255, 255);
    private static readonly Brush UnselectedInk = Frozen(30, 33, 39);
    private static readonly Brush UnselectedMuted = Frozen(90, 98, 112);

    private static readonly Brush SelectedFill = Frozen(161, 252, 166);
    private static readonly Brush SelectedInk = Frozen(15, 31, 24);
    private static readonly Brush SelectedMuted = Frozen(29, 74, 54);

    private static readonly Brush SendingFill = Frozen(61, 111, 201);
    private static readonly Brush SendingInk = Frozen(255, 255, 255);
    private static readonly Brush SendingMuted = Frozen(198, 218, 247);

    /// <summary>
    /// Freeze makes the brush read-only, so WPF can share one instance across threads and bindings;
    /// setting its Color afterwards would throw.
    /// </summary>
    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>Row background follows the selected / sending / unselected priority.</summary>
    public Brush RowBackground => IsAwaitingDelivery ? SendingFill
                                  : IsSelected ? SelectedFill
                                  : UnselectedFill;

    /// <summary>Primary text on the highlighted row. Each state has its own contrast-tuned ink.</summary>
    public Brush RowForeground => IsAwaitingDelivery ? SendingInk
                                    : IsSelected ? SelectedInk
                                    : UnselectedInk;

    /// <summary>The muted status caption under the highlighted roster name.</summary>
    public Brush RowMuted => IsAwaitingDelivery ? SendingMuted
                                 : IsSelected ? SelectedMuted
                                 : UnselectedMuted;

    // Same shape as "Sending": true while this peer has something OUTGOING
    // showing a "typing…" bubble, cleared (in Chat) when that lapses. Drives
    // the blinking sky-blue glow behind their roster name.
    [ObservableProperty] private bool isTyping;
    // Optimistic floor for peer-to-peer typing packets: if remote typing is
    // observed, Chat shows a transient bubble until this deadline.
    public DateTime TypingSeenUtc { get; set; }

    /// <summary>Plain-English client version advertised on LOGIN / roster.</summary>
    [ObservableProperty] private string clientVersion = string.Empty;

    /// <summary>Best known transport endpoint. P2P remote is preferred; otherwise this users' server endpoint.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AddressText))]
    private string remoteAddress = string.Empty;

    [ObservableProperty] private bool showConnectionDetails;

    /// <summary>The user's swatch colour (0x00RRGGBB).</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Brush))]
    private uint color;

    /// <summary>The shared updates channel(s) this user is on — read from the channel gram
    // at sign-in, so the whole roster is organised by channel with no extra packet.
    // Empty on a feed with no channels, and for users not yet seen in a channel gram.</summary>
    public string ChannelLabel { get; }

    /// <summary>Swatch colour for <see cref="ChannelLabel"/>, when the user is on a channel — a
    /// translucent wash of it, so the overlapping badges fuse into a single colour rather than
    /// stacking opaque edges into a dark seam. Null on a feed with no channels, where
    /// <see cref="ChannelLabel"/> is empty too.</summary>
    public Brush? ChannelBrush { get; }

    /// <summary>A soft, colour-matched outer bloom behind the badge — bright enough to read against
    /// the dark chrome, where a neutral shadow reads as a grey smudge. Null alongside
    /// <see cref="ChannelBrush"/>.</summary>
    public Effect? ChannelGlow { get; }

    /// <summary>When this user last changed status, as far as this client knows. Zero means
    // unknown — nothing yet observed, so the hover card shows no duration at all rather than
    // inventing one.</summary>
    public DateTimeOffset StatusChangedUtc { get; set; }

    /// <summary>
    /// Set only by Apply, so it follows whichever roster entry was applied last; it is a plain
    /// property and raises no change notice.
    /// </summary>
    public Guid ClientId { get; private set; }

    /// <summary>The swatch colour as a WPF brush (0x00RRGGBB).</summary>
    public Brush Brush => new SolidColorBrush(System.Windows.Media.Color.FromRgb(
        (byte)((Color >> 16) & 0xff), (byte)((Color >> 8) & 0xff), (byte)(Color & 0xff)));

    /// <summary>Glyph shown beside the name indicating how we reach them.</summary>
    public string LinkGlyph => LinkState switch
    {
        LinkState.Relayed => "☁",   // via the server
        LinkState.Direct => "⚡",  // peer-to-peer
        _ => "·",
    };

    /// <summary>
    /// Any status not listed, Offline included, falls through to the Offline caption; StatusBrush
    /// uses the same fallback for its grey dot.
    /// </summary>
    public string StatusText => Status switch
    {
        UserStatus.Available => UiText.L("Available"),
        UserStatus.Away => UiText.L("Away"),
        UserStatus.Busy => UiText.L("Busy"),
        UserStatus.OnPhone => UiText.L("On the phone"),
        _ => UiText.L("Offline"),
    };

    /// <summary>Green / amber / red presence dot.</summary>
    public Brush StatusBrush => Status switch
    {
        UserStatus.Available => new SolidColorBrush(System.Windows.Media.Color.FromRgb(76, 195, 138)),
        UserStatus.Away => new SolidColorBrush(System.Windows.Media.Color.FromRgb(224, 168, 62)),
        UserStatus.Busy => new SolidColorBrush(System.Windows.Media.Color.FromRgb(212, 93, 93)),
        UserStatus.OnPhone => new SolidColorBrush(System.Windows.Media.Color.FromRgb(138, 127, 212)),
        _ => new SolidColorBrush(System.Windows.Media.Color.FromRgb(106, 106, 106)),
    };

    /// <summary>
    /// Copies every roster field in one pass. Each observable setter raises its own notices and
    /// runs its change hook, so setting Status refreshes StatusText and StatusBrush here.
    /// StatusChangedUtc and ClientId raise nothing themselves, hence the closing RefreshHoverCard
    /// call. Link state, link path, selection, typing and the channel badge are not in the entry
    /// and keep their current values.
    /// </summary>
    public void Apply(RosterEntry entry)
    {
        ClientId = entry.ClientId;
        DisplayName = entry.DisplayName;
        Status = entry.Status;
        Kind = entry.Kind;
        Color = entry.Color;
        ClientVersion = entry.ClientVersion;
        RemoteAddress = entry.RemoteAddress;
        StatusChangedUtc = entry.StatusChangedUtc;
        RefreshHoverCard();
    }

    public PeerViewModel(RosterEntry entry, ChannelInfo[]? channels = null)
    {
        // Apply runs first so the row has its name and status before the channel fields are set.
        // Those fields are get-only and can be assigned only here, so a change of channel
        // membership needs a new instance.
        Apply(entry);
        // Every channel the user is on, joined — the server carries a user's whole channel
        // membership on each roster entry, atop the managed base channels, so this single
        // label is what organises the roster by channel.
        ChannelLabel = string.Join(", ", (channels ?? Array.Empty<ChannelInfo>()).Select(c => c.Name));
        // Badge and glow take the first channel's colour, falling back to cornflower blue.
        var hex = channels?.FirstOrDefault()?.Color ?? 0x64_95_edu;
        // Unpacks 0x00RRGGBB by shift and mask: 0x3366CC gives red 0x33, green 0x66, blue 0xCC,
        // and the top byte is ignored. The brush and glow are built even when channels is null or
        // empty, using the fallback colour, so neither is null after construction.
        ChannelBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(
            (byte)((hex >> 16) & 0xff), (byte)((hex >> 8) & 0xff), (byte)(hex & 0xff)));
        // The glow reuses the badge colour with zero depth, so the blur spreads evenly on every
        // side instead of falling to one side.
        ChannelGlow = new System.Windows.Media.Effects.DropShadowEffect
        {
            Color = ((SolidColorBrush)ChannelBrush).Color,
            BlurRadius = 6,
            ShadowDepth = 0,
            Opacity = 0.35,
        };
    }

    /// <summary>
    /// Wraps the already localized caption in single quotes; its notice comes only from
    /// OnStatusChanged and RefreshHoverCard.
    /// </summary>
    public string StatusQuoted => "'" + StatusText + "'";    // Uses UiText.L(StatusText), already localized

    /// <summary>How long this user has been in their current status as far as this client has
    // observed — the hover card's "for Xhr Ymin Zsec" clause. Empty rather than a fabricated
    // duration when nothing has been observed yet; no maximum or rounding.</summary>
    // HasStatusDuration lets the hover card hide the whole " for …" clause when there's nothing
    // honest to show.
    public string StatusDuration => StatusChangedUtc == default
        ? string.Empty
        : UiText.F($"for {Elapsed(DateTimeOffset.UtcNow - StatusChangedUtc)}");

    /// <summary>
    /// True whenever StatusChangedUtc is set, since the clause is then non-empty. It is recomputed
    /// on every read, but bindings see a change only when RefreshHoverCard raises its notice.
    /// </summary>
    public bool HasStatusDuration => StatusDuration.Length > 0;

    /// <summary>
    /// Names the largest unit present and lists every smaller unit, even when zero. Examples: 1 day
    /// 2h 3m 4s gives "1 day, 2hr 3min 4sec", 2 days exactly gives "2 days, 0hr 0min 0sec", 90
    /// seconds gives "1min 30sec", and 45 seconds gives "45sec".
    /// </summary>
    public static string Elapsed(TimeSpan span)
    {
        // A negative span, as when StatusChangedUtc lies ahead of this machine's clock, is clamped
        // so the result reads "0sec" rather than showing negative numbers.
        if (span < TimeSpan.Zero)
        {
            span = TimeSpan.Zero;
        }
        // Whole days come from truncating TotalDays, and Hours holds only the remainder within the
        // day, so 26 hours reads as "1 day, 2hr …".
        var days = (int)span.TotalDays;
        if (days > 0)
        {
            return UiText.F($"{days} {(days == 1 ? "day" : "days")}, {span.Hours}hr {span.Minutes}min {span.Seconds}sec");
        }
        if (span.Hours > 0)
        {
            return UiText.F($"{span.Hours}hr {span.Minutes}min {span.Seconds}sec");
        }
        if (span.Minutes > 0)
        {
            return UiText.F($"{span.Minutes}min {span.Seconds}sec");
        }
        return $"{span.Seconds}sec";
    }
    /// <summary>
    /// Falls back to the localized "Not known" while no address is known; the RemoteAddress setter
    /// raises this notice as well.
    /// </summary>
    public string AddressText => RemoteAddress.Length > 0 ? RemoteAddress
                                                          : UiText.L("Not known");

    public string KindText => Kind switch
    {
        ClientKind.Desktop => UiText.L("Desktop"),
        ClientKind.Mobile => UiText.L("Mobile"),
        _ => UiText.L("Unknown"),
    };

    public string VersionText => ClientVersion.Length > 0 ? ClientVersion : "unknown";
    // Combined for the hover card's "Desktop client · version 2.1.1" line.
    public string KindAndVersion => UiText.F($"{KindText}  ·  version {VersionText}");

    /// <summary>
    /// LinkState starts as Connecting, so a new row reads "Connecting" until other code sets the
    /// link state.
    /// </summary>
    public string ConnectionText => LinkState switch
    {
        LinkState.Direct => UiText.L("Direct, peer to peer"),
        LinkState.Relayed => UiText.L("Through the server"),
        LinkState.Connecting => UiText.L("Connecting"),
        _ => UiText.L("Not connected"),
    };

    public bool HasLinkPath => LinkPath is not null;

    public string LinkRouteText => LinkPath?.RouteDescription ?? string.Empty;

    /// <summary>
    /// Joins the local endpoint, an arrow, the remote endpoint and the protocol. It is empty when
    /// LinkPath is null, matching HasLinkPath being false.
    /// </summary>
    public string LinkPathText => LinkPath is null
        ? string.Empty
        : $"{LinkPath.Local} <-> {LinkPath.Remote} over {LinkPath.Protocol}";

    /// <summary>
    /// The hover card the roster row shows as its tooltip: name, status and for how long, the
    /// client, the address, and how the link runs. Lines with nothing to say are left out.
    /// </summary>
    public string ConnectionDetails => string.Join("\n", new[]
    {
        $"{DisplayName} {StatusQuoted} {StatusDuration}".TrimEnd(), KindAndVersion, AddressText, ConnectionText, LinkRouteText, LinkPathText,
    }.Where(line => line.Length > 0));

    /// <summary>
    /// Raises notices for every derived hover card value, including the ones that no setter covers.
    /// StatusDuration depends on the current time and goes stale between calls, so calling this
    /// again is what advances the shown duration.
    /// </summary>
    public void RefreshHoverCard()
    {
        OnPropertyChanged(nameof(StatusQuoted));
        OnPropertyChanged(nameof(StatusDuration));
        OnPropertyChanged(nameof(HasStatusDuration));
        OnPropertyChanged(nameof(AddressText));
        OnPropertyChanged(nameof(KindText));
        OnPropertyChanged(nameof(VersionText));
        OnPropertyChanged(nameof(KindAndVersion));
        OnPropertyChanged(nameof(ConnectionText));
        OnPropertyChanged(nameof(HasLinkPath));
        OnPropertyChanged(nameof(LinkRouteText));
        OnPropertyChanged(nameof(LinkPathText));
        OnPropertyChanged(nameof(ConnectionDetails));
    }

    /// <summary>
    /// Status feeds these three getters. StatusDuration is not raised here, so a new status shows
    /// its duration only once StatusChangedUtc is set and RefreshHoverCard runs, as Apply does.
    /// </summary>
    partial void OnStatusChanged(UserStatus value)
    {
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(StatusBrush));
        OnPropertyChanged(nameof(StatusQuoted));
    }

    /// <summary>
    /// Besides the glyph and connection caption, the path-based values are raised too, so bindings
    /// re-read them whenever the link state changes, even if LinkPath itself did not.
    /// </summary>
    partial void OnLinkStateChanged(LinkState value)
    {
        OnPropertyChanged(nameof(LinkGlyph));
        OnPropertyChanged(nameof(ConnectionText));
        OnPropertyChanged(nameof(HasLinkPath));
        OnPropertyChanged(nameof(LinkPathText));
        OnPropertyChanged(nameof(LinkRouteText));
    }

    /// <summary>
    /// A new or cleared path changes only these three values; LinkGlyph and ConnectionText depend
    /// solely on LinkState.
    /// </summary>
    partial void OnLinkPathChanged(LinkPath? value)
    {
        OnPropertyChanged(nameof(HasLinkPath));
        OnPropertyChanged(nameof(LinkPathText));
        OnPropertyChanged(nameof(LinkRouteText));
    }
}
