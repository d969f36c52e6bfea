/*
 * Keeps a list of timed chat notices and paints the newest of them onto a transparent layered
 * window beside an owner form. Each notice fades in briefly, holds, then fades out on its own
 * clock. ChatNotices holds the list and the timing math. The caller adds messages with a timestamp
 * and calls Advance each frame, which drops expired notices and reports whether another frame is
 * needed. Items then goes to ChatNoticeWindow.Place, which measures, stacks and draws the notices,
 * using FitsAbove and Anchor to pick a side of the owner. Both classes carry Verify self-checks
 * that throw InvalidOperationException on failure.
 */
using System;

namespace JalriNia {
    sealed class ChatNotices {
        internal struct Notice {
            internal readonly string Text;
            internal readonly double BornAt;
            internal Notice(string text, double bornAt) {
                Text = text;
                BornAt = bornAt;
            }

            /// <summary>
            /// Ramps up with Smooth during the first Enter seconds, stays at 1 until age reaches
            /// Hold, then eases down to 0 across Fade seconds; negative ages and ages past Hold +
            /// Fade both give 0. Example: a notice born at 1 has age 10.36 at time 11.36, and
            /// (10.36 - 10) / 0.72 = 0.5. Smooth(0.5) is 0.5, so the opacity is 0.5.
            /// </summary>
            internal double Opacity(double now) {
                double age = now - BornAt;
                if (age < Enter) return Smooth(age / Enter);
                if (age <= Hold) return 1;
                return 1 - Smooth((age - Hold) / Fade);
            }

            /// <summary>
            /// Vertical shift in pixels for the slide-in: 3 at birth, easing to 0 once Enter
            /// seconds have passed, and 0 for the rest of the notice's life.
            /// </summary>
            internal double EntryOffset(double now) => 3 * (1 - Smooth((now - BornAt) / Enter));
        }
// Each notice owns its lifetime. A later message never resets an earlier one.
        internal const int MaximumWidth = 440, WindowGap = 6, Padding = 3, RowGap = 4;
        /// <summary>
        /// Seconds, all measured from BornAt: fade-out begins at Hold, and a notice is fully gone
        /// at Hold + Fade = 10.72.
        /// </summary>
        const double Hold = 10, Fade = 0.72, Enter = 0.14;
        /// <summary>
        /// Remembers whether the previous Advance saw motion, so one more frame is requested after
        /// motion stops and the settled state gets painted.
        /// </summary>
        bool wasAnimating;
        readonly System.Collections.Generic.List<Notice> items = new System.Collections.Generic.List<Notice>();
        internal System.Collections.Generic.IReadOnlyList<Notice> Items { get { return items; } }

        /// <summary>
        /// Setting wasAnimating makes the next Advance return true even when that frame arrives
        /// after the entry ramp has ended, as the late-frame check in Verify exercises (added at 2,
        /// advanced at 2.8).
        /// </summary>
        internal void Add(string text, double now) { items.Add(new Notice(text, now)); wasAnimating = true; }
        internal void Clear() { items.Clear(); wasAnimating = false; }
// Returns true while the native layer must advance to the next frame.
        internal bool Advance(double now) {
            if (items.Count == 0) return false;
            // Notices at or past Hold + Fade are fully transparent, so they are dropped; any
            // removal changes the stack height and needs a repaint.
            bool changedLayout = items.RemoveAll(delegate(Notice item) { return now - item.BornAt >= Hold + Fade; }) > 0;
            // Motion means some notice is still entering or is fading out.
            bool animating = items.Exists(delegate(Notice item) {
                double age = now - item.BornAt;
                return age < Enter || age >= Hold;
            });
            bool changed = changedLayout || animating || wasAnimating;
            wasAnimating = animating;
            return changed;
        }

        /// <summary>
        /// Smoothstep on a fraction clamped to 0..1: 0 maps to 0, 0.5 to 0.5 and 1 to 1, with zero
        /// slope at both ends.
        /// </summary>
        static double Smooth(double fraction) {
            double value = Math.Max(0, Math.Min(1, fraction));
            return value * value * (3 - 2 * value);
        }

        internal static bool FitsAbove(System.Drawing.Rectangle screen, System.Drawing.Rectangle owner,
                int minimumHeight, int gap) {
            // True when the space between the screen top and the owner's top, less the gap, can
            // hold minimumHeight.
            return owner.Top - screen.Top - gap >= minimumHeight;
        }

