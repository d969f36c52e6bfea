using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using JalriNia;
using Xunit;

// Tests that change process-wide state (environment variables, the update address) run alone.
[CollectionDefinition("Process environment", DisableParallelization = true)]
public class ProcessEnvironment { }

/// <summary>
/// The one LOCALAPPDATA of the test process, set once and never switched, so tests that save terrain
/// or remember sessions in parallel all see the same folder, away from the real profile.
/// </summary>
static class TestProfile {
    internal static readonly string Folder = Path.Combine(Path.GetTempPath(), "jalrinia-tests-" + Guid.NewGuid().ToString("N"));
    static TestProfile() { Environment.SetEnvironmentVariable("LOCALAPPDATA", Folder); }
}

[Collection("Process environment")]
public class EditorAndSoundTests {
    [Fact]
    public void EditorSaveKeepsValidTerrainAndRefusesInvalid() {
        string terrain = Path.Combine(TestProfile.Folder, "Take A Walk", "terrain.json");
        try {
            // As the editor does: start from the user's file or the defaults, edit, save.
            TerrainConfig document = TerrainConfig.LoadUser() ?? WorldTerrain.Defaults();
            document.elements.Add(SceneElement.Make("+tree", ElementKind.Tree, 1200, 60, 0, 7, 1.5));
            document.SaveUser();
            document.elements[0].x = 1500;
            document.SaveUser();
            SceneElement saved = TerrainConfig.LoadUser().elements.Find(item => item.id == "+tree");
            Assert.Equal(1500, saved.x);
            Assert.Equal(1.5, saved.scale);

            document.elements[0].y = 500;
            Assert.Throws<FormatException>(() => document.SaveUser());
            Assert.Equal(1500, TerrainConfig.LoadUser().elements[0].x);

            File.WriteAllText(terrain, "{\"version\":2,\"locations\":[]}");
            Assert.Null(TerrainConfig.LoadUser());
            File.WriteAllText(terrain, "{\"version\":2,\"elements\":[{\"seed\":3000000000}]}");
            Assert.Null(TerrainConfig.LoadUser());

            // A version 1 file: a water range that replaced the stock sound at old x 30000 moves
            // with it to 99120, like its own x.
            TerrainConfig previous = WorldTerrain.Defaults();
            previous.version = 1;
            previous.locations = previous.locations.Take(24).ToArray();
            SceneElement range = SceneElement.Make("range", ElementKind.WaterSound, 30100, 82, 6, 3, 1, 400, 1);
            range.replaces = new[] { "water-30000" };
            previous.elements = new List<SceneElement> { range };
            File.WriteAllText(terrain, new JavaScriptSerializer().Serialize(previous));
            Assert.Equal(new[] { "water-99120" }, TerrainConfig.LoadUser().elements.Find(item => item.id == "+legacy-0").replaces);
        } finally {
            File.Delete(terrain);
        }
    }

    [Fact]
    public void PetSoundIsHeardAtFullVolumeAndSilentAfterMute() {
        string capture = Path.GetTempFileName();
        Environment.SetEnvironmentVariable("JALRINIA_WAVE_CAPTURE", capture);
        try {
            using (var sound = new Soundscape(null)) {
                // As PetWindow does: the field at the pet's place, steps as it walks.
                sound.Field = WorldTerrain.Listen(WorldTerrain.PlaceCenter(0), new Route(), 360);
                sound.Volumes = SoundVolumes.Full;
                sound.PlayMotion(MotionEvent.Step);
                Assert.True(sound.WaitForPlayback());
                Thread.Sleep(500);
                Assert.True(Peak(capture, 0) > 300);
                sound.ToggleMute();
                // The buffers already queued and the ramp to zero play out first.
                Thread.Sleep(300);
                long muted = new FileInfo(capture).Length;
                Thread.Sleep(400);
                Assert.True(new FileInfo(capture).Length > muted + 22050);
                Assert.Equal(0, Peak(capture, muted));
            }
        } finally {
            Environment.SetEnvironmentVariable("JALRINIA_WAVE_CAPTURE", null);
            File.Delete(capture);
        }
    }

    /// <summary>The largest 16-bit sample in the captured PCM from byte offset start on.</summary>
    static int Peak(string capture, long start) {
        byte[] pcm;
        using (var stream = new FileStream(capture, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
            stream.Position = start;
            pcm = new byte[stream.Length - start];
            stream.Read(pcm, 0, pcm.Length);
        }
        int peak = 0;
        for (int i = 0; i + 1 < pcm.Length; i += 2) peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(pcm, i)));
        return peak;
    }
}
