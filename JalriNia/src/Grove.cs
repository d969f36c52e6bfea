/*
 * Renders a small pixel-art scene into a fixed-height 32bpp bitmap, one frame per Render call.
 * Each frame first samples terrain fields into per-column arrays and fetches lamp, landmark and
 * growth lists for the view. It then paints sky and distance, optionally refracts the distance
 * band over dunes, and draws landscape layers back to front, with stations, buses and pets placed
 * between the background, roadside and foreground layers. A locked-bits pass then tints every
 * pixel, adds lantern glow, and rebuilds rows below the waterline as a rippled reflection. Last
 * come water details and surface effects drawn on top.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace JalriNia {
  internal sealed class Grove : IDisposable {
    /// <summary>
    /// Width is only the default view width; Height is the row count of every frame, whatever width
    /// is chosen.
    /// </summary>
    public const int Width = 280, Height = 94;
    /// <summary>
    /// Culling margin per landmark, scaled by its scale; the landmark query also reaches four times
    /// this past each side of the view.
    /// </summary>
    private const int LandmarkReach = 130;
    internal const int RoadLine = 65;
    internal const int ActorGround = 66;
    /// <summary>
    /// Rows from here down are overwritten as reflection, and lantern glow stops just above this
    /// row.
    /// </summary>
    internal const int Waterline = 70;

    private readonly WorldTerrain landscape = new WorldTerrain();
    private readonly BiomeAtmosphere atmosphere = new BiomeAtmosphere();
    /// <summary>
    /// A one-slot array reused to hand the local pet to a bus as its riders, without allocating
    /// each frame.
    /// </summary>
    private readonly Pet[] localPassenger = new Pet[1];
    /// <summary>
    /// Indexed by screen column and refilled at the start of Render; dunes is only rewritten when
    /// ambient light exceeds .8, which is also the only case in which RefractDistance reads it.
    /// </summary>
    private readonly double[] water, cave, dunes, waterFlow;
    /// <summary>
    /// Scratch copy of one row, so heat shimmer samples unshifted pixels.
    /// </summary>
    private readonly int[] shimmer;
    /// <summary>
    /// Set in Render and read by the helpers called after it, so Render must fill them before those
    /// helpers run each frame.
    /// </summary>
    private List<SceneElement> lamps;
    private List<SceneElement> landmarks;
    public readonly Bitmap Frame;

    public int ViewWidth { get { return Frame.Width; } }

    // Short-lived observation state lives in the scene.
    private string crossing;
    /// <summary>
    /// Pet clock when the current crossing landmark was first seen; the railway signal animates
    /// from this moment.
    /// </summary>
    private double crossingEnteredAt;

    /// <summary>
    /// width becomes ViewWidth, and every column array uses the same length because the pixel
    /// passes index them by x &lt; ViewWidth.
    /// </summary>
    public Grove(int width = Width) {
      water = new double[width];
      cave = new double[width];
      dunes = new double[width];
      waterFlow = new double[width];
      shimmer = new int[width];
      Frame = new Bitmap(width, Height, PixelFormat.Format32bppArgb);
    }

    /// <summary>
    /// The config is set statically, so this instance's cache is cleared to stop it serving terrain
    /// built from the old config.
    /// </summary>
    public void ApplyTerrain(TerrainConfig config) {
      WorldTerrain.SetConfig(config);
      landscape.ClearCache();
    }
    /// <summary>
    /// Shadow narrows as the pet rises: lift 0 gives w 9 and a 19-pixel top row, lift 12 gives w 5,
    /// an 11-pixel top row and an 8-pixel second row, and w never drops below 2. Opacity 1 gives
    /// alpha 255, .5 gives 128.
    /// </summary>
    internal static void DrawPetShadow(Pixels g, int x, int ground, int lift, double opacity = 1.0) {
      int w = Math.Max(2, 9 - lift / 3);
      int alpha = (int)Math.Round(255.0 * opacity);
      g.Box(Color.FromArgb(alpha, 73, 75, 74), x - w, ground, w * 2 + 1, 1);
      g.Box(Color.FromArgb(alpha, 77, 81, 76), x - w + 2, ground + 1, w * 2 - 2, 1);
    }

    public void Render(double viewX, Pet pet, Route route, bool reflect = true, double? skyTime = null,
      bool sceneryOnly = false, OnlineActors actors = null, PortGlow? portGlow = null) {
      // camera is the wrapped, rounded world x of the left edge; buses and pets are placed from
      // the unrounded viewX instead.
      int camera = (int)Route.Wrap(Math.Round(viewX));
      double clock = pet.Clock;
      // Without skyTime the sky follows UTC time of day, wrapped to the day length.
      Daylight sky = new Daylight(skyTime ?? DateTime.UtcNow.TimeOfDay.TotalSeconds % Daylight.DayLength);
      // Sample the shared data once per frame; the landscape layers read dense
      // arrays instead of re-deriving the noise stack for every pixel.
      bool desert = false;
      for (int x = 0; x < ViewWidth; x++) {
        water[x] = WorldTerrain.Water(camera + x);
        cave[x] = WorldTerrain.Climate(camera + x, Biome.Cave);
        // Dunes are sampled only in strong daylight, so shimmer appears only then; desert turns
        // true once any column passes .18.
        if (sky.Ambient > .8) {
          dunes[x] = WorldTerrain.Climate(camera + x, Biome.Dunes);
          desert |= dunes[x] > .18;
        }
        // Flow noise is only evaluated where there is some water and is zero elsewhere.
        waterFlow[x] = water[x] > .02 ? SceneryField.Terrain(camera + x, 119, 1881) : 0;
      }
      lamps = WorldTerrain.Lamps(camera, camera + ViewWidth);
      // The wide range keeps landmarks that stick partly into the view drawable, and it lets the
      // crossing check find them.
      landmarks = WorldTerrain.Signatures(camera - LandmarkReach * 4, camera + ViewWidth + LandmarkReach * 4);
      List<SceneElement> growth = WorldTerrain.Growth(camera, camera + ViewWidth);
      List<SceneElement> ivy = WorldTerrain.IvySurfaces(camera, ViewWidth);
      List<SceneElement> foreground = WorldTerrain.Foreground(camera, camera + ViewWidth);
      // Growth is advanced before UpdateCrossingSignal and before any drawing, so every layer this
      // frame sees the same growth state.
      landscape.AdvanceGrowth(growth, pet, sceneryOnly);
      UpdateCrossingSignal(pet, sceneryOnly);
      // Each Pixels block is closed before a LockBits pass, so GDI+ drawing and direct pixel
      // writes never overlap on the bitmap.
      using (Pixels g = new Pixels(Frame)) {
        sky.PaintSky(g, camera, ViewWidth);
        RidgeLayers.Draw(g, camera, ViewWidth);
        BiomeAtmosphere.Distance(g, camera, ViewWidth, clock, sky);
      }
      if (desert) RefractDistance(camera, clock);

      // Layers are drawn back to front: background scenery, platforms, buses, signs, roadside,
      // pets, then foreground.
      using (Pixels g = new Pixels(Frame)) {
        landscape.Draw(g, camera, ViewWidth, SceneDepth.Background);
        WorldTerrain.DrawIvy(g, camera, ViewWidth, pet, ivy, SceneDepth.Background);
        landscape.DrawGrowth(g, camera, ViewWidth, growth, clock, SceneDepth.Background);
        WorldTerrain.DrawSilhouettes(g, camera, ViewWidth, clock, sky, foreground, SceneDepth.Background);
        // The last argument enables the pet-linked air effect only when the pet is drawn normally.
        atmosphere.Air(g, camera, ViewWidth, pet, ScreenX(pet.X, camera), sky, !sceneryOnly && portGlow == null);
        DrawLandmarkMotion(g, camera, pet, sky, false, SceneDepth.Background);
        DrawLamps(g, camera, sky, SceneDepth.Background);
        // Platforms go down before buses and signs after them, so buses pass in front of platforms
        // and behind signs.
        DrawStations(g, camera, route, false);
        if (!sceneryOnly) {
          localPassenger[0] = pet;
          foreach (Bus bus in route.Fleet) {
            // Buses more than 50 pixels off either edge are skipped.
            int x = ScreenX(bus.X, viewX);
            if (x < -50 || x > ViewWidth + 50) continue;
            // Without online actors, only the passenger bus carries the local pet; with actors,
            // each bus gets the actor list for its id.
            IList<Pet> riders = actors == null
              ? (object.ReferenceEquals(bus, route.PassengerBus) ? localPassenger : null)
              : actors.Passengers(bus.Id);
            Landscape.Bus(g, x, bus, riders);
          }
        }
        DrawStations(g, camera, route, true);
        DrawTrailScenery(g, camera, pet, sky, growth, ivy, SceneDepth.Roadside);
        if (!sceneryOnly) {
          if (actors != null) foreach (Pet visitor in actors.Visitors) DrawPet(g, viewX, visitor);
          // A port effect replaces normal pet drawing; while riding, the pet is drawn only as a
          // bus rider.
          if (portGlow != null) DrawPortPet(g, viewX, pet, portGlow.Value);
          else if (!route.Riding) DrawPet(g, viewX, pet);
        }
        DrawTrailScenery(g, camera, pet, sky, growth, ivy, SceneDepth.Foreground);
        WorldTerrain.DrawSilhouettes(g, camera, ViewWidth, clock, sky, foreground, SceneDepth.Foreground);
      }

      // Shading runs after all drawn layers, so every layer is tinted and mirrored, but the water
      // details drawn next are not.
      ShadeAndReflect(camera, clock, reflect, sky);
      using (Pixels g = new Pixels(Frame)) {
        DrawWaterDetails(g, camera, clock, sky);
        BiomeAtmosphere.Surface(g, camera, ViewWidth, clock);
        DrawLandmarkMotion(g, camera, pet, sky, true, SceneDepth.Background);
        // A third silhouette pass with no depth runs after the reflection, so it is neither
        // mirrored nor tinted.
        WorldTerrain.DrawSilhouettes(g, camera, ViewWidth, clock, sky, foreground, null);
      }
    }

    private void DrawStations(Pixels g, int camera, Route route, bool signs) {
      for (int i = 0; i < Route.Names.Length; i++) {
        int sx = ScreenX(Route.Station(i), camera);
        // Stations are culled with uneven margins, 92 pixels left and 79 right of the view.
        if (sx < -92 || sx > ViewWidth + 79) continue;

        if (signs) Landscape.StationSign(g, sx, route.CountdownAt(i));
        else Landscape.StationPlatform(g, sx);
      }
    }
    private void DrawTrailScenery(Pixels g, int camera, Pet pet, Daylight sky,
      List<SceneElement> growth, List<SceneElement> ivy, SceneDepth depth) {
      landscape.Draw(g, camera, ViewWidth, depth);
      WorldTerrain.DrawIvy(g, camera, ViewWidth, pet, ivy, depth);
      DrawLandmarkMotion(g, camera, pet, sky, false, depth);
      DrawLamps(g, camera, sky, depth);
      landscape.DrawGrowth(g, camera, ViewWidth, growth, pet.Clock, depth);
    }

    private void DrawLamps(Pixels g, int camera, Daylight sky, SceneDepth depth) {
      foreach (SceneElement lamp in lamps) {
        if (lamp.Depth != depth) continue;
        // Saving and restoring per lamp keeps each lamp's translate and scale from piling onto the
        // next.
        GraphicsState state = g.Canvas.Save();
        try {
          g.Canvas.TranslateTransform(ScreenX(lamp.x, camera), (int)Math.Round(lamp.y));
          g.Canvas.ScaleTransform((float)lamp.scale, (float)lamp.scale);
          // Lantern intensity is 1 - Ambient·(1 - cave): full daylight outside caves gives 0, and
          // full cave climate gives 1 at any light.
          SceneryInk.Lantern(g, lamp, 1.0 - sky.Ambient * (1.0 - WorldTerrain.Climate(lamp.x, Biome.Cave)));
        } finally { g.Canvas.Restore(state); }
      }
    }

    /// <summary>
    /// A crossing is a railway landmark whose seed % 4 is 3 within 36·scale of the pet along the
    /// route; in scenery-only mode, or when none matches, the crossing is cleared.
    /// </summary>
    private void UpdateCrossingSignal(Pet pet, bool sceneryOnly) {
      SceneElement station = sceneryOnly ? null : landmarks.Find(item =>
        item.style / Biomes.PlacesPerBiome == (int)Biome.Railway && item.seed % 4 == 3 &&
        Math.Abs(Route.Offset(item.x, pet.X)) < 36 * item.scale);
      if (station == null) {
        crossing = null;
        return;
      }
      // The timer restarts on a new landmark, or when the pet clock runs backwards, so the elapsed
      // time passed to the signal is never negative.
      if (crossing != station.id || pet.Clock < crossingEnteredAt) {
        crossing = station.id;
        crossingEnteredAt = pet.Clock;
      }
    }

    private void DrawLandmarkMotion(Pixels g, int camera, Pet pet, Daylight sky, bool waterOnly,
      SceneDepth depth) {
      foreach (SceneElement item in landmarks) {
        if (!waterOnly && item.Depth != depth) continue;
        Biome biome = (Biome)(item.style / Biomes.PlacesPerBiome);
        int variant = item.seed % 4;
        // The waterOnly pass ignores depth and draws only cave variants 1 and 3 standing in water
        // of at least .12, clipped to the rows below the waterline.
        if (waterOnly &&
            !(biome == Biome.Cave && (variant == 1 || variant == 3) &&
              WorldTerrain.Water(item.x) >= .12)) continue;
        int x = ScreenX(item.x, camera); double reach = LandmarkReach * item.scale;
        if (x < -reach || x > ViewWidth + reach) continue;
        GraphicsState state = g.Canvas.Save();
        try {
          if (waterOnly) g.Canvas.SetClip(new Rectangle(0, Waterline, ViewWidth, Height - Waterline));
          g.Canvas.TranslateTransform(x, (int)Math.Round(item.y));
          g.Canvas.ScaleTransform((float)item.scale, (float)item.scale);
          int seed = BiomeArt.LandmarkSeed(item);
          if (waterOnly) BiomeArt.CaveSurface(g, variant, seed, pet.Clock);
          else {
            // The last argument is the pet's offset in the landmark's own scaled units.
            BiomeArt.LandmarkMotion(g, biome, variant, seed, pet.Clock, sky,
              Route.Offset(item.x, pet.X) / item.scale);
            if (item.id == crossing)
              BiomeArt.RailwaySignal(g, pet.Clock - crossingEnteredAt);
          }
        } finally { g.Canvas.Restore(state); }
      }
    }

    /// <summary>
    /// The world point at screen centre is found, and worldX is placed by its Route.Offset from
    /// that point, so the route's wrapping is handled there; camera may be fractional.
    /// </summary>
    private int ScreenX(double worldX, double camera) {
      return (int)Math.Round(ViewWidth / 2.0 + Route.Offset(camera + ViewWidth / 2.0, worldX));
    }

    private void DrawPet(Pixels g, double camera, Pet pet) {
      int x = ScreenX(pet.X, camera), lift = (int)Math.Round(pet.Height);
      DrawPetShadow(g, x, ActorGround, lift);
      AnimalArt.Draw(g, x, ActorGround - lift, pet);
    }

    /// <summary>
    /// With opacity 0, only the effect itself is drawn, without the shadow or the pet.
    /// </summary>
    private void DrawPortPet(Pixels g, double camera, Pet pet, PortGlow effect) {
      int x = ScreenX(pet.X, camera), lift = (int)Math.Round(pet.Height);
      if (effect.Opacity > 0) DrawPetShadow(g, x, ActorGround, lift, effect.Opacity);
      effect.Draw(g, x, ActorGround, lift);
      if (effect.Opacity > 0) AnimalArt.DrawPort(g, x, ActorGround - lift, pet, effect);
    }

    // Heat shimmer: shifts pixels of the distance band sideways over dunes,
    // sampling from a copy of the unshifted row.
    private unsafe void RefractDistance(int camera, double time) {
      // Only rows 31 to 48 are locked, the distance band; row pointers subtract 31 to match.
      BitmapData data = Frame.LockBits(new Rectangle(0, 31, ViewWidth, 18),
        ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
      try {
        for (int y = 31; y < 49; y++) {
          int* row = (int*)((byte*)data.Scan0 + (y - 31) * data.Stride);
          // The row is copied first so each shift reads original pixels, not ones already moved on
          // this row.
          for (int x = 0; x < ViewWidth; x++) shimmer[x] = row[x];
          double phase = y * .73 + time * 3;
          for (int x = 0; x < ViewWidth; x++) {
            if (dunes[x] <= .18) continue;
            // Amplitude is 1.7·dunes, so below about .29 the rounded shift is always 0, and at
            // dunes 1 pixels move up to 2 columns; sources are clamped to the row.
            int offset = (int)Math.Round(Math.Sin((camera + x) * .07 + phase) * 1.7 * dunes[x]);
            if (offset != 0) row[x] = shimmer[Math.Max(0, Math.Min(ViewWidth - 1, x + offset))];
          }
        }
      } finally { Frame.UnlockBits(data); }
    }

    private unsafe void ShadeAndReflect(int camera, double time, bool reflect, Daylight sky) {
      BitmapData data = Frame.LockBits(
        new Rectangle(0, 0, ViewWidth, Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
      try {
        // Daylight tint, blended toward the cave palette by the cave climate.
        int dayRed = (int)(120 + (255 - 120) * sky.Ambient);
        int dayGreen = (int)(151 + (255 - 151) * sky.Ambient);
        int dayBlue = (int)(192 + (255 - 192) * sky.Ambient);
        // Twilight adds up to 13 to red, fading to nothing as cave climate reaches 1.
        int redden = (int)(sky.Twilight * 13);
        for (int y = 0; y < Height; y++) {
          int* row = (int*)((byte*)data.Scan0 + y * data.Stride);
          for (int x = 0; x < ViewWidth; x++) {
            // Alpha is discarded; Argb writes every pixel back opaque.
            int color = row[x], r = (color >> 16) & 255, g = (color >> 8) & 255, b = color & 255;
            double cv = cave[x];
            int tintRed = (int)(dayRed + (181 - dayRed) * cv), tintGreen = (int)(dayGreen + (207 - dayGreen) * cv), tintBlue = (int)(dayBlue + (241 - dayBlue) * cv);
            // Each channel is scaled by tint/255; for example red 200 under tint 120 becomes 94.
            row[x] = Argb(Math.Min(255, r * tintRed / 255 + (int)(redden * (1.0 - cv))),
              g * tintGreen / 255, b * tintBlue / 255);
          }
        }
        // Warm elliptical glow around each lantern above the waterline; the
        // brightening steps in tenths.
        double dark = 1.0 - sky.Ambient;
        foreach (SceneElement lamp in lamps) {
          Point c = SceneryInk.LanternPoint(lamp.seed);
          int cx = ScreenX(lamp.x + c.X * lamp.scale, camera);
          int cy = (int)Math.Round(lamp.y + c.Y * lamp.scale);
          int rx = (int)Math.Round(36 * lamp.scale);
          double ry = 28 * lamp.scale;
          // Glow strength is the larger of darkness and .77 of the lamp's cave climate; lamps at
          // .04 or less are skipped.
          double strength = Math.Max(dark, WorldTerrain.Climate(lamp.x, Biome.Cave) * .77);
          if (strength <= .04) continue;
          // Gain flickers between .84 and .96 of strength, with each lamp's phase set by its seed.
          double gain = (.9 + .06 * Math.Sin(time * 5.7 + lamp.seed % 143)) * strength;
          // Rows are clamped to the bitmap top and stop above the waterline.
          for (int py = Math.Max(0, cy - (int)ry); py < Math.Min(Waterline, cy + (int)ry + 1); py++) {
            int* row = (int*)((byte*)data.Scan0 + py * data.Stride);
            double vy = (py - cy) / ry;
            for (int px = Math.Max(0, cx - rx); px < Math.Min(ViewWidth, cx + rx + 1); px++) {
              // falloff is 1 at the lantern and 0 on the ellipse edge.
              double hx = (double)(px - cx) / rx, falloff = 1 - hx * hx - vy * vy;
              if (falloff <= 0) continue;
              int color = row[px];
              // The brightening is quantised to tenths, e.g. falloff .5 with gain .9 gives
              // floor(2.25) / 10 = .2, adding 24/14/5.
              double levels = Math.Floor(falloff * falloff * gain * 10) / 10;
              int r = (color >> 16) & 255, g = (color >> 8) & 255, b = color & 255;
              row[px] = Argb(Math.Min(255, r + (int)(123 * levels)),
                Math.Min(255, g + (int)(72 * levels)), Math.Min(255, b + (int)(29 * levels)));
            }
          }
        }
        // Rows below the waterline mirror the scene above with a ripple.
        for (int y = Waterline; y < Height; y++) {
          // The source row climbs 2.7 rows per row of depth, using integer maths: depth 0 reads
          // row 69, depth 1 row 67, depth 10 row 42, and the bottom row (depth 23) reads row 7.
          int depth = y - Waterline, sample = Waterline - 1 - depth * 27 / 10;
          int* mirror = (int*)((byte*)data.Scan0 + sample * data.Stride);
          int* here = (int*)((byte*)data.Scan0 + y * data.Stride);
          double ripple = Math.Sin(depth * .83 + time * 2.15) * (1.1 + depth * .19) +
                          Math.Sin(depth * 1.73 - time * 1.4) * .78;
          for (int x = 0; x < ViewWidth; x++) {
            // Water strength becomes an opacity from 0 to 255; columns under 2 keep their pixels.
            int shown = (int)(255 * water[x]);
            if (shown < 2) continue;
            int take = (int)Math.Round(ripple * (.81 + Math.Abs(waterFlow[x])) + Math.Sin((x + camera) * .064 + time * 1.8 + depth * .27 + waterFlow[x] * 3.1) * (1.6 + depth * .05));
            int shoot = Math.Max(0, Math.Min(ViewWidth - 1, x + take));
            // If the ripple lands on a column with little water, the column's own pixel is
            // mirrored instead, so land columns are not dragged into the water.
            if (water[shoot] < .12) shoot = x;
            // Without reflection the mirror contributes black, leaving only the base water tint
            // and glints.
            int taken = reflect ? mirror[shoot] : 0;
            int underlying = here[x];
            double wave = Math.Sin((x + camera) * .116 - time * 2.3 + depth * .63 + waterFlow[x] * 4.4);
            int glint = wave > .83 && Math.Sin(depth * 1.4 - time * .8) > .05 ? (int)(6 + 13 * sky.Ambient + waterFlow[x] * 8) : 0;
            // Reflected colour is a dark teal base plus about 53–65% of the mirrored channel plus
            // the glint.
            int r = 5 + (((taken >> 16) & 255) * 53 / 100) + glint;
            int g = 22 + (((taken >> 8) & 255) * 62 / 100) + glint;
            int b = 33 + ((taken & 255) * 65 / 100) + glint;
            // Blends the water colour over the existing pixel by shown/255.
            here[x] = Argb((r * shown + ((underlying >> 16) & 255) * (255 - shown)) / 255,
              (g * shown + ((underlying >> 8) & 255) * (255 - shown)) / 255,
              (b * shown + (underlying & 255) * (255 - shown)) / 255);
          }
        }
        // Oasis pools are only redrawn when reflection is on: dunes landmarks whose seed % 4 is 1.
        if (!reflect) return;
        foreach (SceneElement item in landmarks)
          if (item.style / Biomes.PlacesPerBiome == (int)Biome.Dunes && item.seed % 4 == 1)
            ReflectOasis(data, camera, item, time);
      } finally { Frame.UnlockBits(data); }
    }

    private unsafe void ReflectOasis(BitmapData data, int camera, SceneElement item, double time) {
      // The pool is an ellipse 29·scale wide and 8·scale high each way, centred 2·scale below the
      // landmark.
      int cx = ScreenX(item.x, camera), y = (int)Math.Round(item.y + 2 * item.scale);
      double hw = 29 * item.scale, hh = 8 * item.scale;
      for (int py = Math.Max(0, (int)(y - hh)); py < Math.Min(Height, y + hh); py++) {
        double vy = (py - y) / hh;
        // Source rows are flipped vertically: the top edge (vy -1) reads row 64 clamped to 56, the
        // centre reads 33, and the bottom edge reads row 2.
        int sample = Math.Max(0, Math.Min(56, (int)(33 - vy * 31)));
        int* source = (int*)((byte*)data.Scan0 + sample * data.Stride);
        int* target = (int*)((byte*)data.Scan0 + py * data.Stride);
        for (int px = Math.Max(0, (int)(cx - hw)); px < Math.Min(ViewWidth, cx + hw); px++) {
          double hx = (px - cx) / hw;
          if (hx * hx + vy * vy > 1) continue;
          // Leave the inner cut-out untouched.
          if ((hx + .34) * (hx + .34) + (vy + .38) * (vy + .38) < .48) continue;
          // A horizontal wobble of at most one pixel, varying by row, column and time.
          int shoot = (int)Math.Round(Math.Sin(time * 1.8 + py + px * .1));
          int saw = source[Math.Max(0, Math.Min(ViewWidth - 1, px + shoot))];
          target[px] = Argb(15 + (((saw >> 16) & 255) * 57 / 100),
            39 + (((saw >> 8) & 255) * 62 / 100), 47 + ((saw & 255) * 63 / 100));
        }
      }
    }
    private void DrawWaterDetails(Pixels g, int camera, double time, Daylight sky) {
      // Sites within 41 pixels of the view are considered, since drift can move them by up to 17
      // pixels.
      foreach (SceneryField.Site site in SceneryField.Between(SceneryField.Kind.Water, camera - 41, camera + ViewWidth + 41)) {
        int seed = site.Seed;
        double speed = SceneryField.Unit(seed, 701);
        double drift = Math.Sin(time * (.19 + speed * .3) + speed * 18) * (4 + speed * 13);
        double x = site.X + drift;
        int sx = ScreenX(x, camera);
        if (sx < -23 || sx >= ViewWidth + 23) continue;
        // Visibility ramps in as water at the drifted x rises from .3 to .52; dry spots are
        // skipped.
        double wet = BiomeAtmosphere.Fade(.3, .52, WorldTerrain.Water(x));
        if (wet == 0) continue;
        // Details sit 3 to 20 rows below the waterline.
        int y = Waterline + 3 + (int)(SceneryField.Unit(seed, 661) * 18);
        Biome biome = Biomes.At(site.X);
        // kind runs from 0 to 4; 3 and 4, kind 0 outside lakes and kind 1 in caves all fall to the
        // streak branch at the end.
        int kind = (int)(SceneryField.Unit(seed, 633) * 5);
        double brighten = .56 + sky.Ambient * .44;
        if (kind == 0 && biome == Biome.Lake) {
          int c = SceneryInk.Tone(0x78956E, (int)((brighten - 1) * 39), 0);
          g.Shape(BiomeAtmosphere.ColorAt(c, wet), sx - 3, y, sx - 2, y - 2, sx + 2, y - 2,
            sx + 4, y, sx + 1, y + 1, sx, y, sx - 1, y + 1);
          g.Box(BiomeAtmosphere.ColorAt(0xA5B284, wet), sx - 1, y - 1, 2, 1);
        } else if (kind == 1 && biome != Biome.Cave) {
          int wave = (int)Math.Round(Math.Sin(time * 1.6 + speed * 15));
          int c = SceneryInk.Tone(0xB89366, (int)((brighten - 1) * 35), 0);
          Color caustic = BiomeAtmosphere.ColorAt(c, wet);
          g.Box(caustic, sx, y, 3 + wave, 1);
          g.Box(caustic, sx + 1, y - 1, 2, 1);
        } else if (kind == 2) {
          // Each ring repeats on a cycle of 4.3 to 11.5 seconds and is only visible for the first
          // 1.55 seconds of it.
          double age = (time + speed * 17) % (4.3 + speed * 7.2);
          if (age < 1.55) {
            // The radius grows from 2 pixels; an inner ring appears once the radius exceeds 4
            // after .38 seconds.
            int radius = (int)(2 + age * (6 + speed * 7));
            int ry = Math.Max(1, (int)(radius * .23));
            double fade = BiomeAtmosphere.Fade(0, .2, age) * (1 - BiomeAtmosphere.Fade(.3, 1.55, age));
            int alpha = (int)(145 * brighten * fade * wet);
            Color ring = Color.FromArgb(alpha, 149, 186, 173);
            g.Ellipse(ring, sx - radius, y - ry, radius * 2, ry * 2);
            if (age > .38 && radius > 4)
              g.Ellipse(ring, sx - radius + 3, y - ry + 1, radius * 2 - 6, Math.Max(1, ry * 2 - 2));
            // A brief splash of three dots shows only in roughly the first .31 seconds of each
            // cycle.
            double back = wet * BiomeAtmosphere.Fade(0, .08, age) * (1 - BiomeAtmosphere.Fade(.17, .31, age));
            if (back > 0)
              for (int i = 0; i < 3; i++)
                g.Box(BiomeAtmosphere.ColorAt(0x95ABA2, back), sx + i * 3 - 4, y + i % 2, 2, 1);
          }
        } else {
          // Streaks are 2 to 11 pixels long; only those over 8 get a highlight above their middle.
          int length = 2 + (int)(SceneryField.Unit(seed, 569) * 10);
          int tone = biome == Biome.Cave ? 0x658E9C : 0x809C90;
          g.Box(Color.FromArgb((int)((75 + speed * 78) * brighten * wet), Color.FromArgb(tone)), sx, y, length, 1);
          if (length > 8) g.Box(BiomeAtmosphere.ColorAt(0x728F87, wet), sx + length / 2, y - 1, 2, 1);
        }
      }
    }

    public Acoustics Listen(double x, Route route, double? skyTime = null) {
      return WorldTerrain.Listen(x, route, skyTime);
    }

    /// <summary>
    /// Forces full alpha onto a 0xRRGGBB value.
    /// </summary>
    private static Color ColorOf(int rgb) { return Color.FromArgb(255, Color.FromArgb(rgb)); }

    /// <summary>
    /// Packs an opaque pixel without clamping, so callers clamp channels where a sum can exceed
    /// 255.
    /// </summary>
    private static int Argb(int r, int g, int b) { return unchecked((int)0xFF000000) | (r << 16) | (g << 8) | b; }

    /// <summary>
    /// Nearest-neighbour sampling with half-pixel offset keeps each frame pixel a crisp block when
    /// scaled up.
    /// </summary>
    public static void DrawScaled(Graphics g, Bitmap frame, Rectangle target) {
      g.InterpolationMode = InterpolationMode.NearestNeighbor;
      g.PixelOffsetMode = PixelOffsetMode.Half;
      g.DrawImage(frame, target, 0, 0, frame.Width, frame.Height, GraphicsUnit.Pixel);
    }

    public void Dispose() {
      landscape.Dispose();
      Frame.Dispose();
    }

    // Drawing helpers over a bitmap; fills share one reused SolidBrush.
    internal sealed class Pixels : IDisposable {
      public readonly Graphics Canvas;
      private readonly SolidBrush brush = new SolidBrush(Color.Black);
      /// <summary>
      /// SmoothingMode None keeps polygon and ellipse edges unantialiased, matching the pixel art.
      /// </summary>
      public Pixels(Bitmap target) { Canvas = Graphics.FromImage(target); Canvas.SmoothingMode = SmoothingMode.None; }
      public void Box(int color, int x, int y, int w, int h) { Box(ColorOf(color), x, y, w, h); }
      public void Box(Color color, int x, int y, int w, int h) { brush.Color = color; Canvas.FillRectangle(brush, x, y, w, h); }
      public void Ellipse(Color color, int x, int y, int w, int h) {
        using (Pen pen = new Pen(color)) Canvas.DrawEllipse(pen, x, y, w, h);
      }
      /// <summary>
      /// An integer colour makes this the Sprite path at the origin with facing 1, which also
      /// forces full alpha.
      /// </summary>
      public void Shape(int color, params int[] points) { Sprite(0, 0, 1, color, points); }
      public void Shape(Color color, params int[] points) {
        Point[] p = new Point[points.Length / 2];
        for (int i = 0; i < p.Length; i++) p[i] = new Point(points[i * 2], points[i * 2 + 1]);
        FillOutline(color, p);
      }
      public void Shape(Color color, Point[] points) { FillOutline(color, points); }
      public void ClipShape(Point[] points) { using (GraphicsPath path = new GraphicsPath()) { path.AddPolygon(points); Canvas.SetClip(path, CombineMode.Intersect); } }
      /// <summary>
      /// facing flips the dx offset, so the same dot mirrors with a sprite's direction.
      /// </summary>
      public void Dot(int x, int y, int facing, int color, int dx, int dy) { Box(color, x + facing * dx, y + dy, 1, 1); }
      public void Sprite(int x, int y, int facing, int color, params int[] points) {
        Point[] outline = new Point[points.Length / 2];
        // facing 1 or -1 mirrors the outline about x; the points are flat x,y pairs.
        for (int i = 0; i < outline.Length; i++) outline[i] = new Point(x + facing * points[i * 2], y + points[i * 2 + 1]);
        FillOutline(ColorOf(color), outline);
      }
      private void FillOutline(Color color, Point[] outline) { brush.Color = color; Canvas.FillPolygon(brush, outline); }
      /// <summary>
      /// Disposes the brush and the Graphics, but not the bitmap, which stays with its owner.
      /// </summary>
      public void Dispose() { brush.Dispose(); Canvas.Dispose(); }
    }
  }
}
