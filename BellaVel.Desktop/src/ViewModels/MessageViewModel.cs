/*
 * Turns one message into a read-only transcript row. The constructor does all the checking once:
 * it converts the time to local, supplies an id when none is given, picks the sender colour, keeps
 * the font name and size only when they are in range, and matches the font against the fonts
 * installed on this machine. It also builds the author brush and wraps each attachment. The
 * remaining properties work out display strings from these stored values every time they are read,
 * so nothing here changes after construction.
 */
using BellaVel.Core.Localization;
using BellaVel.Core.Protocol;
using System.Collections.ObjectModel;
using System.Windows.Media;

namespace BellaVel.Desktop.ViewModels;

/// <summary>
/// One transcript entry; rendered truncated so a long body does not dominate the list.
/// </summary>
public sealed class MessageViewModel
{
    public ObservableCollection<AttachmentViewModel> Attachments { get; } = new();

    public MessageViewModel(MessageKind kind, string author, uint color, string text, DateTimeOffset sentUtc, string? audience = null, IEnumerable<BellaVel.Core.Messages.AttachmentRef>? attachments = null,
        Guid messageId = default, Guid senderId = default, uint senderColor = 0, string? fontFamily = null, double fontSize = 0)
    {
        Kind = kind;
        Author = author;
        Text = text;
        SentLocal = sentUtc.ToLocalTime();
        Audience = audience;
        // An empty Guid means no id was supplied, so a fresh one is made. Rows built without ids
        // therefore never share a MessageId.
        MessageId = messageId == Guid.Empty ? Guid.NewGuid() : messageId;
        SenderId = senderId;
        // A senderColor of zero is treated as absent and takes color instead.
        SenderColor = senderColor == 0 ? color : senderColor;
        // An empty name or one over 64 characters becomes null, and a size outside 6 to 72 points
        // becomes 0. These are the same values used for a peer that never sent a font.
        FontName = fontFamily is { Length: > 0 and <= Limits.MaxFontNameLength } ? fontFamily : null;
        FontPoints = fontSize is >= Limits.MinFontSize and <= Limits.MaxFontSize ? fontSize : 0;
        // Reads the already filtered FontName, so a rejected name and an uninstalled one both end
        // up null.
        BodyFont = Resolve(FontName);
        // color is read as 0xRRGGBB and its top byte is ignored, so 0x3366CC gives R=0x33, G=0x66,
        // B=0xCC. System rows always get the fixed grey whatever color holds.
        AuthorBrush = kind == MessageKind.System
            ? new SolidColorBrush(Color.FromRgb(0x80, 0x86, 0x90))
            : new SolidColorBrush(Color.FromRgb((byte)((color >> 16) & 0xFF), (byte)((color >> 8) & 0xFF), (byte)(color & 0xFF)));
        // A null attachment list is treated as empty. Each attachment is marked outgoing exactly
        // when the message itself is outgoing.
        foreach (var a in attachments ?? Array.Empty<BellaVel.Core.Messages.AttachmentRef>())
            Attachments.Add(new AttachmentViewModel(a, kind == MessageKind.Outgoing));
    }

    public MessageKind Kind { get; }
    public Guid MessageId { get; }
    public Guid SenderId { get; }
    public uint SenderColor { get; }
    /// <summary>The sender's saved body font, null for peers that never sent one.</summary>
    public string? FontName { get; }
    /// <summary>The sender's saved body size, zero for peers that never sent one.</summary>
    public double FontPoints { get; }
    /// <summary>The body font, or null when it is absent here. Bound directly rather than through a
    /// converter so that a null leaves the row on the window's own typeface.</summary>
    public FontFamily? BodyFont { get; }
    /// <summary>Everything installed on the machine, compared case-insensitively. Enumerating them
    /// is not free, so it is done once the first time a row with a font is built.</summary>
    private static readonly Lazy<HashSet<string>> Installed = new(() =>
        new HashSet<string>(Fonts.SystemFontFamilies.Select(f => f.Source), StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Installed.Value is only touched when a name is present, so rows with no font never trigger
    /// the enumeration.
    /// </summary>
    private static FontFamily? Resolve(string? name) =>
        name is not null && Installed.Value.Contains(name) ? new FontFamily(name) : null;
    public string Author { get; }
    public string Text { get; }
    public DateTimeOffset SentLocal { get; }
    public Brush AuthorBrush { get; }
    /// <summary>The "to" name of a directed message, null for one addressed to everyone.</summary>
    public string? Audience { get; }

    /// <summary>The name as the transcript writes it: "I said to" for our own lines, the sender's name otherwise.</summary>
    public string AuthorLabel => Kind == MessageKind.Outgoing ? UiText.L("I said to") : Author;

    /// <summary>How the addressee, if any, is shown next to the name. Directed outgoing
    /// lines keep their space from the old colon; incoming ones opened into a literal parenthesis.</summary>
    public string AudienceDisplay => Audience is null ? ":" : Kind == MessageKind.Outgoing ? $" ({Audience}):" : $"({Audience}):";
    /// <summary>
    /// A body made only of whitespace counts as having no text.
    /// </summary>
    public bool HasText => !string.IsNullOrWhiteSpace(Text);

    /// <summary>The body for rendering, cut at 8192 characters; a body of any length is accepted and would
    /// otherwise become that many runs in the one shared RichTextBox.</summary>
    public string DisplayText => IsTruncated ? UiText.F($"{Text[..Limits.MaxChatTextLength]}\n\n[{Text.Length - Limits.MaxChatTextLength:N0} more characters not shown - use Save chat to get all of it]") : Text;
    /// <summary>
    /// This shares the 8192 cut-off with DisplayText. A 10,000-character body shows its first 8192
    /// characters followed by a note of 1,808 more.
    /// </summary>
    public bool IsTruncated => Text.Length > Limits.MaxChatTextLength;
    public bool IsSystem => Kind == MessageKind.System;

    /// <summary>The transcript stamp: the day and the local time.</summary>
    public string Timestamp => SentLocal.ToString("dddd h:mm:ss tt");

    /// <summary>
    /// Uses an empty author, colour 0 and the current time. Colour 0 is never used, because System
    /// rows take the fixed grey brush.
    /// </summary>
    public static MessageViewModel System(string text) =>
        new(MessageKind.System, string.Empty, 0, text, DateTimeOffset.UtcNow);
}
