/*
 * Routes the command line into one of three modes: editor mode, which passes the remaining
 * arguments to EditorProgram; a self-test mode, which runs a chain of verification checks and
 * returns an exit code; and the normal desktop run. The normal run allows one instance at a time
 * by holding a named mutex while the start window's message loop runs. After that loop ends, it
 * starts any launcher path that QueueInstalledUpdate stored during the run. The Verify helpers
 * build objects directly, drive them with fixed times and positions, and throw
 * InvalidOperationException with a description when an expected behavior is missing. Main turns
 * any such exception into exit code 1.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace JalriNia {
internal static class Program {
  internal const int TextSize = 14;
  /// <summary>
  /// Read from the assembly metadata and passed to WindowsUpdates.InstalledLauncher when an
  /// installed update is queued.
  /// </summary>
  internal static readonly Version CurrentVersion = typeof(Program).Assembly.GetName().Version;
  /// <summary>
  /// Null unless QueueInstalledUpdate found a launcher. Main reads it only after the window has
  /// closed and the mutex is released.
  /// </summary>
  private static string updateLauncher;
  /// <summary>
  /// Win32 call that marks the process DPI aware. Main calls it before any window exists, so
  /// windows are laid out at real pixel sizes instead of being stretched by the system.
  /// </summary>
  [DllImport("user32.dll")]
  private static extern bool SetProcessDPIAware();

  [STAThread]
  private static int Main(string[] args) {
    // The flag must be the first argument. It is removed before forwarding, so a lone "--editor"
    // passes an empty array.
    if (args.Length > 0 && args[0] == "--editor") {
      // For example, {"--editor", "a", "b"} becomes {"a", "b"}.
      string[] rest = new string[args.Length - 1];
      Array.Copy(args, 1, rest, 0, rest.Length);
      return EditorProgram.Main(rest);
    }
    SetProcessDPIAware();
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    // Verify mode needs exactly two arguments. Any other shape, such as "--verify" alone, falls
    // through to the normal run.
    if (args.Length == 2 && args[0] == "--verify") {
      try {
        return Verify(args[1]);
      } catch (Exception error) {
        Console.Error.WriteLine(error);
        return 1;
      }
    }
    // The Local\ prefix scopes the mutex to the current logon session, so instances in other
    // sessions do not block each other.
    using (Mutex instance = new Mutex(false, @"Local\JalriNia-DesktopPet")) {
      try {
        // A zero timeout never waits: a second instance exits with 0 at once. If the previous
        // owner ended without releasing, WaitOne throws AbandonedMutexException but this thread
        // still gains ownership, so the empty catch proceeds to run the window.
        if (!instance.WaitOne(0)) return 0;
      } catch (AbandonedMutexException) { }
      try {
        using (StartWindow window = new StartWindow()) Application.Run(window);
      } finally {
        // In a finally block, so the mutex is released even if the window throws. This line is
        // reached only after ownership was gained.
        instance.ReleaseMutex();
      }
    }
    // This runs after the mutex is released, so a process started from here does not find the
    // previous instance still holding it.
    if (updateLauncher != null) {
      try {
        // With shell execution the path is opened by the shell rather than run as a raw
        // executable. A Win32Exception is reported in a message box asking the user to reopen the
        // program from the original shortcut.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(updateLauncher) {
          UseShellExecute = true
        });
      } catch (System.ComponentModel.Win32Exception) {
        MessageBox.Show("无法打开 Take A Walk 启动器，请从原快捷方式重新打开。", "Take A Walk");
      }
    }
    return 0;
  }
  /// <summary>
  /// Only records the launcher; nothing starts until Main's message loop ends. Calling it again
  /// replaces the stored path, and a null result clears it.
  /// </summary>
  internal static bool QueueInstalledUpdate() {
    updateLauncher = WindowsUpdates.InstalledLauncher(Application.ExecutablePath, CurrentVersion);
    return updateLauncher != null;
  }

  /// <summary>
  /// The Icon is built from the embedded resource stream before the stream is disposed; the size
  /// picks which image of the icon to use.
  /// </summary>
  internal static Icon LoadAppIcon(Size size) {
    using (Stream stream =
            typeof(Program).Assembly.GetManifestResourceStream("JalriNia.AppIcon.ico"))
      return new Icon(stream, size);
  }

  /// <summary>
  /// Checks run in this order, and the first failure throws out of the method. Exit code 2 means
  /// the soundscape check failed, 3 means the audio output check failed, and 0 means every check
  /// passed.
  /// </summary>
  private static int Verify(string preview) {
    using (PetWindow window = new PetWindow(null)) {
      window.VerifyControls();
      window.VerifyComposerPosition();
      ChatHistory.Verify();
      ChatNotices.Verify();
      OnlineRoster.Verify();
      ChatNoticeWindow.Verify(window);
      window.VerifyPortCommand();
      window.VerifyPortAnimation();
      window.VerifySpriteAnimation();
      window.VerifyAnimalMenu();
      window.VerifyHelpMenu();
      window.VerifyOnlineRosterMenu();
      window.VerifyRidingPresentation();
      window.VerifyVolumeControls();
      window.VerifyTerrainConfig();
      window.VerifyForegroundOcclusion();
      window.VerifyTrunkOcclusion();
      window.VerifyBusOcclusion();
      VerifyOnlineBusMotion();
      window.VerifyBiomeCatalog();
      window.VerifyScenery();
      VerifyParticleMotion();
      window.VerifyRailwaySignal();
      window.VerifyStationSigns();
      VerifySpeechBubbles();
      // Runs before SavePreview. Its temporary files are named after the preview path plus a
      // random suffix, so they cannot overwrite the preview.
      VerifyState(preview);
      window.SavePreview(preview);
      window.VerifyTrayRestore();
      if (!Soundscape.Verify()) return 2;
      return window.VerifyAudioOutput() ? 0 : 3;
    }
  }
  /// <summary>
  /// Checks one bubble's timeline with fixed steps. At 0 s it is fully transparent; at 0.12 s it is
  /// partly visible and clipped; from 0.24 s to 3.23 s it keeps the same bounds at full opacity; at
  /// 3.53 s it is higher and fainter; by 4.13 s it has expired.
  /// </summary>
  private static void VerifySpeechBubbles() {
    using (SpeechBubbles bubbles = new SpeechBubbles()) {
      // Whitespace-only text must not create a bubble.
      bubbles.Add("    ");
      if (bubbles.Count != 0)
        throw new InvalidOperationException("Blank chat is ignored.");
      bubbles.Add("旅客：前面的消息");
      if (bubbles.Arrange(6, 64, null, 280)[0].Opacity != 0)
        throw new InvalidOperationException("Chat enters from transparency.");
      bubbles.Advance(.12);
      SpeechBubbles.Placement entering = bubbles.Arrange(6, 64, null, 280)[0];
      if (entering.Opacity <= 0 || entering.Opacity >= 1 ||
          entering.Visible.Height >= entering.Bounds.Height)
        throw new InvalidOperationException(
            "Chat enters smoothly in the space reserved for it.");
      bubbles.Advance(.12);
      SpeechBubbles.Placement readable = bubbles.Arrange(6, 64, null, 280)[0];
      bubbles.Advance(2.99);
      SpeechBubbles.Placement held = bubbles.Arrange(6, 64, null, 280)[0];
      if (held.Bounds != readable.Bounds || held.Opacity != 1)
        throw new InvalidOperationException(
            "Chat holds its position and opacity for three seconds.");
      bubbles.Advance(.3);
      SpeechBubbles.Placement fading = bubbles.Arrange(6, 64, null, 280)[0];
      if (fading.Bounds.Y >= held.Bounds.Y || fading.Opacity >= held.Opacity)
        throw new InvalidOperationException("Chat rises and fades after holding.");
      bubbles.Advance(.6);
      if (bubbles.Count != 0)
        throw new InvalidOperationException("Speech bubbles must expire.");
      // Second phase: a newer bubble is added while an older one is settled. Index 0 of Arrange is
      // the older bubble.
      bubbles.Add("旅客：前面的消息");
      bubbles.Advance(.4);
      float stackedY = bubbles.Arrange(6, 64, null, 280)[0].Bounds.Y;
      bubbles.Add("旅客：连续发送时，即使其中一条比较长需要换行，气泡也会保留间隔。");
      // On the frame the new bubble is added, the older bubble must keep the Y value it had
      // before.
      if (bubbles.Arrange(6, 64, null, 280)[0].Bounds.Y != stackedY)
        throw new InvalidOperationException(
            "Starting a new bubble must not move the existing one immediately.");
      bubbles.Advance(.12);
      SpeechBubbles.Placement[] reveal = bubbles.Arrange(6, 64, null, 280);
      // After 0.12 s the older bubble has moved up, the two visible areas do not overlap, and the
      // new bubble does not start left of zero.
      if (reveal[0].Bounds.Y >= stackedY ||
          reveal[0].Visible.IntersectsWith(reveal[1].Visible) ||
          reveal[1].Visible.Left < 0)
        throw new InvalidOperationException(
            "New chat pushes the old bubble upward smoothly without overlap.");
      bubbles.Advance(.12);
      if (bubbles.Arrange(6, 64, null, 280)[0].Bounds.Y >= reveal[0].Bounds.Y)
        throw new InvalidOperationException(
            "The older bubble keeps moving while its new neighbor enters.");
      bubbles.Clear();
      // Five bubbles added in the same instant, arranged with a different first argument. All five
      // must be returned, and each adjacent pair must not overlap.
      for (int i = 0; i < 5; i++) bubbles.Add("旅客：连续消息 " + i);
      bubbles.Advance(.12);
      SpeechBubbles.Placement[] burst = bubbles.Arrange(140, 64, null, 280);
      if (burst.Length != 5)
        throw new InvalidOperationException("A burst must not truncate earlier bubbles.");
      for (int i = 1; i < burst.Length; i++)
        if (burst[i - 1].Visible.IntersectsWith(burst[i].Visible))
          throw new InvalidOperationException("A burst must stay stacked during its reveal.");
    }
  }

  /// <summary>
  /// Each camera in the list gets a fresh atmosphere, with the pet 140 pixels right of the camera.
  /// Starting to walk or turning must leave the frame identical. A camera moved by 4 must give the
  /// same frame shifted 4 pixels, with Route.Wrap keeping camera + 4 inside the route.
  /// </summary>
  private static void VerifyParticleMotion() {
    Daylight day = new Daylight(360);
    Pet pet = new Pet();
    pet.Clock = 8;
    using (Bitmap still = new Bitmap(Grove.Width, Grove.Height))
    using (Bitmap turned = new Bitmap(Grove.Width, Grove.Height)) {
      int[] cameras = { 276476, 1000, 46380, 115600, 138840 };
      for (int k = 0; k < cameras.Length; k++) {
        int camera = cameras[k];
        BiomeAtmosphere atmosphere = new BiomeAtmosphere();
        pet.SetOnTrail(camera + 140);
        PaintAtmosphere(atmosphere, still, pet, camera, day, true);
        pet.Walking = true;
        pet.Facing = -pet.Facing;
        PaintAtmosphere(atmosphere, turned, pet, camera, day, true);
        if (ParticleDifference(still, turned, 0) != 0)
          throw new InvalidOperationException(
              "Starting or turning in place must not replace any particle in the same frame.");
        PaintAtmosphere(atmosphere, turned, pet, (int)Route.Wrap(camera + 4), day, true);
        if (ParticleDifference(still, turned, 4) != 0)
          throw new InvalidOperationException(
              "Moving the camera must only translate particles, even across the ring seam.");
      }

      // Takes the first bird site between 400 and 2000. A default Site has X equal to 0, so 0
      // means none was found.
      SceneryField.Site bird = new SceneryField.Site();
      foreach (SceneryField.Site site in SceneryField.Between(
          SceneryField.Kind.Bird, 400, 2000)) {
        bird = site;
        break;
      }
      if (bird.X == 0) throw new InvalidOperationException("Missing coast bird in the movement test.");
      // The camera puts the bird 140 pixels from the left edge. The pet stands 16 pixels before
      // it, facing it.
      int birdCamera = bird.X - 140;
      BiomeAtmosphere disturbed = new BiomeAtmosphere();
      BiomeAtmosphere settled = new BiomeAtmosphere();
      pet.SetOnTrail(bird.X - 16);
      pet.Facing = 1;
      PaintAtmosphere(disturbed, still, pet, birdCamera, new Daylight(0), true);
      pet.Walking = true;
      // Eight steps of 0.025 walking time, then a frame from a fresh atmosphere painted without
      // reaction serves as the baseline. Pixels that differ from it are the reaction.
      for (int i = 0; i < 8; i++) {
        pet.Clock += .025;
        PaintAtmosphere(disturbed, still, pet, birdCamera, day, true);
      }
      PaintAtmosphere(settled, turned, pet, birdCamera, day, false);
      int reactionPixels = ParticleDifference(still, turned, 0);
      if (reactionPixels == 0)
        throw new InvalidOperationException(
            "Nearby wildlife must still react to movement.");
      // The clone keeps the frame before stopping. Repainting the same clock value while stopped
      // must reproduce it exactly.
      using (Bitmap structure = (Bitmap)still.Clone()) {
        pet.Walking = false;
        PaintAtmosphere(disturbed, still, pet, birdCamera, day, true);
        if (ParticleDifference(still, structure, 0) != 0)
          throw new InvalidOperationException(
              "Stopping must not remove an active reaction in the same frame.");
      }
      // After 50 more steps (1.25 units of clock), fewer pixels may differ from the baseline than
      // right after walking.
      for (int i = 0; i < 50; i++) {
        pet.Clock += .025;
        PaintAtmosphere(disturbed, still, pet, birdCamera, day, true);
      }
      PaintAtmosphere(settled, turned, pet, birdCamera, day, false);
      if (ParticleDifference(still, turned, 0) >= reactionPixels)
        throw new InvalidOperationException(
            "The wildlife reaction must settle after the pet stops.");
    }
  }

  private static void PaintAtmosphere(
      BiomeAtmosphere atmosphere, Bitmap image, Pet actor, int camera,
      Daylight sky, bool react) {
    // The canvas is cleared to transparent first, so only what Air paints in this call is
    // compared.
    using (Grove.Pixels canvas = new Grove.Pixels(image)) {
      canvas.Canvas.Clear(Color.Transparent);
      // Screen X is the image centre plus Route.Offset from the world point under the centre to
      // the actor, then rounded.
      int actorScreenX = (int)Math.Round(image.Width / 2.0 +
        Route.Offset(camera + image.Width / 2.0, actor.X));
      atmosphere.Air(canvas, camera, image.Width, actor,
        actorScreenX, sky, react);
    }
  }
  private static int ParticleDifference(
      Bitmap left, Bitmap right, int cameraOffset) {
    // Counts pixels where left at x differs from right at x minus the offset. The first offset
    // columns of left are skipped. Both bitmaps are assumed to be the same size.
    int count = 0;
    for (int y = 0; y < left.Height; y++)
      for (int x = cameraOffset; x < left.Width; x++)
        if (left.GetPixel(x, y) != right.GetPixel(x - cameraOffset, y)) count++;
    return count;
  }

  /// <summary>
  /// A timed bus leaves station 0 at phase 10 after its dwell. It ramps up over 3 s, reaching half
  /// speed at 11.5 and full speed at 13. It slows with a mirrored ramp (half speed at 238.5) and
  /// reaches station 1 at 240 with 10 s of boarding left.
  /// </summary>
  private static void VerifyOnlineBusMotion() {
    Bus timed = new Bus(0);
    timed.SetPhase(10);
    if (timed.Boarding || timed.X != Route.Station(0) ||
        timed.SpeedFraction != 0)
      throw new InvalidOperationException(
          "The bus starts from rest when the ten-second dwell ends.");
    timed.SetPhase(11.5);
    double halfSpeedDistance = timed.X - Route.Station(0);
    if (halfSpeedDistance <= 0 || halfSpeedDistance >= Route.CruiseSpeed ||
        timed.SpeedFraction != .5)
      throw new InvalidOperationException(
          "Starting buses reach half speed midway through the ramp.");
    timed.SetPhase(13);
    if (timed.SpeedFraction != 1 ||
        Math.Abs(timed.X - Route.Station(0) - 152.24669603524228) > .001)
      throw new InvalidOperationException(
          "The bus reaches cruise speed after three seconds.");
    timed.SetPhase(238.5);
    if (Math.Abs(Route.Station(1) - timed.X - halfSpeedDistance) > .001 ||
        timed.SpeedFraction != .5)
      throw new InvalidOperationException(
          "Deceleration mirrors the starting ramp.");
    timed.SetPhase(240);
    if (!timed.Boarding || timed.X != Route.Station(1) ||
        timed.SpeedFraction != 0 || timed.Remaining != 10)
      throw new InvalidOperationException(
          "The next stop is reached at the original scheduled time.");
    // One loop is 48 × 60 × 1000 = 2,880,000 ms. epochMs rounds a fixed timestamp down to a
    // multiple of the loop, so the offsets below are phases from loop start.
    const long loop = 48L * 60 * 1000;
    long epochMs = 1760000000000L / loop * loop;
    Bus clock = new Bus(0), network = new Bus(0);
    // These phases fall just before and after the end of a dwell, ramp points and the arrival at
    // 240000. The last two sit on either side of the loop length, at the world seam.
    int[] savedPacketPhases = { 9980, 10040, 11000, 12980, 13040, 236980, 237040,
        239980, 240040, 2764975, 2765040, 2876980, 2877040, 2879980, 2880040 };
    for (int i = 0; i < savedPacketPhases.Length; i++) {
      long phaseMs = epochMs + savedPacketPhases[i];
      // Each packet describes the bus 520 ms before it is applied. transitionAtMs is the client
      // time of the next change: the end of boarding or the next stop.
      long clientMs = phaseMs - 520;
      clock.SetPhase(clientMs / 1000.0);
      WorldBus packet = new WorldBus { busId = 0, x = clock.X,
          phase = clock.Boarding ? "stopped" : "moving",
          stationIndex = clock.Stop,
          transitionAtMs = clientMs + (long)Math.Round((clock.Boarding ?
          clock.Remaining : clock.UntilNextStop) * 1000) };
      network.SetOnline(packet, phaseMs, 0);
      clock.SetPhase(phaseMs / 1000.0);
      // X is compared through Route.Offset, so the same point reported on both sides of the seam
      // counts as equal.
      if (Math.Abs(Route.Offset(network.X, clock.X)) > .001 ||
          network.Boarding != clock.Boarding ||
          Math.Abs(network.SpeedFraction - clock.SpeedFraction) > 1e-6 ||
          Math.Abs(network.DistanceTravelled - clock.DistanceTravelled) > .001)
        throw new InvalidOperationException(
            "Bus motion must stay continuous through packet gaps, stops and the world seam.");
    }
    WorldClock correction = new WorldClock();
    // After starting, a sync reports an earlier world time. At(1100) must not drop, and At(1125)
    // must still be at least 22 above the earlier value.
    correction.Start(1000, epochMs);
    double before = correction.At(1100);
    correction.Sync(1020, 1100, epochMs - 180);
    if (correction.At(1100) != before || correction.At(1125) < before + 22)
      throw new InvalidOperationException(
          "A clock correction must not snap a bus backward.");
  }
  private static void VerifyState(string preview) {
    // The state file and the ".folder" directory used for the folder-rename test are derived from
    // the preview path plus a random GUID. The finally block deletes them.
    string file = Path.GetFullPath(preview) + "." + Guid.NewGuid().ToString("N") + ".state";
    string legacy = Path.Combine(file + ".folder", "JalriNia");
    string current = Path.Combine(file + ".folder", "Take A Walk");
    try {
      DeskState state = new DeskState(54, -72, 1.75, 746.125,
        -1, true, AnimalKind.Fox, null);
      StateStore store = new StateStore(file);
      if (!store.Save(state) || new StateStore(file).Load().ToString() != state.ToString())
        throw new InvalidOperationException("state round trip");
      DeskState replacement = new DeskState(140, 52, 2.25,
        1042.5, 1, false, AnimalKind.Hedgehog,
        new SoundVolumes(75, 25));
      if (!store.Save(replacement) ||
          new StateStore(file).Load().ToString() != replacement.ToString())
        throw new InvalidOperationException("state replacement");
      // The leading field is a format number. A format 1 save must load with PlayerX equal to
      // Route.Station(4).
      File.WriteAllText(file, "1\t60\t80\t2\t765\t1\t0");
      if (new StateStore(file).Load().PlayerX != Route.Station(4))
        throw new InvalidOperationException(
            "legacy position remains in its original station");
      // A format 3 save keeps its X position of 1042.5 and loads as the fox.
      File.WriteAllText(file, "3\t140\t52\t2.25\t1042.5\t1\t0");
      DeskState previous = new StateStore(file).Load();
      if (previous == null || previous.Animal != AnimalKind.Fox ||
          previous.PlayerX != 1042.5)
        throw new InvalidOperationException(
            "previous saves keep their position and default to the fox");
      // A format 5 save with no volume field loads with footsteps at 100.
      File.WriteAllText(file, "5\t140\t52\t2.25");
      if (new StateStore(file).Load().Volumes.Footsteps != 100)
        throw new InvalidOperationException(
            "old saves without an audio setting default to full volume");
      // Levels 0, 25, 50, 75 and 100 are saved with opposite footstep levels, and each must reload
      // on the matching channel.
      foreach (int level in new int[] { 0, 25, 50, 75, 100 }) {
        SoundVolumes changed = new SoundVolumes(level, 100 - level);
        if (!store.SaveWindow(140, 52, 6, changed))
          throw new InvalidOperationException(
              "split audio settings can be saved");
        SoundVolumes loaded = new StateStore(file).Load().Volumes;
        if (loaded.Environment != level || loaded.Footsteps != 100 - level)
          throw new InvalidOperationException(
              "both volume levels survive reopening, including at Mac zoom");
      }
      // A single level in a format 7 line is copied to both channels. In both formats tested, 33
      // makes Parse return null.
      SoundVolumes migrated = DeskState.Parse(
          "7\t140\t52\t2.25\t50").Volumes;
      if (migrated.Environment != 50 || migrated.Footsteps != 50)
        throw new InvalidOperationException(
            "the former shared level is preserved on both channels");
      if (DeskState.Parse("7\t140\t52\t2.25\t33") != null ||
          DeskState.Parse("10\t140\t52\t2.25\t50\t33") != null)
        throw new InvalidOperationException(
            "an unsupported audio level was accepted");
      // A separate store holds the nearby-only chat flag. It reads false before anything is saved
      // and keeps each value saved after that.
      StateStore chatMode = new StateStore(file + ".chat-mode");
      if (chatMode.LoadNearbyOnly() ||
          !chatMode.SaveNearbyOnly(true) ||
          !new StateStore(file + ".chat-mode").LoadNearbyOnly() ||
          !chatMode.SaveNearbyOnly(false) ||
          new StateStore(file + ".chat-mode").LoadNearbyOnly())
        throw new InvalidOperationException("nearby chat starts off and retains the selected mode");
      // NaN in the third number field makes Load return null.
      File.WriteAllText(file, "1\t0\t0\tNaN\t746\t1\t0");
      if (new StateStore(file).Load() != null)
        throw new InvalidOperationException("invalid state accepted");

      Directory.CreateDirectory(legacy);
      File.WriteAllText(Path.Combine(legacy, "window.txt"),
        "5\t140\t52\t2.25\t1");
      // Migration must return the renamed folder, remove the old one, and keep window.txt
      // readable. The check also requires Volumes.Any to be false for the loaded settings.
      string migratedDirectory = StateStore.MigrateUserDirectory(
          Path.GetDirectoryName(legacy));
      if (migratedDirectory != current ||
          Directory.Exists(legacy) ||
          new StateStore(Path.Combine(migratedDirectory,
            "window.txt")).Load().Volumes.Any)
        throw new InvalidOperationException(
            "The renamed user folder must retain the existing settings");
    } finally {
      // Deletes the state files and their ".tmp" siblings. File.Delete does not throw for a
      // missing file, so cleanup still runs when a check failed early.
      File.Delete(file); File.Delete(file + ".tmp");
      File.Delete(file + ".chat-mode");
      File.Delete(file + ".chat-mode.tmp");
      foreach (string directory in new string[] { legacy, current })
        if (Directory.Exists(directory)) {
          File.Delete(Path.Combine(directory, "window.txt"));
          // Directory.Delete here is not recursive, so window.txt must be removed first.
          Directory.Delete(directory);
        }
      if (Directory.Exists(file + ".folder")) Directory.Delete(file + ".folder");
    }
  }
}
}
