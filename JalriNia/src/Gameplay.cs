/*
 * Holds preview timing and sound-mixing data. ActionTimeline turns an animal motion into frame
 * boundaries and sound cues. A caller drives it with Seek and Advance and receives each cue
 * through a callback as playback passes it, while a shared cue cursor stops cues firing twice in
 * one pass. Acoustics adds up left and right levels for each recording, using quadratic distance
 * falloff and one-sided panning, and picks ambience recordings from a section's biome and tile.
 * BusSound records one bus's timing, volume and pan for the mix.
 */
using System;
using System.Collections.Generic;

namespace JalriNia {
  struct ActionCue {
    internal readonly double Time;
    internal readonly MotionEvent Motion;
    internal ActionCue(double time, MotionEvent motion) { Time = time; Motion = motion; }
  }

  sealed class ActionTimeline {
    internal readonly AnimalKind Animal;
    internal readonly AnimalMotion Motion;
    internal readonly double Length;
    internal readonly bool Loops;
    internal readonly IReadOnlyList<ActionCue> Cues;
    /// <summary>
    /// Frame boundaries in seconds. Frame durations of 0.1, 0.1 and 0.15 give [0, 0.1, 0.2, 0.35],
    /// with the last entry then set to Length.
    /// </summary>
    internal readonly double[] Frames;
    internal double Position { get; private set; }
    /// <summary>
    /// Index of the first cue not yet played. Seek and Advance depend on Cues being in ascending
    /// time order, as the jump pair is.
    /// </summary>
    int nextCue;
    internal ActionTimeline(AnimalKind animal, AnimalMotion motion) {
      Animal = animal; Motion = motion; Loops = AnimalArt.Loops(animal, motion);
      Length = AnimalArt.Duration(animal, motion);
      Frames = new double[AnimalArt.FrameCount(animal, motion) + 1];
      for (int i = 1; i < Frames.Length; i++) Frames[i] = Frames[i-1] + AnimalArt.FrameDuration(animal, motion, i-1);
      // Absorb numerical drift at the final boundary so the exact clip end is always selectable.
      Frames[Frames.Length - 1] = Length;
      if (motion == AnimalMotion.Walk) {
        var footfalls = AnimalArt.Footfalls(animal);
        var cues = new ActionCue[footfalls.Count];
        for (int i = 0; i < cues.Length; i++) cues[i] = new ActionCue(footfalls[i], MotionEvent.Step);
        Cues = cues;
      } else if (motion == AnimalMotion.Jump) {
        // Takeoff at 0 and landing at JumpDuration. With inclusive firing, the takeoff plays on
        // the first Advance after a seek to 0.
        Cues = new[] { new ActionCue(0, MotionEvent.Jump), new ActionCue(Pet.JumpDuration, MotionEvent.Land) };
      } else Cues = NoCues;
    }
    internal int Frame {
      get {
        // The small epsilon lets a position that exactly equals a boundary fall into the following
        // frame. With [0, 0.1, 0.2, 0.35], position 0.15 gives ~found = 2 and frame 1. Position
        // 0.35 gives 4 - 1 = 3, which the clamp lowers to frame 2, so the clip end shows the last
        // frame.
        int found = Array.BinarySearch(Frames, Position + 1e-9);
        return Math.Min(Frames.Length - 2, found < 0 ? ~found - 1 : found);
      }
    }
    internal int Lift {
      get { return Motion != AnimalMotion.Jump ? 0 : (int)Math.Round(Pet.JumpHeight(Position)); }
    }
    internal void Seek(double time) {
      Position = Math.Max(0, Math.Min(Length, time));
      // Skips only cues strictly before the new position, so a cue exactly at the seek time still
      // fires on the next Advance.
      nextCue = 0; while (nextCue < Cues.Count && Cues[nextCue].Time < Position) nextCue++;
    }
    internal bool Advance(double seconds, Action<MotionEvent> playCue) {
      double raw = Position + seconds;
      // For a looping clip of length 0.5 at 0.45, a step of 0.12 gives raw 0.57. It fires the
      // remaining cues up to 0.5, wraps to 0.07 with the cursor reset, then fires the cues up to
      // 0.07.
      while (raw >= Length) {
        PlayThrough(Length, playCue);
        if (!Loops) { Position = Length; return false; }
        // Preserve overshoot so a long preview interval can cross several cycles without losing cues.
        raw -= Length; nextCue = 0;
      }
      PlayThrough(raw, playCue); Position = raw; return true;
    }
    /// <summary>
    /// Inclusive bound, so a cue exactly at Length fires before a loop wraps.
    /// </summary>
    void PlayThrough(double end, Action<MotionEvent> playCue) {
      while (nextCue < Cues.Count && Cues[nextCue].Time <= end) playCue(Cues[nextCue++].Motion);
    }
    internal static string CueName(MotionEvent motion) {
      switch (motion) { case MotionEvent.Land: return "落地"; case MotionEvent.Jump: return "起跳"; }
      return "脚步";
    }
    internal static void Verify() {
      foreach (var animal in AnimalArt.Selectable) {
        var walk = new ActionTimeline(animal, AnimalMotion.Walk);
        foreach (var cue in walk.Cues)
          if (cue.Motion != MotionEvent.Step || Array.BinarySearch(walk.Frames, cue.Time) < 0 || !AnimalArt.CrossedFootfall(animal, cue.Time - .001, cue.Time))
            throw new InvalidOperationException("The footsteps must align with the run frame boundaries.");
        var fired = new List<MotionEvent>();
        // Advancing one full cycle plus a little past the first contact should fire both contacts
        // of the cycle and then the first contact again, three in all.
        if (!walk.Advance(walk.Length + walk.Cues[0].Time + .02, fired.Add) || fired.Count != 3)
          throw new InvalidOperationException("The preview plays two contacts per walk cycle and repeats on the next cycle.");
        var jump = new ActionTimeline(animal, AnimalMotion.Jump);
        // After ArcFrames of time the animal is still in the air, so only the takeoff may have
        // played; one more frame must reach the ground and play the landing.
        fired.Clear(); jump.Advance(Pet.ArcFrames * Pet.SecondsPerFrame, fired.Add);
        if (jump.Lift <= 0 || fired.Count != 1 || fired[0] != MotionEvent.Jump) throw new InvalidOperationException("Only takeoff should play while the animal is airborne.");
        jump.Advance(Pet.SecondsPerFrame, fired.Add);
        if (jump.Lift != 0 || fired.Count != 2 || fired[1] != MotionEvent.Land) throw new InvalidOperationException("The touchdown should play when the animal reaches the ground.");
      }
    }
    static readonly ActionCue[] NoCues = new ActionCue[0];
  }

