/*
 * A borderless, topmost one-row chat input with a close button, plus an optional translucent
 * history pane in its own layered window directly above. PlaceAbove sizes and positions both, on
 * construction and again whenever the history changes. Return hands the trimmed text to Sent and
 * Escape closes, but both keys are left to the text box during IME composition. Mouse wheel input
 * over the history area, or on the pane itself, is turned into whole scroll steps.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace JalriNia {
  // One-line input above the fox; Return sends, Escape discards.
  internal sealed class ChatComposer : Form {
    internal const int MessageLimit = 60;
    private readonly ComposerText input; private readonly Button closeButton;
    private readonly Panel fill; private readonly Font chatFont; private readonly ChatHistory history;
    private readonly HistoryPane historyPane;
    private Rectangle screenArea, ownerBounds, historyBounds;
    private int wheelDelta;
    /// <summary>
    /// The input is cleared only when no handler is attached or the handler returns true.
    /// </summary>
    public event Func<string, bool> Sent;
    private readonly ToolTip commandError = new ToolTip();
    /// <summary>
    /// With a null history, no pane is created and the form is only the input row.
    /// </summary>
    public ChatComposer(Rectangle screen, Rectangle owner, ChatHistory history = null) {
      Text = "Take A Walk"; AccessibleName = "聊天输入框";
      FormBorderStyle = FormBorderStyle.None;
      StartPosition = FormStartPosition.Manual; ShowInTaskbar = false;
      TopMost = true; BackColor = Color.White; chatFont = new Font("Microsoft YaHei", 14f,GraphicsUnit.Pixel);
      Font = chatFont;
      fill = new Panel{BackColor=Color.White};
      input = new ComposerText{ AccessibleName = "消息",
        Font = Font, BorderStyle = BorderStyle.None,
        MaxLength = MessageLimit, BackColor = fill.BackColor, ForeColor=Color.Black };
      closeButton = new CloseGlyph{AccessibleName="关闭聊天输入框",
        BackColor=fill.BackColor,ForeColor=input.ForeColor,Cursor=Cursors.Hand};
      closeButton.Click += delegate { Close(); };
      fill.Controls.Add(input); fill.Controls.Add(closeButton);
      this.history = history;
      if (history != null) {
        history.Latest();
        historyPane = new HistoryPane(this, chatFont, ScrollHistory);
        // Every history change re-runs PlaceAbove with the last screen and owner rectangles. This
        // subscription is removed in Dispose.
        history.Changed += RefreshHistory;
      }
      Controls.Add(fill); PlaceAbove(screen, owner);
    }

    internal void PlaceAbove(Rectangle screen, Rectangle owner) {
      screenArea = screen; ownerBounds = owner;
      // The box is at most 440 pixels wide and never wider than the owner or the screen.
      int width = Math.Min(screen.Width, Math.Min(440, owner.Width));
      int rowHeight = Math.Max(38, Font.Height + 17);
      int historyHeight = 0;
      if (historyPane != null) {
        // The room for history is the larger gap above or below the owner, less the 6-pixel gap
        // and the input row. Under 64 pixels, the pane may instead use the full screen height
        // minus the row.
        int side = Math.Max(owner.Top - screen.Top, screen.Bottom - owner.Bottom) - 6 - rowHeight;
        int limit = side >= 64 ? side
          : Math.Max(0, screen.Height - rowHeight);
        historyHeight = historyPane.LayoutRows(history.Page(), width, limit);
      }
      int height = rowHeight + historyHeight;
      int left = Math.Max(screen.Left, Math.Min(owner.Left, screen.Right - width));
      // The block sits 6 pixels above the owner, or 6 below it, clamped to the screen, if it would
      // pass the screen top. For example, owner top 500, row 38 and history 200 give top 256:
      // history at 256..456 and the input at 456.
      int top = owner.Top - 6 - height;
      if (top < screen.Top) top = Math.Max(screen.Top,
        Math.Min(screen.Bottom - height, owner.Bottom + 6));
      historyBounds = new Rectangle(left, top, width, historyHeight);
      // The form covers only the input row, and the history window occupies historyBounds just
      // above it.
      ClientSize = new Size(width, rowHeight);
      fill.Bounds = new Rectangle(1, 1, width - 2, rowHeight - 2);
      // The 49 pixels left on the right hold the 27-pixel close button set 33 from the fill's
      // right edge.
      input.Bounds = new Rectangle(10, (rowHeight - 2 - Font.Height) / 2, Math.Max(0, fill.Width - 49), Font.Height + 2);
      closeButton.Bounds = new Rectangle(fill.Width - 33, (rowHeight - 2 - 27) / 2, 27, 27);
      Location = new Point(left, top + historyHeight);
      PositionHistory();
    }
    internal int VisibleHistoryRows { get {
      return historyPane == null ? 0 : historyPane.VisibleRows; } }
    private void RefreshHistory() { PlaceAbove(screenArea, ownerBounds); }
    protected override void OnMouseWheel(MouseEventArgs e) {
      // Cursor.Position and historyBounds are both in screen coordinates. Marking the event
      // handled keeps the wheel from acting elsewhere.
      if (historyPane != null && historyBounds.Contains(Cursor.Position)) {
        HandledMouseEventArgs handled = e as HandledMouseEventArgs;
        if (handled != null) handled.Handled = true;
        ScrollHistory(e.Delta); return;
      }
      base.OnMouseWheel(e);
    }
    private void ScrollHistory(int delta) {
      // Deltas accumulate until a full 120 notch: two deltas of 60 give one step, and -180 gives
      // -1 step and keeps -60.
      wheelDelta += delta; int steps = wheelDelta / 120; wheelDelta %= 120;
      if (steps != 0) history.Scroll(steps, historyPane.VisibleRows);
    }
    protected override void OnVisibleChanged(EventArgs e) {
      base.OnVisibleChanged(e); PositionHistory();
    }
    private void PositionHistory() {
      if (historyPane == null) return;
      // The pane is shown only while the composer is visible and not being disposed.
      if (Visible && !Disposing) historyPane.Place(historyBounds); else historyPane.Hide();
    }
    /// <summary>
    /// Throws InvalidOperationException unless the input is white with black text and the history
    /// ends exactly at the form's top. It then checks the pane's pixels and feeds it a wheel of the
    /// given notches.
    /// </summary>
    internal void VerifyHistoryStyleAndWheel(int steps) {
      if (input.BackColor != Color.White || input.ForeColor != Color.Black ||
        historyBounds.Bottom != Top)
        throw new InvalidOperationException("An opaque white input sits below the translucent history.");
      historyPane.Place(historyBounds); historyPane.VerifyStyleAndWheel(steps);
      historyPane.Hide();
    }
    protected override void OnShown(EventArgs e) {
      base.OnShown(e); FocusInput();
    }
    internal void FocusInput() { Activate(); input.Focus(); }
    protected override bool ProcessCmdKey(ref Message message, Keys key) {
      // During IME composition, Return and Escape go to the text box, so they finish the
      // composition instead of sending or closing.
      if (input.Composing) return base.ProcessCmdKey(ref message, key);
      if (key == Keys.Escape) { Close(); return true; }
      if (key == Keys.Return) {
        string text = input.Text.Trim();
        // Whitespace-only input still consumes Return, and text a handler rejects stays in the
        // box.
        if (text.Length > 0 && (Sent == null || Sent(text))) input.Clear();
        return true;
      }
      return base.ProcessCmdKey(ref message, key);
    }
    internal void ShowCommandError(string message) {
      // Shown 8 pixels in, just below the form, for 3.5 seconds.
      commandError.Show(message, this, 8, Height + 4, 3500);
    }
    internal void ShowSendError(string text, string message) {
      // The failed text is restored only if nothing new has been typed, with the caret at the end.
      if (!string.IsNullOrEmpty(text) && input.TextLength == 0) { input.Text = text;
        input.SelectionStart = input.TextLength; }
      ShowCommandError(message);
    }
    protected override void Dispose(bool disposing) {
      // Unhooking before base disposal keeps a later history change from re-laying out a disposed
      // form. The pane, tooltip and font are released after it.
      if (disposing && history != null) history.Changed -= RefreshHistory;
      base.Dispose(disposing);
      if (disposing) { if (historyPane != null) historyPane.Dispose();
        commandError.Dispose(); chatFont.Dispose(); }
    }
    /// <summary>
    /// LayoutRows must run before Place: it measures wrapped lines into rows, which Place then
    /// paints.
    /// </summary>
    private sealed class HistoryPane : LayeredChatWindow {
      private const int Inset = 9, MouseWheel = 0x020A, MouseActivate = 0x0021,
        NoMouseActivation = 3;
      private readonly List<Row> rows = new List<Row>();
      private readonly Bitmap measureSurface = new Bitmap(1, 1);
      private readonly StringFormat wrap = (StringFormat)StringFormat.GenericDefault.Clone();
      private readonly Font font; private readonly Action<int> scroll;
      public int VisibleRows { get { return rows.Count; } }
      public HistoryPane(Form owner, Font font, Action<int> scroll) : base(owner, false) {
        this.font = font; this.scroll = scroll;
      }
      /// <summary>
      /// Walks the page from its last record backwards, adding rows from a 12-pixel start plus a
      /// 4-pixel gap each. It stops when the next row would pass limit, but always keeps the first.
      /// It returns the used height capped at limit, or the font height plus 16 for an empty page.
      /// </summary>
      internal int LayoutRows(List<ChatRecord> page, int width, int limit) {
        rows.Clear(); int top = 12, textWidth = Math.Max(1, width - Inset * 2);
        using (Graphics g = Graphics.FromImage(measureSurface)) {
          for (int i = page.Count - 1; i >= 0; i--) {
            string text = page[i].DisplayLine();
            int textHeight = (int)Math.Ceiling(g.MeasureString(
              text, font, textWidth, wrap).Height);
            if (rows.Count != 0 && top + textHeight + 4 > limit) break;
            rows.Add(new Row{Text=text,Height=textHeight}); top += textHeight + 4;
          }
        }
        return Math.Min(limit, rows.Count == 0 ? font.Height + 16 : top);
      }
      internal void Place(Rectangle bounds) {
        PaintLayer(bounds, delegate(Graphics g) {
          g.Clear(Color.FromArgb(64, Color.White)); int y = Inset - 3;
          if (rows.Count == 0) g.DrawString("暂无聊天记录", font, Brushes.Black,
            Inset, y);
          // rows[0] is the page's last record, so drawing from the end puts the oldest kept row on
          // top and the newest next to the input.
          for (int i = rows.Count - 1; i >= 0; i--) {
            Row row = rows[i];
            g.DrawString(row.Text, font, Brushes.Black, new RectangleF(Inset,y,
              Math.Max(1, bounds.Width - Inset * 2), row.Height + 1), wrap);
            y += row.Height + 4;
          }
        });
      }
      protected override void WndProc(ref Message m) {
        if (m.Msg == MouseWheel) {
          // The signed wheel delta is the high word of wParam.
          scroll((short)(m.WParam.ToInt64() >> 16));
          m.Result = IntPtr.Zero; return;
        }
        // Returning MA_NOACTIVATE keeps clicks on the pane from taking activation from the
        // composer.
        if (m.Msg == MouseActivate) { m.Result = new IntPtr(NoMouseActivation);
          return; }
        base.WndProc(ref m);
      }
      /// <summary>
      /// Throws unless the pane is showing, its top-left pixel is white at alpha 64, and some pixel
      /// is opaque black. It then sends itself a wheel message of steps × 120.
      /// </summary>
      internal void VerifyStyleAndWheel(int steps) {
        if (!Showing || Pixels.GetPixel(0,0).ToArgb() !=
          Color.FromArgb(64, Color.White).ToArgb())
          throw new InvalidOperationException("The chat history background is white at 25% opacity.");
        bool black = false;
        for (int y = 0; y < Pixels.Height && !black; y++)
          for (int x = 0; x < Pixels.Width && !black; x++)
            black = Pixels.GetPixel(x, y).ToArgb() == Color.Black.ToArgb();
        if (!black) throw new InvalidOperationException("The text stays solid black on the translucent layer.");
        Message wheel = Message.Create(Handle, MouseWheel, new IntPtr(steps * 120 << 16), IntPtr.Zero);
        WndProc(ref wheel);
      }
      public override void Dispose() { base.Dispose(); wrap.Dispose();
        measureSurface.Dispose(); }
      private struct Row { public string Text; public int Height; }
    }
    /// <summary>
    /// Tracks WM_IME_STARTCOMPOSITION and WM_IME_ENDCOMPOSITION so the form can tell when keys
    /// belong to the IME.
    /// </summary>
    private sealed class ComposerText : TextBox {
      public bool Composing { get; private set; }
      protected override void WndProc(ref Message m) {
        if (m.Msg == 0x010D) Composing = true;
        if (m.Msg == 0x010E) Composing = false;
        base.WndProc(ref m);
      }
    }
    private sealed class CloseGlyph : Button {
      public CloseGlyph() { FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0;
        FlatAppearance.MouseOverBackColor = Color.FromArgb(239,239,239);
        FlatAppearance.MouseDownBackColor = Color.FromArgb(221,221,221); }
      /// <summary>
      /// Draws a 9 × 9 pixel cross from two diagonals centred on the button.
      /// </summary>
      protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e); int x = Width / 2 - 4, y = Height / 2 - 4;
        using (SolidBrush ink = new SolidBrush(ForeColor)) for (int i = 0; i < 9; i++) {
          e.Graphics.FillRectangle(ink, x+i, y+i,1,1); e.Graphics.FillRectangle(ink, x+8-i, y+i,1,1);
        }
      }
    }
  }
}
