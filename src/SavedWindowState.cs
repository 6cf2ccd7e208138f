/*
 * A window's position, size and maximized flag, kept as one record.
 */
namespace CalviVia.Windows;

internal sealed record SavedWindowState(int X, int Y, int Width, int Height, bool Maximized);
