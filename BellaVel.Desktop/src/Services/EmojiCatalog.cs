using System.IO;

namespace BellaVel.Desktop.Services;

/// <summary>
/// One emoji image: its file name, where it is, and its category.
/// </summary>
public sealed record EmojiItem(string FileName, string Path, string Category);

/// <summary>
/// What adding an emoji produced, and what was refused.
/// </summary>
public sealed record AddOutcome(EmojiItem Added, string Refused);
