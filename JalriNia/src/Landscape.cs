/*
 * Draws a small pixel-art transit scene on a Grove.Pixels surface: a station platform, a station
 * sign whose panel shows a StopCountdown as minutes and seconds, and a bus with its livery, route
 * plate, passengers and turning wheels. Shapes are built from Box and Shape calls at fixed pixel
 * offsets. PixelPattern turns the '#' cells of the string tables into single pixels, so the same
 * digit glyphs serve both the sign clock and the route plate. Bus shifts the canvas transform so
 * its helpers draw in bus-local coordinates around the bus centre, lets the body rise by at most
 * one pixel while the wheels stay on the ground line, and restores the canvas afterwards.
 */
using System;

namespace JalriNia
{
    internal static class Landscape
    {
        public const int BusHalfWidth = 50;

        /// <summary>
        /// Leftmost point of the platform structure's slanted top shape, measured leftward from the
        /// station x.
        /// </summary>
        public const int StationLeftReach = 79;

        /// <summary>
        /// The sign's left edge sits this far right of the station x, and StationSignTop gives its
        /// top row.
        /// </summary>
        internal const int StationSignOffset = 51;

        internal const int StationSignTop = 31;
        public const int StationRightReach = 92;

        /// <summary>
        /// Bottom edge of the window glass in bus-local coordinates; passenger heads are placed on
        /// this line.
        /// </summary>
        private const int WindowSill = -20;
        /// <summary>
        /// Rear and front axle x offsets from the bus centre; they place the wheels, the wheel
        /// arches and the ground contact shadows.
        /// </summary>
        internal const int RearAxle = -26;
        internal const int FrontAxle = 27;
        /// <summary>
        /// Screen row of the contact shadows; the wheel bottom lands here, since BusChassis plus
        /// WheelCenter plus the tyre radius of 6 is 64 - 3 + 6 = 67.
        /// </summary>
        internal const int BusGround = 67;
        private const int WheelCenter = -3;
        /// <summary>
        /// Radius used to turn distance travelled into wheel angle; it matches the radius-6 tyre
        /// Disk drawn in Wheel.
        /// </summary>
        private const int WheelRadius = 6;
        /// <summary>
        /// Screen row that bus-local y = 0 is translated to, before any suspension lift.
        /// </summary>
        private const int BusChassis = 64;
        internal const int BusRoof = 24;
        /// <summary>
        /// Passengers past this count are not drawn.
        /// </summary>
        internal const int PassengerCapacity = 8;
        /// <summary>
        /// Head x positions, used only when there are no more passengers than entries here.
        /// </summary>
        private static readonly int[] PassengerWindows = new int[]
        {
            -34,
            -17,
            -1,
            20,
        };

        /// <summary>
        /// Glass outline in bus-local coordinates; it is both the tinted window shape and the clip
        /// region for passenger heads.
        /// </summary>
        private static readonly System.Drawing.Point[] BusGlass = new System.Drawing.Point[]
        {
            new System.Drawing.Point(-41, -34),
            new System.Drawing.Point(30, -34),
            new System.Drawing.Point(41, -26),
            new System.Drawing.Point(43, -20),
            new System.Drawing.Point(-41, -20),
        };

        /// <summary>
        /// Digit glyphs four columns wide and seven rows tall, indexed by the digit's value.
        /// </summary>
        private static readonly string[][] DisplayDigits = new string[][]
        {
            new string[] { ".##.", "#..#", "#..#", "#..#", "#..#", "#..#", ".##." },
            new string[] { "..#.", ".##.", "..#.", "..#.", "..#.", "..#.", ".###" },
            new string[] { ".##.", "#..#", "...#", "..#.", ".#..", "#...", "####" },
            new string[] { "###.", "...#", "...#", ".##.", "...#", "...#", "###." },
            new string[] { "...#", "..##", ".#.#", "#..#", "####", "...#", "...#" },
            new string[] { "####", "#...", "#...", "###.", "...#", "...#", "###." },
            new string[] { ".##.", "#...", "#...", "###.", "#..#", "#..#", ".##." },
            new string[] { "####", "...#", "..#.", "..#.", ".#..", ".#..", ".#.." },
            new string[] { ".##.", "#..#", "#..#", ".##.", "#..#", "#..#", ".##." },
            new string[] { ".##.", "#..#", "#..#", ".###", "...#", "...#", ".##." }
        };

