/*
 * Simulates a pet walking on a wrapping trail, parses trail port addresses, lays out and paints
 * fading speech bubbles, merges overlapping sound ranges in a terrain document, and starts the
 * scene editor. Pet.Advance runs once per frame with the elapsed time and a walk direction that
 * ApplyWalkControl toggles. It moves X through Route.Wrap, follows the jump arc from JumpHeight,
 * picks Walk, Stand or Sleep, and reports Step or Land events. SpeechBubbles.Advance ages and
 * drops bubbles, Arrange stacks them above a head point, and Draw paints that arrangement.
 * TerrainEdits.MergeSound only computes a merged range or an error; ApplyMerge must then be called
 * with its affected list to change the document.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

namespace JalriNia {
 /// <summary>
 /// Motion state for one pet: trail position, facing, jump height, and the current motion with its
 /// own timer, which AnimalArt uses for footfalls.
 /// </summary>
 internal sealed class Pet {
  public double X = Route.StartX;
  public int Facing = 1;
  public double Height;
  public double Clock;
  public bool Walking;
  internal const double WalkSpeed = 51;
  internal const double JumpSpeed = 103;
  internal const double JumpGravity = 304;
  /// <summary>
  /// Equals 2 × JumpSpeed / JumpGravity = 206 / 304, the moment JumpHeight returns to zero.
  /// </summary>
  internal const double JumpDuration = 0.6776315789473685;
  /// <summary>
  /// The jump arc as animation frames: 40 frames of 1/60 s end just before JumpDuration, still
  /// above ground, and one more frame lands.
  /// </summary>
  internal const int ArcFrames = 40;
  internal const double SecondsPerFrame = 1.0 / 60;
  /// <summary>
  /// Extra seconds a standing pet stays in Jump motion after landing before Advance lets it stand
  /// or walk.
  /// </summary>
  internal const double JumpRecovery = 0.22;
  /// <summary>
  /// Seconds without movement or a held direction before Advance switches to Sleep.
  /// </summary>
  private const double SleepAfter = 5;
  public AnimalKind Animal { get; private set; }
  public AnimalMotion Motion { get; private set; }
  public double MotionTime { get; private set; }
  public bool Sleeping { get { return Motion == AnimalMotion.Sleep; } }
  /// <summary>
  /// speed is signed pixels per second and is eased toward direction × WalkSpeed; idleTime
  /// accumulates only while still.
  /// </summary>
  private double idleTime, speed;

  internal void ChangeAnimal(AnimalKind animal) {
   // Compares the displayed kind, so switching to a kind that displays the same keeps the motion
   // timer.
   animal = AnimalArt.DisplayKind(animal);
   if (Animal == animal) return;
   Animal = animal;
   // A running jump keeps its timer so its arc and landing continue unchanged.
   if (Motion != AnimalMotion.Jump) MotionTime = 0;
  }

  /// <summary>
  /// Drops the pet standing at a wrapped position with no jump, speed or idle time; Clock and
  /// Facing are kept.
  /// </summary>
  public void SetOnTrail(double x) {
   X = Route.Wrap(x);
   Height = idleTime = speed = MotionTime = 0;
   Motion = AnimalMotion.Stand;
   Walking = false;
  }

  internal void StopWalking() { speed = 0; Walking = false; }

  /// <summary>
  /// Pressing the held direction again stops walking, and the opposite key reverses it. For
  /// example, direction 1 with Right gives 0, and with Left gives −1. Jump leaves direction
  /// untouched, and any other non-None control yields 0.
  /// </summary>
  internal MotionEvent ApplyWalkControl(WalkControl control, ref int direction) {
   if (control == WalkControl.None) return MotionEvent.None;
   if (control == WalkControl.Jump) return StartJump() ? MotionEvent.Jump : MotionEvent.None;
   int next = control == WalkControl.Right ? 1 : control == WalkControl.Left ? -1 : 0;
   direction = next == direction ? 0 : next;
   if (direction == 0) StopWalking();
   return MotionEvent.None;
  }

  /// <summary>
  /// Copies a received pose as is without simulating it; Walking follows from the motion alone.
  /// </summary>
  internal void SetOnlinePose(double x, double height, int facing, AnimalKind animal, AnimalMotion motion, double motionTime) {
   X = x; Height = height; Facing = facing;
   Animal = AnimalArt.DisplayKind(animal);
   Motion = motion; MotionTime = motionTime;
   Walking = motion == AnimalMotion.Walk;
  }

  /// <summary>
  /// Height = JumpSpeed·t − JumpGravity·t²/2, floored at 0; at t = 0.3 that is (103 − 45.6) × 0.3 =
  /// 17.22.
  /// </summary>
  internal static double JumpHeight(double time) {
   return Math.Max(0, (JumpSpeed - JumpGravity * time / 2) * time);
  }

  internal void WakeForSpeech() {
   idleTime = 0;
   // Restarting Stand clears Sleep; a walking or jumping pet is left alone.
   if (!Walking && Motion != AnimalMotion.Jump) UseMotion(AnimalMotion.Stand, 0);
  }

  internal bool StartJump() {
   // Refusing while already jumping prevents a second jump from restarting the arc in mid-air.
   if (Motion == AnimalMotion.Jump) return false;
   idleTime = 0; UseMotion(AnimalMotion.Jump, 0);
   return true;
  }

  public MotionEvent Advance(double elapsed, int direction, bool constantSpeed = false) {
   // dt is capped at 0.05 s for the clock, speed easing and motion timers, but the jump timer,
   // idle time and constant-speed movement use the full elapsed time.
   double dt = Math.Min(0.05, elapsed);
   Clock += dt;
   if (direction != 0) Facing = direction;
   double target = direction * WalkSpeed;
   if (constantSpeed) speed = target;
   else speed += (target - speed) * Math.Min(1, dt * 14);
   // Snapping tiny speeds to zero lets Walking turn false once the easing has nearly stopped.
   if (Math.Abs(speed) < 0.35) speed = 0;
   double movement = speed * (constantSpeed ? elapsed : dt);
   X = Route.Wrap(X + movement);
   Walking = movement != 0;
   idleTime = Walking || direction != 0 ? 0 : idleTime + elapsed;
   bool landed = false;
   if (Motion == AnimalMotion.Jump) {
    // Records whether the pet was still airborne before this step, so Land is reported only on the
    // step that crosses JumpDuration.
    bool landing = MotionTime < JumpDuration;
    MotionTime += elapsed;
    Height = JumpHeight(MotionTime);
    // While airborne, no motion change or footstep is reported.
    if (MotionTime < JumpDuration) return MotionEvent.None;
    landed = landing;
    // A standing pet holds the Jump pose through JumpRecovery; a walking one leaves it at once.
    if (!Walking && MotionTime < JumpDuration + JumpRecovery) return landed ? MotionEvent.Land : MotionEvent.None;
    idleTime = 0;
   }

   // When the pet was not already walking, Walk restarts at 0, and −dt gives the span one step
   // back from that start for the footfall check.
   double previous = Motion == AnimalMotion.Walk ? MotionTime : -dt;
   // The 1e-9 tolerance lets summed elapsed times that land just under 5 because of rounding still
   // count as reaching SleepAfter.
   UseMotion(Walking ? AnimalMotion.Walk : idleTime + 1e-9 >= SleepAfter ? AnimalMotion.Sleep : AnimalMotion.Stand, dt);
   if (landed) return MotionEvent.Land;
   return Walking && AnimalArt.CrossedFootfall(Animal, previous, MotionTime) ? MotionEvent.Step : MotionEvent.None;
  }

  private void UseMotion(AnimalMotion motion, double dt) {
   // The same motion continues its timer; any new motion starts again at 0.
   MotionTime = motion == Motion ? MotionTime + dt : 0;
   Motion = motion;
  }
 }

 /// <summary>
 /// Recognises and parses "/port N[-M]" and bare "N-M" trail addresses, where N picks a terrain and
 /// M a distance in meters.
 /// </summary>
 internal static class TrailCommand {
  internal const int MessageLimit = 60;
  private const string PortName = "/port";
  /// <summary>
  /// Case-insensitive: "/port", spaces or tabs, a one- or two-digit terrain, and optional
  /// "-digits".
  /// </summary>
  private static readonly System.Text.RegularExpressions.Regex PortAddress =
   new System.Text.RegularExpressions.Regex(@"\A\/port[ \t]+([0-9]{1,2})(?:-([0-9]+))?\z",
    System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
  private static readonly System.Text.RegularExpressions.Regex DistanceAddress =
   new System.Text.RegularExpressions.Regex(@"\A([0-9]{1,2})-([0-9]+)\z");

  /// <summary>
  /// Deliberately loose, so a malformed "/port abc" still counts as a port attempt, while "/portal"
  /// does not.
  /// </summary>
  public static bool IsPort(string text) {
   return DistanceAddress.IsMatch(text) || (text.StartsWith(PortName, StringComparison.OrdinalIgnoreCase)
    && (text.Length == PortName.Length || char.IsWhiteSpace(text[PortName.Length])));
  }

  public static bool TryParsePort(string text, out int terrain, out int? offset) {
   terrain = 0; offset = null;
   var match = PortAddress.Match(text);
   if (!match.Success) match = DistanceAddress.Match(text);
   if (!match.Success || !int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out terrain)
    || terrain < 1 || terrain > Biomes.Count) return false;
   if (!match.Groups[2].Success) return true;
   int value = 0;
   // Accumulates digit by digit with a cap of 2880, so a very long number like "99999" becomes
   // 2880 instead of overflowing.
   foreach (char c in match.Groups[2].Value) value = Math.Min(2880, value * 10 + (c - '0'));
   // Converts meters to world pixels and caps the result at 23039.
   offset = Math.Min(23039, value * Route.WorldPixelsPerMeter);
   return true;
  }
 }

 /// <summary>Layout in 280×94 pixels of a small, bounded stack of rounded message panels.</summary>
 internal sealed class SpeechBubbles : IDisposable {
  private sealed class Bubble {
   public string Text;
   public List<string> Lines;
   /// <summary>
   /// LayoutWidth is the wrap width last used; Layout returns early while it is unchanged.
   /// </summary>
   public int Width, Height, LayoutWidth;
   /// <summary>
   /// Order comes from a static counter shared by all instances, so later bubbles always get larger
   /// values.
   /// </summary>
   public long Order;
   /// <summary>
   /// Avoidance is how far collisions pushed the bubble up; Advance decays it so the bubble glides
   /// back.
   /// </summary>
   public double Age, Avoidance;
   public double Entry { get { return Ease(Age / EnterTime); } }
   public double Exit { get { return Ease((Age - ExitAt) / ExitTime); } }
  }

  /// <summary>
  /// Bounds is the full slot including the tail; Visible is the part revealed so far by the entry
  /// animation.
  /// </summary>
  internal struct Placement {
   public readonly RectangleF Bounds;
   public readonly RectangleF Visible;
   public readonly double Opacity;
   public Placement(RectangleF bounds, RectangleF visible, double opacity) { Bounds = bounds; Visible = visible; Opacity = opacity; }
  }

  private const int Pad = 5, Row = 19, Tail = 3, Gap = 2, MaxWidth = 242;
  private const double EnterTime = .24, HoldTime = 3, ExitTime = .85;
  /// <summary>
  /// ExitAt = 3.24 s and Lifetime = 4.09 s.
  /// </summary>
  private const double ExitAt = EnterTime + HoldTime, Lifetime = ExitAt + ExitTime;
  private static long nextOrder;
  /// <summary>
  /// A 1×1 bitmap only provides a Graphics for measuring text.
  /// </summary>
  private readonly Bitmap measureSurface = new Bitmap(1, 1);
  private readonly Font font = new Font("Microsoft YaHei", 14, GraphicsUnit.Pixel);
  private readonly StringFormat format = (StringFormat)StringFormat.GenericTypographic.Clone();
  private readonly List<Bubble> open = new List<Bubble>(4);

  internal int Count { get { return open.Count; } }
  internal long LatestOrder { get { return open.Count == 0 ? 0 : open[open.Count - 1].Order; } }
  public void Clear() { open.Clear(); }

  public void Add(string text) {
   // Blank text adds nothing; other text is laid out at the default Grove width.
   if (string.IsNullOrWhiteSpace(text)) return;
   var b = new Bubble { Text = text, Order = Interlocked.Increment(ref nextOrder) };
   Layout(b, Grove.Width);
   open.Add(b);
  }

  /// <summary>
  /// Greedy wrapping by text elements, so combining sequences are never split; a single element
  /// wider than the limit still gets a line to itself.
  /// </summary>
  private void Layout(Bubble bubble, int viewportWidth) {
   // Limits the wrap width to 26–242; for example, a 200-pixel viewport gives 196.
   int maxWidth = Math.Max(26, Math.Min(MaxWidth, viewportWidth - 4));
   if (maxWidth == bubble.LayoutWidth) return;
   var lines = new List<string>();
   string current = "";
   float widest = 0;
   var items = StringInfo.GetTextElementEnumerator(bubble.Text);
   using (Graphics g = Graphics.FromImage(measureSurface)) {
     while (items.MoveNext()) {
       string item = items.GetTextElement();
       if (current.Length > 0 && Measure(g, current + item) > maxWidth - Pad * 2 - Gap) {
         widest = Math.Max(widest, Measure(g, current));
         lines.Add(current);
         // Leading whitespace is dropped at the start of each wrapped line.
         current = item.TrimStart();
       } else current += item;
     }
     if (current.Length > 0) { widest = Math.Max(widest, Measure(g, current)); lines.Add(current); }
   }
   bubble.Lines = lines;
   // For example, a widest line of 100.3 gives 101 + 10 + 2 = 113, capped at maxWidth.
   bubble.Width = Math.Min(maxWidth, (int)Math.Ceiling(widest) + Pad * 2 + Gap);
   bubble.Height = lines.Count * Row + 4;
   bubble.LayoutWidth = maxWidth;
  }

  public void Advance(double dt) {
   // Iterates backward so RemoveAt does not skip the next bubble.
   for (int i = open.Count - 1; i >= 0; i--) {
     open[i].Age += dt;
     // At 1/60 s, the push shrinks to about 82% per frame.
     open[i].Avoidance *= Math.Exp(-dt * 12);
     if (open[i].Age >= Lifetime) open.RemoveAt(i);
   }
  }

  /// <summary>Pixel-by-pixel arrangement shared by the drawing and predictive behavior paths.</summary>
  internal Placement[] Arrange(double x, double head, List<RectangleF> occupied = null, int viewportWidth = Grove.Width) {
   var result = new Placement[open.Count];
   // Lowers the stack's base far enough that each bubble, at its current animated height, fits
   // below y = 2.
   double bottom = head - 2;
   foreach (var bubble in open) {
     Layout(bubble, viewportWidth);
     bottom = Math.Max(bottom, 2 + (bubble.Height + Tail) * bubble.Entry * (1 - bubble.Exit));
   }
   // The newest bubble is placed lowest, nearest the head, and older ones stack above it.
   for (int i = open.Count - 1; i >= 0; i--) {
    var bubble = open[i];
    double entry = bubble.Entry, exit = bubble.Exit;
    int space = bubble.Height + Tail;
    float height = (float)(space * entry);
    float left = (float)Math.Max(2, Math.Min(viewportWidth - bubble.Width - 2, x - bubble.Width / 2.0));
    // Exiting bubbles rise up to 16 pixels while fading out.
    float top = (float)(bottom - height - 16 * exit);
    var desired = new RectangleF(left, top - (float)bubble.Avoidance, bubble.Width, height);
    if (occupied != null && height > 0) {
     int hit;
     while ((hit = occupied.FindIndex(desired.IntersectsWith)) >= 0) desired.Y = occupied[hit].Top - desired.Height - Gap;
     // Only rectangles that are at least partly on screen are kept for later callers.
     if (desired.Bottom > 0) occupied.Add(desired);
     bubble.Avoidance = Math.Max(0, top - desired.Y);
    }
    result[i] = new Placement(new RectangleF(left, desired.Top, bubble.Width, space),
     desired, entry * (1 - exit));
    // The next older bubble sits above this one's revealed height, its gap and its push.
    bottom -= height + Gap * entry + bubble.Avoidance;
   }
   return result;
  }

  public void Draw(Graphics g, Rectangle viewport, double x, double head, List<RectangleF> occupied = null) {
   if (open.Count == 0) return;
   // x and head arrive in Grove coordinates and are scaled to the viewport.
   x *= viewport.Width / (double)Grove.Width;
   head *= viewport.Height / (double)Grove.Height;
   var placements = Arrange(x, head, occupied, viewport.Width);
   var saved = g.Save();
   try {
     g.SetClip(viewport, CombineMode.Intersect);
     g.TranslateTransform(viewport.X, viewport.Y);
     g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
     for (int i = 0; i < open.Count; i++) {
      var bubble = open[i];
      var placement = placements[i];
      if (placement.Opacity <= 0 || placement.Visible.Bottom <= 0) continue;
      RectangleF target = new RectangleF(placement.Bounds.X, placement.Bounds.Y, bubble.Width, bubble.Height);
      double opacity = placement.Opacity;
      // Keeps the tail inside the bubble's horizontal edges even when x lies outside them.
      float tailX = (float)Math.Max(target.Left + Pad - 1, Math.Min(target.Right - Pad, x));
      var state = g.Save();
      g.SetClip(placement.Visible, CombineMode.Intersect);
      // Every colour's alpha is scaled by opacity, so fading affects fill, border and text alike.
      using (var shade = new SolidBrush(Color.FromArgb((int)(0xE2 * opacity), 0x8A, 0xAD, 0x97))) {
       using (var edge = new SolidBrush(Color.FromArgb((int)(0xF1 * opacity), 0x1D, 0x33, 0x31)))
       using (var text = new SolidBrush(Color.FromArgb((int)(0xFF * opacity), 0xF5, 0xE9, 0xCD))) {
        // Two overlapping rectangles give the shade a box with one-pixel notched corners.
        g.FillRectangle(shade, target.Left + 2, target.Top, target.Width - 4, target.Height);
        g.FillRectangle(shade, target.Left, target.Top + 2, target.Width, target.Height - 4);
        // The inner fill is inset by one pixel, leaving the shade visible as a border.
        g.FillRectangle(edge, target.Left + 1, target.Top + 1, target.Width - 2, target.Height - 2);
        g.FillPolygon(shade, new[] { new PointF(tailX - 3, target.Bottom - 1), new PointF(tailX + 3, target.Bottom - 1), new PointF(tailX, target.Bottom + Tail - 1) });
        g.FillPolygon(edge, new[] { new PointF(tailX - 2, target.Bottom - 1), new PointF(tailX + 2, target.Bottom - 1), new PointF(tailX, target.Bottom + Tail - 2) });
        for (int n = 0; n < bubble.Lines.Count; n++) {
         g.DrawString(bubble.Lines[n], font, text, new PointF(target.Left + Pad, target.Top + 2 + n * Row), format);
        }
       }
      }
      g.Restore(state);
     }
   } finally { g.Restore(saved); }
  }

  private float Measure(Graphics g, string item) {
   // A 1024-pixel layout width measures each candidate as a single line.
   return g.MeasureString(item, font, 1024, format).Width;
  }
  public void Dispose() {
   measureSurface.Dispose();
   font.Dispose();
   format.Dispose();
  }

  /// <summary>
  /// Smoothstep 3v² − 2v³ on clamped progress; 0.25 gives 0.15625, and 0.5 gives 0.5.
  /// </summary>
  private static double Ease(double progress) {
   double value = Math.Max(0, Math.Min(1, progress));
   return value * value * (3 - 2 * value);
  }
 }

 internal static class TerrainEdits {
  internal static SceneElement MergeSound(TerrainConfig document, SceneElement current, out List<SceneElement> affected, out string error) {
   // Finds other sound tracks of the same kind that overlap the current range.
   affected = WorldTerrain.SoundTracks(current.SoundStart, current.SoundEnd, false).FindAll(
    item => item.kind == current.kind && item.id != current.id);
   if (affected.Count == 0) { error = "这个区间没有相交的同类声源。"; return null; }
   var merged = current.Copy();
   double start = current.SoundStart, end = current.SoundEnd;
   foreach (var track in affected) {
    // Offset places each track relative to current.x, so ranges across the trail's wrap seam are
    // compared on one line.
    double trackCenter = current.x + Route.Offset(current.x, track.x);
    start = Math.Min(start, trackCenter - track.width / 2);
    end = Math.Max(end, trackCenter + track.width / 2);
    // The merged range keeps the loudest volume.
    merged.volume = Math.Max(merged.volume, track.volume);
   }
   if (end - start > SceneElement.MaxSoundWidth) { error = "合并后的区间超过最大宽度 23040。"; return null; }
   // Current is included so ApplyMerge also replaces its stored entry.
   affected.Add(current);
   // Estimates the document size after ApplyMerge: defaults and current not yet stored add
   // entries, and stored non-default overrides remove them.
   int replacedDefaults = affected.FindAll(item => (item.IsDefault || item.id == current.id)
    && !document.elements.Exists(entry => entry.id == item.id)).Count;
   int replacedOverrides = affected.FindAll(item => !item.IsDefault && item.id != current.id
    && document.elements.Exists(entry => entry.id == item.id)).Count;
   if (document.elements.Count + replacedDefaults - replacedOverrides > 4096) {
    error = "单个世界最多保存 4096 处组件修改。";
    return null;
   }
   // The midpoint is wrapped back onto the trail.
   merged.x = Route.Wrap((start + end) / 2);
   merged.width = end - start;
   merged.interval = true;
   error = null;
   return merged;
  }

  internal static void ApplyMerge(TerrainConfig document, SceneElement range, List<SceneElement> affected) {
   // Deletes stored entries for every affected id; defaults other than the range get a removed
   // copy so they stay hidden.
   foreach (var track in affected) {
    document.elements.RemoveAll(entry => entry.id == track.id);
    if (track.id != range.id && track.IsDefault) {
     var deleted = track.Copy(); deleted.removed = true;
     document.elements.Add(deleted);
    }
   }
   document.elements.Add(range);
  }
 }

 internal static class EditorProgram {
  [System.Runtime.InteropServices.DllImport("user32.dll")]
  private static extern bool SetProcessDPIAware();

  [STAThread]
  public static int Main(string[] args) {
   // Must run before any window is created so scaling is not applied to the editor.
   SetProcessDPIAware();
   Application.EnableVisualStyles();
   Application.SetCompatibleTextRenderingDefault(false);
   // "--verify path" runs only EditorWindow.Verify, with no window or mutex, and writes any
   // exception to stderr with exit code 1.
   if (args.Length == 2 && args[0] == "--verify") {
    try { EditorWindow.Verify(args[1]); return 0; }
    catch (Exception e) { Console.Error.WriteLine(e); return 1; }
   }
   // A per-session named mutex allows a single editor; a second launch exits with 0.
   using (var guard = new Mutex(false, @"Local\JalriNia-SceneEditor")) {
    try { if (!guard.WaitOne(0)) return 0; }
    catch (AbandonedMutexException) { }
    try {
     // Falls back to default terrain, and to StartX and Fox when no saved state exists.
     var terrain = TerrainConfig.LoadUser() ?? WorldTerrain.Defaults();
     var state = StateStore.ForUser().Load();
     using (var window = new EditorWindow(terrain, state == null ? Route.StartX : state.PlayerX,
      state == null ? AnimalKind.Fox : state.Animal)) Application.Run(window);
    } finally { guard.ReleaseMutex(); }
   }
   return 0;
  }
 }
}
