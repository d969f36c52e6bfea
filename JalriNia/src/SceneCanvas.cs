/*
 * An editor canvas that shows a horizontally wrapping scene at an adjustable zoom and lets the
 * user select, place, move and resize its elements with the mouse. RefreshView is the hub: it
 * sizes the offscreen Grove to the visible world width, derives the integer left edge (camera)
 * from the centre, fetches the elements in view and triggers a repaint. OnPaint re-renders the
 * Grove frame only when the stale flag is set and otherwise just rescales the last frame. In sound
 * mode four lanes under a shortened preview show sound elements as intervals whose edges can be
 * dragged. Mouse handlers edit copies of the selected element and report them through Edited.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace JalriNia;

internal sealed class SceneCanvas : Control
{
    private const double MinZoom = 0.1;
    private const double MaxZoom = 12.0;
    private const int SoundLaneHeight = 35;
    private const int SoundLaneCount = 4;
    /// <summary>
    /// One colour per sound lane, indexed by the same kind-minus-WaterSound offset as the lanes.
    /// </summary>
    private static readonly Color[] TrackColors =
    {
        Color.FromArgb(72, 145, 178), Color.FromArgb(97, 148, 94),
        Color.FromArgb(122, 155, 143), Color.FromArgb(162, 129, 85)
    };
    /// <summary>
    /// Which part of a sound clip a left-button drag is changing: the whole interval, its start
    /// edge or its end edge.
    /// </summary>
    private enum SoundDrag { None, Move, Start, End }

    private readonly Pet pet = new();
    private readonly Route route = new();
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly System.Windows.Forms.Timer animation = new() { Interval = 95 };
    private Grove? scene;
    private Rectangle picture;
    /// <summary>
    /// Screen pixels per world unit, kept within MinZoom..MaxZoom.
    /// </summary>
    private double zoom = 4.0;
    /// <summary>
    /// World x of the left edge of the rendered frame, rounded to a whole unit and wrapped.
    /// </summary>
    private int camera;
    private double center;
    private double skyTime = 360.0;
    /// <summary>
    /// Set whenever the Grove frame must be rendered again before the next paint.
    /// </summary>
    private bool stale = true;
    private bool sounds;
    private bool pan;
    private bool drag;
    /// <summary>
    /// Pixels added to the vertically centred picture position; pan and wheel zoom clamp it so the
    /// picture cannot leave the preview.
    /// </summary>
    private int verticalShift;
    private SoundDrag soundDrag = SoundDrag.None;
    /// <summary>
    /// Snapshot of the sound element taken at mouse down; drag deltas are applied to it afresh on
    /// each move so they never accumulate.
    /// </summary>
    private SceneElement? originalSound;
    private Point origin;
    private double originCenter;
    private int originVertical;
    private double startX;
    private double startY;
    /// <summary>
    /// Elements in view, rebuilt on every RefreshView; hit testing scans it from the end.
    /// </summary>
    private List<SceneElement> visible = new();

    public event Action? ViewChanged;
    public event Action<SceneElement?>? SelectionChanged;
    public event Action<SceneElement>? Edited;
    /// <summary>
    /// Can hold a copy made during a drag or wheel edit, so it is matched against list entries by
    /// id rather than by reference.
    /// </summary>
    public SceneElement? Selected { get; private set; }
    public bool ObjectEditing { get; set; } = true;
    public ElementKind? Placing { get; set; }
    /// <summary>
    /// A negative value makes placement take the style from WorldTerrain.SectionAt at the placed
    /// position.
    /// </summary>
    public int PlacementStyle { get; set; } = -1;
    public int PlacementVariant { get; set; }

    public SceneCanvas(double start)
    {
        center = Route.Wrap(start);
        SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        TabStop = true;
        BackColor = Color.FromArgb(17, 26, 25);
        ForeColor = Color.FromArgb(218, 229, 210);
        // Animates only at zoom 0.5 and above and never during a drag or pan, so frequent
        // re-renders do not compete with interaction or tiny overviews.
        animation.Tick += (_, _) =>
        {
            if (Visible && zoom >= 0.5 && !drag && !pan)
            {
                pet.Clock = clock.Elapsed.TotalSeconds;
                stale = true;
                Invalidate();
            }
        };
        animation.Start();
    }

    public double Center => center;
    public double Zoom => zoom;
    public double LeftEdge => camera;
    public double ViewWidth => ClientSize.Width / zoom;
    /// <summary>
    /// In sound mode the lanes take 4 × 35 = 140 px from the bottom, e.g. a 600 px control leaves
    /// 460 px, but never less than 32.
    /// </summary>
    private int PreviewHeight => sounds ? Math.Max(32, ClientSize.Height - SoundLaneCount * SoundLaneHeight) : ClientSize.Height;

    public double SkyTime
    {
        get => skyTime;
        set
        {
            skyTime = value;
            stale = true;
            Invalidate();
        }
    }

    public bool ShowSounds
    {
        get => sounds;
        set
        {
            // Switching mode clears the shift and selection because hit tests and projections
            // differ between the two layouts.
            sounds = value;
            verticalShift = 0;
            SelectItem(null);
            RefreshView();
        }
    }

    /// <summary>
    /// Returns the live list; RefreshView assigns a new list, so a caller keeping this reference
    /// still holds the old one.
    /// </summary>
    public List<SceneElement> VisibleItems() => visible;

    public void MoveCenter(double x)
    {
        center = Route.Wrap(x);
        RefreshView();
    }

    /// <summary>
    /// Zooms about the current centre, unlike the wheel, which keeps the point under the cursor
    /// fixed.
    /// </summary>
    public void SetZoom(double value)
    {
        double clamped = Math.Max(MinZoom, Math.Min(MaxZoom, value));
        // Returning at an unchanged value skips a needless rebuild when the request is already
        // past a limit.
        if (clamped == zoom) return;
        zoom = clamped;
        verticalShift = 0;
        RefreshView();
    }

    public void SelectItem(SceneElement? item)
    {
        Selected = item;
        SelectionChanged?.Invoke(item);
        Invalidate();
    }

    /// <summary>
    /// With refreshList false only a repaint happens, so the visible list is not rebuilt for the
    /// new terrain.
    /// </summary>
    public void ApplyChanges(TerrainConfig configuration, bool refreshList)
    {
        if (scene is not null)
            scene.ApplyTerrain(configuration);
        else
            WorldTerrain.SetConfig(configuration);
        stale = true;
        if (refreshList)
            RefreshView();
        else
            Invalidate();
    }

    /// <summary>
    /// Rebuilds frame geometry, then the element list, then marks the frame stale and notifies
    /// listeners, in that order because the culling below uses the new camera and picture.
    /// </summary>
    private void RefreshView()
    {
        CalculateFrame();
        visible = sounds
            ? WorldTerrain.SoundTracks(camera, camera + ViewWidth, true)
            : WorldTerrain.Visuals(camera, camera + scene!.ViewWidth, true);
        if (!sounds)
            visible.RemoveAll(item =>
            {
                double x = ProjectX(item.x, item.Parallax);
                return x < -38 * zoom || x > picture.Width + 38 * zoom;
            });
        stale = true;
        ViewChanged?.Invoke();
        Invalidate();
    }

    private void CalculateFrame()
    {
        // Whole world units needed to fill the width; e.g. 800 px at zoom 4 needs 200, and a fresh
        // Grove is created only when this count changes.
        int required = Math.Max(32, (int)Math.Ceiling(ClientSize.Width / zoom));
        if (scene is null || scene.ViewWidth != required)
        {
            scene?.Dispose();
            scene = new Grove(required);
            stale = true;
        }
        // The camera sits half a view left of the centre, e.g. centre 1100 with 200 units in view
        // gives camera 1000.
        camera = (int)Route.Wrap(Math.Round(center - ViewWidth / 2.0));
        int pictureHeight = (int)Math.Round(Grove.Height * zoom);
        // The picture is centred vertically in the preview and then moved by verticalShift.
        picture = new Rectangle(0, (PreviewHeight - pictureHeight) / 2 + verticalShift,
            (int)Math.Round(required * zoom), pictureHeight);
    }

    /// <summary>
    /// Maps a world x to a screen x relative to the middle of the view, scaling the offset by
    /// parallax; e.g. camera 1000, view width 200, zoom 4, x 1110, parallax 1 gives (10 + 100) × 4
    /// = 440.
    /// </summary>
    private double ProjectX(double x, double parallax = 1)
        => (Route.Offset(camera + scene!.ViewWidth / 2.0, x) * parallax + scene.ViewWidth / 2.0) * zoom;
    private RectangleF Project(SceneElement item)
    {
        RectangleF box = item.Bounds();
        // Keeps the bounds' offset from the anchor x but places that anchor with parallax, so the
        // box follows the drawn element.
        double left = ProjectX(item.x, item.Parallax) + (box.Left - item.x) * zoom;
        return new RectangleF((float)left, picture.Top + (float)(box.Top * zoom),
            (float)(box.Width * zoom), (float)(box.Height * zoom));
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        RefreshView();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Paint can arrive before any resize has built the Grove.
        if (scene is null) CalculateFrame();
        if (stale)
        {
            scene!.Render(camera, pet, route, true, skyTime, true, null);
            stale = false;
        }
        GraphicsState state = e.Graphics.Save();
        // Clipping to the preview keeps the scaled frame and the sound highlight from spreading
        // over the lanes below.
        e.Graphics.SetClip(new Rectangle(0, 0, ClientSize.Width, PreviewHeight), CombineMode.Intersect);
        Grove.DrawScaled(e.Graphics, scene!.Frame, picture);
        if (sounds && Selected is not null)
        {
            RectangleF audible = SoundClip(Selected);
            using var affectedLane = new SolidBrush(Color.FromArgb(55, 231, 192, 121));
            // Tints the preview column spanned by the selected sound clip so its reach in the
            // scene is visible.
            e.Graphics.FillRectangle(affectedLane, audible.Left, picture.Top, audible.Width, picture.Height);
        }
        // State is restored before the lanes are painted so they are not cut off by the preview
        // clip.
        e.Graphics.Restore(state);
        if (sounds)
        {
            PaintSoundTracks(e.Graphics);
            // Sound mode draws no selection box on the preview.
            return;
        }
        if (Selected is not null)
        {
            RectangleF box = Project(Selected);
            using var pen = new Pen(Color.FromArgb(248, 205, 126), 2);
            e.Graphics.DrawRectangle(pen, box.X, box.Y, box.Width, box.Height);
            using var anchor = new SolidBrush(Color.FromArgb(248, 205, 126));
            // A 5 × 5 marker at the element's anchor point, drawn with the same parallax as the
            // element.
            e.Graphics.FillRectangle(anchor, (float)ProjectX(Selected.x, Selected.Parallax) - 2,
                picture.Y + (float)(Selected.y * zoom) - 2, 5, 5);
        }
    }

    private RectangleF SoundClip(SceneElement item)
    {
        // Lane index counts from WaterSound, so the sound kinds must be WaterSound and the three values
        // after it. TrackColors is indexed the same way.
        int lane = (int)item.kind - (int)ElementKind.WaterSound;
        float width = (float)(item.width * zoom);
        // Clips are centred on x with parallax 1 and sit 18 px below the lane top, under the
        // label; e.g. lane 2 with a 460 px preview starts at 460 + 70 + 18 = 548 and is 14 px
        // tall.
        return new RectangleF((float)ProjectX(item.x) - width / 2f,
            PreviewHeight + lane * SoundLaneHeight + 18, Math.Max(1f, width), 14);
    }

    private void PaintSoundTracks(Graphics g)
    {
        using var band = new SolidBrush(EditorWindow.Surface);
        using var rule = new Pen(EditorWindow.Border);
        for (int lane = 0; lane < SoundLaneCount; lane++)
        {
            int top = PreviewHeight + lane * SoundLaneHeight;
            // Only even lanes get the background band, giving alternating stripes.
            if ((lane & 1) == 0) g.FillRectangle(band, 0, top, ClientSize.Width, SoundLaneHeight);
            g.DrawLine(rule, 0, top, ClientSize.Width, top);
            TextRenderer.DrawText(g, SceneElement.Name(ElementKind.WaterSound + lane), Font,
                new Rectangle(8, top, ClientSize.Width - 8, 18), EditorWindow.Dim,
                TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
        foreach (SceneElement item in visible)
        {
            // The selection is skipped here and drawn last so it sits on top, even if it is a
            // dragged copy missing from the list.
            if (Selected is null || Selected.id != item.id) PaintSoundClip(g, item, false);
        }
        if (Selected is not null) PaintSoundClip(g, Selected, true);
    }

    private void PaintSoundClip(Graphics g, SceneElement item, bool selected)
    {
        RectangleF raw = SoundClip(item);
        RectangleF clip = RectangleF.Intersect(raw, ClientRectangle);
        // A clip wholly off screen intersects to an empty rectangle and is not drawn.
        if (clip.Width <= 0) return;
        Color fill = TrackColors[(int)item.kind - (int)ElementKind.WaterSound];
        Color line = selected ? EditorWindow.Amber : ControlPaint.Light(fill);
        using var body = new SolidBrush(fill);
        using var pen = new Pen(line);
        g.FillRectangle(body, clip);
        g.DrawLine(pen, clip.Left, raw.Top, clip.Right, raw.Top);
        // A side edge is drawn only when it is really on screen, so a clip cut by the control edge
        // shows as open there.
        if (raw.Left >= 0) g.DrawLine(pen, raw.Left, raw.Top, raw.Left, raw.Bottom);
        if (raw.Right <= ClientSize.Width) g.DrawLine(pen, raw.Right, raw.Top, raw.Right, raw.Bottom);
        // Inner handle lines appear at the same 18 px width below which SoundPart allows only
        // moving.
        if (selected && raw.Width >= 18)
        {
            if (raw.Left >= 0) g.DrawLine(pen, raw.Left + 3, raw.Top + 3, raw.Left + 3, raw.Bottom - 3);
            if (raw.Right <= ClientSize.Width) g.DrawLine(pen, raw.Right - 3, raw.Top + 3, raw.Right - 3, raw.Bottom - 3);
        }
    }

    private SceneElement? Hit(Point p)
    {
        // The selection wins over overlapping items; the rest are tested last-first so the element
        // drawn on top is found first.
        if (Selected is not null && Hit(Selected, p)) return Selected;
        for (int index = visible.Count - 1; index >= 0; index--)
            if (Hit(visible[index], p)) return visible[index];
        return null;
    }
    private bool Hit(SceneElement item, Point p)
    {
        if (!sounds) return Project(item).Contains(p);
        RectangleF box = SoundClip(item);
        // Clips get a few pixels of slack, since they can be as thin as 1 px.
        box.Inflate(3, 2);
        return box.Contains(p);
    }

    private SoundDrag SoundPart(SceneElement item, int screenX)
    {
        RectangleF clip = SoundClip(item);
        // Narrow clips cannot be resized by dragging; both 6 px edge zones fit inside 18 px
        // without overlapping.
        if (clip.Width < 18) return SoundDrag.Move;
        if (Math.Abs(screenX - clip.Left) <= 6) return SoundDrag.Start;
        if (Math.Abs(screenX - clip.Right) <= 6) return SoundDrag.End;
        return SoundDrag.Move;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        origin = e.Location;
        // Right or middle button starts a pan; the method then continues to the left-button check,
        // which returns.
        if (e.Button is MouseButtons.Right or MouseButtons.Middle)
        {
            pan = true;
            originCenter = center;
            originVertical = verticalShift;
            Capture = true;
            Cursor = Cursors.SizeAll;
        }
        if (e.Button != MouseButtons.Left || !ObjectEditing) return;
        // Sound mode reacts only in the lanes, visual mode only inside the picture.
        if (sounds ? e.Y < PreviewHeight : !picture.Contains(e.Location)) return;
        if (Placing is ElementKind kind)
        {
            // A sound can only be placed in the lane that belongs to its kind.
            if (sounds && (e.Y - PreviewHeight) / SoundLaneHeight != (int)kind - (int)ElementKind.WaterSound) return;
            double viewMiddle = scene!.ViewWidth / 2.0;
            // Inverts the screen projection about the view middle, dividing by 1.29 for
            // Foreground; e.g. camera 1000, view width 200, zoom 4, click at x 480 gives 1000 +
            // 100 + 20 = 1120.
            double sample = Route.Wrap(camera + viewMiddle + (e.X / zoom - viewMiddle) / (kind == ElementKind.Foreground ? 1.29 : 1));
            var placed = SceneElement.Make("+" + Guid.NewGuid().ToString("N"), kind, sample,
                sounds ? 0 : Math.Round((e.Y - picture.Top) / zoom),
                PlacementStyle < 0 ? WorldTerrain.SectionAt(sample) : PlacementStyle,
                kind == ElementKind.Signature ? PlacementVariant : (int)sample, 1, 180, 1);
            placed.interval = sounds;
            // Placing is one-shot; the new element becomes the selection and is reported through
            // Edited.
            Placing = null;
            Cursor = Cursors.Default;
            SelectItem(placed);
            Edited?.Invoke(placed);
            return;
        }
        SelectItem(Hit(e.Location));
        if (Selected is null) return;
        drag = true;
        if (sounds)
        {
            originalSound = Selected;
            soundDrag = SoundPart(Selected, e.X);
        }
        // The element's starting position is the baseline for visual drags.
        startX = Selected.x;
        startY = Selected.y;
        Capture = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (pan)
        {
            // The centre moves opposite the pointer so the scene follows the hand.
            center = Route.Wrap(originCenter - (e.X - origin.X) / zoom);
            // Vertical panning is allowed only by half the picture's overflow, e.g. an 800 px
            // picture in a 460 px preview gives ±170.
            int limit = Math.Max(0, (picture.Height - PreviewHeight) / 2);
            verticalShift = Math.Max(-limit, Math.Min(limit, originVertical + e.Y - origin.Y));
            RefreshView();
        }
        else if (drag && originalSound is not null)
        {
            double dx = Math.Round((e.X - origin.X) / zoom);
            SceneElement dragged = originalSound.Copy();
            if (soundDrag == SoundDrag.Move)
                dragged.x = Route.Wrap(originalSound.x + dx);
            else
            {
                // Dragging the start handle left grows the clip; the width is clamped before
                // widthDelta is taken so the centre shift matches the real change.
                dragged.width = ClampSoundWidth(originalSound.width + dx * (soundDrag == SoundDrag.Start ? -1 : 1));
                double widthDelta = dragged.width - originalSound.width;
                // Moving the centre by half the width change keeps the opposite edge fixed; e.g.
                // width 100 at x 500 (450..550) dragged 24 left becomes width 124 at 488
                // (426..550).
                dragged.x = Route.Wrap(originalSound.x + widthDelta * (soundDrag == SoundDrag.Start ? -0.5 : 0.5));
            }
            Selected = dragged;
            // Sound drags only repaint; Edited is raised once when capture ends.
            Invalidate();
        }
        else if (drag && Selected is not null && (e.X != origin.X || e.Y != origin.Y))
        {
            SceneElement dragged = Selected.Copy();
            // Dividing by parallax keeps the element under the cursor; y is held between 0 and
            // Grove.Height.
            dragged.x = Route.Wrap(Math.Round(startX + (e.X - origin.X) / (zoom * dragged.Parallax)));
            dragged.y = Math.Max(0, Math.Min(Grove.Height, Math.Round(startY + (e.Y - origin.Y) / zoom)));
            Selected = dragged;
            Edited?.Invoke(dragged);
        }
        else if (sounds && !Placing.HasValue)
        {
            SceneElement? hovered = Hit(e.Location);
            // The hover cursor shows whether a press would move or resize the clip.
            Cursor = hovered is null ? Cursors.Default :
                SoundPart(hovered, e.X) == SoundDrag.Move ? Cursors.SizeAll : Cursors.SizeWE;
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Releasing capture runs OnMouseCaptureChanged, which finishes the gesture; capture lost
        // any other way finishes it too.
        Capture = false;
    }

    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        base.OnMouseCaptureChanged(e);
        // Also runs when capture is gained, and must do nothing then.
        if (Capture) return;
        bool wasDragging = drag;
        if (originalSound is not null && Selected is not null &&
            (Selected.x != originalSound.x || Selected.width != originalSound.width))
        {
            // A sound is reported only if its position or width really changed.
            Selected.interval = true;
            Edited?.Invoke(Selected);
        }
        originalSound = null;
        soundDrag = SoundDrag.None;
        pan = drag = false;
        Cursor = Placing.HasValue ? Cursors.Cross : Cursors.Default;
        // Rebuilds the list after a drag so moved elements are culled against their new positions.
        if (wasDragging) RefreshView();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Each 120-unit notch scales by 1.22, e.g. one notch up turns scale 1 into 1.22 and one
        // down into about 0.82.
        double factor = Math.Pow(1.22, e.Delta / 120.0);
        // Ctrl resizes the selection instead of zooming: sound width within the sound limits,
        // otherwise scale within 0.25..4 rounded to two places.
        if (ObjectEditing && Selected is not null && (ModifierKeys & Keys.Control) != 0)
        {
            SceneElement resized = Selected.Copy();
            if (resized.IsSound)
            {
                resized.width = ClampSoundWidth(Math.Round(resized.width * factor));
                resized.interval = true;
            }
            else resized.scale = Math.Max(0.25, Math.Min(4.0, Math.Round(resized.scale * factor, 2)));
            SelectItem(resized);
            Edited?.Invoke(resized);
            return;
        }
        double clamped = Math.Max(MinZoom, Math.Min(MaxZoom, zoom * factor));
        if (clamped == zoom) return;
        // Keep the sample under the cursor fixed while changing optical scale.
        double worldX = camera + e.X / zoom;
        double worldY = (e.Y - picture.Top) / zoom;
        zoom = clamped;
        // The new left edge is worldX − e.X / zoom, so the same world x stays under the cursor.
        center = Route.Wrap(worldX + ClientSize.Width / (2.0 * zoom) - e.X / zoom);
        int pictureHeight = (int)Math.Round(Grove.Height * zoom);
        int limit = Math.Max(0, (pictureHeight - PreviewHeight) / 2);
        // Solves picture.Top + worldY × zoom = e.Y for the shift, then clamps it as panning does.
        int preferred = (int)Math.Round(e.Y - worldY * zoom - (PreviewHeight - pictureHeight) / 2.0);
        verticalShift = Math.Max(-limit, Math.Min(limit, preferred));
        RefreshView();
    }

    private static double ClampSoundWidth(double width) => Math.Max(SceneElement.MinSoundWidth, Math.Min(SceneElement.MaxSoundWidth, width));

    /// <summary>Exercise the exact sound-track gestures through the canvas path used by the mouse.</summary>
    internal void VerifySoundGestures(SceneElement source)
    {
        // Presses are aimed at the clip's vertical middle, so they hit it in its kind's lane.
        RectangleF raw = SoundClip(source);
        int y = (int)(raw.Top + raw.Height / 2);
        int left = (int)Math.Round(raw.Left);
        // One tick is 24 world units converted to pixels at the current zoom.
        int oneTick = (int)Math.Round(24 * zoom);

        // A press on the left edge picks the start handle only when the clip is at least 18 px
        // wide.
        OnMouseDown(new MouseEventArgs(MouseButtons.Left, clicks: 1, left, y, 0));
        OnMouseMove(new MouseEventArgs(MouseButtons.Left, clicks: 0, left - oneTick, y, 0));
        OnMouseUp(new MouseEventArgs(MouseButtons.Left, clicks: 1, left - oneTick, y, 0));
        if (Selected is null || Selected.width != source.width + 24 || Selected.SoundEnd != source.SoundEnd)
            throw new InvalidOperationException("The left handle must resize the interval without moving the right edge.");

        double previousX = Selected.x;
        int middle = (int)Math.Round(ProjectX(previousX));
        // Pressing at the centre picks the move part of the clip.
        OnMouseDown(new MouseEventArgs(MouseButtons.Left, clicks: 1, middle, y, 0));
        OnMouseMove(new MouseEventArgs(MouseButtons.Left, clicks: 0, middle + oneTick, y, 0));
        OnMouseUp(new MouseEventArgs(MouseButtons.Left, clicks: 1, middle + oneTick, y, 0));
        if (Selected is null || Route.Offset(previousX, Selected.x) != 24 || Selected.width != source.width + 24)
            throw new InvalidOperationException("Dragging the interval body must move both edges together.");

        // A delta of −4800 is 40 notches down, far enough to clamp at MinZoom from any zoom.
        OnMouseWheel(new MouseEventArgs(MouseButtons.None, 0, ClientSize.Width / 2, y, -4800));
        if (Zoom != MinZoom)
            throw new InvalidOperationException("The mouse wheel must reach the 0.1x overview.");
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer is stopped and released along with the offscreen Grove.
            animation.Dispose();
            scene?.Dispose();
        }
        base.Dispose(disposing);
    }
}
