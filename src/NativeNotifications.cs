using System.Media;

namespace CalviVia.Windows;

internal static class NativeNotifications
{
    /// <summary>
    /// Plays the system's notification sound; a missing sound device is ignored.
    /// </summary>
    internal static void PlayNewMailSound()
    {
        try { SystemSounds.Asterisk.Play(); }
        catch { }
    }
}
