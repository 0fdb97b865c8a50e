using System.Drawing;
using System.Windows.Forms;

namespace RalreDex.Agent;

/// <summary>
/// The product tab strip of the workspace window. Headers are owner-drawn so the live LFlux page
/// can carry a red unread badge in the same colours as the conversation list.
/// </summary>
internal sealed class ProductTabControl : TabControl
{
    private int _lFluxUnreadCount;

    public ProductTabControl()
    {
        Dock = DockStyle.Fill;
        DrawMode = TabDrawMode.OwnerDrawFixed;
        SizeMode = TabSizeMode.Fixed;
        // Fixed headers leave room for the badge after the longest title.
        ItemSize = new Size(230, 34);
    }

    /// <summary>
    /// The page that shows the badge; the locked LFlux page never does.
    /// </summary>
    public TabPage? LFluxPage { get; set; }

    /// <summary>
    /// Negative values count as 0; only a real change repaints the headers.
    /// </summary>
    public int LFluxUnreadCount
    {
        get => _lFluxUnreadCount;
        set
        {
            var normalized = Math.Max(0, value);
            if (_lFluxUnreadCount == normalized) return;
            _lFluxUnreadCount = normalized;
            Invalidate();
        }
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        base.OnDrawItem(e);
        if (e.Index < 0 || e.Index >= TabPages.Count) return;
        var page = TabPages[e.Index];
        var selected = e.Index == SelectedIndex;
        using var background = new SolidBrush(selected ? Color.FromArgb(242, 235, 255) : Color.White);
        e.Graphics.FillRectangle(background, e.Bounds);
        var showBadge = _lFluxUnreadCount > 0 && ReferenceEquals(page, LFluxPage);
        var textBounds = new Rectangle(e.Bounds.Left + 10, e.Bounds.Top, e.Bounds.Width - (showBadge ? 52 : 20), e.Bounds.Height);
        using var titleFont = new Font(Font, selected ? FontStyle.Bold : FontStyle.Regular);
        TextRenderer.DrawText(e.Graphics, page.Text, titleFont, textBounds,
            selected ? Color.FromArgb(58, 23, 100) : Color.FromArgb(90, 73, 105),
            TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
        if (!showBadge) return;
        var badge = new Rectangle(e.Bounds.Right - 38, e.Bounds.Top + (e.Bounds.Height - 22) / 2, 28, 22);
        // Counts above 99 show as "99+", as in the conversation list.
        var count = _lFluxUnreadCount > 99 ? "99+" : _lFluxUnreadCount.ToString();
        using var badgeBrush = new SolidBrush(Color.FromArgb(214, 45, 52));
        e.Graphics.FillEllipse(badgeBrush, badge);
        using var countFont = new Font(Font, FontStyle.Bold);
        TextRenderer.DrawText(e.Graphics, count, countFont, badge, Color.White,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }
}
