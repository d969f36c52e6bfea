/*
 * Loads each animal's embedded 32×32 sprite frames once, while AnimalArt initialises, into
 * per-animal sets of four clips (stand, run, jump, sleep) with mirrored copies made ahead of time,
 * and answers timing and drawing questions for a Pet. Every query goes through Sheet, which falls
 * back to the fox set for kinds with no sprites and then indexes the clip by motion. Frame choice
 * is time-based: Clip.FrameAt turns a pet's MotionTime into a frame index, and the drawing methods
 * blit that frame with its bottom centre on the given point, using the mirrored copy when Facing
 * is negative.
 */
using System;
using System.Drawing;
using System.Linq;

namespace JalriNia {
    internal static class AnimalArt {
        /// <summary>
        /// One frame kept twice, as loaded and mirrored, so drawing a left-facing pet needs no flip
        /// per draw; Top is the first row, counted from the top, that holds any non-transparent
        /// pixel.
        /// </summary>
        private sealed class SpriteFrame {
            public readonly Bitmap Right;
            public readonly Bitmap Left;
            public readonly int Top;
            private SpriteFrame(Bitmap source, int top) {
                var area = new Rectangle(0, 0, Cell, Cell);
                // Cloning into 32bppArgb keeps alpha whatever format the resource had; Left is
                // cloned from Right before the flip so the two bitmaps are separate.
                Right = source.Clone(area,
                    System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                Left = Right.Clone(area,
                    System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                Left.RotateFlip(RotateFlipType.RotateNoneFlipX);
                Top = top;
            }
            public static SpriteFrame Load(string resource) {
                // The stream and source bitmap are disposed when this block ends, so the
                // constructor keeps clones, never the source itself.
                using (var stream = typeof(AnimalArt).Assembly.GetManifestResourceStream(resource))
                using (var source = new Bitmap(stream)) {
                    if (source.Width != Cell || source.Height != Cell) throw new System.IO.InvalidDataException("Expected a 32×32 sprite frame: " + resource);
                    // Scans row by row from the top, so the first opaque pixel found gives the
                    // highest opaque row; a frame whose topmost pixel is in row 9 gets Top 9. A
                    // fully transparent frame falls through to the exception.
                    for (int y = 0; y < Cell; y++) for (int x = 0; x < Cell; x++) if (source.GetPixel(x, y).A != 0) return new SpriteFrame(source, y);
                    throw new System.IO.InvalidDataException("Empty sprite frame: " + resource);
                }
            }
        }
        /// <summary>
        /// Cut-out of a rectangle of the first standing frame, copied pixel by pixel into a
        /// right-facing bitmap and a mirror; in an 11-wide rectangle column 0 goes to column 10 of
        /// Left, and transparent source pixels are skipped.
        /// </summary>
        private sealed class HeadSprite {
            public readonly Bitmap Right;
            public readonly Bitmap Left;
            public HeadSprite(Bitmap standing, Rectangle source) {
                Right = new Bitmap(source.Width, source.Height);
                Left = new Bitmap(source.Width, source.Height);
                using (var right = new Grove.Pixels(Right))
                using (var left = new Grove.Pixels(Left))
                    for (int y = 0; y < source.Height; y++)
                        for (int x = 0; x < source.Width; x++) {
                            var color = standing.GetPixel(source.Left + x, source.Top + y);
                            if (color.A == 0) continue;
                            right.Box(color, x, y, 1, 1);
                            left.Box(color, source.Width - 1 - x, y, 1, 1);
                        }
            }
        }
        /// <summary>
        /// Frames paired with their durations; Duration is the sum, and a non-looping clip holds
        /// its last frame once elapsed passes it.
        /// </summary>
        private sealed class Clip {
            public readonly SpriteFrame[] Frames;
            public readonly double[] Timings;
            public readonly bool Loop;
            public readonly double Duration;
            /// <summary>
            /// Uniform form: every frame gets the same duration, so Duration is time times the
            /// frame count.
            /// </summary>
            public Clip(SpriteFrame[] frames, double time, bool loop)
                : this(frames, Enumerable.ToArray(Enumerable.Repeat(time, frames.Length)), loop) { }
            public Clip(SpriteFrame[] frames, double[] times, bool loop) {
                // The arrays must pair one to one, so a jump weight list whose length differs from
                // the jump frames fails here.
                if (frames.Length == 0 || times.Length != frames.Length) throw new System.IO.InvalidDataException("Each animation frame needs a duration.");
                Frames = frames;
                Timings = times;
                Loop = loop;
                Duration = Enumerable.Sum(times);
            }
            public int FrameAt(double elapsed) {
                // Looping clips fold elapsed into one cycle; the tiny added amount moves a time
                // that rounding left just short of a frame boundary into the later frame, and
                // sends a time equal to Duration to frame 0.
                if (Loop) elapsed = (elapsed + 0.000000001) % Duration;
                // Subtracts durations until the remainder goes negative: timings 0.1, 0.2, 0.3 and
                // elapsed 0.25 give 0.15, then −0.05, so frame 1. The last frame is never tested,
                // so any later time lands on it.
                for (int i = 0; i < Timings.Length - 1; i++) {
                    elapsed -= Timings[i];
                    if (elapsed < 0) return i;
                }
                return Timings.Length - 1;
            }
            /// <summary>
            /// Start of a frame within one cycle, the sum of the durations before it; index 0 gives
            /// 0.
            /// </summary>
            public double FrameStart(int index) {
                double time = 0;
                for (int i = 0; i < index; i++) time += Timings[i];
                return time;
            }
        }
        /// <summary>
        /// All clips and derived metrics for one animal; the clips array is in stand, run, jump,
        /// sleep order and the indexer relies on (int)motion matching that order, as RowMotion does
        /// for preview rows.
        /// </summary>
        private sealed class SpriteSet {
            private readonly Clip[] clips;
            public readonly string Name;
            public readonly int SpeechTop;
            public readonly HeadSprite PassengerHead;
            public readonly System.Collections.Generic.IReadOnlyList<double> WalkFootfalls;
            public Clip this[AnimalMotion motion] { get { return clips[(int)motion]; } }
            public SpriteSet(string name, string resource, double standTime, double runTime, double sleepTime,
                int landing, double[] jumpWeights, Rectangle passengerHead, int[] derivedJump = null, bool sleepLoops = true, int[] footfalls = null) {
                Name = name;
                // standTime, runTime and sleepTime are per-frame durations; the first landing jump
                // weights cover the airborne part; passengerHead is a rectangle in the first
                // standing frame; footfalls are run frame indices.
                var standing = LoadFrames(resource, "stand");
                PassengerHead = new HeadSprite(standing[0].Right, passengerHead);
                var running = LoadFrames(resource, "run");
                var sleeping = LoadFrames(resource, "sleep");
                // Without jump resources the jump clip is assembled from other clips: a negative
                // entry n takes standing[-1 - n], others take running[n], so {-1, -4, 1} gives
                // standing[0], standing[3], running[1].
                var jumps = derivedJump == null ? LoadFrames(resource, "jump")
                    : Enumerable.ToArray(Enumerable.Select(derivedJump, index => index < 0 ? standing[-1 - index] : running[index]));
                // Weights are normalised in two groups so the airborne frames together last
                // Pet.JumpDuration and the rest Pet.JumpRecovery; the cat's landing 4 splits its
                // weights into 0.67 in the air and 0.22 on the ground, so its first frame lasts
                // 0.06/0.67 of JumpDuration.
                var airWeight = Enumerable.Sum(Enumerable.Take(jumpWeights, landing)); var groundWeight = Enumerable.Sum(Enumerable.Skip(jumpWeights, landing));
                var jumpTimes = Enumerable.ToArray(Enumerable.Select(jumpWeights, (weight, index) => weight * (index < landing ? Pet.JumpDuration / airWeight : Pet.JumpRecovery / groundWeight)));
                clips = new[] { new Clip(standing, standTime, true), new Clip(running, runTime, true),
                    new Clip(jumps, jumpTimes, false), new Clip(sleeping, sleepTime, sleepLoops) };
                // Footfall run frame indices, 0 and 4 by default, become their start times within
                // a run cycle for CrossedFootfall.
                WalkFootfalls = Array.AsReadOnly(Enumerable.ToArray(
                    Enumerable.Select(footfalls ?? new[] { 0, 4 }, clips[1].FrameStart)));
                // Highest opaque row over every frame of every clip, made relative to the pivot at
                // the cell's bottom: a Top of 10 gives −22, i.e. 22 pixels above the drawing
                // point.
                SpeechTop = Enumerable.Min(Enumerable.SelectMany(clips, clip => clip.Frames),
                    frame => frame.Top) - Cell;
            }
            /// <summary>
            /// Frames are the resources named with this animal and action prefix, in ordinal name
            /// order because Resources is sorted; an action with none throws, which makes
            /// AnimalArt's type initialisation fail.
            /// </summary>
            private static SpriteFrame[] LoadFrames(string animal, string action) {
                var prefix = "JalriNia.Sprite." + animal + "." + action + ".";
                var frames = Enumerable.ToArray(Enumerable.Select(
                    Enumerable.Where(Resources, name => name.StartsWith(prefix, StringComparison.Ordinal)),
                    SpriteFrame.Load));
                if (frames.Length == 0) throw new System.IO.InvalidDataException("Missing sprite frames: " + prefix);
                return frames;
            }
        }
        /// <summary>
        /// A sprite is drawn with its point (16, 32), the bottom centre of the 32-pixel cell, at
        /// the given coordinates.
        /// </summary>
        private const int Cell = 32, PivotX = 16, PivotY = 32;

        public static readonly System.Collections.Generic.IReadOnlyList<AnimalKind> Selectable =
            Array.AsReadOnly(new[] { AnimalKind.Fox, AnimalKind.RedPanda, AnimalKind.Cat, AnimalKind.Ferret,
                AnimalKind.FireElemental });
        /// <summary>
        /// One label per preview row; their count, four, is RowCount and must not exceed the clips
        /// array, since RowMotion casts a row straight to a motion.
        /// </summary>
        private static readonly string[] Captions = { "站立", "跑", "跳", "睡" };
        /// <summary>
        /// Declared before Sets so it is filled first: static fields initialise in text order, and
        /// building Sets reads it through LoadFrames.
        /// </summary>
        private static readonly string[] Resources = typeof(AnimalArt).Assembly.GetManifestResourceNames()
            .OrderBy(name => name, StringComparer.Ordinal).ToArray();
        /// <summary>
        /// Each entry passes per-frame stand, run and sleep times, the landing index, jump weights
        /// and the head rectangle.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<AnimalKind, SpriteSet> Sets =
            new System.Collections.Generic.Dictionary<AnimalKind, SpriteSet> {
                { AnimalKind.Fox, new SpriteSet("狐狸", "Fox Sprite", 0.18, 0.045, 0.25, 6,
                    new[] { 0.03, 0.03, 0.045, 0.16, 0.28, 0.12, 0.075, 0.075, 0.075, 0.075, 0.1 }, new Rectangle(15, 17, 11, 7)) },
                { AnimalKind.RedPanda, new SpriteSet("小熊猫", "Red Panda Sprite", 0.17, 0.06, 0.21, 6,
                    new[] { 0.05, 0.04, 0.12, 0.24, 0.16, 0.1, 0.12, 0.1 }, new Rectangle(15, 20, 10, 6),
                    derivedJump: new[] { -1, -4, 1, 2, 6, 3, 4, -2 }) },
                { AnimalKind.Cat, new SpriteSet("猫", "Cat Sprite", 0.21, 0.068, 0.31, 4,
                    new[] { 0.06, 0.1, 0.23, 0.28, 0.07, 0.08, 0.07 }, new Rectangle(14, 20, 7, 5)) },
                { AnimalKind.Ferret, new SpriteSet("雪貂", "Ferret Sprite", 0.15, 0.085, 0.2, 4,
                    new[] { 0.065, 0.19, 0.235, 0.19, 0.05, 0.055, 0.06, 0.055 }, new Rectangle(21, 20, 9, 6), sleepLoops: true, footfalls: new[] { 0, 2 }) },
                { AnimalKind.FireElemental, new SpriteSet("火元素", "Fire Elemental Sprite", 0.12, 0.072, 0.23, 6,
                    new[] { 0.04, 0.04, 0.14, 0.23, 0.19, 0.08, 0.11, 0.11 }, new Rectangle(11, 17, 9, 10),
                    derivedJump: new[] { -1, -5, 0, 2, 6, 4, 7, -6 }, sleepLoops: false, footfalls: new[] { 3, 7 }) },
            };
        /// <summary>
        /// Kinds with no sprite set are shown as the fox.
        /// </summary>
        internal static AnimalKind DisplayKind(AnimalKind kind) { return Sets.ContainsKey(kind) ? kind : AnimalKind.Fox; }
        private static SpriteSet Sheet(AnimalKind kind) { return Sets[DisplayKind(kind)]; }
        /// <summary>
        /// Steps to the following selectable kind, wrapping after the last; a kind not in the list
        /// restarts at the first.
        /// </summary>
        internal static AnimalKind Next(AnimalKind kind) {
            for (int index = 0; index < Selectable.Count; index++)
                if (Selectable[index] == kind) return Selectable[(index + 1) % Selectable.Count];
            return Selectable[0];
        }
        internal static string Name(AnimalKind kind) { return Sheet(kind).Name; }
        internal static int RowCount { get { return Captions.Length; } }
        internal static AnimalMotion RowMotion(int row) { return (AnimalMotion)row; }
        internal static string RowCaption(int row) { return Captions[row]; }

        internal static int FrameCount(AnimalKind kind, AnimalMotion motion) {
            return Sheet(kind)[motion].Frames.Length;
        }
        internal static double FrameDuration(AnimalKind kind, AnimalMotion motion, int frame) { return Sheet(kind)[motion].Timings[frame]; }
        internal static double Duration(AnimalKind kind, AnimalMotion motion) { return Sheet(kind)[motion].Duration; }
        internal static bool Loops(AnimalKind kind, AnimalMotion motion) { return Sheet(kind)[motion].Loop; }
        internal static System.Collections.Generic.IReadOnlyList<double> Footfalls(AnimalKind kind) { return Sheet(kind).WalkFootfalls; }
        /// <summary>
        /// True when a footfall time of the cycle lies in (before, after]: floor((t − start)/cycle)
        /// counts cycles begun at that phase and rises only if the interval crosses one. With cycle
        /// 0.4 and a footfall at 0.2, before 0.15 gives −1 and after 0.25 gives 0, so true. The
        /// tiny shift keeps a time landing on a footfall from falling short through rounding.
        /// </summary>
        internal static bool CrossedFootfall(AnimalKind kind, double before, double after) {
            var sheet = Sheet(kind);
            var cycle = sheet[AnimalMotion.Walk].Duration;
            foreach (double start in sheet.WalkFootfalls) {
                double elapsed = start - 0.000000001;
                if (Math.Floor((after - elapsed) / cycle) > Math.Floor((before - elapsed) / cycle)) return true;
            }
            return false;
        }

        /// <summary>
        /// Jump rows preview each frame raised by Pet.JumpHeight at that frame's start time,
        /// rounded to whole pixels; other motions stay at 0.
        /// </summary>
        internal static int PreviewLift(AnimalKind kind, AnimalMotion motion, int index) {
            if (motion != AnimalMotion.Jump) return 0;
            var clip = Sheet(kind)[motion];
            return (int)Math.Round(Pet.JumpHeight(clip.FrameStart(index)));
        }
        internal static int FrameIndex(Pet pet) { return Sheet(pet.Animal)[pet.Motion].FrameAt(pet.MotionTime); }
        private static SpriteFrame CurrentFrame(Pet pet) {
            var clip = Sheet(pet.Animal)[pet.Motion];
            return clip.Frames[clip.FrameAt(pet.MotionTime)];
        }
        /// <summary>
        /// Offset from the drawing point up to the current frame's highest opaque row, negative
        /// above it.
        /// </summary>
        public static int HeadTop(Pet pet) { return CurrentFrame(pet).Top - Cell; }
        public static int SpeechTop(AnimalKind kind) { return Sheet(kind).SpeechTop; }
        public static void Draw(Grove.Pixels g, int x, int y, Pet pet) {
            DrawFrame(g, x, y, CurrentFrame(pet), pet.Facing);
        }
        /// <summary>
        /// Centres the head on center with its bottom edge on sill.
        /// </summary>
        internal static void DrawPassengerHead(Grove.Pixels g, int center, int sill, Pet pet) {
            var head = Sheet(pet.Animal).PassengerHead;
            var portrait = pet.Facing < 0 ? head.Left : head.Right;
            g.Canvas.DrawImageUnscaled(portrait, center - portrait.Width / 2, sill - portrait.Height);
        }
        internal static void DrawPort(Grove.Pixels g, int x, int y, Pet pet, PortGlow effect) {
            var frame = CurrentFrame(pet);
            var source = pet.Facing < 0 ? frame.Left : frame.Right;
            // The matrix scales red, green and blue by 1 − accent and adds accent, 0.94 × accent
            // and 0.73 × accent through its fifth row, pulling the sprite toward one fixed tint,
            // and scales alpha by Opacity; at Light 1, accent is 0.86, so 14% of each channel
            // remains.
            float accent = (float)(0.86 * effect.Light);
            var attributes = new System.Drawing.Imaging.ImageAttributes();
            var colours = new System.Drawing.Imaging.ColorMatrix {
                Matrix00 = 1 - accent, Matrix11 = 1 - accent, Matrix22 = 1 - accent,
                Matrix33 = (float)effect.Opacity,
                Matrix40 = accent, Matrix41 = 0.94f * accent, Matrix42 = 0.73f * accent
            };
            // Attributes are disposed even if drawing throws; the destination is cell-sized, so
            // the image is not scaled.
            try { attributes.SetColorMatrix(colours);
                g.Canvas.DrawImage(source, new Rectangle(x - PivotX, y - PivotY, Cell, Cell),
                    0, 0, Cell, Cell, GraphicsUnit.Pixel, attributes); }
            finally { attributes.Dispose(); }
        }
        /// <summary>
        /// Preview form that draws a chosen frame rather than the pet's current one; index must be
        /// below FrameCount.
        /// </summary>
        internal static void DrawFrame(Grove.Pixels g, int x, int y, AnimalKind kind, AnimalMotion motion, int index, int facing) {
            DrawFrame(g, x, y, Sheet(kind)[motion].Frames[index], facing);
        }

        private static void DrawFrame(Grove.Pixels g, int x, int y, SpriteFrame frame, int facing) {
            g.Canvas.DrawImageUnscaled(facing < 0 ? frame.Left : frame.Right, x - PivotX, y - PivotY);
        }
    }
}
