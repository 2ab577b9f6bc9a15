/*
 * Builds the text of an invitation email and turns an edited email back into a template that can
 * be stored without secrets. InvitationEmailContent holds one invitation's JSON, its passphrase
 * and its details. Render fills {{NAME}} placeholders from these values, and ReusableTemplate does
 * the reverse by putting placeholders back in place of the pasted invitation block and each secret
 * or detail. InvitationEmailTemplateStore keeps one template file per server. Its Save always runs
 * the text through ReusableTemplate before writing, so a template is loaded, rendered for a new
 * invitation, edited, and saved back.
 */
using BellaVel.Core.Localization;
using BellaVel.Core.Management;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BellaVel.ServerManager.Services;

internal sealed class InvitationEmailContent
{
    private readonly string _invitationJson;
    private readonly string _passphrase;
    private readonly EnrollmentInvitation _invitation;

    public InvitationEmailContent(
        string invitationJson,
        string passphrase,
        EnrollmentInvitation invitation)
    {
        _invitationJson = invitationJson;
        _passphrase = passphrase;
        _invitation = invitation;
    }

    public DateTimeOffset ExpiresUtc => _invitation.ExpiresUtc;

    /// <summary>
    /// Expiry is measured to the exact instant, so at ExpiresUtc itself the invitation already
    /// counts as expired.
    /// </summary>
    public bool IsExpired => DateTimeOffset.UtcNow >= ExpiresUtc;

    /// <summary>
    /// Sections are joined by blank lines. Placeholders are appended after the localized sentences,
    /// so a translation cannot change the placeholder names that Render looks for.
    /// </summary>
    public string DefaultTemplate =>
        string.Join("\n\n",
            UiText.L("Your BellaVel invitation"),
            UiText.L("Install BellaVel Desktop using the installer provided by your administrator, then open Setup."),
            UiText.L("Enter your name in YOUR NAME."),
            UiText.L("Paste the entire block below, including the curly braces, into DEVICE ENROLLMENT, then click Apply invitation.") + "\n\n{{INVITATION}}",
            UiText.L("Enter this phrase in SHARED PASSPHRASE:") + "\n{{PASSPHRASE}}",
            UiText.L("Click Save, then restart BellaVel if it is already open."),
            UiText.L("This invitation enrolls one device and can be used once. It expires at:") + " {{EXPIRES}}",
            UiText.L("Your channels:") + " {{CHANNELS}}",
            UiText.L("Send these details only to the intended recipient. Ask your administrator if you need help."));

    public string Render(string template)
    {
        Dictionary<string, string> values = new(StringComparer.Ordinal)
        {
            ["INVITATION"] = _invitationJson,
            ["PASSPHRASE"] = _passphrase,
            ["EXPIRES"] = ExpiresUtc.ToLocalTime().ToString("f", CultureInfo.CurrentCulture),
            ["CHANNELS"] = string.Join(", ", _invitation.ChannelNames),
            ["ENROLLMENT_TOKEN"] = _invitation.Token
        };
        // Only uppercase letters and underscores form a placeholder name, and lookups are
        // case-sensitive. An unknown name such as {{FOO}} is left exactly as typed.
        return Regex.Replace(template, @"\{\{([A-Z_]+)\}\}",
            match => values.GetValueOrDefault(match.Groups[1].Value) ?? match.Value);
    }

