/*
 * Paints the animated atmosphere of a side-scrolling pixel scene. It draws a distant backdrop for
 * each column, blended between neighbouring biomes, and a train on one stretch of the world. It
 * adds falling or drifting particles and birds chosen per biome, and water and cloud surfaces.
 * Distance and Surface depend only on camera, width and time. Air keeps state across frames in a
 * dictionary of wakes, so particles and birds near a walking pet are pushed aside and then settle
 * back. Air expects one call per frame with a rising pet clock, and a clock that goes backwards
 * drops all wakes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using static JalriNia.Grove;

namespace JalriNia {
  internal sealed class BiomeAtmosphere {
    /// <summary>
    /// Each screen column asks the terrain for its main biome and a blend weight toward a second
    /// one. The main backdrop gets weight 1 - blend, and the second is drawn only when blend is
    /// above zero. Distant details and the train are drawn afterwards, over the backdrop.
    /// </summary>
    public static void Distance(Pixels g, int camera, int width, double time, Daylight day) {
      for (int x = 0; x < width; x++) {
        Biome primary, secondary;
        double blend = WorldTerrain.RegionalBlend(camera + x, out primary, out secondary), over = 1 - blend;
        BiomeArt.RegionalBackdrop(g, primary, camera, x, time, over);
        if (blend > 0) BiomeArt.RegionalBackdrop(g, secondary, camera, x, time, blend);
      }
      BiomeArt.DistantDetails(g, camera, width);
      Train(g, camera, width, time, day);
    }

    /// <summary>
    /// Draws one frame of air particles for every Air site within 64 pixels either side of the
    /// view, then the pet's breath in snow, then wildlife. Last, it drops wakes not updated for
    /// more than 2.5 clock units.
    /// </summary>
    public void Air(
      Pixels g, int camera, int width, Pet pet, int petX, Daylight sky, bool react) {
      double time = pet.Clock;
      // A clock lower than the previous frame's discards every wake, because their Seen stamps
      // would otherwise lie in the future.
      if (time < lastTime) wakes.Clear();
      // The frame step for wake easing is zero on the first call, while lastTime is still -1, and
      // is never negative and never above 0.1, so a long pause cannot snap wakes to their target
      // at once.
      double delta = lastTime < 0 ? 0 : Math.Max(0, Math.Min(.1, time - lastTime)); lastTime = time;

      foreach (var site in SceneryField.Between(SceneryField.Kind.Air,
        camera - 64, camera + width + 64)) {
        int worldX = site.X;
        // The drawn x sways up to 7 world pixels either side of the site with a sine of time,
        // phase-shifted by the seed reduced modulo 3779.
        double seed = site.Seed % 3779, phase = time * 0.6 + seed, projected = Project(camera, width, worldX + Math.Sin(phase) * 7);
        // y is not a screen row but a per-site value from 0 to 196 that later cases use for row
        // offsets and phases.
        int x = (int)Math.Round(projected), y = site.Seed % 197;
        Biome biome = Biomes.At(worldX);
        double speed = biome == Biome.Snow ? 10 : 5;
        // Fall position as a repeating fraction over a 70-pixel drop: snow falls at 10 units per
        // clock unit and the others at 5, with a start shift for each site. For example, a raw
        // value of 2.3 gives cycle 0.3, so drop is 21 and opacity is full.
        double cycle = Cycle((time * speed + SceneryField.Unit(site.Seed, 3) * 79) / 70);
        int drop = (int)(cycle * 70); double opacity = CycleOpacity(cycle);
        double form = SceneryField.Unit(site.Seed, 7);

        switch (biome) {
          case Biome.Snow: {
            int color = form > .76 ? 0xE6EFEE : 0xB9D3DF;
            g.Box(ColorAt(color, opacity), x, drop, form > .75 ? 2 : 1, 1);
            if (form > .8) {
              double puff = Cycle((time * 3 + y) / 16);
              g.Box(ColorAt(0xEBF1E5, CycleOpacity(puff)), x, 69 + (int)(puff * 16), 1, 1);
            }
            break;
          }
          case Biome.Maple:
          case Biome.Sakura: {
            int color = biome == Biome.Sakura ? (form > .52 ? 0xF0C6D4 : 0xD996B1)
              : (form > .52 ? 0xEDAA56 : 0xC26649);
            if (form > .2) {
              double sway = Math.Sin(seed + time * 3);
              g.Box(ColorAt(color, opacity), x, drop, (int)(1 + Math.Abs(sway) * 3), 1);
              g.Box(ColorAt(color, opacity * Fade(.25, .7, sway)), x + 1, drop - 1, 1, 3);
            }
            // These leaves also float in the pet's wake: strength both reveals them and lifts them
            // by up to 14 rows at the top of their glide arc. Drift shifts them up to 13 pixels
            // toward the pet's facing.
            if (form > .38) {
              Wake wake = React(site, pet, react, delta, false);
              double glide = Cycle(time * .93 + SceneryField.Unit(site.Seed, 47));
              g.Box(ColorAt(color, wake.Strength * CycleOpacity(glide)),
                x + (int)Math.Round(wake.Drift * 13),
                64 - (int)(Math.Sin(glide * Math.PI) * wake.Strength * 14), 2, 1);
            }
            break;
          }
          case Biome.Birch: {
            if (form > .48) {
              x += (int)Math.Round(Math.Sin(time * .47 + seed) * 8);
              bool stub = form > .78;
              g.Box(ColorAt(stub ? 0xF0EEDD : 0xB4C895, opacity), x, drop, 1, 1);
              if (stub) g.Box(ColorAt(0xE5E5D4, opacity), x - 1, drop - 1, 3, 1);
            }
            if (form > .82) g.Box(ColorAt(0x435863, .16), x, 65, 16, 4);
            break;
          }
          case Biome.Bamboo: {
            if (form > .59) {
              g.Box(ColorAt(0x95B378, opacity), x, drop, 3, 1);
              g.Box(ColorAt(0x789E6C, opacity), x + 1, drop + 1, 2, 1);
            }
            if (form > .76) g.Box(ColorAt(0xA5C6B7, .23),
              x + (int)Math.Round(Math.Sin(time * .27 + y) * 12), 48 + y % 8, 24, 2);
            // The lantern glow is full only below ambient 0.18 and gone above 0.36.
            double pulse = Fade(.05, .55, Math.Sin(time * 2 + seed)) * (1 - Fade(.18, .36, sky.Ambient));
            int lantern = 44 + (int)Math.Round(Math.Sin(time * .81 + seed) * 5);
            g.Box(ColorAt(0xF1DC86, pulse), x, lantern, 1, 1);
            break;
          }
          case Biome.Dunes: {
            if (form > .3) {
              double sand = Cycle((time * 21 + seed) / 27);
              g.Box(ColorAt(0xD9B181, CycleOpacity(sand)), x + (int)(sand * 27), 66 + y % 15, 2 + y % 4, 1);
            }
            if (form > .94) {
              double dust = Cycle((time * 14 + y) / 32);
              int dustX = x + (int)(dust * 32);
              g.Box(ColorAt(0x92744D, CycleOpacity(dust)), dustX, 61 + y % 6, 7, 3);
              g.Box(ColorAt(0xB09663, CycleOpacity(dust)), dustX + 1, 60 + y % 6, 4, 5);
            }
            // These night points use the unswayed site position and fade out as ambient rises from
            // 0.1 to 0.24.
            if (form > .37) g.Box(ColorAt(0xD4C6D7, 1 - Fade(.1, .24, sky.Ambient)),
              Project(camera, width, worldX), 11 + y % 24, 1, 1);
            // A simple mirage-like lift.
            if (form > .56) g.Box(ColorAt(0xEDD2A4, .28 * Fade(.66, .84, sky.Ambient)),
              x + (int)(Math.Sin(time * 2 + y) * 3), 32 + y % 13, 14, 1);
            break;
          }
          case Biome.Cave: {
            if (form > .77) {
              double blink = Cycle((time * 29 + y) / 55);
              g.Box(ColorAt(0xA2CACE, CycleOpacity(blink)), x, (int)(blink * 55), 1, 3);
              g.Box(ColorAt(0x93C2C5, Fade(.83, .91, blink) * (1 - Fade(.91, 1, blink))), x-2, 66, 5, 1);
            }
            break;
          }
          case Biome.Flowers: {
            if (form > .84) {
              Wake wake = React(site, pet, react, delta, false);
              int petalY = 52 + (int)Math.Round(Math.Sin(time * 2 + seed) * 7 -
                wake.Strength * 6), petalX = x + (int)Math.Round(wake.Drift * 11);
              int length = 1 + (int)Math.Round(Math.Abs(Math.Sin(time * 18 + seed)) * 2);
              g.Box(0xECC3A3, petalX - length, petalY - 1, length, 1);
              g.Box(0xC99ABD, petalX + 1, petalY - 1, length, 1);
              g.Box(0xE7C2A9, petalX, petalY - 1, 1, 2);
            }
            break;
          }
          case Biome.Clouds: {
            if (form > .68) {
              int lift = (int)Math.Round(Math.Sin(time + y) * 3);
              g.Box(0x9AA9B7, x, 72 + y % 11 + lift, 3, 2);
            }
            break;
          }
        }
      }
      // The breath puff needs the pet in a snow biome, its column inside the view and the pet
      // awake.
      if (Biomes.At(pet.X) == Biome.Snow && petX >= 0 && petX < width && !pet.Sleeping) {
        // The puff repeats every 2.4 clock units and shows only during the first 0.75. In that
        // time it grows and moves away in the Facing direction.
        double puff = time % 2.4;
        if (puff < .75)
          g.Box(ColorAt(0xE2EBE8, CycleOpacity(puff / .75) * .68),
            petX + pet.Facing * (14 + (int)(puff * 12)),
            55 - (int)pet.Height - (int)(puff * 7), 3 + (int)(puff * 5), 2);
      }
      Wildlife(g, camera, width, pet, sky, react, delta);
      // Expired keys are gathered into a separate reused list first, because removing from a
      // Dictionary while enumerating it throws.
      expired.Clear();
      foreach (var wake in wakes)
        if (time - wake.Value.Seen > 2.5) expired.Add(wake.Key);
      foreach (int key in expired) wakes.Remove(key);
    }

    /// <summary>
    /// Only Birch, Bamboo, Sakura, Lake and Coast bird sites draw anything, and shore sites fly
    /// slower, at base row 26 instead of 39, in a lighter colour. Each site shows a small glint at
    /// night and a wing shape by day, and both are shifted by its wake.
    /// </summary>
    private void Wildlife(Pixels g, int camera, int width, Pet pet, Daylight sky, bool react, double dt) {
      double day = Fade(.32, .56, sky.Ambient), night = 1 - Fade(.18, .42, sky.Ambient);
      foreach (var site in SceneryField.Between(SceneryField.Kind.Bird,
        camera - 65, camera + width + 65)) {
        Biome side = Biomes.At(site.X);
        bool canary = side == Biome.Birch || side == Biome.Bamboo, robin = side == Biome.Sakura;
        bool shore = side == Biome.Lake || side == Biome.Coast;
        if (!canary && !robin && !shore) continue;
        Wake wake = React(site, pet, react, dt, true);
        double fly = pet.Clock * (shore ? 1.25 : 1.9);
        double phase = SceneryField.Unit(site.Seed, 31);
        double passing = site.X + Math.Sin(fly * .57 + phase * 6) * 9;
        // night is 1 below ambient 0.18 and 0 above 0.42, and the sine term hides each glint for
        // part of its cycle.
        double visible = night * Fade(-.6, .46, Math.Sin(fly + phase * 17));
        if (visible > 0) {
          int star = Project(camera, width, passing + wake.Drift * 26);
          int y = 48 + (int)Math.Round(phase * 15 + Math.Sin(fly + phase * 9)*4 -
            wake.Strength * 12);
          g.Box(ColorAt(0xFFE996, visible), star, y, 1, 1);
          double twinkle = .5 * visible * Fade(.25, .76,
            Math.Sin(fly * 1.7 + phase * 17));
          g.Box(ColorAt(0xE4CD81, twinkle), star - 1, y, 3, 1);
        }
        // Daytime opacity is at least the wake strength, so a bird the pet disturbs stays visible
        // even in the hidden part of its cycle.
        double opacity = day * Math.Max(wake.Strength,
          Fade(.16, .56, Math.Sin(fly * .25 + phase * 10)));
        if (opacity <= 0) continue;
        int birdX = Project(camera, width, passing + wake.Drift * 37);
        int height = (shore ? 26 : 39) + (int)Math.Round(Math.Sin(fly * .65) * 4
          - wake.Strength * 17);
        int sway = (int)Math.Round(Math.Sin(fly * 6) * 3);
        Color color = ColorAt(shore ? 0xE1E4CA : 0x536D61, opacity);
        BiomeArt.Line(g, color, birdX - 4, height - sway, birdX, height + 1, 1);
        BiomeArt.Line(g, color, birdX, height + 1, birdX + 4, height - sway, 1);
        g.Box(color, birdX, height, 2, 2);
      }
    }

    /// <summary>
    /// Updates and returns one site's wake. The target is 1 when the walking pet is within 6 pixels
    /// of a point 4 ahead of the site (16 for birds), and it falls smoothly to 0 at 29 pixels (64
    /// for birds). With react off or the pet standing, the target is 0, and drift follows the
    /// target signed by facing.
    /// </summary>
    private Wake React(SceneryField.Site site, Pet pet, bool react, double dt, bool bird) {
      // Bird keys are offset by the world width, so a bird and an air site at the same X keep
      // separate wakes.
      int key = site.X + (bird ? Route.WorldWidth : 0);
      double route = Math.Abs(Route.Offset(pet.X, site.X) - pet.Facing*(bird ? 16 : 4));
      double target = react && pet.Walking ? 1 - Fade(6, bird ? 64 : 29, route) : 0;
      Wake wake;
      // A site with no entry and a zero target returns an all-zero wake without adding an entry.
      if (!wakes.TryGetValue(key, out wake) && target == 0) return wake;
      // Decay counts only the time since the last update minus this frame's step, so a wake
      // updated every frame does not decay here.
      double age = Math.Max(0, pet.Clock - wake.Seen - dt);
      // attack is the share of the gap to the target closed this frame: about 0.39 with dt 0.1,
      // and 0 with dt 0.
      double decayed = Math.Exp(-4.4 * age), attack = 1 - Math.Exp(-5 * dt);
      wake.Strength = SceneryField.Mix(wake.Strength * decayed, target, attack);
      wake.Drift = SceneryField.Mix(wake.Drift * decayed, target * pet.Facing, attack);
      wake.Seen = pet.Clock;
      if (wake.Strength < .001 && target == 0) wakes.Remove(key);
      else wakes[key] = wake;
      // Wake is a struct, so easing this returned copy leaves the stored raw values untouched.
      wake.Strength = Fade(0, 1, wake.Strength);
      wake.Drift = Math.Sign(wake.Drift) * Fade(0, 1, Math.Abs(wake.Drift));
      return wake;
    }

    /// <summary>
    /// Rounds half the width plus the Route.Offset from the view centre to the world point; floor
    /// of the value plus 0.5 rounds halves upward.
    /// </summary>
    private static int Project(int camera, int width, double world) {
      double focus = camera + width / 2.0;
      return (int)Math.Floor(width / 2.0 + Route.Offset(focus, world) + .5);
    }

    /// <summary>
    /// Lake and cloud effects are weighted by each biome's share of the column's blend, so they
    /// fade across borders. Water draws a wavy line near row 81 with two highlight layers from
    /// scrolling noise. Clouds draw two layers, each filled from its edge to Grove.Height.
    /// </summary>
    public static void Surface(Pixels g, int camera, int width, double time) {
      for (int x = 0; x < width; x++) {
        int world = camera + x;
        Biome primary, secondary;
        double blend = WorldTerrain.RegionalBlend(world, out primary, out secondary);
        // For example, primary Lake at blend 0.25 with a non-lake secondary gives water 0.75.
        double water = (primary == Biome.Lake ? 1 - blend : 0)
          + (secondary == Biome.Lake ? blend : 0);
        if (water > 0) {
          double slow = SceneryField.Terrain(world - time * 4.3, 88, 1753);
          double lapping = Math.Sin(time * .78 + slow * .8);
          int surface = 81 + (int)(lapping * 6 + slow * 5);
          double highlight = SceneryField.Perlin(world + time * 2, 19, 1759);
          if (highlight > -.34)
            g.Box(ColorAt(0xE5EEE1, water * (.55 + highlight * .25)
              * Fade(-.34, -.14, highlight)), x, surface, 1, 1);
          if (highlight > .05)
            g.Box(ColorAt(0xBDD9D0, water * .49 * Fade(.05, .25, highlight)),
              x, surface + 2, 1, 1);
          g.Box(ColorAt(0xAAC2B6, water * .25), x, surface - 4, 1, 3);
        }

        double cloud = (primary == Biome.Clouds ? 1 - blend : 0)
          + (secondary == Biome.Clouds ? blend : 0);
        if (cloud <= 0) continue;
        int low = 78 + (int)(SceneryField.Terrain(world - time * 5, 108, 1777) * 9);
        int high = 85 + (int)(SceneryField.Terrain(world + time * 3, 77, 1783) * 6);
        g.Box(ColorAt(0xC5D0DE, cloud * .74), x, low, 1, Grove.Height - low);
        g.Box(ColorAt(0xE1E7EB, cloud * .83), x, low, 1, 4);
        g.Box(ColorAt(0xE2E7EB, cloud * .81), x, high, 1, Grove.Height - high);
        g.Box(ColorAt(0xB9C9DA, cloud * .63), x, high + 3, 1, 3);
      }
    }

    private static void Train(Pixels g, int camera, int width, double time, Daylight sky) {
      if (camera > 92160 || camera + width < 69120) return;
      // Trains sit 1430 pixels apart and advance 26 pixels per clock unit. lo is the fractional
      // serial of the train whose head would sit at the camera's left edge, and the loop tries it
      // and the next two. At camera 69120 and time 0, lo is about -0.23, and serial 0 lands at
      // 69447.
      double unit = time * 26 + 327, lo = (camera - 69120 - unit) / 1430;
      for (int serial = (int)Math.Floor(lo); serial <= (int)Math.Floor(lo) + 2;
        serial++) {
        int world = 69120 + (int)Math.Round(unit) + serial * 1430;
        // The right margin of 148 is wider than the left margin of 18, because the cars extend
        // left of the head and reach the view first.
        if (world < 69290 || world > 92050 ||
          world < camera - 18 || world > camera + width + 148) continue;
        int x = world - camera, color = SceneryField.Unit(serial, 1733) > .5 ? 0x8E6659 : 0x67766C;
        int cars = 3 + (int)(SceneryField.Unit(serial, 1741)*2);
        for (int car = 0; car < cars; car++) {
          // Cars step 36 pixels leftward from the head. The first takes the serial's colour, and
          // the later cars alternate between two fixed colours.
          int left = x - 29 - car * 36, body = car == 0 ? color
            : (car % 2 == 0 ? 0x798783 : 0x88776C);
          g.Shape(body,
            left, 53, left, 44, left+6, 42, left+26, 42, left+32, 46, left+32,53);
          g.Box(0xB0AD9C, left + 3, 43, 25, 1);
          g.Box(0xB5A18E, left, 51, 32, 1);
          g.Box(0x4B5754, left + 7, 53, 19, 1);
          BiomeArt.Disk(g, left+6, 54, 2, 0x4E5753);
          BiomeArt.Disk(g, left+24, 54, 2, 0x4E5753);
          // The first car gets panes at offsets 6 and 17, and the other cars at 4, 11, 18 and 25.
          for (int pane = car == 0 ? 6 : 4; pane < 27;
            pane += car == 0 ? 11 : 7) {
            g.Box(0x596F70, left + pane, 45, 5, 4);
            g.Box(sky.Ambient>.58?0xABC0B7:0xE3C089,left+pane,46,4,2);
          }
        }
        g.Box(0xF1D69A, x + 1, 49, 3, 1);
        g.Shape(ColorAt(0xF0D89B,(1-sky.Ambient)*.35),x+2,49,x+22,49,x+20,55);
        // The five smoke puffs are 0.24 of a cycle apart, and each grows and fades while moving 28
        // pixels back and 12 rows off.
        for (int puff = 0; puff < 5; puff++) {
          double p = (time*.85+puff*.24)%1;
          int sx=x-19-(int)(p*28),sy=40-(int)(p*12);
          g.Box(ColorAt(0xD5D6C7,(1-p)*.51),sx,sy,3+(int)(p*7),2);
        }
      }
    }

    /// <summary>
    /// Fractional part in the range 0 to 1, also for negatives: Cycle(-0.25) is 0.75.
    /// </summary>
    internal static double Cycle(double phase) { return phase - Math.Floor(phase); }
    /// <summary>
    /// Smoothstep of the clamped ratio t as 3t² - 2t³: Fade(0, 0.13, 0.065) has t 0.5 and returns
    /// 0.5.
    /// </summary>
    internal static double Fade(double start, double end, double value) {
      double linear = SceneryField.Clamp((value-start)/(end-start)); return linear*linear*(3-2*linear);
    }
    /// <summary>
    /// Rises over phase 0 to 0.13, holds 1 until 0.8 and falls to 0 at 1, so particles vanish
    /// around the cycle's wrap.
    /// </summary>
    internal static double CycleOpacity(double phase) {
      return Fade(0, .13, phase) * (1 - Fade(.8, 1, phase));
    }

    private readonly Dictionary<int, Wake> wakes = new Dictionary<int, Wake>();
    private readonly List<int> expired = new List<int>();
    /// <summary>
    /// -1 marks that no frame has been drawn yet.
    /// </summary>
    private double lastTime = -1;

    /// <summary>
    /// Alpha is clamped to 0..1 and scaled to 0..255, replacing the RGB value's alpha: 0.5 gives
    /// 127.
    /// </summary>
    internal static Color ColorAt(int rgb, double alpha) {
      return Color.FromArgb((int)(255 * Math.Max(0, Math.Min(1, alpha))),
        Color.FromArgb(rgb));
    }

    /// <summary>
    /// Strength is 0..1, Drift is signed by the pet's facing, and Seen is the pet clock at the last
    /// update.
    /// </summary>
    private struct Wake { public double Strength, Drift, Seen; }
  }
}
