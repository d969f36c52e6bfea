/*
 * Provides two editor controls. ActionEditor previews one animal motion. Its combo boxes pick an
 * ActionTimeline, and a 16 ms timer advances it by real elapsed time. Each step redraws a small
 * bitmap that the screen panel scales up, and cues reached during playback or by clicking the
 * track sound through a Soundscape that is created on demand and disposed on every pause. The
 * nested ActionTrack reads the owner's timeline directly and calls the owner's Seek for clicks and
 * scrubbing. WorldViewBar shows the visible slice of a wrapping world and turns clicks, drags and
 * arrow keys into CenterRequested events, while its own view changes only through SetView.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace JalriNia {
  /// <summary>
  /// Owns the current timeline, the audio player and the playback timer. ChangeClip and Seek pause
  /// before they touch the timeline, so the timer and sound stop whenever the clip or position is
  /// replaced.
  /// </summary>
  sealed class ActionEditor : UserControl {
    readonly ComboBox animal = EditorWindow.ChoiceBox(), action = EditorWindow.ChoiceBox();
    readonly Label timestamp = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight };
    readonly Panel screen = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
    /// <summary>
    /// Fixed-size off-screen frame. RefreshFrame paints into it and the screen panel only scales
    /// it, so all drawing coordinates in RefreshFrame are in these 146×82 pixels.
    /// </summary>
    readonly Bitmap image = new Bitmap(146,82);
    readonly Button play;
    readonly ActionTrack track;
    readonly Timer timer = new Timer { Interval = 16 };
    readonly Stopwatch clock = new Stopwatch();
    ActionTimeline timeline;
    /// <summary>
    /// Either 1 or -1, flipped by the facing button and passed unchanged to AnimalArt.DrawFrame.
    /// </summary>
    int facing = 1;
    /// <summary>
    /// Null except while cues may sound. Pause and Dispose release it, and PlayCue creates it again
    /// on demand.
    /// </summary>
    Soundscape audio;

    internal ActionEditor(AnimalKind initialAnimal) {
      BackColor = EditorWindow.Background;
      ForeColor = EditorWindow.TextColor;
      Dock = DockStyle.Fill;
      animal.Width = 108;
      animal.AccessibleName = "动物";
      action.Width = 86;
      action.AccessibleName = "动作";
      foreach (var value in AnimalArt.Selectable) animal.Items.Add(AnimalArt.Name(value));
      for (int row = 0; row < AnimalArt.RowCount; row++) action.Items.Add(AnimalArt.RowCaption(row));
      animal.SelectedIndex = animal.Items.IndexOf(AnimalArt.Name(initialAnimal));
      action.SelectedIndex = 0;
      play = EditorWindow.Button("播放", delegate { Toggle(); }, true);
      track = new ActionTrack(this) { Dock = DockStyle.Fill, Margin = Padding.Empty };
      var controls = EditorWindow.Horizontal();
      controls.Controls.AddRange(new Control[] { animal, action, play, EditorWindow.Button("切换朝向", delegate { facing *= -1; RefreshFrame(); }, false) });
      var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Margin = Padding.Empty };
      layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 43f));
      layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
      layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 108f));
      layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
      layout.Controls.Add(controls, 0, 0);
      layout.Controls.Add(screen, 0, 1);
      layout.Controls.Add(track, 0, 2);
      layout.Controls.Add(timestamp, 0, 3);
      Controls.Add(layout);
      screen.Paint += delegate(object sender, PaintEventArgs e) {
        // Uses an integer scale of at least 1 so pixels stay square. A 400×200 panel gives
        // min(400/146, 200/82) = min(2, 2) = 2, so the image is drawn at 292×164 with offsets (54,
        // 18) to centre it.
        int scale = Math.Max(1, Math.Min(screen.Width / image.Width, screen.Height / image.Height));
        Rectangle area = new Rectangle((screen.Width - image.Width * scale) / 2, (screen.Height - image.Height * scale) / 2, image.Width * scale, image.Height * scale);
        Grove.DrawScaled(e.Graphics, image, area);
      };
      timer.Tick += delegate {
        // Caps the step at 0.12 s so a stalled UI thread cannot make the preview leap far ahead.
        // Restarting the stopwatch means the next tick measures only its own interval.
        double seconds = Math.Min(0.12, clock.Elapsed.TotalSeconds);
        clock.Restart();
        // Advance returns false only when a non-looping clip reaches its end, which stops playback
        // on the last frame.
        if (!timeline.Advance(seconds, PlayCue)) Pause();
        RefreshFrame();
      };
      animal.SelectedIndexChanged += delegate { ChangeClip(); };
      action.SelectedIndexChanged += delegate { ChangeClip(); };
      // The initial selections above are set before these handlers are attached, so this explicit
      // call builds the first timeline, which the track and RefreshFrame need.
      ChangeClip();
    }

    /// <summary>
    /// Discards the old timeline. The new one starts at position 0 with its cue cursor on the first
    /// cue.
    /// </summary>
    void ChangeClip() {
      Pause();
      timeline = new ActionTimeline(AnimalArt.Selectable[animal.SelectedIndex], AnimalArt.RowMotion(action.SelectedIndex));
      RefreshFrame();
    }
    void Toggle() {
      if (timer.Enabled) { Pause(); return; }
      // A finished non-looping clip restarts from 0 when played again; otherwise playback resumes
      // where it stopped.
      if (timeline.Position >= timeline.Length) timeline.Seek(0.0);
      // Clips with cues get a new Soundscape for each play run. Clips without cues create none
      // here.
      if (timeline.Cues.Count > 0) { StopAudio(); audio = new Soundscape(null); }
      play.Text = "暂停";
      clock.Restart();
      timer.Start();
      track.Invalidate();
    }
    internal void Pause() { timer.Stop(); play.Text = "播放"; StopAudio(); }
    void StopAudio() { if (audio != null) { audio.Dispose(); audio = null; } }
    /// <summary>
    /// Callback handed to Advance and Seek; it creates the player lazily because Pause may have
    /// disposed it.
    /// </summary>
    void PlayCue(MotionEvent motion) {
      if (audio == null) audio = new Soundscape(null);
      audio.PlayMotion(motion);
    }
    /// <summary>
    /// Used by track clicks and scrubbing. It stops playback, lets the timeline clamp the time, and
    /// sounds the clicked cue once when one is passed.
    /// </summary>
    void Seek(double position, MotionEvent motion = MotionEvent.None) {
      Pause();
      timeline.Seek(position);
      if (motion != MotionEvent.None) PlayCue(motion);
      RefreshFrame();
    }
    void RefreshFrame() {
      using (var g = new Grove.Pixels(image)) {
        g.Canvas.Clear(EditorWindow.Surface);
        g.Box(0x44594D, 8, 63, 130, 1); g.Box(0x354C42, 8, 64, 130, 6);
        Grove.DrawPetShadow(g, 73, 63, timeline.Lift, 1.0);
        AnimalArt.DrawFrame(g, 73, 63 - timeline.Lift, timeline.Animal, timeline.Motion, timeline.Frame, facing);
      }
      // Frames holds one more boundary than there are frames, so Length - 1 is the frame count and
      // Frame + 1 is the current frame counted from 1.
      timestamp.Text = string.Format("{0:0.00} / {1:0.00} 秒    ·    帧 {2} / {3}",
        timeline.Position, timeline.Length, timeline.Frame + 1, timeline.Frames.Length - 1);
      screen.Invalidate(); track.Invalidate();
    }
    internal void VerifyTrack() {
      // Setting SelectedIndex raises SelectedIndexChanged, so ChangeClip has already replaced the
      // timeline before each Seek and check runs.
      action.SelectedIndex = 2; Seek(.33881578947368424);
      if (timeline.Lift <= 0 || timeline.Cues.Count != 2 || timeline.Cues[1].Time != Pet.JumpDuration)
        throw new InvalidOperationException("The jump preview must align both audio cues with its animation.");
      action.SelectedIndex = 1; Seek(timeline.Cues[1].Time);
    }
    /// <summary>
    /// Stops the timer before the audio and the bitmap it works with are released.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) { timer.Dispose(); StopAudio(); image.Dispose(); } base.Dispose(disposing); }

    /// <summary>
    /// Keeps no timeline of its own. It reads owner.timeline on every paint and hit test, so a new
    /// clip shows after the next Invalidate.
    /// </summary>
    sealed class ActionTrack : Control {
      readonly ActionEditor owner;
      bool scrubbing;
      ActionTimeline Timeline { get { return owner.timeline; } }
      /// <summary>
      /// Pixels between the 82-pixel label gutter and a 12-pixel right margin, kept at least 1 so
      /// Scrub never divides by zero.
      /// </summary>
      float WidthOfTrack { get { return Math.Max(1, Width - Gutter - 12); } }
      const int Gutter = 82;

      internal ActionTrack(ActionEditor owner) {
        this.owner = owner;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = EditorWindow.Surface;
      }
      /// <summary>
      /// Linear map from seconds to pixels. With a 394-pixel control the track is 300 px wide, so
      /// half the clip length lands at 82 + 150 = 232.
      /// </summary>
      float X(double seconds) { return Gutter + WidthOfTrack * (float)(seconds / Timeline.Length); }
      protected override void OnPaint(PaintEventArgs e) {
        if (Timeline == null) return;
        Graphics g = e.Graphics;
        Color dim = EditorWindow.Dim;
        TextRenderer.DrawText(g, "动作帧", Font, new Point(10,37), dim);
        // Audio gets a third lane only when the selected motion has cues; frame lanes stay normal-sized.
        bool hasCues = Timeline.Cues.Count > 0;
        // The frame lane spans y 31–59 and the cue lane y 66–94, so grid lines and the playhead
        // reach 96 only when the cue lane exists.
        int frameBottom = hasCues ? 96 : 61;
        if (hasCues) TextRenderer.DrawText(g, "动作音效", Font, new Point(10,72), dim);
        using (Pen border = new Pen(EditorWindow.Border))
        using (SolidBrush surface = new SolidBrush(EditorWindow.Background))
        using (SolidBrush first = new SolidBrush(Color.FromArgb(69,101,88)))
        using (SolidBrush second = new SolidBrush(Color.FromArgb(54,83,74)))
        using (SolidBrush mark = new SolidBrush(Color.FromArgb(151,111,63)))
        using (Pen cue = new Pen(EditorWindow.Amber)) {
          // Grid spacing depends on clip length: a 0.4 s clip gets 50 ms ticks, 1.0 s gets 100 ms,
          // and 2.0 s gets 200 ms.
          double interval = Timeline.Length < .55 ? .05 : Timeline.Length > 1.2 ? .2 : .1;
          for (double time = 0; time <= Timeline.Length; time += interval) {
            float x = X(time); g.DrawLine(border, x, 23, x, frameBottom);
            TextRenderer.DrawText(g, (int)Math.Round(time * 1000) + " ms", Font, new Point((int)x, 4), dim);
          }
          g.FillRectangle(surface, Gutter, 31, WidthOfTrack, 28);
          if (hasCues) g.FillRectangle(surface, Gutter, 66, WidthOfTrack, 28);
          // Frames holds boundaries, so frame i spans Frames[i] to Frames[i+1]. A one-pixel gap
          // and the alternating brushes separate neighbouring frames, and numbers appear only in
          // blocks at least 24 px wide.
          for (int i = 0; i < Timeline.Frames.Length - 1; i++) {
            float left = X(Timeline.Frames[i]), right = X(Timeline.Frames[i+1]);
            g.FillRectangle(i % 2 == 0 ? first : second, left, 31, Math.Max(1, right - left - 1), 28);
            if (right - left >= 24) TextRenderer.DrawText(g, (i+1).ToString(), Font,
              Rectangle.FromLTRB((int)left,31,(int)right,59), EditorWindow.TextColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
          }
          foreach (var item in Timeline.Cues) {
            RectangleF box = CueBox(item); g.FillRectangle(mark, box);
            g.DrawLine(cue, box.Left, box.Top, box.Left, box.Bottom);
            // A cue's name is drawn only when its box is wider than 33 px; narrower boxes show
            // just the stroke and fill.
            if (box.Width > 33) TextRenderer.DrawText(g, ActionTimeline.CueName(item.Motion), Font, Rectangle.Round(box),
              EditorWindow.TextColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
          }
          float playhead = X(Timeline.Position); g.DrawLine(cue, playhead, 22, playhead, frameBottom + 2);
        }
      }
      RectangleF CueBox(ActionCue item) {
        // The box covers the sound's duration, cut off at the clip end, and keeps at least 3 px so
        // a very short or clipped sound stays clickable.
        float left = X(item.Time), right = X(Math.Min(Timeline.Length, item.Time + Soundscape.MotionDuration(item.Motion)));
        return new RectangleF(left, 66, Math.Max(3, right-left), 28);
      }
      protected override void OnMouseDown(MouseEventArgs e) {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left || e.X < Gutter) return;
        // Searched from the last cue because later boxes are painted over earlier ones where they
        // overlap.
        for (int index = Timeline.Cues.Count - 1; index >= 0; index--) {
          // Only the strokes are targets; the lane's empty gaps remain scrubbable.
          ActionCue item = Timeline.Cues[index];
          if (CueBox(item).Contains(e.Location)) { owner.Seek(item.Time, item.Motion); return; }
        }
        // Capture keeps move events coming when the pointer leaves the control. Scrubbing ends in
        // OnMouseCaptureChanged, which covers both mouse-up and capture lost to another window.
        scrubbing = true; Capture = true; Scrub(e.X);
      }
      protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (scrubbing) Scrub(e.X); }
      protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); Capture = false; }
      protected override void OnMouseCaptureChanged(EventArgs e) { base.OnMouseCaptureChanged(e); if (!Capture) scrubbing = false; }
      /// <summary>
      /// Inverse of X. Points left of the gutter or past the right end are clamped to 0 and Length
      /// by the timeline's Seek, and each call pauses playback.
      /// </summary>
      void Scrub(int x) { owner.Seek((x - Gutter) / WidthOfTrack * Timeline.Length); }
    }
  }

  /// <summary>
  /// Stores the view as a wrapped start plus a span in world units, so left + span exceeds
  /// WorldWidth when the view crosses the seam.
  /// </summary>
  sealed class WorldViewBar : Control {
    const int Inset = 10;
    /// <summary>
    /// The grab offset is the world distance from the pointer to the view centre when a drag
    /// starts; OnMouseMove adds it to each pointer position.
    /// </summary>
    double left, span, grabOffset;
    bool dragging;
    internal event Action<double> CenterRequested;
    internal double Start { get { return left; } }
    internal double Span { get { return span; } }

    internal WorldViewBar() {
      Height = 51; TabStop = true; Cursor = Cursors.Hand; AccessibleName = "世界导航轨道";
      SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }
    internal void SetView(double start, double width) {
      // The span is clamped to 0..WorldWidth, so the thumb never covers more than the whole track.
      left = Route.Wrap(start); span = Math.Max(0, Math.Min(Route.WorldWidth, width));
      AccessibleDescription = RangeLabel(); Invalidate();
    }
    string RangeLabel() {
      // The end coordinate is wrapped for display, and the seam note is added when the unwrapped
      // end reaches WorldWidth.
      return "视野 X " + Coordinate(left) + " → " + Coordinate(Route.Wrap(left + span)) +
        (left + span >= Route.WorldWidth ? "  跨环线接缝" : "") + "     ·     宽 " + Coordinate(span);
    }
    static string Coordinate(double value) { return value.ToString("N0", CultureInfo.InvariantCulture); }
    int TrackWidth { get { return Math.Max(1, ClientSize.Width - Inset * 2); } }
    float TrackX(double x) { return Inset + (float)(TrackWidth * x / Route.WorldWidth); }

    protected override void OnPaint(PaintEventArgs e) {
      base.OnPaint(e);
      e.Graphics.Clear(EditorWindow.Surface);
      using (var track = new SolidBrush(EditorWindow.Background))
      using (var border = new Pen(EditorWindow.Border))
      using (var thumb = new SolidBrush(EditorWindow.Amber)) {
        e.Graphics.FillRectangle(track, Inset, 9, TrackWidth, 12);
        // Draws a divider at every multiple of RegionWidth, from 0 up to Biomes.Count regions.
        for (int i = 0; i <= Biomes.Count; i++) {
          float x = TrackX(i * (double)Route.RegionWidth);
          e.Graphics.DrawLine(border, x, 9, x, 21);
        }
        double end = left + span;
        // A view crossing the seam is drawn in two pieces. With left = WorldWidth - 100 and span
        // 300, one piece runs from WorldWidth - 100 to WorldWidth and the other from 0 to 200.
        DrawThumb(e.Graphics, thumb, left, Math.Min(end, Route.WorldWidth));
        if (end > Route.WorldWidth) DrawThumb(e.Graphics, thumb, 0, end - Route.WorldWidth);
      }
      TextRenderer.DrawText(e.Graphics, RangeLabel(), Font, new Rectangle(Inset, 25, TrackWidth, 24),
        EditorWindow.TextColor, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
    }
    void DrawThumb(Graphics graphics, Brush brush, double from, double to) {
      if (to <= from) return;
      // Clamping the left edge keeps a thumb that starts at the world's end on the last track
      // pixel, and the 1-pixel minimum keeps a tiny span visible.
      graphics.FillRectangle(brush, Math.Min(TrackX(from), Inset + TrackWidth - 1), 8,
        Math.Max(1, TrackX(to) - TrackX(from)), 14);
    }
    /// <summary>
    /// Inverse of TrackX. The result is not wrapped here, since Navigate wraps the final centre.
    /// </summary>
    double WorldX(int pixel) { return (pixel - Inset) * (double)Route.WorldWidth / TrackWidth; }
    protected override void OnMouseDown(MouseEventArgs e) {
      base.OnMouseDown(e);
      // Only the bar row above the text label responds to clicks.
      if (e.Button != MouseButtons.Left || e.Y > 24) return;
      Focus();
      double pointer = WorldX(e.X);
      double center = left + span / 2;
      double offset = Route.Offset(pointer, center);
      // A click counts as on the thumb within half the span of the centre, or within 5 pixels'
      // worth of world units, so a narrow thumb stays easy to grab.
      bool onThumb = Math.Abs(offset) <= Math.Max(span / 2, 5 * (double)Route.WorldWidth / TrackWidth);
      if (onThumb) {
        // Keeping the pointer-to-centre distance stops the view from jumping when a drag begins on
        // the thumb.
        grabOffset = offset;
        dragging = true;
        Capture = true;
      } else {
        grabOffset = 0;
        dragging = true;
        Capture = true;
        // A click off the thumb centres the view on the pointer at once, then drags with no
        // offset.
        Navigate(pointer);
      }
    }
    protected override void OnMouseMove(MouseEventArgs e) {
      base.OnMouseMove(e);
      if (!dragging) return;
      Navigate(WorldX(e.X) + grabOffset);
    }
    protected override void OnMouseUp(MouseEventArgs e) {
      base.OnMouseUp(e);
      if (e.Button == MouseButtons.Left) Capture = false;
    }
    protected override void OnMouseCaptureChanged(EventArgs e) {
      base.OnMouseCaptureChanged(e);
      if (!Capture) dragging = false;
    }
    protected override bool IsInputKey(Keys keyData) {
      // Claiming the arrow keys stops the form from using them to move focus away from this
      // control.
      switch (keyData) { case Keys.Left: case Keys.Right: return true; }
      return base.IsInputKey(keyData);
    }
    protected override void OnKeyDown(KeyEventArgs e) {
      base.OnKeyDown(e);
      if (e.KeyCode != Keys.Left && e.KeyCode != Keys.Right) return;
      // Steps a tenth of the visible span, at least 1 world unit: a span of 800 moves the centre
      // by 80.
      double step = Math.Max(1.0, span / 10.0) * (e.KeyCode == Keys.Right ? 1.0 : -1.0);
      Navigate(left + span / 2 + step);
      e.Handled = true;
    }
    /// <summary>
    /// Only requests a new centre. The bar's own view changes only when a subscriber calls SetView.
    /// </summary>
    void Navigate(double center) { if (CenterRequested != null) CenterRequested(Route.Wrap(center)); }
    internal void VerifyDrag() {
      double center = Route.Wrap(left + span / 2);
      int startX = (int)Math.Round(TrackX(center));
      // Drags 45 px to the right unless that would leave the control, in which case it drags 45 px
      // to the left.
      int deltaPixels = startX + 45 < ClientSize.Width ? 45 : -45;
      OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, startX, 15, 0));
      OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, startX + deltaPixels, 15, 0));
      OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, startX + deltaPixels, 15, 0));
      // The check compares values updated by SetView, so it passes only when a CenterRequested
      // handler calls SetView before OnMouseMove returns.
      if (Math.Abs(Route.Offset(center, left + span / 2) - (WorldX(startX + deltaPixels) - WorldX(startX))) > 1)
        throw new InvalidOperationException("Dragging the overview thumb must move the scene by the same world distance.");
    }
  }
}