    public string ReusableTemplate(string edited)
    {
        // The limit is the same one the store applies on load, so any template saved here can be
        // read back.
        if (edited.Length > InvitationEmailTemplateStore.MaximumCharacters)
        {
            throw new InvalidDataException(UiText.L("The email template is too long."));
        }

        System.Text.StringBuilder result = new();
        for (int i = 0; i < edited.Length;)
        {
            // A single '{' may start the pasted invitation JSON. A '{{' is skipped because it
            // begins a placeholder rather than an object.
            if (edited[i] == '{' && i + 1 < edited.Length && edited[i + 1] != '{')
            {
                try
                {
                    // ParseValue reads exactly one JSON value from this point and ignores anything
                    // after it. For example, in "Hi {"enrollmentToken":"x"} bye" only the object
                    // is consumed, and the result becomes "Hi {{INVITATION}} bye".
                    Utf8JsonReader reader = new(System.Text.Encoding.UTF8.GetBytes(edited[i..]));
                    using JsonDocument json = JsonDocument.ParseValue(ref reader);
                    if (json.RootElement.ValueKind == JsonValueKind.Object &&
                        json.RootElement.TryGetProperty("enrollmentToken", out _))
                    {
                        result.Append("{{INVITATION}}");
                        // BytesConsumed counts UTF-8 bytes, so the consumed bytes are decoded
                        // again to find how many chars to skip. Without this, non-ASCII text would
                        // shift the index.
                        i += System.Text.Encoding.UTF8.GetCharCount(
                            System.Text.Encoding.UTF8.GetBytes(edited[i..])[..(int)reader.BytesConsumed]);
                        continue;
                    }
                }
                catch (JsonException)
                {
                    // Not a JSON value; ordinary text remains text.
                }
            }

            // Every other character is copied one at a time, including a '{' that starts invalid
            // JSON or an object without enrollmentToken.
            result.Append(edited[i++]);
        }

        Dictionary<string, string> substitutions = new(StringComparer.Ordinal);
        // Empty values are skipped because an empty alternative would match at every position.
        // TryAdd keeps the first mapping, so a token equal to the passphrase becomes
        // {{PASSPHRASE}}.
        if (_passphrase.Length > 0)
        {
            substitutions.TryAdd(_passphrase, "{{PASSPHRASE}}");
        }
        if (_invitation.Token.Length > 0)
        {
            substitutions.TryAdd(_invitation.Token, "{{ENROLLMENT_TOKEN}}");
        }
        substitutions.TryAdd(
            ExpiresUtc.ToLocalTime().ToString("f", CultureInfo.CurrentCulture), "{{EXPIRES}}");
        string channels = string.Join(", ", _invitation.ChannelNames);
        if (channels.Length > 0)
        {
            substitutions.TryAdd(channels, "{{CHANNELS}}");
        }
        // Existing placeholders are listed first so they are matched and kept whole. The remaining
        // keys go longest first, so with passphrase "blue" and channels "blue, red", the channel
        // list wins where both start at the same spot.
        string escaped = "\\{\\{[A-Z_]+\\}\\}|" + string.Join("|", substitutions.Keys
            .OrderByDescending(key => key.Length)
            .Select(Regex.Escape));
        return Regex.Replace(result.ToString(), escaped,
            match => match.Value.StartsWith("{{", StringComparison.Ordinal)
                ? match.Value : substitutions.GetValueOrDefault(match.Value) ?? match.Value);
    }
}

internal sealed class InvitationEmailTemplateStore
{
    internal const int MaximumCharacters = 64 * 1024;
    private readonly string _path;

    /// <summary>
    /// Each server ID gets its own file, named by its 32-digit form without hyphens. The
    /// baseDirectory argument replaces the per-user folder.
    /// </summary>
    public InvitationEmailTemplateStore(Guid serverId, string? baseDirectory = null) =>
        _path = Path.Combine(baseDirectory ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GarnoNia", "BellaVel Server Manager", "Email templates"),
            serverId.ToString("N") + ".txt");

    public string Load(string fallback)
    {
        if (!File.Exists(_path))
        {
            return fallback;
        }
        // Oversized files are rejected by byte size before any reading, using a bound of four
        // bytes per allowed character. The exact character count is checked once the file has been
        // read.
        if (new FileInfo(_path).Length > MaximumCharacters * 4)
        {
            throw new InvalidDataException(UiText.L("The email template is too long."));
        }
        string text = File.ReadAllText(_path);
        return text.Length <= MaximumCharacters
            ? text : throw new InvalidDataException(UiText.L("The email template is too long."));
    }

    public void Save(string template, InvitationEmailContent content)
    {
        // Secrets are replaced before anything touches disk, and a too-long template throws before
        // the directory is created.
        string reusable = content.ReusableTemplate(template);
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        string temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, reusable);
            // Writing to a uniquely named temporary file and then moving it over the target means
            // the template file is replaced only by fully written text. The finally block removes
            // the temporary file if the move did not happen.
            File.Move(temporary, _path, true);
        }
        finally
        {
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }
}
