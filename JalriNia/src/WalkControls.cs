using System;

namespace JalriNia {
    /// <summary>
    /// The walk areas over the scene: the left and right quarters walk that way, and the middle
    /// pauses a walk or jumps from standing. Drawing is in window pixels, so the arrows keep their
    /// size at any zoom while the quarters follow the width.
    /// </summary>
    internal static class WalkControls {
        const uint Ink = 0xFFEEDDB5, Edge = 0x910D1921, Orbit = 0xFFECB86D;
        /// <summary>
        /// Between stops a rider has no control; a docked rider has only the arrows, which leave
        /// the bus. Example: at 400 wide the left quarter ends at 99 and the right starts at 300.
        /// </summary>
        internal static WalkControl At(double x, double y, int width, int height, int direction, Route route) {
            if (route.RidingBetweenStops) return WalkControl.None;
            if (x < width / 4.0) return WalkControl.Left;
            if (x >= width * 3 / 4.0) return WalkControl.Right;
            if (route.Riding) return WalkControl.None;
            return direction != 0 ? WalkControl.Pause : WalkControl.Jump;
        }
        /// <summary>
        /// The arrows sit in 36 × 34 boxes 5 px from each side, centred vertically; the pause glyph
        /// in the 26 × 34 box at the centre. The walking side gets three dots circling its arrow
        /// once every 1.2 s.
        /// </summary>
        internal static void Draw(int width, int height, WalkControl control, int direction, double seconds,
            Action<int, int, int, int, uint> rect) {
            int middle = height / 2;
            Arrow(rect, 23, middle, -1, control == WalkControl.Left ? 12 : 8);
            Arrow(rect, width - 23, middle, 1, control == WalkControl.Right ? 12 : 8);
            if (direction != 0) {
                int center = direction < 0 ? 23 : width - 23;
                for (int dot = 0; dot < 3; dot++) {
                    double angle = seconds * Math.PI * 2 / 1.2 - dot * .45;
                    rect(center + (int)Math.Round(Math.Cos(angle) * 14) - 1,
                        middle + (int)Math.Round(Math.Sin(angle) * 14) - 1, 2, 2, Orbit - (uint)dot * 0x50000000);
                }
            }
            if (control != WalkControl.Pause || direction == 0) return;
            foreach (int left in new[] { width / 2 - 7, width / 2 + 2 }) {
                rect(left + 1, middle - 8, 5, 18, Edge);
                rect(left, middle - 9, 5, 18, Ink);
            }
        }
        /// <summary>
        /// A triangle size + 1 wide and 2 × size + 1 tall, pointing toward side, over a shadow one
        /// pixel down and right.
        /// </summary>
        private static void Arrow(Action<int, int, int, int, uint> rect, int x, int y, int side, int size) {
            for (int pass = 0; pass < 2; pass++)
                for (int row = -size; row <= size; row++) {
                    int length = size + 1 - Math.Abs(row);
                    int left = side < 0 ? x + size / 2 + 1 - length : x - size / 2;
                    rect(left + 1 - pass, y + row + 1 - pass, length, 1, pass == 0 ? Edge : Ink);
                }
        }
    }
}
