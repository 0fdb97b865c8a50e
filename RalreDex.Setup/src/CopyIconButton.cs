/*
 * Draws a copy-to-clipboard glyph of two overlapping outlined rectangles, centred on a button with
 * no text whose accessible name and description tell screen readers what it does.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RalreDex.Setup;

internal sealed class CopyIconButton : Button
{
    public CopyIconButton()
    {
        AccessibleName = "Скопировать пароль";
        AccessibleDescription = "Копирует созданный пароль в буфер обмена";
        TabStop = true;
        Text = string.Empty;
        FlatStyle = FlatStyle.Standard;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(Enabled ? SystemColors.ControlText : SystemColors.GrayText, 1.45F);
        var x = (ClientSize.Width - 16) / 2;
        var y = (ClientSize.Height - 16) / 2;
        // The back rectangle is drawn first, and filling the front area with BackColor erases its
        // hidden part before the front outline is drawn on top.
        e.Graphics.DrawRectangle(pen, x + 5, y + 1, 9, 10);
        using var clear = new SolidBrush(BackColor);
        e.Graphics.FillRectangle(clear, x + 1, y + 5, 10, 10);
        e.Graphics.DrawRectangle(pen, x + 1, y + 5, 9, 10);
    }
}
