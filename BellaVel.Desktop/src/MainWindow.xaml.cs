/*
 * Wires the main chat window to its view model and settings: it restores the saved layout, feeds
 * keyboard, clipboard, drag-and-drop and dialog input into model commands, and turns model events
 * into focus changes, scrolling, tray badges and alerts. Sending, attaching and status changes
 * always go through the model; the window only decides when to call it. Alerts depend on whether
 * the window is active and on the user's status. Closing normally hides the window to the tray,
 * and only an exit from the tray, an update install or the ExitOnClose setting disposes the tray,
 * the away watcher and the model.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using BellaVel.Core.Localization;
using BellaVel.Core.Protocol;
using BellaVel.Desktop.Controls;
using BellaVel.Desktop.Services;
using BellaVel.Desktop.Settings;
using BellaVel.Desktop.ViewModels;
using BellaVel.Desktop.Views;
using BellaVel.Updates;
using Microsoft.Win32;
using Shell = System.Diagnostics.Process;

namespace BellaVel.Desktop {
    public partial class MainWindow : Window {
        /// <summary>
        /// Owns Messages, Pending, Peers and the commands; every action in this window ends in a
        /// call on it.
        /// </summary>
        private readonly MainViewModel _model;
        /// <summary>
        /// One settings object is shared with the setup and emoji windows; OnClosing writes the
        /// layout back into it and saves it.
        /// </summary>
        private readonly ClientSettings _settings;
        private readonly TrayIcon _tray;
        private readonly AwayWatcher _away;
        private readonly ComposeSpelling _spelling;
        /// <summary>
        /// Set by the tray's exit item and by an update install so that OnClosing really closes
        /// instead of hiding to the tray.
        /// </summary>
        private bool _quitting;
        /// <summary>
        /// Holds the one open emoji window, or null; its Closed handler resets this field, so the
        /// next request builds a fresh window.
        /// </summary>
        private EmojiWindow? _emojis;

        // -- setup ----------------------------------------------------------

        public MainWindow(MainViewModel model, ClientSettings settings) {
            _model = model;
            _settings = settings;
            // Must run before any named element such as Compose, RosterSearch or ComposeRow is
            // touched below.
            InitializeComponent();
            Title = UiText.F($"Group Communicator - Ver {App.Version}");
            DataContext = model;
            RosterSearch.Content = model.PeerSearch;
            // Spelling problems are not shown in a dialog; they are added to the transcript as
            // system messages.
            _spelling = new ComposeSpelling(Compose, PersonalDictionary.Load(settings.SettingsFolder), null) {
                IsEnabled = settings.CheckSpelling
            };
            _spelling.Problem += problem => _model.Messages.Add(MessageViewModel.System(problem));
            _tray = new TrayIcon("BellaVel");
            _tray.Activated += (_, _) => Notifier.Restore(this);
            // _quitting is set before Close so that OnClosing skips the hide-to-tray branch.
            _tray.ExitRequested += (_, _) => { _quitting = true; Close(); };
            Topmost = settings.AlwaysOnTop;
            // While files are pending, their list sits above the text box, so the row's minimum
            // grows from 92 to 180 and drops back once the list is empty.
            _model.Pending.CollectionChanged += (_, _) =>
                ComposeRow.MinHeight = _model.Pending.Count > 0 ? 180 : 92;
            // The watcher reads the current status through the first delegate and changes it only
            // through SetStatusCommand, the same path the status box uses.
            _away = new AwayWatcher(Dispatcher, () => _model.MyStatus, status => _model.SetStatusCommand.Execute(status));
            _model.IncomingMessage += OnIncomingMessage;
            _model.PeerConnected += OnPeerConnected;
            // A send refused or failed is told in a desktop notice, as a send with no recipients is.
            _model.SendNotice = DesktopAlert.Show;
            DesktopAlert.AlertClicked += (_, _) => Notifier.Restore(this);
            // The user is back: clear any alerts still on screen.
            Activated += (_, _) => { _model.MarkRead(); DesktopAlert.DismissAll(); FocusCompose(true); };
            // Restoring from minimized refocuses the text box, but a user typing in the roster
            // search keeps focus there.
            StateChanged += (_, _) => { if (WindowState != WindowState.Minimized) FocusCompose(true); };
            Width = settings.WindowWidth;
            Height = settings.WindowHeight;
            RosterColumn.Width = new GridLength(settings.RosterWidth);
            ComposeRow.Height = new GridLength(settings.ComposeHeight);
            // Width and height are set first, then the saved position is applied to the sized
            // window.
            WindowPlacement.Restore(this, settings.WindowLeft, settings.WindowTop);
            // Color packs red, green and blue into the low 24 bits; for example 0x3366CC gives
            // 0x33, 0x66 and 0xCC, and any higher bits are masked away.
            MyColor.Background = new SolidColorBrush(Color.FromRgb(
                (byte)((settings.Color >> 16) & 0xFF),
                (byte)((settings.Color >> 8) & 0xFF),
                (byte)(settings.Color & 0xFF)));
            _model.Messages.CollectionChanged += ScrollToLatest;
            _model.PropertyChanged += (_, e) => {
                if (e.PropertyName == nameof(MainViewModel.ConnectionStatus)) UpdateConnectionDot();
                // The tray badge follows UnreadCount, which OnIncomingMessage raises and MarkRead
                // on activation clears.
                if (e.PropertyName == nameof(MainViewModel.UnreadCount)) _tray.SetUnread(_model.UnreadCount);
            };
            Loaded += (_, _) => FocusCompose();
        }

        /// <summary>
        /// Queued at Background priority, so it runs after the pending activation and layout work
        /// and is skipped if the window has meanwhile been hidden or minimized. With yieldToSearch,
        /// focus stays in the roster search while the keyboard is there and the mouse is over it.
        /// The caret goes to the end so typing continues after any draft.
        /// </summary>
        private void FocusCompose(bool yieldToSearch = false) {
            Dispatcher.BeginInvoke(() => {
                if (!IsVisible || WindowState == WindowState.Minimized) return;
                if (yieldToSearch && RosterSearch.IsKeyboardFocusWithin && RosterSearch.IsMouseOver) return;
                Compose.Focus();
                Keyboard.Focus(Compose);
                Compose.CaretIndex = Compose.Text.Length;
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        private void ScrollToLatest(object? sender, NotifyCollectionChangedEventArgs e) {
            // Only added messages scroll; removals, resets and an empty list leave the view where
            // it is.
            if (e.Action != NotifyCollectionChangedAction.Add || _model.Messages.Count == 0) return;
            // ContextIdle lets the ListBox create the new item's container before scrolling to the
            // end.
            Dispatcher.BeginInvoke(() => FindScroller(Transcript)?.ScrollToEnd(),
                System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// A depth-first walk of the visual tree that returns the first ScrollViewer found, which
        /// for the transcript is the one in its template; it returns null if the template is not
        /// built yet.
        /// </summary>
        private static ScrollViewer? FindScroller(DependencyObject root) {
            if (root is ScrollViewer viewer) return viewer;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++) {
                ScrollViewer? found = FindScroller(VisualTreeHelper.GetChild(root, i));
                if (found != null) return found;
            }
            return null;
        }

        private void UpdateConnectionDot() {
            bool connected = _model.ConnectionIsConnected;
            bool working = _model.ConnectionIsWorking;
            // Connected takes precedence over working, so three distinct brushes cover connected,
            // connecting and down; a new brush is made on every change.
            ConnDot.Fill = connected
                ? new SolidColorBrush(Color.FromRgb(76, 195, 138))
                : working
                    ? new SolidColorBrush(Color.FromRgb(224, 168, 62))
                    : new SolidColorBrush(Color.FromRgb(212, 93, 93));
        }

        // -- composing and sending ------------------------------------------

        private void Compose_PreviewKeyDown(object sender, KeyEventArgs e) {
            // Ctrl+Shift+V is checked before Enter and always inserts text, even when the
            // clipboard also holds files or a picture.
            if (e.Key == Key.V && Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) {
                PasteTextOnly();
                e.Handled = true;
                return;
            }
            if (e.Key != Key.Enter) return;
            bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            bool wantsSend = _settings.SendOnEnter && !shift;
            // Shift+Enter, or Enter with SendOnEnter off, is not handled, so the text box inserts
            // a line break because it accepts returns.
            if (!wantsSend) return;
            e.Handled = true;
            SendFromKeyboard();
        }

        private void SendFromKeyboard() {
            // Ctrl+Enter reaches this from the window handler while another control may have
            // focus; in that case the text box takes focus back after sending.
            bool wasOutsideCompose = !Compose.IsKeyboardFocusWithin;
            // CanExecute is checked first, so an empty draft or a busy model simply ignores the
            // key.
            if (_model.SendCommand.CanExecute(null)) _model.SendCommand.Execute(null);
            if (wasOutsideCompose) FocusCompose();
        }

        // When the clipboard holds a file or a picture, attach it rather than
        // inserting its text; empty or broken clipboard data falls back to text.
        private void Paste_Executed(object sender, ExecutedRoutedEventArgs e) {
            // Handling the command here stops the text box's built-in paste from also running.
            e.Handled = true;
            if (!TryAttachFromClipboard()) PasteTextOnly();
        }

        private void Paste_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
            e.CanExecute = SomethingToPaste();
            e.Handled = true;
        }

        // A cheap check only; the real reads guard against broken clipboards.
        private static bool SomethingToPaste() {
            try {
                return Clipboard.ContainsText() || Clipboard.ContainsImage()
                    || Clipboard.ContainsFileDropList() || Clipboard.ContainsData("PNG");
            } catch (Exception) { return true; }
        }

        // Copies from Explorer or a browser arrive as a file list or a
        // bitmap. Returns false when the clipboard offers neither.
        private bool TryAttachFromClipboard() {
            string[]? files = ReadClipboard(() => {
                if (!Clipboard.ContainsFileDropList()) return null;
                return Clipboard.GetFileDropList().Cast<string>().ToArray();
            });
            // Files take precedence over a picture; an empty file list falls through to the image
            // check.
            if (files != null && files.Length > 0) {
                _model.AttachFiles(files);
                return true;
            }
            byte[]? image = ReadClipboard(() => ReadClipboardImage());
            if (image == null) return false;
            _model.AttachPastedImage(image);
            return true;
        }

        private void PasteTextOnly() {
            // Null or empty clipboard text changes nothing.
            string? text = ReadClipboard(() => Clipboard.ContainsText() ? Clipboard.GetText() : null);
            if (string.IsNullOrEmpty(text)) return;
            int at = Compose.SelectionStart;
            // Replaces the selection with the text and puts the caret after it; "abcd" with
            // selection start 1 and length 2, pasting "XY", gives "aXYd" with the caret at 3.
            Compose.Text = Compose.Text.Remove(at, Compose.SelectionLength).Insert(at, text);
            Compose.SelectionStart = at + text.Length;
            Compose.SelectionLength = 0;
        }

        // Read the original PNG stream first and only fall back to the
        // decoded bitmap.
        private static byte[]? ReadClipboardImage() {
            // An empty PNG stream is treated as absent, and the decoded bitmap is tried next.
            if (Clipboard.ContainsData("PNG") && Clipboard.GetData("PNG") is MemoryStream png && png.Length > 0)
                return png.ToArray();
            if (!Clipboard.ContainsImage()) return null;
            BitmapSource? image = Clipboard.GetImage();
            // The bitmap is re-encoded as PNG, so both branches return PNG bytes to
            // AttachPastedImage.
            return image != null ? ImageTools.EncodePng(image) : null;
        }

        // The clipboard is occasionally held by another program for a moment.
        private static T? ReadClipboard<T>(Func<T?> read) where T : class {
            // An ExternalException, which is how a held clipboard shows up, is retried up to three
            // times with 30 ms pauses; any other exception, or three failures, yields null, which
            // callers treat as nothing there.
            for (int attempt = 0; attempt < 3; attempt++) {
                try { return read(); }
                catch (System.Runtime.InteropServices.ExternalException) { System.Threading.Thread.Sleep(30); }
                catch (Exception) { return null; }
            }
            return null;
        }

        private void SaveChat_Click(object sender, RoutedEventArgs e) {
            var dialog = new SaveFileDialog {
                Title = UiText.L("Save chat"),
                FileName = $"BellaVel {DateTime.Now:yyyy-MM-dd HHmm}.html",
                DefaultExt = ".html",
                Filter = "Web page, keeps colors and pictures (*.html)|*.html|Plain text (*.txt)|*.txt"
            };
            if (dialog.ShowDialog(this) != true) return;
            // Success and failure are both reported as system lines in the transcript rather than
            // as a message box.
            try {
                _model.SaveTranscript(dialog.FileName);
                _model.Messages.Add(MessageViewModel.System(UiText.F($"Chat saved to {dialog.FileName}")));
            } catch (Exception ex) {
                _model.Messages.Add(MessageViewModel.System(UiText.F($"Could not save the chat: {ex.Message}")));
            }
        }

        private void Attach_Click(object sender, RoutedEventArgs e) {
            var dialog = new OpenFileDialog { Multiselect = true, Title = UiText.L("Attach files") };
            // A cancelled dialog attaches nothing.
            if (dialog.ShowDialog(this) == true) _model.AttachFiles(dialog.FileNames);
        }

        private void Emojis_Click(object sender, RoutedEventArgs e) => ShowEmojis();

        private void ShowEmojis() {
            // Only one emoji window exists at a time; a second request restores and activates the
            // open one.
            if (_emojis == null) {
                _emojis = new EmojiWindow(_settings) { Owner = this };
                _emojis.Picked += Emoji_Picked;
                _emojis.Closed += (_, _) => _emojis = null;
                _emojis.Show();
            } else {
                if (_emojis.WindowState == WindowState.Minimized) _emojis.WindowState = WindowState.Normal;
                _emojis.Activate();
            }
        }

        /// <summary>
        /// Picking an emoji adds its file as an attachment through the model, like any other file.
        /// </summary>
        private async void Emoji_Picked(object? sender, EmojiPickedEventArgs e)
            => await _model.AttachEmojiAsync(e.Path);

        private void Window_DragOver(object sender, DragEventArgs e) {
            // Only file drops are offered the Copy effect; text or other dragged data shows the
            // no-drop cursor.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void Window_Drop(object sender, DragEventArgs e) {
            // Drops without a file list are ignored.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files) _model.AttachFiles(files);
        }

        // -- attachments ----------------------------------------------------

        private void Attachment_Click(object sender, MouseButtonEventArgs e) {
            // The clicked border's DataContext is the attachment row from the transcript template;
            // an attachment with no local file, or one deleted since, does nothing.
            if ((sender as FrameworkElement)?.DataContext is not AttachmentViewModel attachment) return;
            if (attachment.LocalPath == null || !File.Exists(attachment.LocalPath)) return;
            // Inline images and files whose names look like images open in the overlay; everything
            // else is shown selected in Explorer, and a failed launch is ignored.
            if (attachment.IsInlineImage || ImageTools.LooksLikeImage(attachment.FileName)) {
                ShowImageOverlay(attachment.LocalPath, attachment.FileName);
                return;
            }
            // Anything else opens in an explorer window with the file selected.
            try {
                Shell.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{attachment.LocalPath}\"") {
                    UseShellExecute = true
                });
            } catch (Exception) {
            }
        }

        // -- image viewer ---------------------------------------------------

        private void ShowImageOverlay(string path, string fileName) {
            // If the file cannot be loaded, the overlay stays hidden.
            BitmapImage? image = ImageTools.LoadFile(path, 0);
            if (image == null) return;
            OverlayImage.Source = image;
            AnimatedImage.SetPath(OverlayImage, path);
            OverlayCaption.Text = UiText.F(
                $"{fileName}   {image.PixelWidth} x {image.PixelHeight}   -   click anywhere, or press Esc, to close");
            ImageOverlay.Visibility = Visibility.Visible;
        }

        private void ImageOverlay_Click(object sender, MouseButtonEventArgs e) => HideImageOverlay();

        /// <summary>
        /// Clears the animated path as well as the static source, undoing both settings made by
        /// ShowImageOverlay.
        /// </summary>
        private void HideImageOverlay() {
            ImageOverlay.Visibility = Visibility.Collapsed;
            AnimatedImage.SetPath(OverlayImage, null);
            OverlayImage.Source = null;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e) {
            // Handled at window level, so these shortcuts work from any control; Ctrl+Enter sends
            // whatever SendOnEnter says.
            if (e.Key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) {
                e.Handled = true;
                SendFromKeyboard();
            } else if (e.Key == Key.F && Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) {
                OpenReceivedFolder();
                e.Handled = true;
            } else if (e.Key == Key.E && Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) {
                ShowEmojis();
                e.Handled = true;
            } else if (e.Key == Key.Escape && ImageOverlay.Visibility == Visibility.Visible) {
                HideImageOverlay();
                e.Handled = true;
            }
        }

        private void OpenReceivedFolder() {
            try {
                // The folder is created first so the shell always has something to open, even
                // before any file has arrived.
                Directory.CreateDirectory(_settings.ReceivedDirectory);
                Shell.Start(new System.Diagnostics.ProcessStartInfo(_settings.ReceivedDirectory) { UseShellExecute = true });
            } catch (Exception ex) {
                _model.Messages.Add(MessageViewModel.System(UiText.F($"Could not open {_settings.ReceivedDirectory}: {ex.Message}")));
            }
        }

        // -- attention ------------------------------------------------------

        private void OnIncomingMessage(object? sender, MessageViewModel message) {
            // Messages seen in the active window count as read, so nothing is counted or
            // announced.
            if (IsActive) return;
            _model.UnreadCount++;
            if (_settings.PlaySoundOnMessage && !WantsQuiet) Notifier.PlayMessage();
            if (_settings.ShowDesktopAlerts && !WantsQuiet)
                DesktopAlert.Show(message.Author, Preview(message), message.AuthorBrush);
            // When quiet, or when RestoreOnMessage is off, the window only flashes, so Busy and
            // Away still get this cue.
            if (_settings.RestoreOnMessage && !WantsQuiet) Notifier.Restore(this); else Notifier.Flash(this);
        }

        /// <summary>Busy and Away both silence sounds, alerts and restoring.</summary>
        private bool WantsQuiet {
            get {
                UserStatus status = _model.MyStatus;
                return status == UserStatus.Busy || status == UserStatus.Away;
            }
        }

        private void OnPeerConnected(object? sender, EventArgs e) {
            // A new connection makes a sound only when the setting is on, the window is inactive
            // and the user is neither Busy nor Away.
            if (_settings.PlaySoundOnNewConnection && !IsActive && !WantsQuiet) Notifier.PlayConnected();
        }

        private static string Preview(MessageViewModel message) {
            // Text wins; otherwise the count decides, for example one inline image gives "sent an
            // image", one file "report.pdf" gives "sent report.pdf", three gives "sent 3
            // attachments", and none gives an empty preview.
            if (message.HasText) return message.Text;
            int images = message.Attachments.Count(a => a.IsInlineImage);
            return message.Attachments.Count switch {
                0 => string.Empty,
                1 when images == 1 => UiText.L("sent an image"),
                1 => UiText.F($"sent {message.Attachments[0].FileName}"),
                _ => UiText.F($"sent {message.Attachments.Count} attachments")
            };
        }

        // -- roster ---------------------------------------------------------

        private void Peer_Click(object sender, MouseButtonEventArgs e) {
            if ((sender as FrameworkElement)?.DataContext is not PeerViewModel peer) return;
            // Each click toggles the peer, and the model then recomputes from the new selection.
            peer.IsSelected = !peer.IsSelected;
            _model.RefreshAudience();
        }

        // Rows whose connection details are switched off show no tooltip;
        // otherwise the hover card is refreshed before it opens.
        private void Peer_ToolTipOpening(object sender, ToolTipEventArgs e) {
            if ((sender as FrameworkElement)?.DataContext is not PeerViewModel peer) return;
            // Marking the event handled stops the tooltip from opening at all.
            if (!peer.ShowConnectionDetails) { e.Handled = true; return; }
            peer.RefreshHoverCard();
        }

        private void ClearSelection_Click(object sender, MouseButtonEventArgs e)
            => _model.ClearSelectionCommand.Execute(null);

        private void Status_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // The combo box binds one way, so the user's choice reaches the model only through
            // this handler, and only when exactly one status was picked.
            if (e.AddedItems.Count == 1 && e.AddedItems[0] is UserStatus status)
                _model.SetStatusCommand.Execute(status);
        }

        // -- setup and shutdown ----------------------------------------------

        private async void Updates_Click(object sender, RoutedEventArgs e) {
            // The running assembly's version is handed to the update dialog; if it started an
            // installer, the app quits and this window closes for real.
            var dialog = new UpdateWindow(
                UpdateInstallation.Desktop(typeof(App).Assembly.GetName().Version!),
                false) { Owner = this };
            dialog.ShowDialog();
            if (dialog.InstallerStarted) {
                _quitting = true;
                await ((App)Application.Current).QuitForUpdateAsync();
            }
        }

        private async void Setup_Click(object sender, RoutedEventArgs e) {
            // The dialog is given the shared settings, and the new values are read back from that
            // object below.
            var dialog = new SetupWindow(_settings, _model.ConnectionIsConnected) { Owner = this };
            if (dialog.ShowDialog() != true) return;
            if (dialog.EnrollmentChanged) {
                // A changed enrollment restarts the client instead of applying the values in
                // place; like an update install, it closes this window for real.
                _quitting = true;
                await ((App)Application.Current).RestartClientAsync();
            } else {
                // Other changes apply live: the color dot, appearance, Topmost and spelling are
                // refreshed from the updated settings.
                MyColor.Background = new SolidColorBrush(Color.FromRgb(
                    (byte)((_settings.Color >> 16) & 0xFF), (byte)((_settings.Color >> 8) & 0xFF), (byte)(_settings.Color & 0xFF)));
                _model.RefreshAppearance();
                Topmost = _settings.AlwaysOnTop;
                _spelling.IsEnabled = _settings.CheckSpelling;
                _spelling.Redraw();
                _model.Messages.Add(MessageViewModel.System(UiText.L("Settings saved. Restart BellaVel for a changed server, name or passphrase to take effect.")));
            }
        }

        protected override void OnClosing(CancelEventArgs e) {
            // Size, position and splitter sizes are stored only from a normal window, so maximized
            // or minimized bounds never replace the saved layout.
            if (WindowState == WindowState.Normal) {
                _settings.WindowWidth = Width;
                _settings.WindowHeight = Height;
                _settings.WindowLeft = Left;
                _settings.WindowTop = Top;
                _settings.RosterWidth = RosterColumn.ActualWidth;
                _settings.ComposeHeight = ComposeRow.ActualHeight;
            }
            // The emoji window closes and settings are saved on every close, including a hide to
            // the tray.
            _emojis?.Close();
            _settings.Save();
            // Unless ExitOnClose is set or a quit was requested, closing just hides the window and
            // everything keeps running.
            if (!_settings.ExitOnClose && !_quitting) {
                e.Cancel = true;
                Hide();
                return;
            }
            // These are released only on a real exit.
            _away.Dispose();
            _tray.Dispose();
            _model.Close();
            base.OnClosing(e);
        }
    }
}
