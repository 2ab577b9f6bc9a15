/*
 * Callers read IsEnabled and call SetEnabled to switch the entry.
 */
namespace BellaVel.Desktop.Services;
/// <summary>The per-user start-with-Windows entry.</summary>
internal interface IWindowsStartupRegistration
{
    bool IsEnabled { get; }
    void SetEnabled(bool enabled);
}
