/*
 * Two owner-drawn WinForms controls. HButton draws a polygon with its top-left and bottom-right
 * corners cut off, and picks its colours from its hover, pressed, Enabled and Primary state; the
 * mouse handlers set that state and call Invalidate so OnPaint redraws. HInput is a Panel that
 * hosts a borderless TextBox, places it in OnLayout, and draws a border whose colour and width
 * follow the inner box's focus.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>Angular button with a red fill and hover glow.</summary>
internal class HButton : Control
{
    /// <summary>
    /// Only OnPaint reads these flags. Leaving the control clears both, so a press that is dragged
    /// outside the button does not stay drawn as pressed.
    /// </summary>
    private bool hover, down;
    /// <summary>
    /// True gives the filled red gradient; false gives the faint translucent outline style. Setting
    /// it does not call Invalidate.
    /// </summary>
    public bool Primary = true;

    public HButton()
    {
        // SupportsTransparentBackColor must be set before BackColor can be Color.Transparent
        // below; WinForms throws otherwise.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                 | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Cursor = Cursors.Hand;
        ForeColor = Color.White;
        BackColor = Color.Transparent;
    }
    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = down = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { down = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        // Width - 1 and Height - 1 keep the one-pixel outline inside the client area, so the right
        // and bottom edges are not clipped.
        var r = new Rectangle(0, 0, Width - 1, Height - 1);
        int c = Theme.S(10f);                                 // clipped corner
        using (var path = new GraphicsPath())
        {
            // For a 100x40 button with c = 10, the points are (10,0), (99,0), (99,29), (89,39),
            // (0,39) and (0,10).
            path.AddPolygon(new[] { new Point(c, 0), new Point(r.Right, 0), new Point(r.Right, r.Bottom - c),
                                    new Point(r.Right - c, r.Bottom), new Point(0, r.Bottom), new Point(0, c) });
            if (Primary)
            {
                // Hover brightens the top colour and pressing darkens the bottom one. A disabled
                // button uses fixed dull colours whatever the mouse state.
                Color top = Enabled ? (hover ? Color.FromArgb(240, 80, 60) : Color.FromArgb(226, 66, 48)) : Color.FromArgb(70, 40, 38);
                Color bot = Enabled ? (down ? Color.FromArgb(150, 30, 22) : Color.FromArgb(178, 38, 28)) : Color.FromArgb(50, 30, 30);
                using (var br = new LinearGradientBrush(r, top, bot, LinearGradientMode.Vertical)) g.FillPath(br, path);
                using (var pen = new Pen(Enabled ? Color.FromArgb(255, 110, 90) : Color.FromArgb(90, 60, 58))) g.DrawPath(pen, path);
            }
            else
            {
                // Alpha colours let the parent background show through: a red tint at alpha 40 on
                // hover, otherwise white at alpha 14.
                using (var br = new SolidBrush(hover ? Color.FromArgb(40, 255, 74, 60) : Color.FromArgb(14, 255, 255, 255))) g.FillPath(br, path);
                using (var pen = new Pen(hover ? Theme.Red2 : Color.FromArgb(60, 255, 255, 255))) g.DrawPath(pen, path);
            }
        }
        // NoPrefix shows '&' literally instead of turning it into a mnemonic underline.
        TextRenderer.DrawText(g, Text, Font, r, Enabled ? ForeColor : Color.FromArgb(150, 150, 150),
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
    }
}

/// <summary>Dark, angular text box.</summary>
internal class HInput : Panel
{
    public readonly TextBox Box;
    private bool focus;
    public HInput(bool password)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                 | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.FromArgb(9, 11, 14);
        // The box uses the panel's BackColor and has no border, so the panel's painted frame is
        // the only visible edge.
        Box = new TextBox { BorderStyle = BorderStyle.None, BackColor = BackColor, ForeColor = Theme.Text,
                            Font = Theme.Body(11f, FontStyle.Regular) };
        if (password) Box.UseSystemPasswordChar = true;
        // Focus state comes from the inner TextBox's events; each change repaints the panel's
        // border.
        Box.GotFocus += (s, e) => { focus = true; Invalidate(); };
        Box.LostFocus += (s, e) => { focus = false; Invalidate(); };
        Controls.Add(Box);
        Cursor = Cursors.IBeam;
        // Clicks on the panel's margin around the box move focus into the box.
        Click += (s, e) => { Box.Focus(); };
    }
    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // The box gets an equal margin on the left and right and is centred vertically using its
        // own height.
        Box.Width = Width - Theme.S(20f);
        Box.Left = Theme.S(10f);
        Box.Top = (Height - Box.Height) / 2;
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // When focused, the border is red and drawn 1.5 pixels wide.
        using (var pen = new Pen(focus ? Theme.Red2 : Theme.Line, focus ? 1.5f : 1f))
            e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }
}
