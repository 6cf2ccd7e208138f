/*
 * Stores a window's position, size and maximized flag as JSON in the user's local application data
 * folder, and reads them back. Load returns null for missing, unreadable or out-of-range data, and
 * otherwise fits the saved rectangle to a screen. Save writes a side file first and then moves it
 * over the real one.
 */
using System.Drawing;
using System.Text.Json;

namespace CalviVia.Windows;

/// <summary>Restores the last normal window rectangle.</summary>
internal static class WindowStateStore
{
    private static readonly string StatePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CalviVia", "window-state.json");

    internal static SavedWindowState? Load()
    {
        try
        {
            if (!File.Exists(StatePath)) return null;
            var saved = JsonSerializer.Deserialize<SavedWindowState>(File.ReadAllText(StatePath));
            // Sizes under 600x400 or over 20,000 are treated as unusable and yield null.
            if (saved is null || saved.Width < 600 || saved.Height < 400 ||
                saved.Width > 20_000 || saved.Height > 20_000)
                return null;
            return FitToAvailableScreen(saved);
        }
        catch
        {
            return null;
        }
    }

    internal static void Save(Rectangle bounds, bool maximized)
    {
        try
        {
            // This uses the same minimum as Load, so anything saved here passes Load's size check.
            if (bounds.Width < 600 || bounds.Height < 400) return;
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
            var tempPath = StatePath + ".new";
            var json = JsonSerializer.Serialize(
                new SavedWindowState(bounds.X, bounds.Y, bounds.Width, bounds.Height, maximized));
            File.WriteAllText(tempPath, json);
            // If the write fails, the old state file is left untouched.
            File.Move(tempPath, StatePath, overwrite: true);
        }
        catch
        {
        }
    }

    private static SavedWindowState FitToAvailableScreen(SavedWindowState saved)
    {
        var requested = new Rectangle(saved.X, saved.Y, saved.Width, saved.Height);
        // The first screen showing at least a 120x80 piece of the rectangle wins, else the primary
        // screen.
        var screen = Screen.AllScreens.FirstOrDefault(candidate =>
        {
            var visible = Rectangle.Intersect(candidate.WorkingArea, requested);
            return visible.Width >= 120 && visible.Height >= 80;
        }) ?? Screen.PrimaryScreen;
        var area = screen?.WorkingArea ?? new Rectangle(0, 0, 1440, 900);
        // On a 1280-wide area, a saved width of 2000 becomes 1280 and 700 becomes 900.
        var width = Math.Clamp(saved.Width, Math.Min(900, area.Width), area.Width);
        var height = Math.Clamp(saved.Height, Math.Min(600, area.Height), area.Height);
        // With area 0..1280 and width 1000, a saved X of 500 becomes 280, keeping the right edge
        // on screen.
        var x = Math.Clamp(saved.X, area.Left, Math.Max(area.Left, area.Right - width));
        var y = Math.Clamp(saved.Y, area.Top, Math.Max(area.Top, area.Bottom - height));
        return saved with { X = x, Y = y, Width = width, Height = height };
    }
}