        /// <summary>
        /// Eleven-column, ten-row pattern drawn beside the route number on the plate.
        /// </summary>
        private static readonly string[] RouteGlyph = new string[]
        {
            "####...#...",
            "#..#..####.",
            "####.#..#..",
            "..#....#...",
            "#.##..#.#..",
            "#.#..#...#.",
            "#.#...####.",
            "#.#...#..#.",
            ".###..#..#.",
            "##....####."
        };

        // One livery per service number.
        private struct BusLivery
        {
            /// <summary>
            /// Roof, Body and Accent are colour values passed straight to Box, Shape and
            /// SceneryInk.Tone.
            /// </summary>
            public readonly int Roof;
            public readonly int Body;
            public readonly int Accent;
            /// <summary>
            /// Rows of '#' cells stamped in the accent colour from (-39, -16), inside the 26 by 7
            /// body-coloured box painted under them.
            /// </summary>
            public readonly string[] Panel;

            public BusLivery(int roof, int body, int accent, params string[] panel)
            {
                Roof = roof;
                Body = body;
                Accent = accent;
                Panel = panel;
            }
        }

        /// <summary>
        /// Indexed directly by Bus.Id in DrawBus, so an Id outside 0 to 11 throws; the route plate
        /// shows Id + 1, giving numbers 1 to 12.
        /// </summary>
        private static readonly BusLivery[] Liveries = new BusLivery[]
        {
            new BusLivery(0xd9b171, 0x4d887c, 0xf2dbac, "######################","##....................","################......","......................","......................"),
            new BusLivery(0xf1cd9a, 0xa74443, 0xf4b085, "......####......####..",".....####......####...","....####......####....","...####......####.....","..####......####......"),
            new BusLivery(0xa9d6d2, 0x356d9a, 0x95ddd7, "....###........###....","...##.##......##.##...","..##...##....##...##..","###.....######.....###","......................"),
            new BusLivery(0xcbadd8, 0x664a83, 0xf4d4f8, "....#..........#......","...###........###.....","..#####......#####....","...###........###.....","....#..........#......"),
            new BusLivery(0xbac78c, 0x4d714b, 0xe3d495, "......####.........###",".....###..........###.","..#.##.........#.##...","...##...........##....","..##...........##....."),
            new BusLivery(0xf5dcb2, 0xbe7047, 0xffcf83, "...###.........###....",".....###.........###..",".......###.........###",".....###.........###..","...###.........###...."),
            new BusLivery(0xefbeb5, 0x9b5271, 0xffd2bd, "...#...#.....#...#....","..###.###...###.###...","..#######...#######...","...#####.....#####....","....###.......###....."),
            new BusLivery(0xb8c4cc, 0x4c586a, 0xf1cd68, "##..##..##..##..##..##","##..##..##..##..##..##","..##..##..##..##..##..","..##..##..##..##..##..","##..##..##..##..##..##"),
            new BusLivery(0xe2df88, 0x718340, 0xf1edaa, "..........###.........","........###...........","......##########......","............###.......","..........###........."),
            new BusLivery(0xdb9b64, 0x304b63, 0xfce2a8, "......###.......#.....","......#.#......###....","..##..###..##..#####..","...#...#...#....###...","....######.......#...."),
            new BusLivery(0xd0a693, 0x803f53, 0xefb67c, "###..........###......","#####........#####....","#######......#######..","#########....#########","......................"),
            new BusLivery(0xc5e9e1, 0x4d919c, 0xeefff4, "...#.#..#....#..#.#...","....#...#....#...#....","...######....######...","....#...#....#...#....","...#.#..#....#..#.#...")
        };

