/*
 * Paints procedural scenery pieces (trees, grass, rocks, lanterns, buildings, ruins, ivy and
 * foreground silhouettes) into a Grove.Pixels surface as packed RGB integers, drawn upward toward
 * negative y from a base at y 0. Every size, offset and shade comes from R and I, which map an
 * item seed plus a fixed offset to a repeatable value. Because of this, TreeFootRows and
 * SilhouetteFootRows can rebuild the trunk geometry that Tree and Front draw, and MovingIvy can
 * repeat Building's width draw. Mix and Tone derive shades, and Curve supplies the tapered strokes
 * most shapes use. Several element methods first offer the item to BiomeArt and stop if it reports
 * having drawn.
 */
using System;
using System.Drawing;

namespace JalriNia
{
    static class SceneryInk
    {
        private const int Bark = 0x63574D, ChalkBark = 0xC8C4AA,
            ShadeBark = 0x6A6158, Stone = 0x7D8278, StoneDark = 0x4F665F;
        public static int Mix(int a, int b, double fraction)
        {
            // Splits both colours into red, green and blue bytes, blends each pair with
            // SceneryField.Mix and repacks them; any alpha byte is dropped.
            return (int)SceneryField.Mix((a >> 16) & 255, (b >> 16) & 255,
                    fraction) << 16 |
                (int)SceneryField.Mix((a >> 8) & 255, (b >> 8) & 255,
                    fraction) << 8 |
                (int)SceneryField.Mix(a & 255, b & 255, fraction);
        }
        /// <summary>
        /// Shifts every channel by value and adds a warm or cool tint through hue: red gains hue,
        /// green a third of it (integer division) and blue loses it, each clamped to 0..255. For
        /// example, Tone(0x63574D, 10, 6) gives 115, 99, 81, which is 0x736351.
        /// </summary>
        public static int Tone(int rgb, int value, int hue = 0)
        {
            int red = Channel(((rgb >> 16) & 255) + value + hue);
            int green = Channel(((rgb >> 8) & 255) + value + hue / 3);
            int blue = Channel((rgb & 255) + value - hue);
            return red << 16 | green << 8 | blue;
        }
        private static int Channel(int value)
        {
            return Math.Min(255, Math.Max(0, value));
        }
        private static double R(int seed, int offset)
        {
            return SceneryField.Unit(seed, offset);
        }
        /// <summary>
        /// Scales the unit value onto min..max. For example, R = .5 with min 3 and max 8 gives 3 +
        /// (int)3 = 6. Reusing the same seed and offset anywhere reproduces the same integer.
        /// </summary>
        private static int I(int seed, int offset, int min, int max)
        {
            return min + (int)(R(seed, offset) * (max - min + 1));
        }
        private static int TreeHeight(int seed, bool pine, bool birch)
        {
            return I(seed, 663, pine ? 29 : 23, birch ? 52 : 47);
        }
        private static double TreeTilt(int seed, bool pine)
        {
            return (R(seed, 793) - .5) * (pine ? .41 : .62);
        }
        private static int TrunkWidth(int seed, bool birch)
        {
            return I(seed, 829, 3, birch ? 5 : 7);
        }
        /// <summary>
        /// Rebuilds the trunk that Tree draws from the same seed draws (height × .56, tilt and
        /// width) and reports the rows its first stroke segment covers. With tilt 0 and height 40,
        /// the trunk is 22.4 long, takes 7 steps and is 5 wide, so the result is 5. Snow pines
        /// return a fixed 6 because Tree hands them to BiomeArt.SnowPine.
        /// </summary>
        internal static int TreeFootRows(SceneElement item)
        {
            bool pine = item.kind == ElementKind.Pine;
            bool birch = item.kind == ElementKind.Birch;
            if (pine && item.style / Biomes.PlacesPerBiome == (int)Biome.Snow)
                return 6;
            double trunk = TreeHeight(item.seed, pine, birch) * .56;
            double tilt = TreeTilt(item.seed, pine);
            return CurveFootRows(0, 0, Math.Sin(tilt) * trunk,
                -Math.Cos(tilt) * trunk,
                TrunkWidth(item.seed, birch));
        }
        /// <summary>
        /// For Birch and Maple, this repeats the trunk curve that Front draws (same offsets 659 and
        /// 703), so the reported rows match the painted silhouette.
        /// </summary>
        internal static int SilhouetteFootRows(Biome biome, int seed)
        {
            if (biome == Biome.Birch || biome == Biome.Maple)
                return CurveFootRows(0, 4, I(seed, 659, -13, 13) + 5,
                    -57, I(seed, 703, 5, 9));
            return BiomeArt.RegionalFootRows(biome, seed, true);
        }
        public static void Tree(Grove.Pixels g, SceneElement item)
        {
            // Integer division of style by PlacesPerBiome recovers the biome index.
            Biome biome = (Biome)(item.style / Biomes.PlacesPerBiome);
            int seed = item.seed;
            int leaf = Biomes.Palette[(int)biome, 6];
            if (biome == Biome.Maple) leaf = 0xCD774D;
            if (biome == Biome.Sakura) leaf = 0xDA9DB5;
            bool pine = item.kind == ElementKind.Pine;
            if (pine && biome == Biome.Snow)
            {
                BiomeArt.SnowPine(g, seed, 0);
                return;
            }
            bool birch = item.kind == ElementKind.Birch;
            // One hue draw is shared by the bark (at half strength) and the foliage, so each
            // tree's wood and leaves lean together.
            int tone = I(seed, 403, -14, 18);
            int trunk = Tone(birch ? ChalkBark : Bark,
                I(seed, 531, -10, 15), tone / 2);
            double height = TreeHeight(seed, pine, birch);
            double tilt = TreeTilt(seed, pine);
            FoliageBranches(g, seed, 0, 0, tilt, height * .56, pine ? 4 : 3,
                TrunkWidth(seed, birch), trunk,
                Tone(leaf, -19, tone), pine, birch);
            if (birch)
                for (int mark = 1; mark < 8; mark++)
                {
                    // Seven bark marks rise in steps of height/11. The x value follows the trunk's
                    // straight tilt line rather than its bowed curve, because row is negative and
                    // −row·sin(tilt) tracks the lean.
                    int row = -mark * (int)(height / 11);
                    int x = (int)Math.Round(-row * Math.Sin(tilt));
                    g.Box(Tone(ShadeBark, I(seed, mark * 101, -8, 13), tone),
                        x - I(seed, mark * 27, 0, 1),
                        row + I(seed, mark * 53, -1, 1),
                        I(seed, mark * 41, 1, 3), 1);
                }
        }
        /// <summary>
        /// Recursively draws one branch as a bowed quadratic stroke from (x, y) along angle, where
        /// 0 points straight up. It then either ends in a Crown or forks into children seeded from
        /// this branch's seed, so every sub-branch is repeatable.
        /// </summary>
        private static void FoliageBranches(Grove.Pixels g, int seed,
            double x, double y, double angle, double length, int depth,
            int thick, int trunk, int leaf, bool pine, bool birch)
        {
            double endX = x + Math.Sin(angle) * length;
            double endY = y - Math.Cos(angle) * length;
            double lean = (R(seed, 73) - .5) * Math.Max(2, length * .42);
            Curve(g, trunk, x, y, (x + endX) / 2 + lean,
                (y + endY) / 2, endX, endY, thick);
            if (thick >= 3)
                Curve(g, Tone(trunk, 16, -3), x - thick / 3, y,
                    (x + endX) / 2 + lean - 1, (y + endY) / 2,
                    endX - 1, endY, 1);
            if (depth == 0)
            {
                Crown(g, seed, (int)endX, (int)endY,
                    I(seed, 181, 4, pine ? 8 : 11),
                    Tone(leaf, I(seed, 169, -18, 16),
                        I(seed, 89, -8, 10)));
                return;
            }
            // Three forks are only possible at depth 2 or more. A depth-3 call therefore ends in
            // 8–18 crowns, and a pine's depth-4 call ends in 16–54.
            int forks = depth >= 2 ? I(seed, 127, 2, 3) : 2;
            for (int fork = 0; fork < forks; fork++)
            {
                int child = SceneryField.Seed(seed, 901 + fork + depth * 7);
                double side = new[] { -.53, .58, .03 }[fork] *
                    (pine ? 1.25 : 1.04);
                // The third fork, nearly straight with side .03, sprouts at 94% of the parent's
                // length. The other two sprout between 56% and 87%, and each child's reach is
                // 47–77% of the parent's length.
                double place = fork == 2 ? .94 : .56 + R(child, 137) * .31;
                double reach = length * (.47 + R(child, 193) * .30);
                FoliageBranches(g, child,
                    SceneryField.Mix(x, endX, place) + lean * .34,
                    SceneryField.Mix(y, endY, place),
                    angle * .44 + side + (R(child, 91) - .5) * .35,
                    reach, depth - 1, Math.Max(1, thick - (birch ? 1 : 2)),
                    trunk, leaf, pine, birch);
            }
        }
        /// <summary>
        /// Fills an ellipse of horizontal rows, half = max(3, 2r/3) rows each side, with each row
        /// jittered by up to 2 pixels on either edge and rows above centre lightened by 2 per row.
        /// For example, radius 9 gives half 6, and row 3 has half-width ⌊9·√.75⌋ = 7.
        /// </summary>
        internal static void Crown(Grove.Pixels g, int seed, int x, int y,
            int radius, int color)
        {
            int half = Math.Max(3, radius * 2 / 3);
            for (int row = -half; row <= half; row++)
            {
                int belt = (int)(radius * Math.Sqrt(Math.Max(0,
                    1 - (double)row * row / (half * half))));
                int left = belt + I(seed, 233 + row * 3, -2, 2);
                int right = belt + I(seed, 331 + row * 5, -2, 2);
                g.Box(Tone(color, -row * 2, 0), x - left, y + row,
                    Math.Max(1, left + right + 1), 1);
            }
            int speckles = I(seed, 348, 3, 8);
            for (int i = 0; i < speckles; i++)
            {
                int dx = I(seed, 461 + i, -radius / 2, radius / 2);
                // Highlight speckles fall in the upper part of the crown, from −half down to
                // half/2.
                int dy = I(seed, 521 + i, -half, half / 2);
                g.Box(Tone(color, I(seed, 501 + i, 8, 25), 3), x + dx, y + dy,
                    I(seed, 471 + i, 1, 3), 1);
            }
        }
        public static void GroundGrowth(Grove.Pixels g, SceneElement item,
            double time, double bend)
        {
            Biome biome = (Biome)(item.style / Biomes.PlacesPerBiome);
            int seed = item.seed;
            // Biomes that BiomeArt handles stop here; the rest get blades.
            if (BiomeArt.RegionalGrowth(g, biome, seed, time, bend)) return;
            int blades = I(seed, 918, 3, biome == Biome.Lake ? 8 : 7);
            double wave = Math.Sin(time * 1.52 + (seed % 125) * .18);
            double bendMagnitude = Math.Abs(bend);
            bool flowers = biome == Biome.Flowers ||
                biome == Biome.Birch && R(seed, 611) > .56;
            bool cattails = biome == Biome.Lake;
            int blade = Biomes.Palette[(int)biome, 6];
            for (int i = 0; i < blades; i++)
            {
                int height = I(seed, 97 + i, cattails ? 9 : 3,
                    cattails ? 24 : 12);
                double sway = I(seed, 147 + i, -6, 6);
                // The tip combines a fixed per-blade lean, a per-item wave and 6·bend. Bend also
                // lowers the tip by 2·|bend|, so bent blades look shorter.
                double tip = sway + I(seed, 168 + i, -7, 7) + wave *
                    (cattails ? 2.7 : 1.7) + bend * 6;
                int color = Tone(blade, I(seed, 211 + i, -32, 10),
                    I(seed, 225 + i, -9, 12));
                Curve(g, color, sway, 0, sway + (tip - sway) * .20,
                    -height * .57, tip, -height + bendMagnitude * 2, 1);
                int finalX = (int)Math.Round(tip);
                int finalY = (int)Math.Round(-height + bendMagnitude * 2);
                if (cattails && R(seed, 509 + i) > .48)
                {
                    g.Box(Tone(0x947255, I(seed, 392 + i, -15, 14), 4),
                        finalX, finalY, 2, I(seed, 729 + i, 2, 5));
                    g.Box(0xB89466, finalX, finalY, 1, 1);
                }
                if (flowers && R(seed, 622 + i) > .43)
                {
                    int bloom = biome == Biome.Birch ? 0xDFD5AD :
                        R(seed, 827 + i) > .5 ? 0xB78AC5 : 0xE0A88D;
                    g.Box(bloom, finalX - 1, finalY, 3, 1);
                    g.Box(bloom, finalX, finalY - 1, 1, 2);
                    g.Box(0xDAC27E, finalX, finalY, 1, 1);
                }
            }
        }
        /// <summary>
        /// Piles 3–8 rocks, each drawn from its own child seed, across about x −26..27. Each rock
        /// has a body polygon, a lighter upper facet, a dark base line and, on even rocks outside
        /// dunes, a dark top stripe.
        /// </summary>
        public static void BoulderGroup(Grove.Pixels g, SceneElement item)
        {
            int seed = item.seed;
            Biome biome = (Biome)(item.style / Biomes.PlacesPerBiome);
            int stone = biome == Biome.Dunes ? 0xB38762 :
                biome == Biome.Lake ? 0x677D72 : Stone;
            int rocks = I(seed, 33, 3, 8);
            for (int i = 0; i < rocks; i++)
            {
                int child = SceneryField.Seed(seed, 185 + i);
                int cx = I(child, 187, -26, 27);
                int cy = I(child, 183, -3, 4);
                int radius = I(child, 193, 3, 11);
                int height = I(child, 197, 2, 9);
                int colour = Tone(stone, I(child, 199, -20, 17),
                    I(child, 211, -9, 12));
                g.Shape(colour, cx - radius, cy, cx - radius + 2,
                    cy - height / 2, cx - radius / 2, cy - height + 1,
                    cx + 2, cy - height, cx + radius - 1, cy - height / 2,
                    cx + radius, cy + 1, cx - radius / 2, cy + 2);
                g.Shape(Tone(colour, 14, 3), cx - radius / 2, cy - height + 1,
                    cx + 2, cy - height, cx + radius - 1, cy - height / 2,
                    cx + 1, cy - height / 3, cx - radius / 2, cy - 1);
                g.Box(Tone(colour, -21, 0), cx - 2, cy + 1, radius, 1);
                if (biome != Biome.Dunes && i % 2 == 0)
                    g.Box(StoneDark, cx - 2, cy - height + 1,
                        Math.Max(2, radius / 2), 1);
            }
        }
        /// <summary>
        /// The lantern head's anchor lies 3–10 pixels right of the base and 15–23 above it. Lantern
        /// draws its post, arm and glass around this point.
        /// </summary>
        public static Point LanternPoint(int seed)
        {
            return new Point(I(seed, 419, 3, 10), -I(seed, 451, 15, 23));
        }
        public static void Lantern(Grove.Pixels g, SceneElement item,
            double light)
        {
            int seed = item.seed;
            Point top = LanternPoint(seed);
            int left = I(seed, 319, -5, 1);
            int bend = I(seed, 337, -5, 2);
            int arm = I(seed, 711, 3, 7);
            int wood = Tone(Bark, I(seed, 739, -9, 19), I(seed, 755, -7, 5));
            int shaded = Tone(wood, 24, 1);
            g.Box(0x434B47, left - 5, -2, 12, 3);
            Curve(g, wood, left, 0, left + bend * .25, top.Y * .55, left + bend, top.Y - 6, 3);
            Curve(g, shaded, left, -2, left + bend * .5 - 1, top.Y * .58, left + bend, top.Y - 6, 1);
            BiomeArt.Line(g, wood, left + bend, top.Y - 6, top.X, top.Y - arm, 2);
            BiomeArt.Line(g, shaded, left + bend, top.Y - 5, top.X - 1, top.Y - arm, 1);
            int half = I(seed, 479, 2, 4);
            g.Shape(wood, top.X - half - 2, top.Y - 2, top.X - half, top.Y - arm,
                top.X + half - 1, top.Y - arm, top.X + half + 2, top.Y - 2);
            g.Box(shaded, top.X - half - 1, top.Y - 3, half * 2 + 2, 1);
            g.Box(0x4E4B4A, top.X - 3, top.Y - 2, 7, 7);
            // The light fraction blends both glass boxes from dim tones toward bright ones.
            g.Box(Mix(0xB99F79, 0xFFCB7E, light), top.X - 2, top.Y - 1, 5, 5);
            g.Box(Mix(0xE0C29F, 0xFFEED0, light), top.X, top.Y, 2, 3);
            g.Box(wood, top.X - 4, top.Y + 4, 9, 1);
            if (R(seed, 767) > .55)
                Ivy(g, seed, left + 2, -2, 9, 0x738C61, 0);
        }
        public static void Building(Grove.Pixels g, SceneElement item)
        {
            int seed = item.seed;
            Biome biome = (Biome)(item.style / Biomes.PlacesPerBiome);
            // Barns draw a wider half-width (19–31 instead of 13–31), and towers may be taller (up
            // to 38 instead of 27). MovingIvy repeats the 493 draw to find the same wall edge.
            int half = I(seed, 493, item.kind == ElementKind.Barn ? 19 : 13,
                31);
            int height = I(seed, 573, 13,
                item.kind == ElementKind.Tower ? 38 : 27);
            int lean = I(seed, 659, -6, 6);
            int wood = Tone(Bark, I(seed, 743, -13, 13), I(seed, 769, -9, 10));
            int wall = Tone(Biomes.Palette[(int)biome, 3],
                I(seed, 793, -14, 24), 3);
            int roof = Mix(Tone(Biomes.Palette[(int)biome, 2], -17, 8), wood,
                .48);
            // Arches and dune towers are decided before any wall is drawn, so they skip the
            // building layers entirely.
            if (item.kind == ElementKind.Arch && biome == Biome.Sakura)
            {
                Torii(g, seed, height, half, lean);
                return;
            }
            if (item.kind == ElementKind.Arch ||
                (item.kind == ElementKind.Tower && biome == Biome.Dunes))
            {
                Ruin(g, seed, height + 9, half + 5, wall);
                return;
            }
            g.Shape(Tone(wall, -9, 0), -half - 4, 1, -half, -5,
                half - 3, -5, half + 5, -2, half + 4, 2);
            g.Shape(wall, -half, -3, -half + lean, -height, half + lean,
                -height + I(seed, 867, -2, 3), half - 1, -3);
            for (int row = -height + 4; row < -4; row += 3)
            {
                // Each row shifts by the lean in proportion to its height. For example, lean 6,
                // height 24 and row −12 give 6·12/24 = 3, so the rows follow the leaning wall.
                int shift = lean * -row / height;
                int split = I(seed, 921 + row, 0, 8);
                g.Box(Tone(wood, I(seed, 997 + row, -5, 13), 0),
                    -half + shift + split, row,
                    Math.Max(2, half * 2 - split -
                        I(seed, 811 + row, 1, 7)), 1);
            }
            int ridgeX = I(seed, 719, -7, 8);
            int ridgeY = I(seed, 747, 5, 13);
            g.Shape(roof, -half + lean - 5, -height + 1,
                -half + lean / 2, -height - 3, ridgeX, -height - ridgeY,
                half + lean - 1, -height - 4, half + lean + 4, -height,
                half + lean - 4, -height + 1, -half / 2, -height + 3);
            BiomeArt.Line(g, Tone(roof, 29, 4), -half + lean - 4,
                -height + 1, ridgeX, -height - ridgeY, 1);
            int tiles = I(seed, 733, 3, 8);
            for (int i = 0; i < tiles; i++)
            {
                int x = I(seed, 851 + i, -half / 2, half / 2);
                int y = -height - I(seed, 917 + i, 0, ridgeY / 2);
                g.Box(Tone(roof, I(seed, 947 + i, -8, 17), 4), x, y,
                    I(seed, 967 + i, 2, 6), 1);
            }
            // The shape spans rows −3 to −14 near the base and is offset sideways by up to a third
            // of the half-width.
            int chimney = I(seed, 997, -half / 3, half / 3);
            g.Shape(wood, chimney - 5, -3, chimney - 5, -13,
                chimney + 3, -14, chimney + 6, -10, chimney + 6, -3);
            g.Box(Tone(wood, 25, 2), chimney + 3, -7, 1, 1);
            // The framed pane with its divider sits 6 rows below the wall top, 4–11 pixels in from
            // the left edge.
            int doorX = -half + I(seed, 993, 4, 11);
            g.Box(wood, doorX - 1, -height + 6, 9, 7);
            g.Box(Tone(0xD1B88D, I(seed, 1009, -13, 13), 0), doorX + 1,
                -height + 7, 6, 4);
            g.Box(wood, doorX + 3, -height + 7, 1, 4);
            if (HasIvy(item))
                g.Shape(wood, half - 9, -height + 5, half - 2, -height + 6,
                    half - 4, -height + 11, half - 10, -height + 12,
                    half - 13, -height + 10);
        }
        private static bool HasIvy(SceneElement item)
        {
            // Gives about a 58% chance of ivy and none in dunes. Building and MovingIvy both call
            // this, so the static patch and the animated ivy appear together.
            return R(item.seed, 1061) > .42 && item.style / Biomes.PlacesPerBiome != (int)Biome.Dunes;
        }
        public static void MovingIvy(Grove.Pixels g, SceneElement item,
            double time, double distance)
        {
            if (!HasIvy(item)) return;
            int half = I(item.seed, 493, item.kind == ElementKind.Barn ? 19 : 13,
                31);
            // Adds a sine sway to a push away from the viewer offset. For example, distance 12
            // gives −1 × e^−1 × 2 ≈ −0.74, while distance 0 adds nothing because Math.Sign returns
            // 0.
            double wind = Math.Sin(time * 1.35 + item.seed % 51) * 2.6 +
                Math.Sign(-distance) * Math.Exp(-Math.Abs(distance) / 12) * 2;
            Ivy(g, item.seed, half - 5, -3, I(item.seed, 1091, 8, 19),
                0x7E9677, wind);
        }
        private static void Torii(Grove.Pixels g, int seed, int h, int w,
            int slant)
        {
            int vermilion = Tone(0xA85E51, I(seed, 171, -18, 14),
                I(seed, 197, -5, 9));
            // Two posts stand at ±w/2 and lean by slant at the top. The dark lintel above them and
            // the bar 5 rows below it are shifted by the same slant.
            BiomeArt.Line(g, vermilion, -w / 2, 0, -w / 2 + slant, -h, 3);
            BiomeArt.Line(g, vermilion, w / 2, 0, w / 2 + slant,
                -h + I(seed, 193, -2, 3), 3);
            g.Shape(0x514D4B, -w + slant, -h - 5, -w / 2 + slant, -h - 2,
                w / 2 + slant, -h - 2, w + slant, -h - 6,
                w + slant - 4, -h, -w + slant + 4, -h);
            g.Box(vermilion, -w / 2 + slant - 6, -h + 5,
                w + 12 - I(seed, 201, 0, 6), 2);
            Ivy(g, seed, -w / 2 + 2, -3, h / 3, 0x8C9972, 0);
        }
        public static void Ruin(Grove.Pixels g, int seed, int height,
            int width, int color)
        {
            int lean = I(seed, 129, -8, 8);
            int chip = I(seed, 166, 6, 13);
            // One polygon traces the outer edge and then walks back along an inner opening, which
            // leaves an arch-shaped band of wall.
            g.Shape(color, -width, 0, -width + lean + 4, -height / 2,
                -width + lean + chip, -height + chip / 2, lean - 7, -height,
                lean + 8, -height + 2, width + lean - 8, -height + chip,
                width + lean - 1, -height / 2, width, 0,
                width - 8, 0, width + lean - 11, -height / 2,
                width / 2 + lean, -height + 13, lean - 6, -height + 9,
                -width / 2 + lean, -height + 13,
                -width + lean + 12, -height / 2, -width + 9, 0);
            for (int row = -height + 5; row <= 0; row += 4)
            {
                int shift = lean * -row / height;
                // Every 4 rows, a dark chip near the left edge and a light one near the right are
                // shifted by the lean in the same way as Building's rows.
                g.Box(Tone(color, -24, 0), shift - width +
                    I(seed, row + 574, 1, 4), row, I(seed, row + 573, 3, 8), 1);
                g.Box(Tone(color, 20, 2), shift + width -
                    I(seed, row + 571, 7, 10), row - 1,
                    I(seed, row + 572, 2, 5), 1);
            }
            if (R(seed, 903) > .35)
                Ivy(g, seed, -width + 6, -3, height / 2, 0x7A8D6C, 0);
        }
        public static void Ivy(Grove.Pixels g, int seed, int x, int y,
            int h, int color, double wind = 0)
        {
            int cx = x, cy = y;
            // Climbs h pixels in 4 + h/4 segments. For example, h 9 gives 6 steps at rises 1, 3,
            // 4, 6, 7 and 9. Wind is scaled by i/segments, so the top sways most. The x jitter and
            // the leaf shade share the draw at 121 + i, so steps further right get lighter leaves.
            int segments = 4 + h / 4;
            for (int i = 1; i <= segments; i++)
            {
                int nextX = x + I(seed, 121 + i, -3, 4) +
                    (int)Math.Round(wind * i / segments);
                int nextY = y - h * i / segments;
                BiomeArt.Line(g, Tone(color, -17, 0), cx, cy, nextX, nextY, 1);
                g.Box(Tone(color, I(seed, 121 + i, -7, 13), 0),
                    nextX + (i % 2 == 0 ? -2 : 0), nextY, 3, 2);
                cx = nextX;
                cy = nextY;
            }
        }
        public static void Front(Grove.Pixels g, SceneElement item,
            double clock, double ambient)
        {
            int seed = item.seed;
            Biome biome = (Biome)(item.style / Biomes.PlacesPerBiome);
            // Ambient above 1 brightens the foreground and below 1 darkens it. For example, 1.5
            // gives +9 and .5 gives −9.
            int warmth = (int)((ambient - 1) * 18);
            if (BiomeArt.RegionalForeground(g, biome, seed, clock, warmth))
                return;
            if (biome == Biome.Lake || biome == Biome.Coast)
            {
                int reeds = I(seed, 151, 5, 11);
                for (int i = 0; i < reeds; i++)
                {
                    int x = I(seed, 227 + i, -13, 13);
                    int length = I(seed, 299 + i, 21, 44);
                    double tip = x + I(seed, 331 + i, -16, 20) +
                        Math.Sin(clock * 1.4 + i * .93) * 3;
                    Curve(g, Tone(0x273E36, I(seed, 401 + i, 0, 18) + warmth, 0), x,
                        0, x + (tip - x) * .2, -length * .47, tip, -length,
                        I(seed, 429 + i, 1, 2));
                    g.Box(Tone(0x575242, warmth, 0), (int)tip, -length, 2,
                        I(seed, 497 + i, 4, 7));
                }
                return;
            }
            if (biome == Biome.Dunes || biome == Biome.Cave)
            {
                int height = I(seed, 587, 20, 47);
                int span = I(seed, 619, 10, 23);
                int veil = Tone(biome == Biome.Dunes ? 0x664D42 : 0x283641,
                    warmth, 0);
                g.Shape(veil, -span, 0, -span + 4, -height / 2, -span / 2,
                    -height + I(seed, 637, 0, 7), 3, -height,
                    span / 2, -height + 6, span, -height / 3, span + 2, 0);
                g.Shape(Tone(veil, 17, 0), -span + 5, -1, -span / 2,
                    -height + 3, -3, -height + 3, -5, -height / 2, -3, 0);
                return;
            }
            // The default silhouette is a dark trunk, two side branches and two crowns. The second
            // crown uses seed ^ 147, so its rows differ from the first. SilhouetteFootRows mirrors
            // this trunk.
            int leanMost = I(seed, 659, -13, 13);
            Curve(g, Tone(0x342F2D, warmth, 0), 0, 4, leanMost, -22,
                leanMost + 5, -57, I(seed, 703, 5, 9));
            Curve(g, Tone(0x4A4737, warmth, 0), leanMost, -42,
                leanMost + 12, -48, leanMost + 33, -62, 4);
            Curve(g, Tone(0x4A4737, warmth, 0), leanMost, -38,
                leanMost - 14, -47, leanMost - 35, -57, 3);
            Crown(g, seed, leanMost + 23, -57, I(seed, 771, 13, 20),
                Tone(0x334537, warmth, 0));
            Crown(g, seed ^ 147, leanMost - 22, -55,
                I(seed, 779, 8, 16), Tone(0x334537, warmth, 0));
        }
        /// <summary>
        /// Samples a quadratic Bézier from (x, y) through control point (cx, cy) to the end,
        /// joining successive rounded points with lines. Each line is shifted left by half its
        /// width so the stroke stays centred.
        /// </summary>
        internal static void Curve(Grove.Pixels g, int color, double x,
            double y, double cx, double cy, double endX, double endY,
            int thickness)
        {
            int steps = CurveSteps(x, y, endX, endY);
            int previousX = (int)Math.Round(x);
            int previousY = (int)Math.Round(y);
            for (int i = 1; i <= steps; i++)
            {
                double progress = (double)i / steps;
                double inverse = 1 - progress;
                int nextX = (int)Math.Round(inverse * inverse * x +
                    2 * inverse * progress * cx + progress * progress * endX);
                int nextY = (int)Math.Round(inverse * inverse * y +
                    2 * inverse * progress * cy + progress * progress * endY);
                int width = CurveWidth(thickness, progress);
                BiomeArt.Line(g, color, previousX - width / 2, previousY,
                    nextX - width / 2, nextY, width);
                previousX = nextX; previousY = nextY;
            }
        }
        /// <summary>
        /// Gives the start row plus the width of the first Curve segment, using the same step count
        /// and taper that Curve would use for these endpoints.
        /// </summary>
        internal static int CurveFootRows(int x, int y, double endX,
            double endY, int thickness)
        {
            return y + CurveWidth(thickness,
                1.0 / CurveSteps(x, y, endX, endY));
        }
        private static int CurveSteps(double x, double y, double endX,
            double endY)
        {
            // Counts one step per 3 pixels of Manhattan distance between the endpoints, ignoring
            // the control point, with at least 2 steps. For example, (0, 0) to (3, −30) gives 33/3
            // = 11.
            return Math.Max(2, (int)(Math.Abs(endX - x) +
                Math.Abs(endY - y)) / 3);
        }
        private static int CurveWidth(int width, double progress)
        {
            // Tapers to two thirds of the start width by the end, with a minimum of 1 pixel. For
            // example, width 7 gives 7 on the first of 11 steps and 5 on the last.
            return Math.Max(1, (int)Math.Round(width * (1 - .33 * progress)));
        }
    }
}
