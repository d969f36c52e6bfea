/*
 * Builds and paints a looping side-scrolling landscape 72 sections long, deriving stock scene
 * elements from SceneryField features and the active TerrainConfig, while configured elements can
 * override, hide or add to them. Most static queries (Visuals, Lamps, Growth, Foreground,
 * Signatures, the sound lookups) share one path: At gives the blend between neighbouring sections,
 * Style chooses whose look a point takes, and AddDefault drops any stock id the config has
 * claimed. An instance caches pre-rendered three-layer tiles and keeps spring state for stems
 * pushed by the pet. SetConfig resets the static data derived from the old config, but tiles an
 * instance already painted stay until ClearCache.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using static JalriNia.Grove;

namespace JalriNia
{
    /// <summary>
    /// Owns disposable tile bitmaps and per-stem bend state; everything else is static and shared
    /// by all instances.
    /// </summary>
    internal sealed class WorldTerrain : IDisposable
    {
        /// <summary>
        /// World units: a tile is 480 wide, a section 3840, and the world 3840 × 72 = 276480, so it
        /// holds 576 tiles. BlendWidth is how far a section's look bleeds across each border.
        /// </summary>
        const int TileWidth = 480, Section = 3840, BlendWidth = 440, WorldLength = Section * 72;
        /// <summary>
        /// Rendered tiles keyed by tile index; GetTile caps this at 10 entries.
        /// </summary>
        readonly Dictionary<int, TerrainTile> tiles = new Dictionary<int, TerrainTile>();
        /// <summary>
        /// Tile indices in insertion order, used for first-in first-out eviction; a cache hit does
        /// not move an index to the back.
        /// </summary>
        readonly Queue<int> oldest = new Queue<int>();
        /// <summary>
        /// Bend state per growth element id, present only while a stem is being pushed or still
        /// settling.
        /// </summary>
        readonly Dictionary<string, Bend> stems = new Dictionary<string, Bend>();
        /// <summary>
        /// Scratch list reused by AdvanceGrowth, because the stems dictionary cannot be modified
        /// while it is being enumerated.
        /// </summary>
        readonly List<string> releasedStems = new List<string>();
        /// <summary>
        /// Pet clock at the previous AdvanceGrowth call, used to size the simulation step.
        /// </summary>
        double lastBendTime;
        static readonly int[,] Palette = Biomes.Palette;
        static TerrainConfig active = Defaults();
        /// <summary>
        /// Configured elements by id; AddDefault consults it so a stock element whose id appears
        /// here is never generated.
        /// </summary>
        static readonly Dictionary<string, SceneElement> changes = new Dictionary<string, SceneElement>();
        /// <summary>
        /// Positions of three landmarks that emit chime sounds in Listen.
        /// </summary>
        static readonly int[] chimes = { Biomes.LandmarkX(0, 3), Biomes.LandmarkX(6, 2), Biomes.LandmarkX(10, 2) };
        /// <summary>
        /// Lazily built list of merged sound ranges; null means SoundTracks must rebuild it.
        /// </summary>
        static List<SceneElement> soundTracks;
        /// <summary>
        /// Configured sound elements that are neither removed nor cues; they are added to every
        /// matching sound query.
        /// </summary>
        static readonly List<SceneElement> configuredSounds = new List<SceneElement>();
        /// <summary>
        /// Ids of stock sounds that some configured element lists in its replaces array;
        /// StockSounds filters them out.
        /// </summary>
        static readonly HashSet<string> coveredStockSounds = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Lazily planned near/far placement of each forest tree, keyed by tree x (or x + 8 for
        /// details); null until PlanForestDepths runs.
        /// </summary>
        static Dictionary<int, bool> forestNearSide;
        /// <summary>
        /// The order here must match the forms array in AddLandmark, which maps a Feature to an
        /// ElementKind by its numeric value; None is last so it lies outside that array.
        /// </summary>
        enum Feature { Dock, Arch, Windmill, Tower, Barn, Cottage, Fence, Watermill, None }
        public static TerrainConfig Active { get { return active; } }
        /// <summary>
        /// Builds a config with one location per section, taking the name and water from Biomes,
        /// neutral foliage and relief of 1, no landmark, and a path colour equal to the biome's
        /// palette entry in column 3.
        /// </summary>
        public static TerrainConfig Defaults()
        {
            var locations = new TerrainLocation[Biomes.SectionCount];
            for (int i = 0; i < locations.Length; i++)
            {
                // Sections are grouped by PlacesPerBiome, so integer division yields the biome row
                // of the palette.
                int meadow = Palette[i / Biomes.PlacesPerBiome, 3];
                locations[i] = new TerrainLocation
                {
                    name = Biomes.Place(i),
                    water = Biomes.Water(i),
                    foliage = 1,
                    relief = 1,
                    pathColor = "#" + meadow.ToString("X6"),
                    PathRgb = meadow,
                    landmark = (int)Feature.None
                };
            }
            // The elements list starts empty rather than null so SetConfig and AddCustom can
            // enumerate it directly.
            return new TerrainConfig { version = 2, locations = locations, elements = new List<SceneElement>() };
        }
        /// <summary>
        /// Replaces the active config (null falls back to Defaults) and rebuilds every static index
        /// derived from it; a later duplicate id in the element list overwrites the earlier one in
        /// the changes map.
        /// </summary>
        public static void SetConfig(TerrainConfig config)
        {
            active = config ?? Defaults();
            // All caches are cleared first so nothing from the previous config survives into the
            // new indexes.
            changes.Clear();
            configuredSounds.Clear();
            coveredStockSounds.Clear();
            // Forcing these to null makes SoundTracks and ForestFoot rebuild from the new config,
            // since foliage and replacements change which stock items exist.
            soundTracks = null;
            forestNearSide = null;
            if (active.elements == null) active.elements = new List<SceneElement>();
            foreach (var item in active.elements)
            {
                // A removed element is still indexed, which is what lets it suppress the stock
                // element sharing its id.
                changes[item.id] = item;
                // Replacement lists count even on removed elements, so a removed configured sound
                // still hides the stock sounds it names.
                if (item.replaces != null)
                {
                    coveredStockSounds.UnionWith(item.replaces);
                }
                if (!item.removed && item.IsSound && !item.IsCue)
                {
                    configuredSounds.Add(item);
                }
            }
        }
        /// <summary>
        /// Disposes and forgets all tile bitmaps and stem state; required after SetConfig because
        /// painted tiles do not see config changes.
        /// </summary>
        public void ClearCache()
        {
            foreach (var item in tiles.Values) item.Dispose();
            tiles.Clear();
            oldest.Clear();
            stems.Clear();
        }
        /// <summary>
        /// Returns the biome route name and the location name, joined by a middle dot, for the
        /// section containing the wrapped position.
        /// </summary>
        public static string Place(double x)
        {
            int section = (int)Route.Wrap(x) / Section;
            return Route.Names[section / Biomes.PlacesPerBiome] + " · " + active.locations[section].name;
        }
        /// <summary>
        /// Adds SectionCount before the modulo so section − 1 at section 0 wraps to the last
        /// section instead of going negative.
        /// </summary>
        static int WrapSection(int section) { return (section + Biomes.SectionCount) % Biomes.SectionCount; }
        public static string PlaceName(int section) { return Route.Names[section / Biomes.PlacesPerBiome] + " · " + active.locations[section].name; }
        /// <summary>
        /// Centre of a section plus a fixed 110-unit shift; for section 2 that is 7680 + 1920 + 110
        /// = 9710.
        /// </summary>
        public static int PlaceCenter(int section) { return section * Section + Section / 2 + 110; }
        public static int SectionAt(double x) { return (int)Route.Wrap(x) / Section; }
        /// <summary>
        /// Two sections and a weight: T = 0 means fully A, T = 1 fully B.
        /// </summary>
        struct Blend { public int A, B; public double T; }
        /// <summary>
        /// Finds the cross-fade across the section border at x, using a smoothstep so the weight
        /// rises gently from each side and reaches 0.5 exactly on the border.
        /// </summary>
        static Blend At(double x)
        {
            double wrapped = Route.Wrap(x);
            int section = (int)wrapped / Section;
            double local = wrapped - section * Section;
            // Last 440 units of a section: n runs from 0 to 0.5 as the border approaches. At local
            // 3620, n = 220 / 880 = 0.25 and T = 0.0625 × 2.5 ≈ 0.156.
            if (local > Section - BlendWidth)
            {
                double n = (local - Section + BlendWidth) / (BlendWidth * 2);
                return new Blend { A = section, B = WrapSection(section + 1), T = n * n * (3 - 2 * n) };
            }
            // First 440 units of a section: n continues from 0.5 to 1, so the weight matches the
            // previous section's value at the border and both sides join smoothly.
            if (local < BlendWidth)
            {
                double n = (local + BlendWidth) / (BlendWidth * 2);
                return new Blend { A = WrapSection(section - 1), B = section, T = n * n * (3 - 2 * n) };
            }
            // Interior of a section: no blending, and A equals B so callers that mix get the plain
            // value.
            return new Blend { A = section, B = section, T = 0 };
        }
        /// <summary>
        /// Blends the two locations' water settings and scales them by slow terrain noise so water
        /// amounts wander slightly along the route.
        /// </summary>
        public static double Water(double x)
        {
            Blend blend = At(x);
            double natural = 0.92 + 0.1 * SceneryField.Terrain(x, 420, 881);
            return Mix(active.locations[blend.A].water, active.locations[blend.B].water, blend.T) * natural;
        }
        /// <summary>
        /// Weight of one biome at x, between 0 and 1: each blend side contributes its share only if
        /// its section belongs to that biome.
        /// </summary>
        public static double Climate(double x, Biome kind)
        {
            Blend blend = At(x);
            // Example: A in the biome, B not, T = 0.3 gives 0.7; both in the biome gives 1 − T + T
            // = 1.
            return (blend.A / Biomes.PlacesPerBiome == (int)kind ? 1 - blend.T : 0) + (blend.B / Biomes.PlacesPerBiome == (int)kind ? blend.T : 0);
        }
        /// <summary>
        /// Reports the biomes on each side and the blend weight, returning 0 when both sections
        /// share a biome so callers see no transition inside one biome.
        /// </summary>
        internal static double RegionalBlend(double x, out Biome left, out Biome right)
        {
            Blend blend = At(x);
            left = (Biome)(blend.A / Biomes.PlacesPerBiome);
            right = (Biome)(blend.B / Biomes.PlacesPerBiome);
            return left == right ? 0 : blend.T;
        }
        /// <summary>
        /// Composes the soundscape heard at position: four tracks each keep only their loudest
        /// source, the bus engine competes for the fourth, and night ambience and landmark chimes
        /// are layered on top.
        /// </summary>
        public static Acoustics Listen(double position, Route route, double? skyTime = null)
        {
            var loudness = new double[4];
            var pan = new double[4];
            foreach (var item in SoundSources(position, position))
            {
                // Sound kinds are assumed to follow WaterSound consecutively in the enum, so
                // subtracting gives track indices 0–3.
                int track = (int)item.kind - (int)ElementKind.WaterSound;
                double offset = Route.Offset(position, item.x);
                double level = item.SoundStrength(offset) * item.volume;
                // Only the loudest source per track is kept, and its pan is remembered with it so
                // the two stay paired.
                if (level > loudness[track])
                {
                    loudness[track] = level;
                    // Pan is the offset in units of a third of the source width, with a floor of
                    // 16 so narrow sources do not pan to extremes.
                    pan[track] = offset / Math.Max(16, item.width / 3);
                }
            }
            // Uses the bus the passenger is on, or the nearest bus when not riding.
            Bus passenger = route.PassengerBus ?? route.Nearest(position);
            double travel = Route.Offset(position, passenger.X);
            // The engine is quieter and has a shorter reach while riding (range 96, factor 0.28)
            // than when heard from outside (120, 0.78), and scales with how fast the bus moves.
            double drive = Acoustics.Source(travel, route.Riding ? 96 : 120) * passenger.SpeedFraction * (route.Riding ? 0.28 : 0.78);
            // The engine replaces track 3 only when louder than any ground source found for it,
            // with its pan at the offset over 100.
            if (drive > loudness[3]) { loudness[3] = drive; pan[3] = travel / 100; }
            Blend blend = At(position);
            var sound = new Acoustics(route.Riding);
            double cave = Climate(position, Biome.Cave);
            // The third track is damped to 65 % but never falls below 0.36 times the cave weight,
            // so caves keep a steady bed of that sound.
            loudness[2] = Math.Max(loudness[2] * 0.65, cave * 0.36);
            for (int i = 0; i < loudness.Length; i++)
                if (loudness[i] > 0) sound.AddTrack((ElementKind)((int)ElementKind.WaterSound + i), blend.A, blend.B, blend.T, loudness[i], pan[i]);
            // Darkness is 1 − ambient daylight; with no sky time given the current UTC time of day
            // is used.
            double darkness = 1 - new Daylight(skyTime ?? DateTime.UtcNow.TimeOfDay.TotalSeconds).Ambient;
            // Summing climate weights of the listed biomes gives how much of this point counts as
            // lakeside or woodland for the night recording.
            double lakeside = Climate(position, Biome.Lake) + Climate(position, Biome.Birch) + Climate(position, Biome.Maple)
                + Climate(position, Biome.Bamboo) + Climate(position, Biome.Flowers) + Climate(position, Biome.Sakura);
            if (lakeside > 0 && darkness > 0) sound.Add(Recording.Night, 0.46 * lakeside * darkness);
            // Each chime landmark fades out over 350 units and is panned by distance / 260.
            foreach (int chime in chimes)
            {
                double distance = Route.Offset(position, chime);
                double strength = Acoustics.Source(distance, 350) * 0.66;
                if (strength > 0) sound.Add(Recording.Chimes, strength, distance / 260);
            }
            // Engine details are also passed on as a separate bus sound alongside the mixed
            // tracks.
            sound.NearbyBus = new BusSound(passenger, travel, route.Riding);
            return sound;
        }
        /// <summary>
        /// Returns stock and configured sound elements whose extent overlaps the given range.
        /// </summary>
        public static List<SceneElement> SoundSources(double left, double right)
        {
            // The margins cover the farthest-reaching stock sound relative to its feature x: wind
            // sits at x + 70 with half-width 235, so it reaches 305 left; water reaches 192.5
            // right. Features outside −306 / +236 cannot overlap.
            List<SceneElement> items = StockSounds(left - 306, right + 236);
            // The wide fetch above is trimmed back to items that really overlap.
            items.RemoveAll(delegate(SceneElement item) { return !SoundIntersects(item, left, right); });
            foreach (var item in configuredSounds)
                if (SoundIntersects(item, left, right)) items.Add(item);
            return items;
        }
        /// <summary>
        /// Returns sound regions overlapping the range, merging adjacent stock sounds into one long
        /// range per run. The merged list is built once and kept until SetConfig clears it.
        /// </summary>
        internal static List<SceneElement> SoundTracks(double left, double right, bool environmentOnly = false)
        {
            // First call after SetConfig: scan the whole world once and cache the result.
            if (soundTracks == null)
            {
                soundTracks = new List<SceneElement>(configuredSounds);
                List<SceneElement> stock = StockSounds(0, WorldLength);
                // Sorting by x lets each kind be grouped in one left-to-right pass.
                stock.Sort(delegate(SceneElement a, SceneElement b) { return a.x.CompareTo(b.x); });
                foreach (var kind in new[] { ElementKind.WaterSound, ElementKind.WoodsSound, ElementKind.WindSound })
                {
                    var group = new List<SceneElement>();
                    // MinValue means the first item never counts as a gap.
                    double previousEnd = double.MinValue;
                    int previousSection = -1;
                    foreach (var item in stock)
                    {
                        if (item.kind != kind) continue;
                        int section = SectionAt(item.x);
                        // A run ends when the section changes or the next sound starts after the
                        // previous one ended, so a merged range never crosses a section border or
                        // covers silence.
                        if (group.Count > 0 && (section != previousSection || item.SoundStart > previousEnd))
                        {
                            // Only the last item's end is passed, so a range ends where its final
                            // member ends.
                            soundTracks.Add(StockSoundRange(group, previousEnd));
                            group.Clear();
                        }
                        group.Add(item);
                        previousEnd = item.SoundEnd;
                        previousSection = section;
                    }
                    // Flushes the run left open after the loop.
                    if (group.Count > 0) soundTracks.Add(StockSoundRange(group, previousEnd));
                }
            }
            // Cues are excluded when only environment sounds are wanted.
            List<SceneElement> visible = soundTracks.FindAll(delegate(SceneElement item)
            {
                return (!environmentOnly || !item.IsCue) && SoundIntersects(item, left, right);
            });
            // Groups results by kind, then orders each group by wrapped distance from the left
            // edge.
            visible.Sort(delegate(SceneElement a, SceneElement b)
            {
                return a.kind == b.kind ? Route.Offset(left, a.x).CompareTo(Route.Offset(left, b.x)) : a.kind.CompareTo(b.kind);
            });
            return visible;
        }
        /// <summary>
        /// True when the item's extent and the range overlap, using wrapped distance between their
        /// centres: overlap means the gap is at most half the range width plus half the item width.
        /// </summary>
        internal static bool SoundIntersects(SceneElement item, double left, double right)
        {
            // Example: range 100–300 (centre 200, half 100) and an item at 420 with width 240
            // (half 120): gap 220 ≤ 220, so it touches.
            return Math.Abs(Route.Offset((left + right) / 2, item.x)) <= (right - left + item.width) / 2;
        }
        /// <summary>
        /// Turns a run of stock sounds into one interval element from the first start to the given
        /// end, at the loudest member's volume, listing every member id as replaced.
        /// </summary>
        static SceneElement StockSoundRange(List<SceneElement> group, double end)
        {
            SceneElement first = group[0];
            double start = first.SoundStart;
            // Volume is created as 0 so the loop below raises it to the group maximum.
            SceneElement track = SceneElement.Make("range-" + first.id, first.kind, (start + end) / 2,
                first.y, first.style, first.seed, 1, end - start, 0);
            // Marks the element as an interval covering its whole width.
            track.interval = true;
            track.replaces = new string[group.Count];
            for (int i = 0; i < group.Count; i++)
            {
                track.replaces[i] = group[i].id;
                // Volume ends as the loudest member's volume.
                track.volume = Math.Max(track.volume, group[i].volume);
            }
            return track;
        }
        /// <summary>
        /// Creates the stock water, woods and wind sounds for each acoustic feature in the range,
        /// skipping ids configured elements have taken over or replaced.
        /// </summary>
        static List<SceneElement> StockSounds(double left, double right)
        {
            var items = new List<SceneElement>();
            foreach (var feature in SceneryField.Between(SceneryField.Kind.Acoustic, left, right))
            {
                int x = feature.X, style = Style(x);
                Biome biome = (Biome)(style / Biomes.PlacesPerBiome);
                double water = Water(x);
                // Water sound only where the blended water amount exceeds 0.08, at that amount as
                // volume.
                if (water > 0.08)
                    AddDefault(items, "water-" + x, ElementKind.WaterSound, x, 82,
                        style, feature.Seed, 1, 385, water);
                // Woods need a biome with tree density above 0.25 and non-zero foliage; volume
                // rises with density and with foliage capped at 1.4.
                if (Biomes.Trees(biome) > .25 && active.locations[style].foliage > 0)
                    AddDefault(items, "woods-" + x, ElementKind.WoodsSound, x + 34, 38,
                        style, feature.Seed, 1, 315, (.2 + Biomes.Trees(biome) * .55) * Math.Min(1.4, active.locations[style].foliage));
                // Wind is evaluated 70 units ahead, where its element sits, and its volume blends
                // the two sections' biome exposure.
                Blend exposure = At(x + 70);
                AddDefault(items, "wind-" + x, ElementKind.WindSound, x + 70, 28,
                    style, feature.Seed, 1, 470, Mix(Exposure(exposure.A), Exposure(exposure.B), exposure.T));
            }
            // Stock sounds named in some configured replaces list are dropped here, after
            // creation.
            items.RemoveAll(delegate(SceneElement item) { return coveredStockSounds.Contains(item.id); });
            return items;
        }
        /// <summary>
        /// Exposure of the biome that the section belongs to.
        /// </summary>
        static double Exposure(int section) { return Biomes.Exposure((Biome)(section / Biomes.PlacesPerBiome)); }
        static double Mix(double a, double b, double t) { return a + (b - a) * t; }
        /// <summary>
        /// Deterministic value from SceneryField for a position and a salt; the same inputs always
        /// give the same result, which keeps generation repeatable.
        /// </summary>
        static double Noise(int x, int seed)
        {
            return SceneryField.Unit(x, seed);
        }
        /// <summary>
        /// Chooses which of the two blended sections styles the point, dithering the border: a
        /// noisy threshold is compared with the blend weight.
        /// </summary>
        static int Style(int x)
        {
            Blend blend = At(x);
            // Selector centred on 0.5; where T passes the selector, the point takes section B.
            double selector = .5 + SceneryField.Terrain(x, 100, 71) * .88;
            // Inside a section A equals B, so the choice cannot matter there.
            return selector < blend.T ? blend.B : blend.A;
        }
        /// <summary>
        /// Blended relief multiplier, used to scale mountain height.
        /// </summary>
        internal static double ReliefAt(double x)
        {
            Blend blend = At(x);
            return Mix(active.locations[blend.A].relief, active.locations[blend.B].relief, blend.T);
        }
        /// <summary>
        /// Blended palette colour for one layer index at x.
        /// </summary>
        internal static int LayerColor(double x, int layer) { return ColorAt(At(x), layer); }
        /// <summary>
        /// Draws the cached tiles covering the viewport left to right; the first tile starts at the
        /// negative remainder so the camera's sub-tile offset scrolls smoothly.
        /// </summary>
        public void Draw(Pixels g, int camera, int viewportWidth, SceneDepth depth)
        {
            // Example: camera 1000 gives tile 2 drawn at −40, then tiles 3 and 4 at 440 and 920.
            int first = camera / TileWidth;
            int screenX = -(camera % TileWidth);
            while (screenX < viewportWidth)
            {
                TerrainTile tile = GetTile(first);
                g.Canvas.DrawImageUnscaled(tile.Images[(int)depth], screenX, 0);
                screenX += TileWidth;
                // Tile index wraps at 576 so the view continues across the world seam.
                first = (first + 1) % (WorldLength / TileWidth);
            }
        }
        /// <summary>
        /// Returns the tile for an index, rendering it on a miss and evicting the oldest cached
        /// tile once 10 are held.
        /// </summary>
        TerrainTile GetTile(int index)
        {
            TerrainTile tile;
            if (tiles.TryGetValue(index, out tile)) return tile;
            // Eviction happens before adding, so the cache never exceeds 10; the oldest tile is
            // disposed even if it was just used.
            if (tiles.Count == 10)
            {
                int old = oldest.Dequeue();
                tiles[old].Dispose();
                tiles.Remove(old);
            }
            tile = new TerrainTile();
            // The Pixels wrappers are disposed after painting; the bitmaps themselves remain owned
            // by the tile.
            using (Pixels layer = new Pixels(tile.Images[(int)SceneDepth.Background]),
                detail = new Pixels(tile.Images[(int)SceneDepth.Roadside]),
                foreground = new Pixels(tile.Images[(int)SceneDepth.Foreground]))
            {
                // Tile painting uses world x directly without parallax, so these layers scroll at
                // camera speed.
                int start = index * TileWidth;
                PaintLand(layer, start);
                // Indexed by each item's Depth value, so this order must match the indices used
                // for Images.
                var targets = new Pixels[] { layer, detail, foreground };
                // Visuals is called without editor items, so silhouettes, lamps and growth are not
                // baked into tiles.
                foreach (SceneElement item in Visuals(start, start + TileWidth, false))
                    PaintElement(targets[(int)item.Depth], item, start, TileWidth);
            }
            // The index is recorded both in the map and the eviction queue; the two must stay in
            // step.
            tiles.Add(index, tile);
            oldest.Enqueue(index);
            return tile;
        }
        /// <summary>
        /// Layer 3 is the per-location path colour; other layers come from the biome palette row.
        /// Each channel is mixed separately.
        /// </summary>
        static int ColorAt(Blend blend, int layer)
        {
            int colorA = layer == 3 ? active.locations[blend.A].PathRgb : Palette[blend.A / Biomes.PlacesPerBiome, layer];
            int colorB = layer == 3 ? active.locations[blend.B].PathRgb : Palette[blend.B / Biomes.PlacesPerBiome, layer];
            // Channel mixing is linear and truncated: red 100 to 200 at T = 0.25 gives 125.
            int r = (int)Mix(colorA >> 16, colorB >> 16, blend.T);
            int g = (int)Mix((colorA >> 8) & 255, (colorB >> 8) & 255, blend.T);
            int b = (int)Mix(colorA & 255, colorB & 255, blend.T);
            return (r << 16) | (g << 8) | b;
        }
        /// <summary>
        /// Brightens or darkens every channel by the same delta, clamping each to 0–255 so channels
        /// never spill into each other.
        /// </summary>
        static int Shade(int rgb, int delta)
        {
            int r = Math.Max(0, Math.Min(255, (rgb >> 16) + delta));
            int g = Math.Max(0, Math.Min(255, ((rgb >> 8) & 255) + delta));
            int b = Math.Max(0, Math.Min(255, (rgb & 255) + delta));
            return (r << 16) | (g << 8) | b;
        }
        /// <summary>
        /// Paints one tile's ground column by column, from the bank down to the tile bottom at 94:
        /// bank, path at 65–69, then layers 4 and 5 with speckles.
        /// </summary>
        static void PaintLand(Pixels g, int start)
        {
            for (int screenX = 0; screenX < TileWidth; screenX++)
            {
                int x = start + screenX;
                Blend blend = At(x);
                // Top of the bank colour; the bank fills down to the path at 65.
                int bankLine = BankLine(x);
                double rise = SceneryField.Terrain(x, 92, 401) * 5;
                // Small per-column offset used to vary the path and soil shading.
                int tooth = (int)(Noise(x, 27) * 11) - 5;
                g.Box(ColorAt(blend, 2), screenX, bankLine, 1, 65 - bankLine);
                // Path strip, lightly shaded per column.
                g.Box(Shade(ColorAt(blend, 3), tooth / 2), screenX, 65, 1, 4);
                Footing footing = Biomes.Surface(x);
                // Wooden and stone footings overdraw the path with darker patches where noise
                // passes a threshold, producing boards or slabs.
                if (footing == Footing.Wood && SceneryField.Perlin(x, 7, 431) > 0.21)
                    g.Box(Shade(ColorAt(blend, 3), -24), screenX, 65, 1, 4);
                if ((footing == Footing.Marble || footing == Footing.Slate || footing == Footing.HollowStone)
                    && SceneryField.Perlin(x, 11, 433) > 0.45)
                    g.Box(Shade(ColorAt(blend, 3), -31), screenX, 65, 1, 4);
                // Same weight as Climate for the railway biome, used to fade the rails in across
                // the border.
                double railway = (blend.A / Biomes.PlacesPerBiome == (int)Biome.Railway ? 1 - blend.T : 0) + (blend.B / Biomes.PlacesPerBiome == (int)Biome.Railway ? blend.T : 0);
                if (railway > 0)
                {
                    int alpha = (int)(255 * railway);
                    // Sleepers, rail top and rail edge are drawn with alpha equal to the railway
                    // weight, so at weight 0.5 they are half transparent.
                    if (SceneryField.Perlin(x, 8, 437) > 0.22) g.Box(Color.FromArgb(alpha, Color.FromArgb(121, 102, 86)), screenX, 60, 1, 4);
                    g.Box(Color.FromArgb(alpha, Color.FromArgb(103, 95, 87)), screenX, 61, 1, 1);
                    g.Box(Color.FromArgb(alpha, Color.FromArgb(159, 142, 119)), screenX, 63, 1, 1);
                }
                // Layer 4 soil from 69 to 76, then layer 5 slightly brightened to 83, then plain
                // layer 5 to the tile bottom at 94.
                g.Box(ColorAt(blend, 4), screenX, 69, 1, 7);
                int fill = ColorAt(blend, 5);
                g.Box(Shade(fill, 5), screenX, 76, 1, 7);
                g.Box(fill, screenX, 83, 1, 11);
                // Speckle row stays within 76–91, since the modulo keeps the added value under 16.
                int crest = 76 + (int)((Noise(x, 9) * 14 + rise + 3) % 16);
                // Sparse speckles shaded by three times the column's offset.
                if (Noise(x, 419) < 0.29) g.Box(Shade(fill, tooth * 3), screenX, crest, 1, 1);
                if (Noise(x, 7) > 0.49)
                {
                    g.Box(ColorAt(blend, 6), screenX, 69 + (int)(Noise(x, 34) * 4), 1, 1);
                    g.Box(Shade(ColorAt(blend, 3), 11), screenX, 66, 1, 1);
                }
            }
        }
        /// <summary>
        /// Top of the bank, clamped to rows 55–64 so it always sits above the path at 65.
        /// </summary>
        static int BankLine(double x)
        {
            // Example: a terrain value of 0.5 gives 61 − round(3.5) = 57.
            return Math.Min(64, Math.Max(55, 61 - (int)Math.Round(SceneryField.Terrain(x, 114, 353) * 7)));
        }
        /// <summary>
        /// Creates a stock element unless the config claims its id, optionally moves it so its foot
        /// lands on treeFoot, and lifts foreground-depth items out of the station area.
        /// </summary>
        static void AddDefault(List<SceneElement> items, string id, ElementKind kind, double x, double y,
            int style, int seed, double scale = 1, double width = 180, double volume = 1, int? treeFoot = null)
        {
            // A configured element with this id, removed or not, replaces this stock one entirely.
            if (changes.ContainsKey(id)) return;
            SceneElement item = SceneElement.Make(id, kind, x, y, style, seed, scale, width, volume);
            // Shifts the element vertically so its foot row ends at the requested line.
            if (treeFoot != null) item.y += treeFoot.Value - item.FootY;
            double station = Route.Station(Route.Region(item.x));
            // Within 220 of the region's station, foreground-depth items that have foot rows are
            // checked against the span 51 to 92 beyond the station.
            if (Math.Abs(item.x - station) < 220 && item.FootRows > 0 && item.Depth == SceneDepth.Foreground)
            {
                RectangleF bounds = item.Bounds();
                int padding = item.IsForeground ? 40 : 0;
                // Overlapping items get their foot moved to row 65; IsForeground items count as 40
                // units wider on each side, so they clear a wider gap.
                if (bounds.Right + padding > station + 51 && bounds.Left - padding < station + 92)
                    item.y -= item.FootY - 65;
            }
            items.Add(item);
        }
        /// <summary>
        /// Adds configured, non-removed elements whose wrapped distance from the range centre is
        /// within half its width and that pass the filter.
        /// </summary>
        static void AddCustom(List<SceneElement> items, double left, double right, Predicate<SceneElement> filter)
        {
            double center = (right + left) / 2, distance = (right - left) / 2;
            foreach (var item in active.elements)
                if (!item.removed && Math.Abs(Route.Offset(center, item.x)) <= distance && filter(item)) items.Add(item);
        }
        /// <summary>
        /// Returns lamps for the range: random roadside lamps by biome, one lamp beside most
        /// landmarks, and configured lamps.
        /// </summary>
        public static List<SceneElement> Lamps(double left, double right)
        {
            var items = new List<SceneElement>();
            foreach (var feature in SceneryField.Between(SceneryField.Kind.Lamp, left - 160, right + 160))
            {
                int x = feature.X;
                int style = Style(x);
                Biome biome = (Biome)(style / Biomes.PlacesPerBiome);
                // Base lamp probability by biome, from rare in caves and clouds to 0.68 in
                // unlisted biomes.
                double probability = biome == Biome.Cave || biome == Biome.Clouds ? 0.1
                    : biome == Biome.Bamboo || biome == Biome.Dunes ? 0.22
                    : biome == Biome.Snow || biome == Biome.Flowers ? 0.34
                    : biome == Biome.Birch ? 0.46
                    : 0.68;
                // Local density scales the chance: with density 0.5, a birch lamp needs noise
                // below 0.46 × 0.8 = 0.368.
                if (Noise(feature.Seed, 53) < probability * (0.42 + SceneryField.Density(x, 737) * 0.76))
                    AddDefault(items, "lamp-" + x, ElementKind.Lamp, x, 64, style,
                        feature.Seed, .78 + .51 * Noise(feature.Seed, 119));
            }
            // The window is wider than the range so lamps offset from a landmark just outside it
            // are still found.
            foreach (var landmark in Signatures(left - 140, right + 140))
            {
                Biome biome = (Biome)(landmark.style / Biomes.PlacesPerBiome);
                // Signature seeds are their variant number, so seed % 4 == 0 skips variant 0, and
                // these biomes never get a landmark lamp.
                if (landmark.seed % 4 == 0 || biome == Biome.Cave || biome == Biome.Clouds || biome == Biome.Bamboo) continue;
                int seed = SceneryField.Seed((int)landmark.x, 857);
                // Lamp sits 35 units right of the landmark plus up to 25 more by noise, scaled
                // with the landmark.
                double x = landmark.x + (35 + 25 * Noise(seed, 337)) * landmark.scale;
                AddDefault(items, landmark.id + "/lamp", ElementKind.Lamp, x, 64, landmark.style, seed, .82);
            }
            // Configured lamps are collected over the same padded window as stock lamps.
            AddCustom(items, left - 160, right + 160, delegate(SceneElement item) { return item.kind == ElementKind.Lamp; });
            return items;
        }
        /// <summary>
        /// Assembles every visual element for a range, sorted for painting back to front; editor
        /// mode also includes silhouettes, lamps and growth so they can be edited.
        /// </summary>
        public static List<SceneElement> Visuals(double left, double right, bool editor)
        {
            // 310 units of padding catch wide elements rooted outside the range that still reach
            // into it.
            double entityLeft = left - 310, entityRight = right + 310;
            var items = new List<SceneElement>();
            foreach (var candidate in SceneryField.Between(SceneryField.Kind.Tree, entityLeft, entityRight))
            {
                int x = candidate.X, style = Style(x), seed = candidate.Seed;
                Biome biome = (Biome)(style / Biomes.PlacesPerBiome);
                double density = SceneryField.Density(x, 421);
                // On lake shores a candidate becomes a reed bank instead of a tree.
                if (IsReedBank(biome, density, seed))
                    AddDefault(items, "shore-" + x, ElementKind.BiomeProp, x, 67, style,
                        seed, .66 + .62 * Noise(seed, 89));
                else if (GrowsTree(style, biome, density, seed))
                    AddDefault(items, "tree-" + x, TreeKind(biome), x, 65, style,
                    seed, .7 + .57 * Noise(seed, 81), 180, 1, ForestFoot(x, biome, seed));
                if (GrowsDetail(x, style, biome, seed))
                    AddDefault(items, "detail-" + x, ElementKind.BiomeProp, x + 8, 63, style,
                        SceneryField.Seed(seed, 656), 1, 180, 1,
                        biome == Biome.Sakura || biome == Biome.Bamboo ? ForestFoot(x + 8, biome, seed) : null);
            }
            // Forest companions are computed only when a woodland region is near, since planning
            // forest depths scans the whole world.
            if (editor || HasWoodland(entityLeft - 440, entityRight + 440))
            {
                // Foreground screens are fetched to decide where rear trees go; outside the editor
                // they are not returned here.
                List<SceneElement> silhouettes = Foreground(left, right);
                AddForestCompanions(items, silhouettes);
                if (editor) items.AddRange(silhouettes);
            }
            foreach (var feature in SceneryField.Between(SceneryField.Kind.Rock, entityLeft, entityRight))
            {
                int style = Style(feature.X);
                Biome biome = (Biome)(style / Biomes.PlacesPerBiome);
                // Rocks are more common in dunes, clouds and flowers (chance 0.78) than elsewhere
                // (0.36).
                double chance = biome == Biome.Dunes || biome == Biome.Clouds || biome == Biome.Flowers ? 0.78 : 0.36;
                if (Noise(feature.Seed, 133) > chance) continue;
                // Soft biomes use a biome prop instead of boulders.
                ElementKind kind = biome == Biome.Clouds || biome == Biome.Cave || biome == Biome.Flowers || biome == Biome.Snow ?
                    ElementKind.BiomeProp : ElementKind.Mesa;
                AddDefault(items, "rock-" + feature.X, kind, feature.X,
                    67 + (int)(Noise(feature.Seed, 183) * 6), style, feature.Seed,
                    .58 + Noise(feature.Seed, 197) * (biome == Biome.Dunes ? 1.22 : .63));
            }
            // Structures use the same padded window as trees and rocks.
            items.AddRange(Structures(entityLeft, entityRight));
            // Landmarks get a wider 520-unit margin because their surrounding boulders reach
            // farther.
            List<SceneElement> landmarks = Signatures(left - 520, right + 520);
            items.AddRange(landmarks);
            foreach (var landmark in landmarks)
            {
                // Each landmark gets 2 to 4 small boulders, alternating left and right and
                // spreading farther with index.
                int seed = SceneryField.Seed((int)landmark.x, 163);
                int count = 2 + (int)(Noise(seed, 165) * 3);
                for (int i = 0; i < count; i++)
                {
                    // Even indices go left and odd right, so with count 2 there is one on each
                    // side.
                    int side = i % 2 == 0 ? -1 : 1;
                    double bankX = landmark.x + side * (32 + i * 10 + Noise(seed, 221 + i) * 42) * landmark.scale;
                    // Boulder feet are kept at row 92 or above so they stay inside the 94-row
                    // tile.
                    double bankY = Math.Min(92, landmark.y + 2 + Noise(seed, 251 + i) * 8);
                    AddDefault(items, landmark.id + "/bank-" + i, ElementKind.Mesa, bankX, bankY,
                        landmark.style, SceneryField.Seed(seed, i + 19), .51 + .31 * Noise(seed, 227 + i));
                }
            }
            // Configured scenery is added except sounds, lamps, signatures, plants and foreground
            // items, which come from their own queries.
            AddCustom(items, entityLeft, entityRight,
                delegate(SceneElement item)
                {
                    return !item.IsSound && item.kind != ElementKind.Lamp && item.kind != ElementKind.Signature
                        && item.kind != ElementKind.Plant && !item.IsForeground;
                });
            // Outside the editor any Lamp-kind element is dropped from the result.
            if (editor) { items.AddRange(Lamps(left, right)); items.AddRange(Growth(left, right)); }
            else items.RemoveAll(delegate(SceneElement item) { return item.kind == ElementKind.Lamp; });
            double center = (left + right) / 2;
            // Painting order: depth, then Layer rank, then foot row (except in the background),
            // then wrapped distance from the centre.
            items.Sort(delegate(SceneElement a, SceneElement b)
            {
                SceneDepth depth = a.Depth;
                int order = depth.CompareTo(b.Depth);
                if (order == 0) order = Layer(a, depth).CompareTo(Layer(b, depth));
                if (order == 0 && depth != SceneDepth.Background) order = a.FootY.CompareTo(b.FootY);
                if (order == 0) order = Route.Offset(center, a.x).CompareTo(Route.Offset(center, b.x));
                return order;
            });
            return items;
        }
        /// <summary>
        /// Biomes that count as forest for foreground companions and woodland checks.
        /// </summary>
        internal static bool IsWoodland(Biome biome)
        {
            return biome == Biome.Birch || biome == Biome.Maple || biome == Biome.Sakura
                || biome == Biome.Bamboo || biome == Biome.Snow;
        }
        /// <summary>
        /// Checks every 6-section region overlapping the range; Floor keeps negative positions in
        /// the correct region.
        /// </summary>
        static bool HasWoodland(double left, double right)
        {
            // Example: left −5000 gives region −1, which WrapStop maps back onto the route.
            int first = (int)Math.Floor(left / (Section * 6.0));
            int last = (int)Math.Floor(right / (Section * 6.0));
            for (int region = first; region <= last; region++)
                if (IsWoodland((Biome)Route.WrapStop(region))) return true;
            return false;
        }
        /// <summary>
        /// Birch and snow have their own tree kinds; maple, sakura and bamboo use biome props; all
        /// others a generic tree.
        /// </summary>
        static ElementKind TreeKind(Biome biome)
        {
            return biome == Biome.Birch ? ElementKind.Birch : biome == Biome.Snow ? ElementKind.Pine :
                biome == Biome.Maple || biome == Biome.Sakura || biome == Biome.Bamboo ?
                ElementKind.BiomeProp : ElementKind.Tree;
        }
        /// <summary>
        /// Tree chance grows with biome tree density, location foliage and local density; zero
        /// foliage means no trees.
        /// </summary>
        static bool GrowsTree(int style, Biome biome, double density, int seed)
        {
            return Noise(seed, 31) < Biomes.Trees(biome) * active.locations[style].foliage * (.27 + density * 1.32);
        }
        /// <summary>
        /// Only lake candidates can become reed banks, at 32 % plus up to 22 % with density.
        /// </summary>
        static bool IsReedBank(Biome biome, double density, int seed)
        {
            return biome == Biome.Lake && Noise(seed, 23) < .32 + density * .22;
        }
        /// <summary>
        /// Detail props use the biome's regional chance scaled by foliage.
        /// </summary>
        static bool GrowsDetail(int x, int style, Biome biome, int seed)
        {
            return Noise(seed, 63) < BiomeArt.RegionalPropChance(biome, x) * active.locations[style].foliage;
        }
        /// <summary>
        /// Foot row for a forest tree: near-side trees stand at 68–72, far-side ones at the bank
        /// line or 58–62, whichever is lower down.
        /// </summary>
        static int? ForestFoot(int x, Biome biome, int seed)
        {
            // Treeless biomes return null so no planning is needed; PlanForestDepths skips the
            // same biomes, so every x reaching the lookup below has an entry.
            if (Biomes.Trees(biome) == 0) return null;
            // The first use builds the plan for the whole world.
            if (forestNearSide == null) PlanForestDepths();
            int jitter = (int)(Noise(seed, 2099) * 5);
            // The lookup requires x to have been planned, so the tests in PlanForestDepths must
            // match the ones Visuals applies before calling this.
            return forestNearSide[x] ? 68 + jitter : Math.Max(BankLine(x), 58 + jitter);
        }
        /// <summary>
        /// Walks every tree candidate in the world in order, repeating the tree and detail tests
        /// used by Visuals, and records near or far for each planted position.
        /// </summary>
        static void PlanForestDepths()
        {
            forestNearSide = new Dictionary<int, bool>();
            // Starting a full world length back makes the first tree count as following a large
            // gap.
            int previous = -WorldLength;
            bool near = false;
            foreach (var candidate in SceneryField.Between(SceneryField.Kind.Tree, 0, WorldLength))
            {
                int x = candidate.X, style = Style(x), seed = candidate.Seed;
                Biome biome = (Biome)(style / Biomes.PlacesPerBiome);
                if (Biomes.Trees(biome) == 0) continue;
                double density = SceneryField.Density(x, 421);
                if (!IsReedBank(biome, density, seed) && GrowsTree(style, biome, density, seed))
                    PlanForestTree(x, ref previous, ref near);
                if ((biome == Biome.Sakura || biome == Biome.Bamboo) && GrowsDetail(x, style, biome, seed))
                    PlanForestTree(x + 8, ref previous, ref near);
            }
        }
        static void PlanForestTree(int x, ref int previous, ref bool near)
        {
            // Trees closer than 360 to the previous one alternate sides; after a larger gap the
            // side is chosen by noise, near when it exceeds 0.62.
            near = x - previous > 360 ? Noise(x, 2131) > .62 : !near;
            previous = x; forestNearSide[x] = near;
        }
        /// <summary>
        /// Adds one far-side tree beside each woodland foreground screen that has no planned far
        /// tree close behind it.
        /// </summary>
        static void AddForestCompanions(List<SceneElement> items, List<SceneElement> silhouettes)
        {
            if (forestNearSide == null) PlanForestDepths();
            foreach (var item in silhouettes)
            {
                Biome biome = (Biome)(item.style / Biomes.PlacesPerBiome);
                // Skips screens outside woodland or not at foreground depth, configured screens,
                // bare locations, and screens already backed by a far tree.
                if (!IsWoodland(biome) || item.Depth != SceneDepth.Foreground
                    || !item.id.StartsWith("screen-", StringComparison.Ordinal)
                    || changes.ContainsKey(item.id) || active.locations[item.style].foliage <= 0
                    || HasRearTreeNear(item.x)) continue;
                int seed = SceneryField.Seed(item.seed, 2161);
                // The companion stands 17 to 28 units to one side, the side chosen by noise.
                double x = item.x + (Noise(seed, 2237) < .5 ? -1 : 1) * (17 + Noise(seed, 2267) * 11);
                AddDefault(items, item.id + "/rear-tree", TreeKind(biome), x, 65, item.style, seed,
                    .71 + Noise(seed, 2281) * .27, 180, 1,
                    Math.Max(BankLine(x), 62 - (int)(Noise(seed, 2287) * 5)));
            }
        }
        /// <summary>
        /// True when a planned far-side tree or detail lies from 90 left to 82 right of x and has
        /// not been overridden by config.
        /// </summary>
        static bool HasRearTreeNear(double x)
        {
            foreach (var tree in SceneryField.Between(SceneryField.Kind.Tree, x - 90, x + 82))
            {
                bool near;
                // Planned far trees are keyed at the tree x; details at x + 8, matching the detail
                // offset in Visuals.
                if (forestNearSide.TryGetValue(tree.X, out near) && !near
                    && !changes.ContainsKey("tree-" + tree.X)) return true;
                if (forestNearSide.TryGetValue(tree.X + 8, out near) && !near
                    && !changes.ContainsKey("detail-" + tree.X)) return true;
            }
            return false;
        }
        /// <summary>
        /// Returns understory plants for the range plus configured plants, ordered by foot row and
        /// distance.
        /// </summary>
        public static List<SceneElement> Growth(double left, double right)
        {
            var items = new List<SceneElement>();
            foreach (var feature in SceneryField.Between(SceneryField.Kind.Understory, left - 55, right + 55))
            {
                int x = feature.X, seed = feature.Seed, style = Style(x);
                Biome biome = (Biome)(style / Biomes.PlacesPerBiome);
                double density = SceneryField.Density(x, 519);
                // Chance grows with density and foliage; foliage 0 removes all stock plants.
                double chance = (.24 + density * .9) * active.locations[style].foliage;
                if (Noise(seed, 229) > chance) continue;
                bool riverside = biome == Biome.Lake || biome == Biome.Coast;
                // Riverside plants keep their feet in a narrower band, 69–75, than elsewhere,
                // 69–83.
                int y = 69 + (int)(Noise(seed, 199) * (riverside ? 7 : 15));
                AddDefault(items, "plant-" + x, ElementKind.Plant, x, y, style,
                    seed, .6 + .65 * Noise(seed, 31));
            }
            AddCustom(items, left - 248, right + 248,
                delegate(SceneElement item) { return item.kind == ElementKind.Plant; });
            SortByDepth(items, (left + right) / 2);
            return items;
        }
        /// <summary>
        /// Places waypoint structures at some structure features: the location's configured
        /// landmark if set, else a regional structure or a default by biome.
        /// </summary>
        static List<SceneElement> Structures(double left, double right)
        {
            var items = new List<SceneElement>();
            foreach (var feature in SceneryField.Between(SceneryField.Kind.Structure, left, right))
            {
                int x = feature.X, style = Style(x), seed = feature.Seed;
                // Stations stay empty; otherwise the structure chance is 0.13 plus up to 0.54 with
                // density.
                if (Route.AtStation(x) || Noise(seed, 168) > .13 + SceneryField.Density(x, 179) * .54) continue;
                Biome biome = (Biome)(style / Biomes.PlacesPerBiome);
                int variant = (int)(Noise(seed, 227) * 3);
                // A location's landmark setting forces one structure type for every waypoint in
                // it.
                Feature landmark = (Feature)active.locations[style].landmark;
                if (landmark == Feature.None)
                {
                    if (BiomeArt.HasRegionalStructure(biome))
                    {
                        AddDefault(items, "waypoint-" + x, ElementKind.BiomeProp, x, 64, style, seed);
                        continue;
                    }
                    // Defaults: dunes get arches; lakes alternate cottages and docks; others
                    // fences and cottages by variant.
                    landmark = biome == Biome.Dunes ? Feature.Arch
                        : biome == Biome.Lake ? (variant == 1 ? Feature.Cottage : Feature.Dock)
                        : (variant == 1 ? Feature.Fence : Feature.Cottage);
                }
                AddLandmark(items, "waypoint-" + x, x, style, landmark, seed);
            }
            return items;
        }
        /// <summary>
        /// Returns near-camera screen elements and configured foreground items for the range.
        /// </summary>
        public static List<SceneElement> Foreground(double left, double right)
        {
            var items = new List<SceneElement>();
            // Signatures are fetched wider so screens can keep clear of landmarks near the edges.
            var signatures = Signatures(left - 315, right + 315);
            foreach (var feature in SceneryField.Between(SceneryField.Kind.Foreground, left - 195, right + 195))
            {
                int x = feature.X, seed = feature.Seed, style = Style(x);
                Biome biome = (Biome)(style / Biomes.PlacesPerBiome);
                double chance = biome == Biome.Dunes ? .36 : .51;
                // A screen is skipped at stations and within 42 + 18 × scale of a landmark so
                // landmarks stay visible.
                if (Noise(seed, 793) > chance || Route.AtStation(x)
                    || signatures.Exists(delegate(SceneElement item) { return Math.Abs(Route.Offset(item.x, x)) < 42 + 18 * item.scale; })) continue;
                AddDefault(items, "screen-" + x, ElementKind.Foreground, x, 81 + (int)(Noise(seed, 415) * 12),
                    style, seed, .64 + .41 * Noise(seed, 443));
            }
            AddCustom(items, left - 195, right + 195,
                delegate(SceneElement item) { return item.IsForeground; });
            SortByDepth(items, (left + right) / 2);
            return items;
        }
        /// <summary>
        /// Orders by foot row, so higher-rooted items paint first, then by wrapped distance from
        /// center.
        /// </summary>
        static void SortByDepth(List<SceneElement> items, double center)
        {
            items.Sort(delegate(SceneElement a, SceneElement b)
            {
                int order = a.FootY.CompareTo(b.FootY);
                if (order == 0) order = Route.Offset(center, a.x).CompareTo(Route.Offset(center, b.x));
                return order;
            });
        }
        /// <summary>
        /// Stem state: tilt angle, angular velocity, and the clock value when it was last pushed.
        /// </summary>
        class Bend { public double Angle, Momentum, Seen; }
        /// <summary>
        /// Screen x for an element with parallax: distance from the view centre, scaled by its
        /// Parallax, added to the screen centre.
        /// </summary>
        internal static double Project(double camera, int width, SceneElement item)
        {
            return width / 2.0 + Route.Offset(camera + width / 2.0, item.x) * item.Parallax;
        }
        /// <summary>
        /// Advances the spring model for stems the walking pet pushes, creating state on first push
        /// and dropping it once a stem has been untouched for 2.5 seconds.
        /// </summary>
        public void AdvanceGrowth(List<SceneElement> growth, Pet pet, bool stageOnly)
        {
            // Step is capped at 0.08 seconds so a pause or slow frame cannot make the spring
            // overshoot; a clock running backwards gives 0.
            double step = Math.Max(0, Math.Min(0.08, pet.Clock - lastBendTime));
            lastBendTime = pet.Clock;
            foreach (var item in growth)
            {
                double offset = Route.Offset(item.x, pet.X);
                // The push is a Gaussian centred 4 units behind the pet, opposite its facing, with
                // a spread of 12; with facing 1 and offset −4 the force is −1.
                double force = pet.Walking && !stageOnly && Math.Abs(offset) < 25
                    ? -pet.Facing * Math.Exp(-Math.Pow((offset + pet.Facing * 4) / 12, 2)) : 0;
                Bend bend;
                // State is created only when the stem is pushed, so untouched stems cost nothing.
                if (!stems.TryGetValue(item.id, out bend) && force != 0) stems.Add(item.id, bend = new Bend());
                if (bend != null)
                {
                    // Damped spring toward the force: stiffness 48, velocity decaying at a rate of
                    // 7 per second.
                    bend.Momentum = (bend.Momentum + (force - bend.Angle) * 48 * step) * Math.Exp(-7 * step);
                    // Tilt clamped to ±1.25.
                    bend.Angle = Math.Max(-1.25, Math.Min(1.25, bend.Angle + bend.Momentum * step));
                    if (force != 0) bend.Seen = pet.Clock;
                }
            }
            // Stems are released when unpushed for 2.5 seconds or when the clock has gone
            // backwards.
            releasedStems.Clear();
            foreach (var entry in stems)
                if (pet.Clock - entry.Value.Seen > 2.5 || pet.Clock < entry.Value.Seen) releasedStems.Add(entry.Key);
            foreach (string id in releasedStems) stems.Remove(id);
        }
        /// <summary>
        /// Draws only the growth items at the given depth, culled against the view, passing each
        /// stem's current tilt or 0 when it has no state.
        /// </summary>
        public void DrawGrowth(Pixels g, int camera, int width, List<SceneElement> growth, double clock, SceneDepth depth)
        {
            int screenX;
            Bend bend;
            foreach (var item in growth)
            {
                if (item.Depth != depth) continue;
                screenX = (int)Math.Round(Project(camera, width, item));
                if (!IntersectsView(item, screenX, width)) continue;
                RenderGrowth(g, item, screenX, clock, stems.TryGetValue(item.id, out bend) ? bend.Angle : 0);
            }
        }
        /// <summary>
        /// Building kinds whose walls receive ivy.
        /// </summary>
        static bool HasIvySurface(SceneElement item)
        {
            return item.kind == ElementKind.Cottage || item.kind == ElementKind.Barn || item.kind == ElementKind.Tower;
        }
        /// <summary>
        /// Stock structures near the view that can carry ivy, plus configured ones.
        /// </summary>
        public static List<SceneElement> IvySurfaces(int camera, int width)
        {
            var items = Structures(camera - 110, camera + width + 110);
            items.RemoveAll(delegate(SceneElement item) { return !HasIvySurface(item); });
            AddCustom(items, camera - 132, camera + width + 132, HasIvySurface);
            return items;
        }
        /// <summary>
        /// Draws animated ivy on each surface at the given depth; a pet that is not walking is
        /// treated as 200 units away.
        /// </summary>
        public static void DrawIvy(Pixels g, int camera, int width, Pet pet, List<SceneElement> items, SceneDepth depth)
        {
            foreach (var item in items)
            {
                if (item.Depth != depth) continue;
                int x = (int)Math.Round(Project(camera, width, item));
                var saved = g.Canvas.Save();
                try
                {
                    g.Canvas.TranslateTransform(x, (int)Math.Round(item.y));
                    g.Canvas.ScaleTransform((float)item.scale, (float)item.scale);
                    // The pet's offset lets the ivy react to the walking pet.
                    SceneryInk.MovingIvy(g, item, pet.Clock, pet.Walking ? Route.Offset(item.x, pet.X) : 200);
                }
                finally { g.Canvas.Restore(saved); }
            }
        }
        /// <summary>
        /// Draws foreground silhouettes at one depth; passing null draws the items that have no
        /// foot rows, at the current ambient light.
        /// </summary>
        public static void DrawSilhouettes(Pixels g, int camera, int width, double time, Daylight sky,
            List<SceneElement> items, SceneDepth? depth)
        {
            foreach (var item in items)
            {
                // Items with no foot rows are treated as having no depth, so they draw only in the
                // null pass.
                SceneDepth? itemDepth = item.FootRows == 0 ? null : (SceneDepth?)item.Depth;
                if (itemDepth != depth) continue;
                int x = (int)Math.Round(Project(camera, width, item));
                if (!IntersectsView(item, x, width)) continue;
                var saved = g.Canvas.Save();
                try
                {
                    g.Canvas.TranslateTransform(x, (int)Math.Round(item.y));
                    g.Canvas.ScaleTransform((float)item.scale, (float)item.scale);
                    // Only the null pass dims by daylight; depth passes draw at full light.
                    SceneryInk.Front(g, item, time, depth == null ? sky.Ambient : 1);
                }
                finally { g.Canvas.Restore(saved); }
            }
        }
        /// <summary>
        /// Moves and scales the canvas to the element, draws it with its tilt, and restores the
        /// transform even if drawing throws.
        /// </summary>
        static void RenderGrowth(Pixels g, SceneElement item, int x, double clock, double bend)
        {
            var saved = g.Canvas.Save();
            try
            {
                g.Canvas.TranslateTransform(x, (int)Math.Round(item.y));
                g.Canvas.ScaleTransform((float)item.scale, (float)item.scale);
                SceneryInk.GroundGrowth(g, item, clock, bend);
            }
            finally { g.Canvas.Restore(saved); }
        }
        /// <summary>
        /// Lists the four landmark positions of every biome region that fall in the range, plus
        /// configured signatures.
        /// </summary>
        internal static List<SceneElement> Signatures(double left, double right)
        {
            var items = new List<SceneElement>();
            double center = (left + right) / 2, halfWidth = (right - left) / 2;
            // Signature ids are fixed by region and variant so the config can override each one.
            for (int region = 0; region < Biomes.Count; region++)
                for (int variant = 0; variant < 4; variant++)
                {
                    int x = Biomes.LandmarkX(region, variant);
                    // Wrapped distance lets ranges crossing the world seam find landmarks on
                    // either side.
                    if (Math.Abs(Route.Offset(center, x)) <= halfWidth)
                        AddDefault(items, "signature-" + region + "-" + variant,
                            ElementKind.Signature, x, 65, region * Biomes.PlacesPerBiome, variant);
                }
            // Configured signatures are limited to the same range.
            AddCustom(items, left, right, delegate(SceneElement item) { return item.kind == ElementKind.Signature; });
            return items;
        }
        /// <summary>
        /// Paint rank within a depth: foreground items last; other non-background items by plant,
        /// lamp, else; background from mountains up to plants.
        /// </summary>
        static int Layer(SceneElement item, SceneDepth depth)
        {
            if (item.IsForeground) return 7;
            if (depth != SceneDepth.Background)
                return item.kind == ElementKind.Plant ? 6 : item.kind == ElementKind.Lamp ? 5 : 4;
            if (item.kind == ElementKind.Mountain) return 0;
            if (item.kind == ElementKind.Mesa || item.kind == ElementKind.BiomeProp) return 2;
            if (item.kind == ElementKind.Plant) return 4;
            // Relies on enum order: kinds up to Windmill, plus fences, rank as structures.
            if (item.kind <= ElementKind.Windmill || item.kind == ElementKind.Fence) return 3;
            return 4;
        }
        /// <summary>
        /// Adds a landmark of the given form with its foot at row 64; None adds nothing.
        /// </summary>
        static void AddLandmark(List<SceneElement> items, string id, int x, int style, Feature form, int seed)
        {
            if (form == Feature.None) return;
            // Indexed by Feature value, so this array must keep the same order as the Feature
            // enum.
            ElementKind[] forms = { ElementKind.Dock, ElementKind.Arch, ElementKind.Windmill, ElementKind.Tower,
                ElementKind.Barn, ElementKind.Cottage, ElementKind.Fence, ElementKind.Watermill };
            AddDefault(items, id, forms[(int)form], x, 64, style, seed);
        }
        /// <summary>
        /// Paints one element onto a tile bitmap, translating the canvas to its foot and
        /// dispatching on kind to the matching drawing routine.
        /// </summary>
        static void PaintElement(Pixels g, SceneElement item, int camera, int viewWidth)
        {
            // Camera is the tile's start, so screen x is the element's wrapped distance from the
            // tile centre plus 240.
            double screenX = viewWidth / 2.0 + Route.Offset(camera + viewWidth / 2.0, item.x);
            if (!IntersectsView(item, screenX, viewWidth)) return;
            var saved = g.Canvas.Save();
            try
            {
                g.Canvas.TranslateTransform((int)Math.Round(screenX), (int)Math.Round(item.y));
                g.Canvas.ScaleTransform((float)item.scale, (float)item.scale);
                int section = item.style;
                double variant = Noise(item.seed, 13);
                Biome biome = (Biome)(section / Biomes.PlacesPerBiome);
                if (item.kind == ElementKind.Signature)
                {
                    // The seed of a signature is its variant, so seed % 4 recovers it.
                    BiomeArt.Landmark(g, biome, item.seed % 4, BiomeArt.LandmarkSeed(item));
                    return;
                }
                // Waypoint props in biomes with a regional structure draw that structure instead
                // of a generic prop.
                if (item.kind == ElementKind.BiomeProp && item.id.StartsWith("waypoint-", StringComparison.Ordinal)
                    && BiomeArt.HasRegionalStructure(biome))
                {
                    BiomeArt.RegionalStructure(g, biome, item.seed);
                    return;
                }
                if (item.kind == ElementKind.BiomeProp)
                {
                    BiomeArt.Prop(g, biome, item.seed, variant);
                    return;
                }
                if (item.kind == ElementKind.Mountain)
                {
                    // Mountains are drawn as 139 one-pixel columns whose heights follow half a
                    // sine wave, peaking at the centre.
                    const int radius = 69;
                    double scale = ReliefAt(item.x);
                    for (int offset = -radius; offset <= radius; offset++)
                    {
                        // At offset 0 the sine is 1, so height is the noisy base of 25 plus up to
                        // 41, times relief.
                        double height = Math.Sin((offset + radius) * Math.PI / (radius * 2))
                            * (25 + SceneryField.Terrain(item.seed + offset * 1.8, 95, 871) * 41) * scale;
                        int top = Math.Max(0, (int)height);
                        int color = SceneryInk.Tone(Palette[section / Biomes.PlacesPerBiome, 0],
                            (int)(SceneryField.Perlin(offset + item.seed, 55, 321) * 17), -4);
                        // Each column is drawn upward from the element's foot.
                        g.Box(color, offset, -top, 1, top);
                    }
                }
                else if (item.kind == ElementKind.Mesa)
                    SceneryInk.BoulderGroup(g, item);
                else if (item.kind == ElementKind.Tree || item.kind == ElementKind.Pine || item.kind == ElementKind.Birch)
                    SceneryInk.Tree(g, item);
                else if (item.kind == ElementKind.Cottage || item.kind == ElementKind.Barn
                    || item.kind == ElementKind.Arch || item.kind == ElementKind.Tower)
                    SceneryInk.Building(g, item);
                else
                {
                    Feature form = item.kind == ElementKind.Dock ? Feature.Dock : item.kind == ElementKind.Arch ? Feature.Arch
                        : item.kind == ElementKind.Windmill ? Feature.Windmill : item.kind == ElementKind.Tower ? Feature.Tower
                        : item.kind == ElementKind.Barn ? Feature.Barn : item.kind == ElementKind.Cottage ? Feature.Cottage
                        : item.kind == ElementKind.Fence ? Feature.Fence : Feature.Watermill;
                    // Landmark shapes are drawn with their base at row 64, so shifting up by 64
                    // puts that base at the element's foot.
                    g.Canvas.TranslateTransform(0, -64);
                    Landmark(g, 0, section, form, (int)(Noise(item.seed, 33) * 3));
                }
            }
            finally { g.Canvas.Restore(saved); }
        }
        /// <summary>
        /// Converts the element's bounds to screen space by its offset from item.x and checks
        /// overlap with 0 to width.
        /// </summary>
        static bool IntersectsView(SceneElement item, double x, int width)
        {
            RectangleF bounds = item.Bounds();
            // Example: bounds from item.x − 30 to item.x + 30 at screen x −20 spans −50 to 10, so
            // it is kept.
            return x + bounds.Left - item.x < width && x + bounds.Right - item.x > 0;
        }
        /// <summary>
        /// Draws a small structure with its base at row 64, coloured by biome: railway and lake
        /// biomes use their own paint.
        /// </summary>
        static void Landmark(Pixels g, int x, int section, Feature form, int variant)
        {
            if (form == Feature.None) return;
            int biome = section / Biomes.PlacesPerBiome;
            int dark = biome == (int)Biome.Railway ? 0x896761 : 0x66594e;
            int paint = biome == (int)Biome.Railway ? 0xba927a : biome == (int)Biome.Lake ? 0x829187 : 0xa5997d;
            // Eight posts, 7 apart from −28 to 21, each ending at row 63: C# remainders keep the
            // sign, so −28 gives top 55 and height 8, and 7 gives top 57 and height 6.
            if (form == Feature.Fence)
                for (int offset = -28; offset < 28; offset += 7)
                {
                    int fx = offset + x;
                    // Post height shrinks by the same amount its top drops, keeping every post's
                    // bottom on one line.
                    g.Box(dark, fx, 56 + offset % 3, 3, 7 - offset % 3);
                    g.Box(paint, fx, 58, 8, 1);
                    g.Box(dark, fx, 60, 8, 1);
                }
            else if (form == Feature.Dock)
            {
                // Deck plank with a lighter top edge.
                g.Box(dark, x - 29, 57, 58, 3); g.Box(0xb49773, x - 28, 57, 55, 1);
                // Six posts at 10-unit spacing from −25 to 25.
                for (int offset = -25; offset <= 25; offset += 10)
                {
                    g.Box(dark, x + offset, 51, 2, 14); g.Box(paint, x + offset, 52, 1, 6);
                }
                g.Box(dark, x - 24, 52, 49, 1);
            }
            else if (form == Feature.Arch)
            {
                // Arch outline traced clockwise around the outer curve and back through the inner
                // opening, so the opening stays empty.
                g.Shape(dark, new int[] { x - 20, 64, x - 18, 47, x - 10, 37, x + 10, 37, x + 18, 47, x + 20, 64,
                    x + 13, 64, x + 11, 48, x + 5, 44, x - 5, 44, x - 11, 48, x - 13, 64 });
                g.Box(paint, x - 8, 38, 16, 2); g.Box(paint, x - 17, 50, 4, 2); g.Box(paint, x + 13, 53, 5, 1);
            }
            else if (form == Feature.Windmill || form == Feature.Tower)
            {
                // Windmills have a shorter body than towers; both share the same trapezoid and
                // roof.
                int top = form == Feature.Windmill ? 34 : 26;
                g.Shape(paint, new int[] { x - 10, 64, x - 6, top, x + 6, top, x + 10, 64 });
                g.Shape(dark, new int[] { x - 8, top, x, top - 6, x + 8, top });
                g.Box(dark, x - 3, 55, 6, 9);
                g.Box(0xdac393, x - 3, top + 6, 5, 4);
                if (form == Feature.Windmill)
                {
                    g.Shape(0xd7c29d, new int[] { x, 34, x - 16, 21, x - 17, 25, x - 4, 35 });
                    g.Shape(0xd7c29d, new int[] { x, 34, x + 15, 46, x + 17, 42, x + 4, 33 });
                    g.Shape(0xa8947d, new int[] { x, 34, x + 12, 17, x + 8, 16, x - 1, 31 });
                    g.Shape(0xa8947d, new int[] { x, 34, x - 12, 50, x - 8, 51, x + 2, 37 });
                    g.Box(dark, x - 2, 32, 4, 4);
                }
                else g.Box(0xd9b880, x - 4, top + 1, 8, 3);
            }
            else
            {
                // Barns are 22 half-width, cottages and others 17; the variant lowers the roof
                // ridge by 0 to 2 rows.
                int width = form == Feature.Barn ? 22 : 17, ridge = 45 + variant;
                g.Box(dark, x - width - 1, ridge, width * 2 + 2, 64 - ridge);
                g.Box(paint, x - width, ridge + 2, width * 2, 64 - ridge - 2);
                g.Shape(biome == (int)Biome.Flowers ? 0x9e6859 : 0x576660, new int[] { x - width - 5, ridge + 2, x - width + 1, ridge - 6,
                    x + 5, ridge - 10, x + width + 4, ridge + 2 });
                g.Box(0xc3997c, x - 8, ridge - 5, width, 1);
                g.Box(dark, x, ridge + 6, 7, 64 - ridge - 6);
                g.Box(0xead3a0, x - width + 5, ridge + 6, 7, 4); g.Box(0xead3a0, x + width - 9, ridge + 6, 5, 4);
                g.Box(dark, x - width, 62, width * 2, 2);
                // Watermills add a wheel on the left wall.
                if (form == Feature.Watermill)
                {
                    int mill = x - width - 7;
                    g.Shape(dark, new int[] { mill - 9, 56, mill - 5, 51, mill + 5, 51, mill + 9, 56, mill + 9, 63, mill + 5, 68, mill - 5, 68, mill - 9, 63 });
                    g.Box(paint, mill - 6, 57, 12, 2); g.Box(paint, mill - 1, 53, 2, 13); g.Box(paint, mill - 4, 63, 8, 1);
                }
            }
        }
        /// <summary>
        /// Disposing releases the cached tile bitmaps and stem state.
        /// </summary>
        public void Dispose() { ClearCache(); }
        /// <summary>
        /// Three pre-rendered layers for one 480-wide slice of the world.
        /// </summary>
        sealed class TerrainTile : IDisposable
        {
            /// <summary>
            /// Each bitmap is 94 rows tall, which is the depth PaintLand fills down to.
            /// </summary>
            public readonly Bitmap[] Images = { new Bitmap(TileWidth, 94), new Bitmap(TileWidth, 94), new Bitmap(TileWidth, 94) };
            public void Dispose() { foreach (Bitmap image in Images) image.Dispose(); }
        }
    }
}