        /// <summary>
        /// Draws the platform slab and the structure on it at fixed offsets from the station x; the
        /// slab covers 137 pixels from x - 77 on rows 62 to 64, with a one-pixel highlight on its
        /// top row.
        /// </summary>
        public static void StationPlatform(Grove.Pixels g, int x)
        {
            g.Box(0x303a43, x - 77, 62, 137, 3);
            g.Box(0xb0947d, x - 77, 62, 137, 1);
            g.Box(0x3e4c49, x - 76, 46, 24, 16);
            g.Box(0x627870, x - 74, 47, 20, 10);
            g.Box(0x82908a, x - 73, 48, 17, 1);
            g.Box(0x374b48, x - 65, 47, 2, 12);
            g.Box(0x78675a, x - 74, 57, 20, 2);
            g.Shape(0x3d5153, new int[] { x - StationLeftReach,46, x - 75,42, x - 54,42, x - 50,46 });
            g.Box(0xcaa67c, x - 77,45,25,1);
            g.Box(0x586658, x - 2,65,14,1);
        }

        /// <summary>
        /// Draws the sign frame and face, a status icon and an mm:ss clock. Seconds must lie from 0
        /// to 5999: minutes over 99 give a tens digit above 9, a negative value gives a negative
        /// remainder, and either one indexes outside DisplayDigits and throws.
        /// </summary>
        public static void StationSign(Grove.Pixels g, int stationX, StopCountdown countdown)
        {
            int x = stationX + StationSignOffset;
            int y = StationSignTop;
            g.Box(0x283b41,x + 5,y + 19,5,16);
            g.Box(0x90785c,x + 6,y + 19,3,16);
            g.Box(0xc7a273,x + 6,y + 23,1,10);
            g.Box(0x686760,x + 2,y + 32,11,3);
            g.Box(0xc7a273,x + 3,y + 32,9,1);
            g.Shape(0x283b41,new int[] {x,y + 3,x + 3,y,x + 37,y,x + 41,y + 4,x + 41,y + 21,x + 38,y + 23,x + 3,y + 23,x,y + 20});
            g.Box(0x648b7d,x + 2,y + 4,37,16);
            g.Box(0xc7a273,x + 4,y + 1,32,1);
            g.Box(0xe9ce9d,x + 4,y + 2,16,1);
            g.Box(0xc7a273,x + 3,y + 21,35,1);
            g.Box(0x84a391,x + 2,y + 5,1,14);
            g.Box(0x52766e,x + 38,y + 5,1,14);
            g.Box(0xddd3ad,x + 6,y + 4,9,4);
            g.Box(0x344c4d,x + 7,y + 5,3,1);
            g.Box(0x344c4d,x + 11,y + 5,3,1);
            g.Box(0x283b41,x + 7,y + 8,2,1);
            g.Box(0x283b41,x + 12,y + 8,2,1);
            g.Box(0x56776b,x + 18,y + 6,10,1);
            // Departing switches both the display colour and the small icon drawn in the dark
            // square at x + 31.
            int display = countdown.Departing ? 0xc9efb5 : 0xffdc91;
            g.Box(0x283b41, x + 31, y + 4, 5, 5);
            if (countdown.Departing)
            {
                g.Box(display, x + 32, y + 5, 1, 3);
                g.Box(display, x + 33, y + 6, 2, 1);
            }
            else
            {
                g.Box(display, x + 33, y + 5, 1, 2);
                g.Box(display, x + 33, y + 7, 2, 1);
            }
            g.Box(0xaf9670,x + 4,y + 10,33,10);
            g.Box(0x263c3c,x + 5,y + 11,31,9);
            // Example: 125 seconds gives minutes 2 and seconds 5, drawn as 0, 2, colon, 0, 5 at x
            // + 8, 14, 20, 23 and 29.
            int minutes = countdown.Seconds / 60, seconds = countdown.Seconds % 60;
            PixelPattern(g, x + 8, y + 12, DisplayDigits[minutes / 10], display);
            PixelPattern(g, x + 14, y + 12, DisplayDigits[minutes % 10], display);
            // The colon is two single pixels on rows y + 14 and y + 17, between the minute and
            // second pairs.
            g.Box(display, x + 20, y + 14, 1, 1);
            g.Box(display, x + 20, y + 17, 1, 1);
            PixelPattern(g, x + 23, y + 12, DisplayDigits[seconds / 10], display);
            PixelPattern(g, x + 29, y + 12, DisplayDigits[seconds % 10], display);
        }