        internal static System.Drawing.Point Anchor(System.Drawing.Rectangle screen,
                System.Drawing.Rectangle owner, System.Drawing.Size overlay, bool above, int gap) {
            // Aligns the overlay's left edge with the owner's, pulled left so it stays within the
            // screen's right edge and clamped so it never goes past its left edge. Example: screen
            // 0..600, owner left 410, width 180 gives min(410, 420) = 410.
            int x = Math.Max(screen.Left, Math.Min(owner.Left, screen.Right - overlay.Width));
            // Above puts the overlay's bottom gap pixels over the owner, otherwise its top sits
            // gap pixels under it; for example, owner top 200, height 23 and gap 6 give 171.
            int y = above ? owner.Top - overlay.Height - gap : owner.Bottom + gap;
            return new System.Drawing.Point(x, y);
        }

        internal static void Verify() {
            var notices = new ChatNotices();
            notices.Add("first", 1);
            notices.Add("second", 5);
            // The notice born at 1 has opacity 0 at birth, is full at 1.2 and at 11 (age exactly
            // Hold), and is part-faded at 11.36. The one born at 5 is still full then, showing
            // that lifetimes are independent.
            if (notices.Items[0].Opacity(1) != 0 ||
                    notices.Items[0].Opacity(1.2) != 1 || notices.Items[0].Opacity(11) != 1 ||
                    notices.Items[0].Opacity(11.36) <= 0 || notices.Items[0].Opacity(11.36) >= 1 ||
                    notices.Items[1].Opacity(11.36) != 1) {
                throw new InvalidOperationException("Each chat notice holds for ten seconds and fades on its own.");
            }
            // At 11.8 the first notice is 10.8 seconds old, past 10.72, so it is removed and
            // Advance reports a change.
            if (!notices.Advance(11.8) || notices.Items.Count != 1 || notices.Items[0].Text != "second") {
                throw new InvalidOperationException("An expired notice leaves the remaining messages visible.");
            }
            notices.Clear();
            if (notices.Items.Count != 0) {
                throw new InvalidOperationException("Closing the notice stack clears its messages.");
            }
            notices.Add("late frame", 2);
            if (!notices.Advance(2.8) || notices.Items[0].Opacity(2.8) != 1) {
                throw new InvalidOperationException("A delayed first frame still shows a new message.");
            }
            var screen = new System.Drawing.Rectangle(0, 0, 600, 500);
            var owner = new System.Drawing.Rectangle(410, 200, 180, 100);
            if (!FitsAbove(screen, owner, 23, 6) || Anchor(screen, owner,
                    new System.Drawing.Size(180, 23), true, 6) != new System.Drawing.Point(410, 171)) {
                throw new InvalidOperationException("Chat announcements sit outside the game and align to its upper-left corner.");
            }
            // With the owner at the screen top there is no room above, so the stack goes below:
            // 100 + 6 = 106.
            owner.Y = 0;
            if (FitsAbove(screen, owner, 23, 6) || Anchor(screen, owner,
                    new System.Drawing.Size(180, 23), false, 6).Y != 106) {
                throw new InvalidOperationException("Chat announcements stay off the canvas next to a screen edge.");
            }
        }
    }

    sealed class ChatNoticeWindow : LayeredChatWindow {
        System.Drawing.Font font = new System.Drawing.Font(
            "Microsoft YaHei", 14, System.Drawing.GraphicsUnit.Pixel);
        /// <summary>
        /// One-pixel bitmap that only backs a Graphics for MeasureString.
        /// </summary>
        System.Drawing.Bitmap measureSurface = new System.Drawing.Bitmap(1, 1);
        System.Drawing.StringFormat wrap = (System.Drawing.StringFormat)
            System.Drawing.StringFormat.GenericDefault.Clone();

        internal ChatNoticeWindow(System.Windows.Forms.Form owner) : base(owner, true) {}

