/*
 * Writes the transcript to the file the Save chat dialog chose, in the kind its extension names.
 * A .html file is a web page that keeps each sender's colour and shows the pictures inline (read
 * from the files on this machine and embedded, so the page stands on its own), with other files
 * named and linked. Any other extension gets plain text: one line per message, files listed under it.
 */
using System.Net;
using System.Text;
using BellaVel.Desktop.ViewModels;

namespace BellaVel.Desktop.Services;

/// <summary>Saves the transcript as a web page or as plain text.</summary>
public static class TranscriptExporter
{
    /// <summary>The grey that system lines are drawn in.</summary>
    private const string SystemColor = "#808690";

    public static void Save(string path, IEnumerable<MessageViewModel> messages)
    {
        var html = Path.GetExtension(path).Equals(".html", StringComparison.OrdinalIgnoreCase)
                   || Path.GetExtension(path).Equals(".htm", StringComparison.OrdinalIgnoreCase);
        File.WriteAllText(path, html ? Html(messages) : Text(messages), Encoding.UTF8);
    }

    private static string Text(IEnumerable<MessageViewModel> messages)
    {
        var text = new StringBuilder();
        foreach (var message in messages)
        {
            text.Append(message.IsSystem
                ? $"[{message.Timestamp}] {message.Text}"
                : $"[{message.Timestamp}] {message.AuthorLabel}{message.AudienceDisplay} {message.Text}").AppendLine();
            foreach (var attachment in message.Attachments)
            {
                text.AppendLine($"    {attachment.FileName} ({attachment.SizeText}){(attachment.LocalPath is { } local ? " " + local : "")}");
            }
        }
        return text.ToString();
    }

    private static string Html(IEnumerable<MessageViewModel> messages)
    {
        var page = new StringBuilder();
        page.AppendLine("<!DOCTYPE html>")
            .AppendLine("<html><head><meta charset=\"utf-8\"><title>BellaVel</title>")
            .AppendLine("<style>body{font-family:Segoe UI,sans-serif;font-size:14px}.m{margin:6px 0}.t{color:#999;font-size:12px}.b{white-space:pre-wrap}img{max-width:480px;max-height:480px;display:block;margin:4px 0}</style>")
            .AppendLine("</head><body>");
        foreach (var message in messages)
        {
            var color = message.IsSystem ? SystemColor : $"#{message.SenderColor & 0xFFFFFF:X6}";
            page.Append("<div class=\"m\"><span class=\"t\">").Append(Encode(message.Timestamp)).Append("</span> ");
            if (!message.IsSystem)
            {
                page.Append("<b style=\"color:").Append(color).Append("\">")
                    .Append(Encode(message.AuthorLabel + message.AudienceDisplay)).Append("</b> ");
            }
            page.Append("<span class=\"b\"").Append(message.IsSystem ? $" style=\"color:{color}\"" : "").Append('>')
                .Append(Encode(message.Text)).Append("</span>");
            foreach (var attachment in message.Attachments)
            {
                page.Append(Attachment(attachment));
            }
            page.AppendLine("</div>");
        }
        return page.AppendLine("</body></html>").ToString();
    }

    /// <summary>A picture kept on this machine inline; anything else as its name, linked to the file when there is one.</summary>
    private static string Attachment(AttachmentViewModel attachment)
    {
        var local = attachment.LocalPath is { } path && File.Exists(path) ? path : null;
        if (local is not null && attachment.IsInlineImage)
        {
            try
            {
                var type = Path.GetExtension(local).ToLowerInvariant() switch
                {
                    ".jpg" or ".jpeg" => "image/jpeg",
                    ".gif" => "image/gif",
                    ".bmp" => "image/bmp",
                    _ => "image/png",
                };
                return $"<img alt=\"{Encode(attachment.FileName)}\" src=\"data:{type};base64,{Convert.ToBase64String(File.ReadAllBytes(local))}\">";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Named instead, below.
            }
        }
        var name = Encode($"{attachment.FileName} ({attachment.SizeText})");
        return local is null
            ? $"<div>{name}</div>"
            : $"<div><a href=\"{Encode(new Uri(local).AbsoluteUri)}\">{name}</a></div>";
    }

    private static string Encode(string text) => WebUtility.HtmlEncode(text);
}