        /// <summary>
        /// Stamps one pixel for each '#' at (x + column, y + row); any other character leaves that
        /// pixel untouched so the background shows through, and rows may differ in length.
        /// </summary>
        private static void PixelPattern(Grove.Pixels g, int x, int y, string[] rows, int color)
        {
            for (int row = 0; row < rows.Length; row++)
                for (int col = 0; col < rows[row].Length; col++)
                    if (rows[row][col] == '#')
                        g.Box(color, x + col, y + row, 1, 1);
        }

        /// <summary>
        /// Order matters: the ground shadow goes down in screen coordinates before the transform,
        /// then the body and arches with the suspension lift, then the wheels after the lift is
        /// undone.
        /// </summary>
        public static void Bus(Grove.Pixels g, int x, Bus bus, System.Collections.Generic.IList<Pet> passengers = null)
        {
            DrawBusShadow(g, x);
            System.Drawing.Drawing2D.GraphicsState body = g.Canvas.Save();
            try
            {
                int lift = SuspensionLift(bus);
                // Moves bus-local (0, 0) to the bus centre x on the chassis row, raised by lift
                // pixels.
                g.Canvas.TranslateTransform(x, BusChassis - lift);
                DrawBus(g, bus, passengers);
                DrawWheelArch(g, RearAxle, WheelCenter);
                DrawWheelArch(g, FrontAxle, WheelCenter);
                // Shifts back down by lift so the wheels keep touching BusGround while only the
                // body bobs.
                g.Canvas.TranslateTransform(0f, lift);
                // Rolling without slipping makes the angle in radians equal distance over radius;
                // for example a distance of 30 gives 5 radians, and the remainder wraps longer
                // distances into one turn.
                double angle = bus.DistanceTravelled / WheelRadius % (2 * Math.PI);
                Wheel(g, RearAxle, WheelCenter, angle);
                Wheel(g, FrontAxle, WheelCenter, angle);
            }
            finally
            {
                // Restoring in finally puts the canvas transform back even when drawing throws, so
                // later scene drawing is not shifted.
                g.Canvas.Restore(body);
            }
        }

        /// <summary>
        /// Three translucent bands on rows 65, 66 to 67 and 68, darkest in the middle, plus a
        /// 9-pixel contact patch centred under each axle on rows 67 and 68.
        /// </summary>
        private static void DrawBusShadow(Grove.Pixels g, int x)
        {
            g.Box(System.Drawing.Color.FromArgb(65, 22, 29, 34), x - 44, 65, 89, 1);
            g.Box(System.Drawing.Color.FromArgb(105, 22, 29, 34), x - 47, 66, 95, 2);
            g.Box(System.Drawing.Color.FromArgb(55, 22, 29, 34), x - 41, 68, 83, 1);
            System.Drawing.Color contact = System.Drawing.Color.FromArgb(105, 22, 29, 34);
            g.Box(contact, x + RearAxle - 4, BusGround, 9, 2);
            g.Box(contact, x + FrontAxle - 4, BusGround, 9, 2);
        }

        // A faint suspension rocking while the bus rolls at speed, varied
        // per bus and kept to a pixel.
        private static int SuspensionLift(Bus bus)
        {
            // Below 40 percent speed the body never lifts.
            if (bus.SpeedFraction < 0.4)
                return 0;
            // Two noise samples taken along the bus's x position, the second at a quarter weight;
            // the third argument shifts with Id so different buses bob out of step.
            double roll = SceneryField.Perlin(bus.X, 130, 731 + bus.Id) + 0.25 * SceneryField.Perlin(bus.X, 63, 947 + bus.Id);
            // Example: at speed 0.8 a roll of 0.6 gives 0.48, above 0.43, so the body lifts one
            // pixel; at speed 0.5 the roll must exceed 0.86.
            return Math.Abs(roll) * bus.SpeedFraction > 0.43 ? 1 : 0;
        }