  sealed class Acoustics {
    internal readonly bool InsideBus;
    internal BusSound? NearbyBus;
    /// <summary>
    /// Per-recording levels indexed by the Recording value; Add accumulates into them, so several
    /// sources of one recording sum.
    /// </summary>
    internal readonly double[] Left = new double[(int)Recording.Count], Right = new double[(int)Recording.Count];
    public static readonly Acoustics Silence = new Acoustics();
    public Acoustics(bool insideBus = false) { InsideBus = insideBus; }

    public static double Source(double offset, double range) {
      // Quadratic falloff from 1 at offset 0: offset range/2 gives 0.25, and any offset at or
      // beyond range gives 0.
      var closeness = Math.Max(0, 1 - Math.Abs(offset) / range);
      return closeness * closeness;
    }
    internal void Add(Recording clip, double level, double pan = 0) {
      int slot = (int)clip;
      Left[slot] += Channel(level, pan);
      Right[slot] += Channel(level, -pan);
    }
    internal static double Channel(double level, double pan) {
      // Only positive pan attenuates, by up to 74%. With pan 0.5 the left channel gets 0.63 ×
      // level while the right, which receives -0.5, keeps the full level.
      return level * (1 - Math.Max(0, Math.Min(1, pan)) * .74);
    }
    internal void AddTrack(ElementKind kind, int section, int next, double blend, double level, double pan) {
      var current = At(kind, section);
      var following = At(kind, next);
      // A crossfade between identical textures would double their amplitude for no acoustic benefit.
      if (current == following) Add(current, level, pan);
      else { Add(current, level * (1 - blend), pan); Add(following, level * blend, pan); }
    }
    static Recording At(ElementKind kind, int section) {
      // Integer division picks the biome in order of sections, and the remainder is the tile index
      // within that biome.
      var biome = (Biome)(section / Biomes.PlacesPerBiome);
      int tile = section % Biomes.PlacesPerBiome;
      switch (kind) {
        case ElementKind.WaterSound:
          switch (biome) {
            case Biome.Coast: return tile < 2 ? Recording.Sea : tile < 4 ? Recording.Surf : Recording.Gulls;
            case Biome.Cave: return tile % 3 == 0 ? Recording.CaveSparse : Recording.CaveDrips;
            case Biome.Lake: return tile < 4 ? Recording.SmallCreek : Recording.Creek;
            case Biome.Bamboo: return tile == 2 ? Recording.Creek : Recording.SmallCreek;
            default: return Recording.SmallCreek;
          }
        case ElementKind.WindSound:
          switch (biome) {
            case Biome.Cave: return Recording.CaveBed;
            case Biome.Dunes: return tile < 2 ? Recording.DesertWind : Recording.Sand;
            default: return biome == Biome.Snow || biome == Biome.Clouds ? Recording.ColdWind : Recording.Leaves;
          }
        case ElementKind.MotorSound: return Recording.BusMoving;
        default: return Recording.Leaves;
      }
    }
    internal static Acoustics ForAmbience(SceneElement item) {
      var acoustics = new Acoustics();
      int section = WorldTerrain.SectionAt(item.x);
      // Uses the item's own section for both textures with blend 0 and no pan, giving one centred
      // recording at its volume.
      acoustics.AddTrack(item.kind, section, section, 0, item.volume, 0);
      return acoustics;
    }
  }
  struct BusSound {
    internal readonly int Id, StopVisit;
    internal readonly double SecondsToStop, Volume, Pan;
    internal readonly bool Docked;
    internal BusSound(Bus bus, double distance, bool inside) {
      Id = bus.Id; StopVisit = bus.StopVisit; Docked = bus.Boarding;
      // While boarding, the time to the stop is what remains after subtracting Route.Dwell;
      // otherwise it is the time until the next stop.
      SecondsToStop = Docked ? bus.Remaining - Route.Dwell : bus.UntilNextStop;
      // The distance is signed: Source uses its magnitude, while Pan keeps the sign. At distance
      // 65, Pan is 0.5 and the outside volume is (1 - 65/175)² × 0.51 ≈ 0.20. Beyond 130 units,
      // Channel clamps the pan to full attenuation.
      Volume = Acoustics.Source(distance, 175) * (inside ? .32 : .51);
      Pan = distance / 130.0;
    }
  }
}
