/*
 * Holds the state of the main chat window and turns the client's events into changes to the Peers,
 * Messages and Pending collections that the window binds to. The constructor subscribes every
 * client event, and each handler passes its work through OnUi so the collections change only on
 * the dispatcher thread. SendAsync reads Draft, the ticked peers and Pending, may turn GIF links
 * or overlong text into extra attachments, and clears only what it sent once SendChat succeeds.
 * Three dispatcher timers share state with the draft handler and the roster handlers: one ends
 * this user's typing announcement, one expires peers' typing flags, and one clears the selection.
 * The draft and today's history are kept through DraftKeeper and TranscriptHistory, and Close
 * saves the first and disposes the second.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BellaVel.Core.Protocol;
using BellaVel.Desktop.Services;
using BellaVel.Desktop.Settings;
using MessageBox = System.Windows.MessageBox;

namespace BellaVel.Desktop.ViewModels;

/// <summary>Everything the main window is showing or doing.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Source of every event handled below, and the target of typing, status and connect calls;
    /// sends go through the SendChat delegate.
    /// </summary>
    private readonly BellaVelClient _client;
    private readonly ClientSettings                _settings;
    private readonly System.Windows.Threading.Dispatcher   _dispatcher;
    /// <summary>
    /// Fires TypingIdle after the latest draft change, because OnDraftChanged stops and restarts it
    /// on each keystroke, and then ends this user's typing announcement.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _typingTimer;
    /// <summary>
    /// Ticks every five seconds, but only between a peer's typing start, which starts it in
    /// OnTypingChanged, and the sweep that finds nobody left typing, which stops it.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _typingSweep;
    /// <summary>
    /// Interval comes from the settings in minutes; RestartSelectionTimer starts it only when that
    /// setting is above zero and someone is ticked.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _selectionTimer;
    private readonly DraftKeeper                   _draft;
    /// <summary>
    /// True only while the constructor assigns the restored draft, so OnDraftChanged still records
    /// it but announces no typing for text nobody just typed.
    /// </summary>
    private bool                                   _restoringDraft;
    /// <summary>
    /// Set by the first start announcement and cleared by StopAnnouncingTyping, so a stop is only
    /// ever sent after a start.
    /// </summary>
    private bool                                   _announcedTyping;
    /// <summary>
    /// Time of the latest start announcement, compared with TypingRefresh to throttle repeats while
    /// typing continues.
    /// </summary>
    private DateTime                               _lastTypingAnnounce;
    /// <summary>
    /// The recipients the latest start announcement went to, so the matching stop reaches the same
    /// peers even if the selection changed since.
    /// </summary>
    private List<Guid>                             _typingAudience = [];
    /// <summary>
    /// Text of a send that ended with ChatSendInterruptedException, or of a restored draft;
    /// SendAsync compares the next attempt's text with it before sending again.
    /// </summary>
    private string?                                _interruptedDraft;
    /// <summary>
    /// Snapshot of Pending taken at the same moment as the text above, compared in order with the
    /// next attempt's attachments.
    /// </summary>
    private PendingAttachmentViewModel[]           _interruptedAttachments = [];
    /// <summary>
    /// Peers whose delivery of the interrupted message is unknown; emptied after any successful
    /// send, or when a new interruption involves a different draft.
    /// </summary>
    private readonly HashSet<Guid>                 _uncertainRecipients = [];

    /// <summary>
    /// Counted in string Length, so a 9,000-character message is over the limit and SendAsync
    /// offers to send it as a text file.
    /// </summary>
    private const int MaxMessageText = Limits.MaxChatTextLength;

    /// <summary>
    /// No draft change for three seconds ends this user's own typing announcement.
    /// </summary>
    private static readonly TimeSpan TypingIdle    = TimeSpan.FromSeconds(3);
    /// <summary>
    /// A peer's typing flag older than this is cleared by the five-second sweep, so a flag seen at
    /// t=0 survives the tick at about 7.9s and goes at about 12.9s, up to roughly 13 seconds in
    /// all.
    /// </summary>
    private static readonly TimeSpan TypingLease   = TimeSpan.FromSeconds(8);
    /// <summary>
    /// While typing continues, the start announcement is sent again at most once every two seconds.
    /// </summary>
    private static readonly TimeSpan TypingRefresh = TimeSpan.FromSeconds(2);

    // Small fields read on every paint, built once and frozen. Built per call
    // instead, each read would allocate a brush of its own.
    private static readonly System.Windows.Media.Brush TranscriptNormal      = FrozenBrush(0xFF, 0xFF, 0xFF);
    /// <summary>
    /// Shown when MyStatus is anything but Available.
    /// </summary>
    private static readonly System.Windows.Media.Brush TranscriptUnavailable = FrozenBrush(0xB4, 0xB5, 0xB7);

    /// <summary>
    /// Freezing makes the brush immutable, so one shared static instance can be handed to every
    /// binding and read from any thread.
    /// </summary>
    private static System.Windows.Media.Brush FrozenBrush(byte r, byte g, byte b)
    {
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
    // Attachments that finished arriving before the message carrying them, kept until
    // the matching MessageViewModel shows up.
    private readonly Dictionary<Guid, string> _arrivedEarly = [];

    // Display names, kept here rather than reached for through
    // _client.Roster every time a message arrives.
    private readonly Dictionary<Guid, string> _knownNames = [];

    private readonly TranscriptHistory _history;

    /// <summary>
    /// Wires the client to this model, restores a saved draft, and creates the timers; it does not
    /// connect, which StartAsync does.
    /// </summary>
    public MainViewModel(
        BellaVelClient client,
        ClientSettings                settings,
        System.Windows.Threading.Dispatcher dispatcher)
    {
        _client     = client;
        _settings   = settings;
        _dispatcher = dispatcher;
        PeerSearch  = new(Peers);
        // SendAsync checks readiness and sends only through these two settable delegates, so
        // replacing either changes what a send checks and calls without touching the client.
        MessageConnectionReady = () => _client.IsConnected;
        SendChat = (text, recipients, attachments) => _client.SendChatAsync(text, recipients, attachments);
        // The one draft is kept in the settings folder and restored just below.
        _draft      = new DraftKeeper(_settings.SettingsFolder);

        // Remembered from before the last time this was closed, if it was closed
        // while this identity had something typed, and nothing went out since.
        if (_draft.Restore() is { Length: > 0 } restored)
        {
            // Assigning Draft calls OnDraftChanged, which records the text with DraftKeeper and
            // then returns early because of this flag.
            _restoringDraft          = true;
            Draft                    = restored;
            _restoringDraft          = false;
            // Treated like the text of an interrupted send; the attachment snapshot comes from
            // Pending, which is still empty here, and _uncertainRecipients starts empty, so no
            // retry question follows from this alone.
            _interruptedDraft        = restored;
            _interruptedAttachments  = [.. Pending];
        }

        // History is kept in the settings folder's history file and is read later by LoadHistory.
        _history    = new TranscriptHistory(_settings.HistoryPath);
        _typingTimer = new System.Windows.Threading.DispatcherTimer { Interval = TypingIdle };
        _typingTimer.Tick += (_, _) => StopAnnouncingTyping();
        // Running with nothing announced, its first tick finds _announcedTyping false, stops the
        // timer and sends nothing.
        _typingTimer.Start();

        // Not started here; OnTypingChanged starts it when a peer begins typing.
        _typingSweep = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _typingSweep.Tick += (_, _) => ExpireStaleTyping();

        // Math.Max keeps a negative setting from producing a negative interval, which
        // DispatcherTimer rejects; a zero interval is never started.
        _selectionTimer = new System.Windows.Threading.DispatcherTimer
            { Interval = TimeSpan.FromMinutes(Math.Max(0, _settings.SelectionTimeoutMinutes)) };
        _selectionTimer.Tick += (_, _) => ForgetSelection();

        // These events can be raised off the UI thread, and every handler passes its work to OnUi
        // before touching a collection or a bound property.
        client.ConnectionStatusChanged += OnConnectionStatusChanged;
        client.TypingChanged          += OnTypingChanged;
        client.LinkStateChanged       += OnLinkStateChanged;
        client.AwaitingDelivery       += OnMessageConfirmationWaitStarted;
        client.Delivered              += OnMessageConfirmationWaitEnded;
        client.DeliveryUnconfirmed    += OnMessageConfirmationsMissing;
        client.Roster.Changed         += OnRosterChanged;
        client.ChatReceived       += OnChatReceived;
        client.TransferProgress   += OnTransferProgress;
        client.FileReceived       += OnFileReceived;
        client.TransferFailed     += OnTransferFailed;
    }

    /// <summary>
    /// Both are read from the client on every access.
    /// </summary>
    public bool ConnectionIsConnected => _client.IsConnected;
    public bool ConnectionIsWorking   => _client.IsConnectingOrRetrying;

    internal Func<bool> MessageConnectionReady { get; set; }

    internal Func<string, IReadOnlyList<Guid>, IReadOnlyList<OutgoingAttachment>, Task<BellaVel.Core.Messages.AttachmentRef[]>> SendChat { get; set; }

    /// <summary>
    /// Called on the not-ready and every failure path of SendAsync without a null check, so it has
    /// to be assigned before the first send.
    /// </summary>
    internal Action<string, string> SendNotice { get; set; } = null!;
    /// <summary>
    /// The default answer is No, so Enter or an accidental click does not resend; only Yes returns
    /// true.
    /// </summary>
    internal Func<string, bool> ConfirmRetry { get; set; } = static message => MessageBox.Show(
            message,
            BellaVel.Core.Localization.UiText.L("Retry this message?"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No)
        == MessageBoxResult.Yes;

    public ObservableCollection<PeerViewModel>                Peers        { get; } = [];
    public PeerSearchViewModel                                PeerSearch   { get; }
    public ObservableCollection<MessageViewModel>             Messages     { get; } = [];
    public ObservableCollection<PendingAttachmentViewModel>   Pending      { get; } = [];
    /// <summary>
    /// The fixed order the status choices are offered in.
    /// </summary>
    public IReadOnlyList<UserStatus>                          Statuses     { get; } =
        [UserStatus.Available, UserStatus.Busy, UserStatus.Away, UserStatus.Offline];

    public string MyName => _settings.DisplayName;

    /// <summary>The font and size messages are shown in, read from the settings each time,
    /// so a change reaches the composer and the transcript both.</summary>
    public System.Windows.Media.FontFamily MessageFont => new(_settings.FontFamily);
    /// <summary>
    /// Read from the settings on every access; RefreshAppearance raises the change for it.
    /// </summary>
    public double MessageFontSize => _settings.FontSize;

    /// <summary>Raises the two properties above after the settings behind them have changed.</summary>
    public void RefreshAppearance()
    {
        OnPropertyChanged(nameof(MessageFont));
        OnPropertyChanged(nameof(MessageFontSize));
        // Updates this user's own entry in the name cache, so audience lines built later use a
        // changed display name.
        _knownNames[_settings.ClientId] = _settings.DisplayName;
        // Pushes the current setting to every existing peer row; rows added later read it from the
        // settings when they are built.
        foreach (PeerViewModel peer in Peers)
            peer.ShowConnectionDetails = _settings.ShowConnectionDetails;
    }

    /// <summary>
    /// The generated setter calls OnDraftChanged only when the new value differs from the old one.
    /// </summary>
    [ObservableProperty] private string draft = string.Empty;
    partial void OnDraftChanged(string value)
    {
        // Runs before the restoring check, so every value, the restored one included, reaches the
        // DraftKeeper; writing to disk happens only in Save.
        _draft.Remember(value);
        if (_restoringDraft)
            return;
        // Whitespace counts as empty, so deleting everything, or typing only spaces, ends the
        // announcement at once rather than after the idle delay.
        if (string.IsNullOrWhiteSpace(value))
        {
            StopAnnouncingTyping();
            return;
        }

        // Stop followed by Start resets the countdown, so the idle stop fires three seconds after
        // the last keystroke rather than after the first.
        _typingTimer.Stop();
        _typingTimer.Start();

        // Re-announced rather than announced once per session, or a message written
        // gradually over a minute, with long pauses, would read as having stopped.
        // Time alone is not enough either: a burst of typing says the same and then
        // nothing, so a peer the first announcement never reached (a failed send,
        // the selection changing after the first keystroke) would never hear another
        // and would not see the indicator at all.
        if (_announcedTyping && DateTime.UtcNow - _lastTypingAnnounce < TypingRefresh)
            return;

        // Example: keystrokes at 0s, 1s and 2.5s send a start at 0s, skip 1s, and send again at
        // 2.5s; the stop goes out at 5.5s to the audience captured at 2.5s.
        _announcedTyping      = true;
        _lastTypingAnnounce   = DateTime.UtcNow;
        _typingAudience       = SelectedIds();
        _client.SendTypingAsync(true, _typingAudience);
    }

    [ObservableProperty] private string connectionStatus = "Not connected";

    /// <summary>
    /// The generated setter also raises TranscriptBackground, so the background follows each status
    /// change.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TranscriptBackground))]
    private UserStatus myStatus = UserStatus.Available;

    private void OnConnectionStatusChanged(object? sender, string status)
        => OnUi(() => ConnectionStatus = status);

    /// <summary>
    /// Marks each listed peer as waiting for a delivery confirmation; ids with no row in Peers are
    /// skipped.
    /// </summary>
    private void OnMessageConfirmationWaitStarted(object? sender, IReadOnlyList<Guid> peers)
        => OnUi(() =>
        {
            foreach (Guid peerId in peers)
            {
                PeerViewModel? peer = Find(peerId);
                if (peer is not null)
                    peer.IsAwaitingDelivery = true;
            }
        });

    /// <summary>
    /// Clears the waiting mark for a single peer that confirmed; an unknown id changes nothing.
    /// </summary>
    private void OnMessageConfirmationWaitEnded(object? sender, Guid peerId)
        => OnUi(() =>
        {
            PeerViewModel? peer = Find(peerId);
            if (peer is not null)
                peer.IsAwaitingDelivery = false;
        });

    /// <summary>
    /// Clears the waiting mark for every listed peer that has a row and names those peers in one
    /// system line; when none of the ids has a row, no line is added.
    /// </summary>
    private void OnMessageConfirmationsMissing(object? sender, IReadOnlyList<Guid> peers)
        => OnUi(() =>
        {
            List<string> names = [];
            foreach (Guid peerId in peers)
            {
                PeerViewModel? peer = Find(peerId);
                if (peer is null)
                    continue;
                peer.IsAwaitingDelivery = false;
                names.Add(peer.DisplayName);
            }
            if (names.Count is 0)
                return;
            // DeliveryWait is shown in whole seconds, and the names are joined by NameList.Join.
            Messages.Add(MessageViewModel.System(
                BellaVel.Core.Localization.UiText.F($"{BellaVel.Core.Text.NameList.Join(names)} did not confirm your message within {BellaVelClient.DeliveryWait.TotalSeconds:0} seconds. ")
                + BellaVel.Core.Localization.UiText.L("Switching networks can cause this, like connecting or disconnecting a VPN.")));
        });

    public System.Windows.Media.Brush? TranscriptBackground => MyStatus is UserStatus.Available
        ? TranscriptNormal : TranscriptUnavailable;

    /// <summary>Who this would go to, so choosing recipients is not a guessing game.</summary>
    [ObservableProperty] private string? audienceHint;

    [ObservableProperty] private string? typingNotice;
    /// <summary>
    /// Clears typing flags older than the lease and stops the sweep once nobody is still shown
    /// typing. Example: at 12:00:10 the cutoff is 12:00:02, so a flag last seen at 12:00:01 is
    /// cleared and one seen at 12:00:05 stays.
    /// </summary>
    private void ExpireStaleTyping()
    {
        DateTime cutoff = DateTime.UtcNow - TypingLease;

        // The sweep keeps running only while someone is still shown typing.
        bool anyShowing = false;
        foreach (PeerViewModel peer in Peers)
        {
            if (!peer.IsTyping)
                continue;
            // The comparison is inclusive, so a flag exactly one lease old is cleared.
            if (peer.TypingSeenUtc <= cutoff)
                peer.IsTyping = false;
            else
                anyShowing = true;
        }

        if (!anyShowing)
            _typingSweep.Stop();

        // Rebuilt on every tick, even when nothing was cleared.
        UpdateTypingNotice();
    }

    [ObservableProperty] private int unreadCount;
    /// <summary>
    /// Raised after an incoming message has been added, matched with early files and stored in
    /// history.
    /// </summary>
    public event EventHandler<MessageViewModel>? IncomingMessage;
    /// <summary>
    /// Raised only for a single added peer, not when a reconnect replaces the whole roster.
    /// </summary>
    public event EventHandler? PeerConnected;

    /// <summary>Back to nothing waiting.</summary>
    public void MarkRead() => UnreadCount = 0;

    /// <summary>From the user's own setting, so it can be changed from the settings window without
    /// restarting this one.</summary>
    public bool SendOnEnter => _settings.SendOnEnter;

    /// <summary>
    /// Appends today's stored lines, asking for the number given by HistoryToLoad, and then a count
    /// line; it touches Messages directly without OnUi, so it is meant for the UI thread.
    /// </summary>
    public void LoadHistory()
    {
        try
        {
            foreach (var line in _history.LoadToday(_settings.HistoryToLoad))
                Messages.Add(line);

            if (Messages.Count == 0)
                return;
            // Counted before the note itself is added: five loaded lines give "5 earlier messages
            // above".
            int n = Messages.Count;
            // A count, not just "some earlier messages", because an hour of
            // chat earlier today could be anywhere from a handful to a screenful.
            Messages.Add(MessageViewModel.System(
                n == 1
                    ? BellaVel.Core.Localization.UiText.L("1 earlier message above")
                    : BellaVel.Core.Localization.UiText.F($"{n} earlier messages above")));
        }
        catch (Exception ex)
        {
            // A failure partway keeps whatever lines were already added, followed by this error
            // line.
            Messages.Add(MessageViewModel.System(
                BellaVel.Core.Localization.UiText.F($"Could not load earlier messages: {ex.Message}")));
        }
    }

    /// <summary>
    /// The live collection is passed, so system lines and the history count note are exported too.
    /// </summary>
    public void SaveTranscript(string path)
        => BellaVel.Desktop.Services.TranscriptExporter.Save(path, Messages);

    /// <summary>
    /// Nothing escapes this method: each failure is reported through the status text and a
    /// transcript line.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // A cancellation is swallowed only when this call's own token was cancelled; any other
            // OperationCanceledException reaches the general catch and is reported.
            await _client.ConnectAsync(cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Deliberate shutdown, not a failure to report.
        }
        // A changed certificate and a rejected handshake each get their own status.
        // Anything else genuinely failed and has to be shown too, because nothing
        // else awaits this call.
        catch (BellaVel.Transport.Security.CertificatePinMismatchException ex)
        {
            // Runs through OnUi because the await may have resumed on another thread.
            OnUi(() =>
            {
                ConnectionStatus = BellaVel.Core.Localization.UiText.L("Certificate changed");
                Messages.Add(MessageViewModel.System(ex.Message));
                // The App decides how this is reported beyond the transcript.
                App.ReportPinMismatch(ex);
            });
        }
        catch (BellaVel.Transport.Server.HandshakeRejectedException ex)
        {
            OnUi(() =>
            {
                ConnectionStatus = BellaVel.Core.Localization.UiText.L("Rejected by server");
                Messages.Add(MessageViewModel.System(ex.Message));
            });
        }
        catch (Exception ex)
        {
            OnUi(() =>
            {
                ConnectionStatus = BellaVel.Core.Localization.UiText.L("Not connected");
                Messages.Add(MessageViewModel.System(ex.Message));
            });
        }
    }

    /// <summary>
    /// Generates SendCommand, whose IsRunning is read by ForgetSelection while a send is underway.
    /// </summary>
    [RelayCommand]
    private async Task SendAsync()
    {
        // The text and attachments are captured before any await; the user can keep typing or
        // attaching while GIF links download or the send runs, and the later steps compare with
        // this snapshot.
        var text = Draft;
        string originalText = text;
        var pending = Pending.ToList();
        // An attachment with blank text still goes out; only a message with neither is ignored.
        if (string.IsNullOrWhiteSpace(text) && Pending.Count == 0)
            return;
        // A message refused here keeps Draft and Pending untouched.
        if (!MessageConnectionReady())
        {
            SendNotice(BellaVel.Core.Localization.UiText.L("Waiting for server connection"), BellaVel.Core.Localization.UiText.L("Your message and attachments are kept. Wait for the server connection, then try sending again."));
            return;
        }

        // Ticked peers in list order, read once; changing the ticks after this point does not
        // change who this send goes to.
        var recipients = SelectedIds();
        if (recipients.Count == 0)
        {
            // Deliberately not a dialog: this is something someone who has never
            // used the program before will hit on their very first click, and a
            // modal box for it is exactly the kind of friction the rest of this
            // program's design was built to avoid.
            BellaVel.Desktop.Views.DesktopAlert.Show(
                BellaVel.Core.Localization.UiText.L("No recipients chosen"),
                Peers.Count == 0
                    ? BellaVel.Core.Localization.UiText.L("Nobody else is online, so there is nobody to send this to.")
                    : BellaVel.Core.Localization.UiText.L("Tick the people on the left who should receive this, then send it again."));
            // Returns without touching the draft or the attachments.
            return;
        }

        // Recipients spread over several channels are confirmed first, since the
        // message and its attachments would then cross between those channels.
        if (_client.SelectionSpansChannels(recipients) && MessageBox.Show(
                BellaVel.Core.Localization.UiText.L("These recipients do not all share one channel. Send this message and its attachments across the selected channels?"),
                BellaVel.Core.Localization.UiText.L("Send across channels?"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No)
            != MessageBoxResult.Yes)
            return;

        // A retry may resend to a peer that already has the message, so the user
        // is asked first. It only ever asks for the same draft and attachments
        // that produced the indeterminate result, and only when one of the
        // recipients whose outcome is uncertain is chosen again.
        if (_interruptedDraft == originalText &&
            pending.SequenceEqual(_interruptedAttachments) &&
            recipients.Any(_uncertainRecipients.Contains) &&
            !ConfirmRetry(BellaVel.Core.Localization.UiText.L("Some selected recipients may already have received this message. Send to them again?")))
            return;

        // GIF links are recognized first and downloaded as attachments; once a
        // link has become an attachment, the transmitted text no longer contains it.
        var downloadedGifs = await GifLinkFetcher.FetchAllAsync(text, CancellationToken.None);
        // Downloaded GIFs join only the local pending list, never Pending, so they are not part of
        // the attachment snapshot used for retry checks.
        if (downloadedGifs.Count > 0)
        {
            foreach (var gif in downloadedGifs)
                pending.Add(PendingAttachmentViewModel.FromDownloadedGif(gif));
            text = GifLinkFetcher.TextWithout(text, downloadedGifs.Select(static g => g.Url));
        }

        // The limit is only the text itself, so a long message is offered as a
        // file rather than refused outright.
        if (text.Length > MaxMessageText)
        {
            // The length is checked after GIF links are removed, so removing a long link can bring
            // a message under the limit; answering No leaves the draft as it was.
            if (MessageBox.Show(
                    BellaVel.Core.Localization.UiText.F($"This message has {text.Length:N0} characters; the limit is {MaxMessageText:N0}.\n\nSend it as a text file instead?"),
                    BellaVel.Core.Localization.UiText.L("Too long for one message"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // Sent as an attachment, which travels as a file transfer rather than
            // inside the message itself.
            pending.Add(PendingAttachmentViewModel.FromText(text));
            // The length inside this text is still the original one, because it is read before the
            // assignment: 9,000 characters become "(9,000 characters, sent as a file)", formatted
            // by the current culture.
            text = BellaVel.Core.Localization.UiText.F($"({text.Length:N0} characters, sent as a file)");
        }

        // The sources are kept too, because once Draft and Pending are cleared
        // below there is nothing left to build a transcript copy from.
        var outgoing = pending.Select(p => p.ToOutgoing()).ToList();

        // Ends this user's typing announcement before the message leaves.
        StopAnnouncingTyping();
        try
        {
            // The returned attachment references become the attachments of the transcript copy.
            var submitted = await SendChat(text, recipients, outgoing);
            // Cleared only if unchanged since the send began, so anything typed while the send ran
            // is kept.
            if (Draft == originalText)
                Draft = string.Empty;
            // Removes only the attachments that were sent; ones added while the send ran stay
            // pending.
            foreach (var sent in pending)
                Pending.Remove(sent);
            // A successful send ends any retry question about an earlier interrupted one.
            _uncertainRecipients.Clear();
            _interruptedDraft = null;
            _interruptedAttachments = [];
            // Holds the transmitted text, trimmed, after any GIF links were removed or replaced by
            // the file note, and stamped with the time the send finished.
            var transcriptCopy = new MessageViewModel(
                MessageKind.Outgoing,
                _settings.DisplayName,
                _settings.Color,
                text.Trim(),
                DateTimeOffset.UtcNow,
                OutgoingAudience(recipients),
                submitted,
                senderId: _settings.ClientId,
                senderColor: _settings.Color,
                fontFamily: _settings.FontFamily,
                fontSize: _settings.FontSize);
            Messages.Add(transcriptCopy);
            // Runs before the history write, so anything the history reads from the attachments
            // already includes the local paths.
            KeepOurOwnCopies(transcriptCopy, outgoing);
            _history.Remember(transcriptCopy);
            // Not paused between messages: someone writing several in a row is
            // still choosing who those are for.
            RestartSelectionTimer(anySelected: true);
        }
        catch (Exception ex)
        {
            if (ex is BellaVel.Transport.Peers.ChatSendInterruptedException interrupted)
            {
                // Keeps the uncertain set only when the same draft and the same current
                // attachments were interrupted before; otherwise it starts fresh.
                if (_interruptedDraft != originalText || !_interruptedAttachments.SequenceEqual(Pending))
                    _uncertainRecipients.Clear();
                // Example: sending "hi" to A and B is interrupted with A submitted and B
                // uncertain, giving {A, B}; sending "hi" again to B then asks first, while sending
                // "hi" to C alone, or sending "hi!" to anyone, does not.
                _interruptedDraft = originalText;
                _interruptedAttachments = [.. Pending];
                // Recipients the message was already submitted to count as uncertain too, since
                // they may have it.
                _uncertainRecipients.UnionWith(interrupted.Submitted.Keys);
                _uncertainRecipients.Add(interrupted.UncertainRecipient);
                SendNotice(BellaVel.Core.Localization.UiText.L("Sending interrupted"), BellaVel.Core.Localization.UiText.L("Some recipients may already have received this message. Your text and attachments are kept. Review the recipients before trying again."));
            }
            else if (ex is BellaVel.Transport.Server.ServerUnavailableException || !MessageConnectionReady())
            {
                // A server-unavailable error, or a connection that is down after the failure, gets
                // the waiting notice rather than the generic one.
                SendNotice(BellaVel.Core.Localization.UiText.L("Waiting for server connection"), BellaVel.Core.Localization.UiText.L("Your message and attachments are kept. Wait for the server connection, then try sending again."));
            }
            else
            {
                SendNotice(BellaVel.Core.Localization.UiText.L("Message not sent"), BellaVel.Core.Localization.UiText.L("Your message and attachments are kept. Resolve the problem, then try sending again."));
            }
            // Every failure also leaves a transcript line, and no path in this catch clears Draft
            // or Pending.
            Messages.Add(MessageViewModel.System(
                BellaVel.Core.Localization.UiText.F($"Could not send: {ex.Message}")));
            // Not always "the connection itself dropped", so the connection's
            // actual state is read rather than implied.
            ConnectionStatus = _client.IsConnected ? BellaVel.Core.Localization.UiText.L("Connected") : BellaVel.Core.Localization.UiText.L("Not connected");
        }
    }

    /// <summary>
    /// Points each attachment on a sent message at a copy on this machine: the
    /// file it came from, or, for attachments made in memory, a copy saved to
    /// the sent folder.
    /// </summary>
    private void KeepOurOwnCopies(MessageViewModel sent, List<OutgoingAttachment> sources)
    {
        // Matched by file name on a copy of the list, so each source is used once: two attachments
        // both named a.png take the two sources named a.png in order, and an attachment with no
        // remaining match is skipped.
        var remaining = sources.ToList();
        foreach (var attachment in sent.Attachments)
        {
            var source = remaining.FirstOrDefault(s => s.FileName == attachment.FileName);
            if (source is null)
                continue;
            remaining.Remove(source);
            // A file the attachment came from is used as it stands; only attachments built in
            // memory are written to disk, and a null result leaves the attachment without a local
            // copy.
            string? path = source.SourcePath ?? SaveSentBytes(source);
            if (path is not null)
                attachment.KeepLocalCopy(path);
        }
    }

    /// <summary>
    /// Returns null when there are no bytes to write or when writing fails with an IOException or
    /// for want of access rights; other exception types are not caught here.
    /// </summary>
    private string? SaveSentBytes(OutgoingAttachment source)
    {
        if (source.SourceBytes is null)
            return null;
        try
        {
            Directory.CreateDirectory(_settings.SentDirectory);
            string path = Path.Combine(_settings.SentDirectory, source.FileName);
            // A file of the same name already in the sent folder belongs to an earlier message and
            // is kept; this copy takes a numbered name, "giphy (2).gif" beside "giphy.gif".
            for (var i = 2; File.Exists(path); i++)
                path = Path.Combine(_settings.SentDirectory, $"{Path.GetFileNameWithoutExtension(source.FileName)} ({i}){Path.GetExtension(source.FileName)}");
            File.WriteAllBytes(path, source.SourceBytes);
            return path;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the file on a worker thread; the code after the await adds the result or a failure
    /// line.
    /// </summary>
    public async Task AttachEmojiAsync(string path)
    {
        var attachment = await Task.Run(() => PendingAttachmentViewModel.FromFile(path));
        // A null result means FromFile could not make an attachment from this path.
        if (attachment is null)
        {
            Messages.Add(MessageViewModel.System(
                BellaVel.Core.Localization.UiText.F($"Could not attach {Path.GetFileName(path)}")));
            return;
        }
        Pending.Add(attachment);
    }

    /// <summary>
    /// Attaches an image pasted from the clipboard (for example a screenshot).
    /// </summary>
    public void AttachPastedImage(byte[] png)
        => StageOffThread(() => [PendingAttachmentViewModel.FromPastedImage(png)]);

    public void AttachFiles(IEnumerable<string> paths)
    {
        // The paths are enumerated here on the calling thread, not later inside the worker.
        var wanted = paths.ToList();
        // Files that FromFile cannot turn into attachments come back as null and are dropped
        // without a message.
        StageOffThread(() => wanted
            .Select(PendingAttachmentViewModel.FromFile)
            .OfType<PendingAttachmentViewModel>()
            .ToList());
    }

    /// <summary>The slow part off the UI thread first, then the list changes on
    /// the UI thread on their own.</summary>
    private void StageOffThread(Func<List<PendingAttachmentViewModel>> prepare)
    {
        // Not awaited, so the caller returns at once and the attachments appear once the worker
        // finishes.
        Task.Run(() =>
        {
            List<PendingAttachmentViewModel> staged;
            try { staged = prepare(); }
            catch (Exception ex)
            {
                // Any exception drops the whole batch, so one unreadable file in AttachFiles means
                // none of that batch is attached.
                OnUi(() => Messages.Add(MessageViewModel.System(
                    BellaVel.Core.Localization.UiText.F($"Could not attach that: {ex.Message}"))));
                return;
            }
            // Every staged attachment is added in one UI action.
            OnUi(() => { foreach (var s in staged) Pending.Add(s); });
        });
    }

    /// <summary>
    /// Only removes it from the pending list before sending; nothing about an already sent message
    /// changes.
    /// </summary>
    [RelayCommand]
    private void RemoveAttachment(PendingAttachmentViewModel attachment) => Pending.Remove(attachment);

    /// <summary>
    /// Takes one attachment off a message in the transcript, and off the
    /// saved history of that message.
    /// </summary>
    [RelayCommand]
    private void RemoveFromTranscript(AttachmentViewModel? attachment)
    {
        if (attachment is null)
            return;
        // The first message holding this exact attachment object owns it.
        MessageViewModel? owner = Messages.FirstOrDefault(m => m.Attachments.Contains(attachment));
        if (owner is null)
            return;

        owner.Attachments.Remove(attachment);
        // Which message to keep or delete is judged after the removal, so a message with text
        // keeps its bubble and only has its history entry updated.
        if (owner.Attachments.Count == 0 && !owner.HasText)
        {
            // An attachment-only message with its attachment gone is an empty
            // box, not a message anymore: leaving the shell behind would keep
            // offering Delete for a transfer that no longer exists.
            Messages.Remove(owner);
            _history.Forget(owner.MessageId);
            return;
        }
        _history.UpdateAttachments(owner);
    }

    /// <summary>
    /// MyStatus, and with it the transcript background, changes before the server call and stays as
    /// chosen if that call fails.
    /// </summary>
    [RelayCommand]
    private async Task SetStatusAsync(UserStatus status)
    {
        MyStatus = status;
        try
        {
            await _client.SetStatusAsync(status);
        }
        catch (Exception ex)
        {
            Messages.Add(MessageViewModel.System(
                BellaVel.Core.Localization.UiText.F($"Could not update status: {ex.Message}")));
        }
    }

    /// <summary>
    /// A failure to clear the disk leaves the screen as it was, so the transcript and the saved
    /// history keep matching.
    /// </summary>
    [RelayCommand]
    private void ClearTranscript()
    {
        // Deleted from disk as well, not just off the screen: otherwise the next
        // launch would read these same lines straight back in.
        try
        {
            _history.Clear();
        }
        catch (Exception ex)
        {
            Messages.Add(MessageViewModel.System(
                BellaVel.Core.Localization.UiText.F($"Could not clear saved history: {ex.Message}")));
            return;
        }

        Messages.Clear();
        // Early-arrived file paths are dropped too, since the messages they were waiting for are
        // gone.
        _arrivedEarly.Clear();
        UnreadCount = 0;
    }

    [RelayCommand]
    private void ClearSelection()
    {
        // Clears every tick, and RefreshAudience then sees nobody chosen and stops the selection
        // timer.
        foreach (var peer in Peers)
            peer.IsSelected = false;
        RefreshAudience();
    }

    private void ForgetSelection()
    {
        // Stopped first, so each idle stretch clears the selection at most once.
        _selectionTimer.Stop();
        // Only with someone still chosen, or the same note would appear again
        // after every idle stretch with nothing typed.
        if (!_client.IsConnected || SendCommand.IsRunning ||
            Peers.All(p => !p.IsSelected))
            return;
        // Skipped while disconnected or while a send is running, and when nobody is ticked.
        ClearSelection();
        // A note rather than a quiet change, because an empty selection means
        // the next message goes to nobody, and not every user has read this far.
        Messages.Add(MessageViewModel.System(
            BellaVel.Core.Localization.UiText.F($"Recipients cleared after {_settings.SelectionTimeoutMinutes} minutes without a message. ") +
            BellaVel.Core.Localization.UiText.L("Choose again before sending.")));
    }

    /// <summary>
    /// Restarted on every click rather than once after the first: choosing
    /// recipients a moment ago is not the same as being about to send to them.
    /// And only at all while someone is still selected, because the timeout
    /// exists to undo something forgotten, and there is nothing chosen to be
    /// forgotten here.
    /// </summary>
    private void RestartSelectionTimer(bool anySelected)
    {
        // Stopped and then started again, so the full timeout counts from this call.
        _selectionTimer.Stop();
        if (anySelected && _settings.SelectionTimeoutMinutes > 0)
            _selectionTimer.Start();
    }

    /// <summary>
    /// Rebuilds the hint from the ticked peers in list order and restarts or stops the selection
    /// timer to match.
    /// </summary>
    public void RefreshAudience()
    {
        var names = Peers.Where(p => p.IsSelected).Select(p => p.DisplayName).ToList();
        AudienceHint = names.Count switch
        {
            0 => BellaVel.Core.Localization.UiText.L("Click who this goes to"),
            1 => BellaVel.Core.Localization.UiText.F($"Message {names[0]}"),
            _ => BellaVel.Core.Localization.UiText.F($"Message {string.Join(", ", names)}"),
        };
        // Called after every roster change as well, so any roster change while someone is ticked
        // starts the timeout over.
        RestartSelectionTimer(names.Count > 0);
    }

    private void StopAnnouncingTyping()
    {
        // The idle timer is stopped even when no start was ever sent.
        _typingTimer.Stop();
        if (!_announcedTyping)
            return;
        _announcedTyping = false;

        // What the announcement actually went to, rather than the selection now:
        // someone might have changed it while typing, and switching to "nobody"
        // must not turn into saying "stopped typing" once to everyone present.
        var audience = _typingAudience;
        // Emptied before the send, so a later start captures a fresh audience.
        _typingAudience = [];
        _client.SendTypingAsync(false, audience);
    }

    /// <summary>The peers ticked in the list.</summary>
    private List<Guid> SelectedIds()
        => Peers.Where(p => p.IsSelected).Select(p => p.ClientId).ToList();

    /// <summary>
    /// The names of the recipients, shown on the message's details line,
    /// so "did they all get it" has an answer.
    /// </summary>
    private string? OutgoingAudience(IReadOnlyList<Guid> recipients)
        => Join(NamesFor(recipients));

    /// <summary>
    /// Everyone else a message was addressed to, leaving this client out.
    /// </summary>
    private string? IncomingAudience(IEnumerable<Guid> addressedTo)
    {
        // Drops this client's own id: a message addressed to this client, A and B shows "A, B",
        // and one addressed only to this client shows nothing.
        var others = addressedTo.Where(id => id != _settings.ClientId).ToList();
        return Join(NamesFor(others));
    }

    /// <summary>
    /// Ids with no cached name are left out rather than shown as blanks.
    /// </summary>
    private List<string> NamesFor(IReadOnlyList<Guid> ids)
        => ids.Select(id => _knownNames.GetValueOrDefault(id)).OfType<string>().ToList();

    /// <summary>
    /// Null rather than an empty string, so the details line can show no audience at all.
    /// </summary>
    private static string? Join(List<string> names)
        => names.Count == 0 ? null : string.Join(", ", names);

    /// <summary>
    /// Keeps the name cache and the peer rows in step with the roster, then rebuilds the audience
    /// hint.
    /// </summary>
    private void OnRosterChanged(object? sender, Transport.Roster.RosterChangedEventArgs e)
    {
        OnUi(() =>
        {
            // Every entry, not just the one this event is about:
            // Reset is announced before it repopulates the roster list at all,
            // so a cache kept current only per-change would still be empty for these.
            foreach (var entry in _client.Roster.Entries)
                _knownNames[entry.ClientId] = entry.DisplayName;
            // Applied after the loop, so the event's own entry wins even when it is not yet in
            // Entries.
            if (e.Entry is not null)
                _knownNames[e.Entry.ClientId] = e.Entry.DisplayName;

            switch (e.Change)
            {
                // The whole list is rebuilt from Entries, with ticks restored by client id; a peer
                // missing from the new roster loses its tick with its row.
                case Transport.Roster.RosterChange.Reset:
                    // Kept across a reconnect: whoever re-announced is the
                    // same person they were a moment ago, and dropping this here
                    // would need the same choice made twice.
                    var previouslySelected = Peers.Where(p => p.IsSelected).Select(p => p.ClientId).ToHashSet();

                    Peers.Clear();
                    foreach (var entry in _client.Roster.Entries)
                        Peers.Add(new PeerViewModel(entry, _client.ChannelsFor(entry.ClientId))
                            { LinkState = _client.LinkStateOf(entry.ClientId),
                              LinkPath  = _client.LinkPathOf(entry.ClientId),
                              ShowConnectionDetails = _settings.ShowConnectionDetails,
                              IsSelected = previouslySelected.Contains(entry.ClientId) });
                    // PeerConnected is not raised for a rebuild.
                    break;

                case Transport.Roster.RosterChange.Added:
                    if (e.Entry is not null)
                    {
                        // A peer that joins again without its leave having been seen replaces its
                        // old row rather than getting a second one.
                        if (Find(e.Entry.ClientId) is { } stale)
                            Peers.Remove(stale);
                        // A newly added peer always starts unticked.
                        Peers.Add(new PeerViewModel(e.Entry, _client.ChannelsFor(e.Entry.ClientId))
                            { LinkState = _client.LinkStateOf(e.Entry.ClientId),
                              LinkPath  = _client.LinkPathOf(e.Entry.ClientId),
                              ShowConnectionDetails = _settings.ShowConnectionDetails });
                        // Raised only after the row exists.
                        PeerConnected?.Invoke(this, EventArgs.Empty);
                    }
                    break;

                case Transport.Roster.RosterChange.Removed:
                    // An id without a row is ignored; a removed peer's tick goes with its row.
                    if (e.Entry is not null && Find(e.Entry.ClientId) is { } gone)
                        Peers.Remove(gone);
                    break;

                // A single peer's presence or attributes changed without
                // touching anyone else, so only this row is updated
                // rather than the whole list being torn down and rebuilt for it.
                case Transport.Roster.RosterChange.Updated:
                    // Updates the existing row in place, so its tick and typing state stay.
                    if (e.Entry is not null && Find(e.Entry.ClientId) is { } existing)
                        existing.Apply(e.Entry);
                    break;
            }

            RefreshAudience();
        });
    }

    /// <summary>
    /// Builds the transcript line for an incoming message, attaches any files that arrived first,
    /// stores the line, and clears the sender's typing flag.
    /// </summary>
    private void OnChatReceived(object? sender, ChatReceivedEventArgs e)
    {
        OnUi(() =>
        {
            var from = Find(e.From);
            // A sender with no row in Peers still gets a line, shown as "Unknown" with a fixed
            // fallback color; the font and size are the ones the sender sent.
            var line = new MessageViewModel(
                MessageKind.Incoming,
                from?.DisplayName ?? "Unknown",
                from?.Color ?? 0x808080,
                e.Message.Text,
                e.SentUtc,
                IncomingAudience(e.Message.AddressedTo),
                e.Message.Attachments,
                senderId: e.From,
                senderColor: from?.Color ?? 0x808080,
                fontFamily: e.Message.FontFamily,
                fontSize: e.Message.FontSize);
            Messages.Add(line);

            // Files that finished arriving before the message carrying them.
            foreach (var attachment in line.Attachments)
            {
                // Matched by transfer id and removed from the waiting table, so each early path is
                // used once.
                if (_arrivedEarly.Remove(attachment.TransferId, out var path))
                    attachment.Arrived(path);
            }

            // Stored after the early paths are applied, so history records where those files are.
            _history.Remember(line);

            // A typing indicator still up when the message it promised has arrived.
            if (from is not null)
                from.IsTyping = false;
            UpdateTypingNotice();

            // Raised last, once the line is complete.
            IncomingMessage?.Invoke(this, line);
        });
    }

    /// <summary>
    /// A download or an upload at fraction 1 is marked Complete; anything less is Transferring.
    /// </summary>
    private void OnTransferProgress(object? sender, Transport.Transfers.TransferProgressEventArgs e)
    {
        OnUi(() =>
        {
            // Unknown transfers are ignored, and a Complete attachment takes no more updates, so a
            // late progress event cannot move it back.
            if (FindAttachment(e.TransferId) is not { State: not AttachmentState.Complete } attachment)
                return;
            attachment.Progress = e.Fraction;
            // State separates "finished sending" / "reassembled" from "in progress".
            attachment.State = e.Fraction >= 1
                ? AttachmentState.Complete
                : AttachmentState.Transferring;
        });
    }

    private void OnFileReceived(object? sender, Transport.Transfers.FileReceivedEventArgs e)
    {
        OnUi(() =>
        {
            // Searched newest first; a path with no matching attachment yet waits under its
            // transfer id until OnChatReceived finds it.
            if (FindAttachment(e.Offer.TransferId) is not { } attachment)
            {
                // The message carrying this file has not arrived yet, so the
                // path waits here for it.
                _arrivedEarly[e.Offer.TransferId] = e.Path;
                return;
            }
            // The history write after it goes only to the newest message holding this attachment.
            attachment.Arrived(e.Path);

            // Now pointing at a file that exists, so the version of this
            // message in the saved history has to say so too.
            if (Messages.LastOrDefault(m => m.Attachments.Contains(attachment)) is { } owner)
                _history.UpdateAttachments(owner);
        });
    }

    /// <summary>
    /// Saves the draft and closes the history, for when the window closes.
    /// </summary>
    public void Close()
    {
        // The draft is saved before the history is disposed; both belong to the closing window.
        _draft.Save();
        _history.Dispose();
    }

    /// <summary>
    /// Saves without disposing anything, so it can be called any number of times.
    /// </summary>
    public void KeepDraftNow() => _draft.Save();

    private void OnTransferFailed(object? sender, Transport.Transfers.TransferFailedEventArgs e)
    {
        OnUi(() =>
        {
            // A failure for an attachment on screen changes only its state; a failure for an
            // unknown transfer gets a transcript line with the reason instead.
            if (FindAttachment(e.TransferId) is { } attachment)
                attachment.State = AttachmentState.Failed;
            else
                Messages.Add(MessageViewModel.System(
                    BellaVel.Core.Localization.UiText.F($"A file transfer failed: {e.Reason}")));
        });
    }

    /// <summary>
    /// Newest message first rather than oldest: an attachment being updated
    /// is almost always on something said very recently.
    /// </summary>
    private AttachmentViewModel? FindAttachment(Guid transferId)
    {
        // Scans from the newest message to the oldest and returns the first match, or null when
        // none of the messages carries this transfer.
        for (int i = Messages.Count - 1; i >= 0; i--)
        {
            foreach (var attachment in Messages[i].Attachments)
            {
                if (attachment.TransferId == transferId)
                    return attachment;
            }
        }
        return null;
    }

    /// <summary>
    /// A peer with no row is ignored; the time is recorded for both start and stop, and the sweep
    /// is started only by a start.
    /// </summary>
    private void OnTypingChanged(object? sender, TypingEventArgs e)
    {
        OnUi(() =>
        {
            var peer = Find(e.From);
            if (peer is null)
                return;

            // A stop clears the flag at once, without waiting for the lease.
            peer.IsTyping      = e.IsTyping;
            peer.TypingSeenUtc = DateTime.UtcNow;
            // Started only here, and never unconditionally, because this timer
            // re-scans every peer on each tick and would otherwise be running
            // permanently rather than only while somebody is actually typing.
            if (e.IsTyping)
                _typingSweep.Start();
            UpdateTypingNotice();
        });
    }

    private void OnLinkStateChanged(object? sender, Guid peerId)
    {
        OnUi(() =>
        {
            var peer = Find(peerId);
            if (peer is null)
                return;
            // State and path are read from the client again, since the event carries only the peer
            // id.
            peer.LinkState = _client.LinkStateOf(peerId);
            peer.LinkPath  = _client.LinkPathOf(peerId);
        });
    }

    /// <summary>The line saying who is typing, in the order of the peers list.</summary>
    private void UpdateTypingNotice()
    {
        // Follows the order of Peers: three or more typing show "Several people are typing..."
        // with no names.
        var typing = Peers.Where(p => p.IsTyping).Select(p => p.DisplayName).ToList();
        TypingNotice = typing.Count switch
        {
            0 => null,
            1 => BellaVel.Core.Localization.UiText.F($"{typing[0]} is typing..."),
            2 => BellaVel.Core.Localization.UiText.F($"{typing[0]} and {typing[1]} are typing..."),
            _ => BellaVel.Core.Localization.UiText.L("Several people are typing..."),
        };
    }

    /// <summary>
    /// Linear search returning the first row with this id, or null.
    /// </summary>
    private PeerViewModel? Find(Guid clientId) => Peers.FirstOrDefault(p => p.ClientId == clientId);

    /// <summary>
    /// Runs the action at once when already on the dispatcher thread; otherwise it is queued with
    /// BeginInvoke and the caller does not wait, so the event handler returns before the change is
    /// made.
    /// </summary>
    private void OnUi(Action action)
    {
        if (_dispatcher.CheckAccess())
            action();
        else
            _dispatcher.BeginInvoke(action);
    }
}