        private static void DrawBus(Grove.Pixels g, Bus bus, System.Collections.Generic.IList<Pet> passengers)
        {
            BusLivery liveryData = Liveries[bus.Id];
            // Body and hem are a darker and a lighter tone of the livery's body colour, used for
            // trim lines.
            int body = SceneryInk.Tone(liveryData.Body, -26);
            int hem = SceneryInk.Tone(liveryData.Body, 17);
            System.Drawing.Color tint = System.Drawing.Color.FromArgb(111, 78, 138, 155);
            System.Drawing.Color shine = System.Drawing.Color.FromArgb(75, 185, 222, 220);

            g.Shape(0x263b41,new int[] { -46,-34, -40,-40, 32,-40, 46,-30, 38,-30, 30,-34, -40,-34 });
            g.Shape(liveryData.Roof,new int[] { -44,-35, -38,-39, 31,-39, 43,-32, 35,-32, 29,-35 });
            g.Box(SceneryInk.Tone(liveryData.Roof, 22), -36, -39, 62, 1);
            g.Shape(0x263b41,new int[] {30,-36, 46,-30, 48,-8, 44,-2, 40,-10, 40,-26});
            g.Box(0x263b41,-46,-34,5,18);
            g.Box(SceneryInk.Tone(liveryData.Roof, -50),-44,-33,1,12);
            // Heads go in after the roof and frame but before the glass tint and shine, so those
            // layers cover them.
            if (passengers != null)
                DrawPassengers(g, passengers);
            g.Shape(tint, BusGlass);
            g.Shape(shine,new int[] {-38,-33, -15,-33, -22,-26, -28,-26});
            g.Shape(shine,new int[] {3,-33, 12,-33, 6,-26, -2,-26});
            g.Shape(shine,new int[] {30,-33, 37,-30, 41,-24, 37,-24});
            // Pillars at x = -26, -10 and 6, each a 2-pixel dark bar with a 1-pixel highlight to
            // its right.
            for (int x = -26; x <= 12; x += 16)
            {
                g.Box(0x263b41,x,-34,2,14);
                g.Box(0x839f8c,x + 2,-32,1,10);
            }
            g.Box(0x263b41,32,-32,1,12);
            g.Shape(0x263b41,new int[] { -46,WindowSill, 44,WindowSill, 48,-8, 44,0, -44,0, -48,-6 });

            g.Shape(liveryData.Roof,new int[] { -44,-19, 42,-19, 46,-14, -44,-14 });
            g.Shape(liveryData.Body,new int[] { -46,-14, 46,-14, 46,-6, 40,-4, -42,-4, -46,-6 });
            g.Box(hem, -44, -12, 88, 1);
            g.Box(body, -40, -6, 80, 1);
            g.Box(body,14,-34,1,28);
            g.Box(body,26,-34,1,28);

            // The 10 by 4 lamp at x = 16 uses a brighter colour while Boarding is set.
            int lamp = bus.Boarding ? 0xf2d394 : 0xb79a70;
            g.Box(lamp,16,-18,10,4);
            g.Box(SceneryInk.Tone(liveryData.Body, -10),16,-14,10,8);
            g.Box(0xb6c6ac,18,-16,4,1);
            g.Box(0x343f47,40,-28,6,1);
            g.Box(0x4e6769,46,-28,4,3);
            g.Box(0xb0b49a,48,-27,1,1);
            g.Box(0xf9e1a6,42,-14,4,4);
            g.Box(0xffefbd,44,-13,1,2);
            g.Box(0xd58b73,-46,-14,4,4);
            g.Box(0xe6aa87,-45,-13,2,1);
            g.Box(0x9cb4a6,42,-4,6,2);
            g.Box(0x90a89d,-48,-4,8,2);
            // Body-toned box that the livery panel pattern is stamped onto in the accent colour.
            g.Box(body,-41,-17,26,7);
            PixelPattern(g,-39,-16,liveryData.Panel,liveryData.Accent);
            g.Box(liveryData.Accent, 29, -11, 11, 1);
            g.Box(liveryData.Accent, 32, -9, 6, 1);
            // The plate number is Id + 1, so it must stay below 100 for DrawRoutePlate.
            DrawRoutePlate(g, bus.Id + 1, liveryData.Accent);
        }

