/*
 * Reports whether the process was started with the offline preview flag.
 */
namespace CalviVia.Windows;

internal static class ClientMode
{
    internal static bool OfflinePreview => Environment.GetCommandLineArgs()
        .Contains("--offline-preview", StringComparer.Ordinal);
}