        // Lays out as many of the newest messages as fit beside the owner,
        // with the newest at the bottom.
        internal void Place(System.Drawing.Rectangle screen, System.Drawing.Rectangle owner,
                System.Collections.Generic.IReadOnlyList<ChatNotices.Notice> notices, double now) {
            // Stack width is capped by MaximumWidth, the owner's width and the screen's width;
            // Padding is taken off both sides to get the text width.
            int width = Math.Min(ChatNotices.MaximumWidth, Math.Min(owner.Width, screen.Width));
            int innerWidth = width - 2 * ChatNotices.Padding;
            if (notices.Count == 0 || innerWidth <= 0) { Hide(); return; }
            var rows = new System.Collections.Generic.List<Row>();
            bool topSide = true;
            // usedHeight starts with top and bottom padding and grows by each row's text height
            // plus RowGap, so the final height also includes one trailing RowGap.
            int availableHeight = 0, usedHeight = 2 * ChatNotices.Padding;
            using (var measure = System.Drawing.Graphics.FromImage(measureSurface)) {
                // Walks from the newest notice at the end of the list backwards, so when space
                // runs out it is the oldest ones that are left out.
                for (int i = notices.Count - 1; i >= 0; i--) {
                    int textHeight = (int)Math.Ceiling(measure.MeasureString(
                        notices[i].Text, font, innerWidth, wrap).Height);
                    int nextHeight = usedHeight + textHeight + ChatNotices.RowGap;
                    // The side is chosen once, from the height with only the newest row: above if
                    // that fits, otherwise below. The remaining space on that side then limits how
                    // many older rows follow.
                    if (rows.Count == 0) {
                        topSide = ChatNotices.FitsAbove(screen, owner, nextHeight, ChatNotices.WindowGap);
                        availableHeight = (topSide ? owner.Top - screen.Top : screen.Bottom - owner.Bottom)
                            - ChatNotices.WindowGap;
                    }
                    // Stopping at the first row that doesn't fit keeps the shown rows contiguous
                    // from the newest.
                    if (nextHeight > availableHeight) break;
                    rows.Add(new Row { Notice = notices[i], Height = textHeight });
                    usedHeight = nextHeight;
                }
            }
            // Even the newest row may not fit on the chosen side, and then nothing is shown.
            if (rows.Count == 0) { Hide(); return; }
            var size = new System.Drawing.Size(width, usedHeight);
            var position = ChatNotices.Anchor(screen, owner, size, topSide, ChatNotices.WindowGap);
            PaintLayer(new System.Drawing.Rectangle(position, size), delegate(System.Drawing.Graphics g) {
                g.Clear(System.Drawing.Color.Transparent);
                using (var ink = new System.Drawing.SolidBrush(System.Drawing.Color.Black)) {
                    int y = ChatNotices.Padding;
                    // rows holds the newest first, so walking it backwards draws the oldest at the
                    // top and the newest at the bottom.
                    for (int i = rows.Count - 1; i >= 0; i--) {
                        Row row = rows[i];
                        // Opacity scales only the alpha of black ink, so fading happens per glyph
                        // pixel on the transparent background.
                        ink.Color = System.Drawing.Color.FromArgb(
                            (int)Math.Round(row.Notice.Opacity(now) * 255), System.Drawing.Color.Black);
                        var rect = new System.Drawing.RectangleF(ChatNotices.Padding,
                            y + (float)row.Notice.EntryOffset(now), innerWidth, row.Height + 1);
                        g.DrawString(row.Notice.Text, font, ink, rect, wrap);
                        y += row.Height + ChatNotices.RowGap;
                    }
                }
            });
        }

        /// <summary>
        /// Places one notice at 11.36, where its opacity is 0.5 and Math.Round(127.5) gives alpha
        /// 128, on a screen with negative coordinates. It then checks that the corner padding pixel
        /// is transparent, that every pixel has zero RGB, and that the strongest alpha is between 1
        /// and 128.
        /// </summary>
        internal static void Verify(System.Windows.Forms.Form owner) {
            using (var window = new ChatNoticeWindow(owner)) {
                var notices = new ChatNotices();
                notices.Add("旅客：湖边见", 1);
                var screen = new System.Drawing.Rectangle(-1400, -900, 800, 700);
                window.Place(screen, new System.Drawing.Rectangle(-1300, -700, 350, 95),
                    notices.Items, 11.36);
                if (!window.Showing || window.Pixels.GetPixel(0, 0).A != 0) {
                    throw new InvalidOperationException(
                        "Chat notices use a transparent native layer.");
                }
                int strongest = 0;
                for (int y = 0; y < window.Pixels.Height; y++) {
                    for (int x = 0; x < window.Pixels.Width; x++) {
                        System.Drawing.Color pixel = window.Pixels.GetPixel(x, y);
                        if ((pixel.ToArgb() & 0xFFFFFF) != 0) {
                            throw new InvalidOperationException("Only black text is drawn.");
                        }
                        strongest = Math.Max(strongest, pixel.A);
                    }
                }
                if (strongest <= 0 || strongest > 128) {
                    throw new InvalidOperationException("Chat notice glyphs fade by pixel.");
                }
            }
        }

        public override void Dispose() {
            // The base is disposed first, then the text resources this class created.
            base.Dispose();
            wrap.Dispose(); measureSurface.Dispose(); font.Dispose();
        }

        /// <summary>
        /// Keeps each measured height so painting reuses the layout pass instead of measuring
        /// again.
        /// </summary>
        struct Row { internal ChatNotices.Notice Notice; internal int Height; }
    }
}
