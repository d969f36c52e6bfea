/*
 * Paints three parallax ridge silhouettes one screen column at a time, starting with layer 0 so
 * that nearer layers cover it. For each column, Draw reads the biome mix at that world position.
 * It then maps the column to each layer's parallax sample, asks Crest for the top row and fills
 * down to the layer's foot row in three bands. Cave strength fades the whole column through alpha.
 */
using System;
using System.Drawing;

namespace JalriNia
{
    static class RidgeLayers
    {
        /// <summary>
        /// Parallax factors, far to near. Draw divides each column's distance from screen centre by
        /// these, so at .17 one column covers about 5.9 world units.
        /// </summary>
        internal static readonly double[] Speeds = new double[] { .17, .36, .61 };
        private static readonly int[] Spans = new[] { 1430, 730, 390 },
            Heights = new[] { 37, 47, 57 };
        /// <summary>
        /// Sums a broad terrain octave, a mid Perlin octave (weighted 13 above .08, otherwise 5)
        /// and a fine octave, raises the crest by that sum scaled by relief, then clamps the row to
        /// 10 + 6·layer .. 61. For example, layer 0 with fold 20, relief .5 and water 0 gives rise
        /// = 32 × .74 ≈ 24, so 37 − 24 = 13.
        /// </summary>
        public static int Crest(double world, int layer, double relief, double water, double sand)
        {
            double primary = SceneryField.Terrain(world, Spans[layer],
                2309 + layer * 193);
            double detail = SceneryField.Perlin(world + 81, Spans[layer] * .29,
                2531 + layer * 103);
            double trail = SceneryField.Perlin(world, Spans[layer] * .083,
                2711 + layer * 59);
            double fold = primary * (25 + layer * 8) +
                (detail > .08 ? detail * 13 : detail * 5) +
                trail * (sand > .5 ? 2 : 5);
            double rise = (12 + Math.Max(-10, fold)) * (.43 + .62 * relief);
            return Math.Max(10 + layer * 6,
                Math.Min(61, Heights[layer] + (int)(water * 5) -
                    (int)Math.Round(rise)));
        }
        public static void Draw(Grove.Pixels g, int camera, int width)
        {
            double centre = width / 2.0;
            for (int column = 0; column < width; column++)
            {
                double world = camera + column;
                double cave = WorldTerrain.Climate(world, Biome.Cave);
                if (cave > .995) continue;
                double water = WorldTerrain.Climate(world, Biome.Coast) +
                    WorldTerrain.Climate(world, Biome.Lake) * .55;
                double sand = WorldTerrain.Climate(world, Biome.Dunes);
                double relief = WorldTerrain.ReliefAt(world);
                for (int layer = 0; layer < Speeds.Length; layer++)
                {
                    // The centre column samples camera + centre on every layer. Offsets from it
                    // are stretched by 1/speed, so far layers scroll more slowly.
                    double sample = camera + centre +
                        (column - centre) / Speeds[layer];
                    int crest = Crest(sample, layer, relief, water, sand);
                    int hue = WorldTerrain.LayerColor(world,
                        layer == 0 ? 0 : 1);
                    int worldColor = WorldTerrain.LayerColor(world, 2);
                    int noise = (int)(SceneryField.Perlin(sample, 410,
                        3181 + layer) * 11);
                    int surface = SceneryInk.Tone(SceneryInk.Mix(hue,
                        worldColor, layer * .19), noise, layer - 1);
                    int foot = 60 + layer * 2;
                    for (int band = 0; band < 3; band++)
                    {
                        // Thirds of the crest-to-foot span; crest 40 and foot 60 give bands 40–46,
                        // 46–53 and 53–60. When the crest sits below the foot, bottom ≤ top and
                        // the check skips drawing.
                        int top = crest + (foot - crest) * band / 3;
                        int bottom = crest + (foot - crest) * (band + 1) / 3;
                        int colour = SceneryInk.Mix(surface, worldColor,
                            .065 * band);
                        if (bottom > top)
                            g.Box(Color.FromArgb((int)((1 - cave) * 255),
                                Color.FromArgb(colour)), column, top, 1,
                                bottom - top);
                    }
                }
            }
        }
    }
}