        // Heads clipped to the glass; more passengers than windows are
        // packed closer together.
        private static void DrawPassengers(Grove.Pixels g, System.Collections.Generic.IList<Pet> passengers)
        {
            // A count of 0 returns before the canvas is saved or clipped.
            int count = Math.Min(passengers.Count, PassengerCapacity);
            if (count == 0)
                return;
            System.Drawing.Drawing2D.GraphicsState save = g.Canvas.Save();
            try
            {
                // Clipping to the glass outline hides any part of a head outside the windows until
                // the restore in finally.
                g.ClipShape(BusGlass);
                if (count <= PassengerWindows.Length)
                    for (int index = 0; index < count; index++)
                        AnimalArt.DrawPassengerHead(g, PassengerWindows[index], WindowSill, passengers[index]);
                else
                {
                    // Spreads heads over about 70 pixels, at most 15 apart, centred on x = 0.
                    // Example: 5 passengers give pitch 15 and x -30, -15, 0, 15, 30; 8 give pitch
                    // 10 and x -35 to 35. Odd-indexed heads sit one pixel higher.
                    int pitch = Math.Min(15, 70 / (count - 1));
                    int origin = -pitch * (count - 1) / 2;
                    for (int index = 0; index < count; index++)
                        AnimalArt.DrawPassengerHead(g, origin + index * pitch, WindowSill - index % 2, passengers[index]);
                }
            }
            finally
            {
                g.Canvas.Restore(save);
            }
        }

        private static void DrawRoutePlate(Grove.Pixels g, int line, int trim)
        {
            g.Box(0x29302e, -13, -18, 25, 12);
            g.Box(trim, -12, -19, 23, 14);
            g.Box(0x233139, -11, -17, 21, 10);
            int textWidth = line >= 10 ? 21 : 16;
            int x = -13 + (25 - textWidth) / 2;
            if (line >= 10)
            {
                PixelPattern(g, x, -16, DisplayDigits[line / 10], 0xffebbd);
                x += 5;
            }
            PixelPattern(g, x, -16, DisplayDigits[line % 10], 0xffebbd);
            // The pattern starts one row above the digits because it is ten rows tall against
            // their seven.
            PixelPattern(g, x + 5, -17, RouteGlyph, 0xffebbd);
        }

        /// <summary>
        /// Fills the upper rows of a radius-8 circle as a dark cutout above the wheel; each row's
        /// half-width is the truncated square root, so dy = -8 gives a single lighter pixel and dy
        /// = -2 gives 2 * 7 + 1 = 15 pixels.
        /// </summary>
        private static void DrawWheelArch(Grove.Pixels g, int x, int y)
        {
            for (int dy = -8; dy <= -2; dy++)
            {
                int span = (int)Math.Sqrt(8 * 8 - dy * dy);
                g.Box(dy == -8 ? 0x506766 : 0x263b41, x - span, y + dy, 2 * span + 1, 1);
            }
        }

        /// <summary>
        /// Disks are drawn largest first so the hub and centre cover the tyre; then three spokes
        /// 120 degrees apart turn with angle, and a pixel at radius 5 marks the tyre so rotation
        /// shows at both radii.
        /// </summary>
        private static void Wheel(Grove.Pixels g, int x, int y, double angle)
        {
            Disk(g, x, y, 6, 0x202f37, 0x17272f);
            // Widens the tyre's single bottom pixel to five, a flat patch on the ground row.
            g.Box(0x17272f, x - 2, y + 6, 5, 1);
            Disk(g, x, y, 4, 0x88988f, 0x70857e);
            Disk(g, x, y, 3, 0x3b5156, 0x3b5156);
            for (int spoke = 0; spoke < 3; spoke++)
            {
                double a = angle + spoke * 2 * Math.PI / 3;
                double sx = Math.Cos(a), sy = Math.Sin(a);
                for (int r = 1; r <= 3; r++)
                    g.Box(0xb4bcb0, x + (int)Math.Round(sx * r), y + (int)Math.Round(sy * r), 1, 1);
            }
            g.Box(0xbb9e70, x + (int)Math.Round(Math.Cos(angle) * 5), y + (int)Math.Round(Math.Sin(angle) * 5), 1, 1);
            g.Box(0xc4c5ae, x, y, 1, 1);
        }

        /// <summary>
        /// Fills a circle row by row with truncated half-widths; rows at or above the centre use
        /// upper and rows below use lower, so the lower half reads as shaded.
        /// </summary>
        private static void Disk(Grove.Pixels g, int x, int y, int radius, int upper, int lower)
        {
            for (int dy = -radius; dy <= radius; dy++)
            {
                int span = (int)Math.Sqrt(radius * radius - dy * dy);
                g.Box(dy <= 0 ? upper : lower, x - span, y + dy, 2 * span + 1, 1);
            }
        }
    }
}
