/*
 * The ways the client draws attention to itself: bringing a window to the front (also out of the
 * tray, where it is hidden), flashing its taskbar button, and the two sounds. A sound is taken
 * from the user's sounds folder (message.wav, connected.wav) when there is one, else it is the
 * matching Windows sound.
 */
using System.Media;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace BellaVel.Desktop.Services;

/// <summary>Restores, flashes and plays sounds for the main window.</summary>
public static class Notifier
{
    /// <summary>The folder holding the user's own sounds; null plays the Windows sounds.</summary>
    public static string? CustomSoundFolder { get; set; }

    /// <summary>Shows the window, out of the tray or the taskbar, and brings it to the front.</summary>
    public static void Restore(Window window)
    {
        window.Show();
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }
        window.Activate();
        // Windows may refuse the foreground to a background program; a topmost flip still raises it.
        if (!window.Topmost)
        {
            window.Topmost = true;
            window.Topmost = false;
        }
        window.Focus();
    }

    /// <summary>Flashes the taskbar button until the window comes to the front.</summary>
    public static void Flash(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero)
        {
            return;
        }
        var info = new FlashInfo
        {
            Size = (uint)Marshal.SizeOf<FlashInfo>(),
            Window = handle,
            Flags = FlashAll | FlashUntilForeground,
        };
        FlashWindowEx(ref info);
    }

    public static void PlayMessage() => Play("message.wav", SystemSounds.Asterisk);

    public static void PlayConnected() => Play("connected.wav", SystemSounds.Exclamation);

    private static void Play(string fileName, SystemSound fallback)
    {
        var custom = CustomSoundFolder is null ? null : Path.Combine(CustomSoundFolder, fileName);
        try
        {
            if (custom is not null && File.Exists(custom))
            {
                new SoundPlayer(custom).Play();
                return;
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or TimeoutException)
        {
            // A broken sound file falls back to the Windows sound.
        }
        fallback.Play();
    }

    private const uint FlashAll = 0x3;
    private const uint FlashUntilForeground = 0xC;

    [StructLayout(LayoutKind.Sequential)]
    private struct FlashInfo
    {
        public uint Size;
        public IntPtr Window;
        public uint Flags;
        public uint Count;
        public uint Timeout;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool FlashWindowEx(ref FlashInfo info);
}
