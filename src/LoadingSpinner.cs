/*
 * Draws a light ring with a darker quarter arc that a timer turns by repainting on each tick, and
 * the timer runs only while the control is visible.
 */
namespace CalviVia.Windows;

/// <summary>
/// A turning arc that shows loading; it only animates while visible.
/// </summary>
internal sealed class LoadingSpinner : Control
{
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 40 };
    private int angle;

    internal LoadingSpinner()
    {
        Size = new Size(48, 48);
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        // Each 40 ms tick turns the arc 12 degrees, so one full turn takes 30 ticks, or 1.2
        // seconds.
        timer.Tick += (_, _) => { angle = (angle + 12) % 360; Invalidate(); };
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        timer.Enabled = Visible;
        base.OnVisibleChanged(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The 4-pixel inset and the smaller size keep the 5-pixel pen strokes inside the control.
        var bounds = new Rectangle(4, 4, Width - 9, Height - 9);
        using var track = new Pen(Color.FromArgb(220, 228, 235), 5);
        using var arc = new Pen(Color.FromArgb(40, 58, 74), 5);
        e.Graphics.DrawEllipse(track, bounds);
        e.Graphics.DrawArc(arc, bounds, angle, 90);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) timer.Dispose();
        base.Dispose(disposing);
    }
}
