/*
 * The texts the windows show. The English text is its own key: L looks a text up and hands back
 * what it has no entry for unchanged, which is also how text made at run time passes through. F
 * looks up the format of an interpolated string and then fills it in, so its format specifiers
 * ({x:N0}, {d:g}) stay. The named keys are the ones markup reads through LocExtension, and Thanks
 * and Thanks1Text are read by x:Static. Only English texts are shipped, so Language is "en".
 */
using System.Globalization;

namespace BellaVel.Core.Localization;

public static class UiText
{
    /// <summary>
    /// The languages that have texts here. A language is added by listing it and giving L its
    /// entries.
    /// </summary>
    private static readonly string[] Languages = ["en"];

    /// <summary>
    /// The markup keys and their English text. The key "Language" is the button that switches the
    /// language, not the two-letter code of <see cref="Language"/>.
    /// </summary>
    private static readonly Dictionary<string, string> Keys = new()
    {
        ["BellaVel"] = "BellaVel",
        ["ManageTheLocalTeamServer"] = "Manage the local team server",
        ["LightTheme"] = "Light theme",
        ["RememberLightTheme"] = "Remember the light theme on this computer",
        ["Language"] = "Language",
        ["Help"] = "Help",
        ["OpenTheSetupGuide"] = "Open the setup guide",
        ["Updates"] = "Updates",
        ["Refresh"] = "Refresh",
        ["Browse"] = "Browse…",
        ["Install"] = "Install",
        ["Start"] = "Start",
        ["Stop"] = "Stop",
        ["Restart"] = "Restart",
        ["GetMoreSeats"] = "Get more seats",
        ["SaveRequestFile"] = "Save request file",
        ["ImportFile"] = "Import file",
        ["ServerAndAppearance"] = "Server and appearance",
        ["TheServer"] = "The server",
        ["UseDifferentServers"] = "Use Browse to manage a different server.",
        ["Status"] = "Status:",
        ["Health"] = "Health:",
        ["WindowPort"] = "Port",
        ["InviteClients"] = "Invite clients",
        ["ClientAddressPasscodeFingerprint"] = "Client address, passcode and fingerprint",
        ["ClientsConnectWithHttps"] = "Clients connect with HTTPS and check the server by this certificate fingerprint.",
        ["Copy"] = "Copy",
        ["RemoteAccess"] = "Remote access",
        ["SetUpPortForwarding"] = "To reach the server from outside this network, set up port forwarding on your router or cloud rules.",
        ["SetUpLanAccess"] = "Set up LAN access",
        ["SetUpRemoteAccess"] = "Set up remote access",
        ["ConnectionDiagnostics"] = "Connection diagnostics",
        ["TestLocalConnection"] = "Test local connection",
        ["OpenFolder"] = "Open folder",
        ["EventViewer"] = "Event Viewer",
        ["AutomaticEnrollment"] = "Automatic enrollment",
        ["ForTheTrustedLanEveryTime"] = "For a trusted LAN, so that new devices need no invitation every time.",
        ["ManualonlyRecommendedDefault"] = "Manual only (recommended default)",
        ["JoincodePassword"] = "Join code (password)",
        ["TrustedLanClientsCanRegister"] = "Trusted LAN: clients can register",
        ["HumanApproval"] = "Human approval",
        ["ClosedReviewTheAccessList"] = "Closed: review the access list",
        ["Show"] = "Show",
        ["ANewJoinCodeIsOptional"] = "A new join code is optional.",
        ["ClientsCanCheckEnrollmentStatus"] = "Clients can check their enrollment status; devices are added only through invitations.",
        ["EnrollmentPoliciesNote"] = "Enrollment policies apply to new devices only; registered devices keep their access.",
        ["SavePolicy"] = "Save policy",
        ["WaitingRegistrations"] = "Waiting registrations",
        ["ApproveSelected"] = "Approve selected",
        ["DenySelected"] = "Deny selected",
        ["Channels"] = "Channels",
        ["ColorEllipsis"] = "Color…",
        ["Create"] = "Create",
        ["Update"] = "Update",
        ["Delete"] = "Delete",
        ["AccessPolicyForSelectedDevice"] = "Access policy for the selected device",
        ["DevicesAndEnrollments"] = "Devices and enrollments",
        ["SingleUse24HourInvitationsNote"] = "Invitations are single-use and expire after 24 hours.",
        ["CreateInvitation"] = "Create invitation",
        ["ReleaseDevice"] = "Release device",
        ["ApplyChannels"] = "Apply channels",
        ["CancelInvitation"] = "Cancel invitation",
        ["InvitationEmail"] = "Invitation email",
        ["CopyToClipboard"] = "Copy to clipboard",
    };

    /// <summary>The two-letter code of the language the texts are shown in.</summary>
    public static string Language { get; private set; } = "en";

    public static bool IsRightToLeft => CultureInfo.GetCultureInfo(Language).TextInfo.IsRightToLeft;

    public static string Thanks => L("Thank you for choosing BellaVel!");

    public static string Thanks1Text => L("Your team chat stays on your own network, run by you.");

    /// <summary>
    /// Picks the user's interface language when texts exist for it, else English, and makes it the
    /// interface culture of the app's threads.
    /// </summary>
    public static void InitializeApplicationLanguage()
    {
        var wanted = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        Language = Languages.Contains(wanted) ? wanted : Languages[0];
        if (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName != Language)
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(Language);
    }

    /// <summary>The text in the current language; English, and text without an entry, come back as given.</summary>
    public static string L(string text) => text;

    /// <summary>Example: F($"{1234:N0} bytes") gives "1,234 bytes" in an English culture.</summary>
    public static string F(FormattableString text) =>
        string.Format(CultureInfo.CurrentCulture, L(text.Format), text.GetArguments());

    /// <summary>The text of a markup key such as "UiText.Refresh"; an unknown key shows as itself.</summary>
    internal static string Keyed(string key)
    {
        var name = key.StartsWith("UiText.", StringComparison.Ordinal) ? key["UiText.".Length..] : key;
        return Keys.TryGetValue(name, out var text) ? L(text) : key;
    }
}
