/*
 * Tests UpdateInstaller, from the setup assembly reached through the setup alias, and the version
 * row in the game's settings menu. Global names refer to the game assembly. Each UpdateTests
 * instance installs into its own temporary root, from the normal endpoint or from the bad-hash and
 * bad-signature variants. The menu test points the game's private Endpoint through reflection,
 * opens the settings menu and polls the row.
 */
extern alias setup;
using System;
using System.IO;
using setup::JalriNia.Setup;
using Xunit;
using Updates = setup::JalriNia.WindowsUpdates;

/// <summary>
/// UpdateInstaller against the stand-in update server at JALRINIA_UPDATES_URL (started by test.sh).
/// </summary>
public class UpdateTests : IDisposable
{
    /// <summary>
    /// xUnit creates one instance for each test, so each test gets its own root, and Dispose
    /// deletes it.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "jalrinia-" + Guid.NewGuid().ToString("N"));

    public UpdateTests() { Directory.CreateDirectory(root); }

    public void Dispose() { Directory.Delete(root, true); }

    private string Prepare(Uri updates)
    {
        // The progress callback is ignored, and Prepare is awaited synchronously; it returns the
        // path of the installed game.
        using (UpdateInstaller installer = new UpdateInstaller(root, updates, delegate { })) return installer.Prepare().GetAwaiter().GetResult();
    }

    [Fact]
    public void PrepareInstallsTheLatestGameOnce()
    {
        string game = Prepare(Updates.Endpoint);
        string served = typeof(global::JalriNia.Program).Assembly.Location;
        // The game lands at root/versions/<version>/JalriNia.exe, and current.json records it.
        Assert.Equal(Path.Combine(root, "versions", typeof(global::JalriNia.Program).Assembly.GetName().Version.ToString(), "JalriNia.exe"), game);
        Assert.Equal(File.ReadAllBytes(served), File.ReadAllBytes(game));
        Assert.True(File.Exists(Path.Combine(root, "current.json")));
        using (UpdateInstaller installer = new UpdateInstaller(root, Updates.Endpoint, delegate { })) Assert.Equal(game, installer.InstalledGame());

        // The same release again downloads nothing, so the marker stays.
        File.WriteAllText(game, "installed");
        Assert.Equal(game, Prepare(Updates.Endpoint));
        Assert.Equal("installed", File.ReadAllText(game));
    }

    [Theory]
    [InlineData("../bad-hash/")]
    [InlineData("../bad-signature/")]
    public void RefusedReleaseKeepsTheInstalledGame(string broken)
    {
        Uri updates = new Uri(Updates.Endpoint, broken);
        // A bad download comes back as an IOException whose inner exception is
        // InvalidDataException.
        Assert.IsType<InvalidDataException>(Assert.Throws<IOException>(() => Prepare(updates)).InnerException);
        string game = Prepare(Updates.Endpoint);
        string receipt = File.ReadAllText(Path.Combine(root, "current.json"));
        // With a good game installed, a refused release returns that game and leaves current.json
        // unchanged.
        Assert.Equal(game, Prepare(updates));
        Assert.Equal(receipt, File.ReadAllText(Path.Combine(root, "current.json")));
        // Exactly one file under versions means no part of the refused release was kept.
        Assert.Single(Directory.GetFiles(Path.Combine(root, "versions"), "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void ReplaceMovesOrSwapsTheFile()
    {
        string temp = Path.Combine(root, "temp"), target = Path.Combine(root, "target");
        File.WriteAllText(temp, "first");
        // The first call has no target yet, so the file is moved; the second replaces the existing
        // target, and both leave temp gone.
        UpdateInstaller.Replace(temp, target);
        Assert.Equal("first", File.ReadAllText(target));
        File.WriteAllText(temp, "second");
        UpdateInstaller.Replace(temp, target);
        Assert.Equal("second", File.ReadAllText(target));
        Assert.False(File.Exists(temp));
    }
}

/// <summary>
/// The settings menu's version row, as PetWindow checks the update address when the menu opens.
/// </summary>
[Collection("Process environment")]
public class GameUpdateCheckTests
{
    [Theory]
    [InlineData("../bad-hash/", "更新至 ")]
    [InlineData("../bad-signature/", "当前版本：")]
    public void VersionRowOffersOnlyANewerSignedRelease(string offer, string expected)
    {
        Version current = global::JalriNia.Program.CurrentVersion;
        var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
        // The bad-hash variant signs its manifest properly; only its file is wrong, which the menu never reads.
        var endpoint = typeof(global::JalriNia.WindowsUpdates).GetField("Endpoint", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        Uri served = global::JalriNia.WindowsUpdates.Endpoint;
        endpoint.SetValue(null, new Uri(served, offer));
        try
        {
            // Show runs before OpenSettings, and the row first reads 正在检查更新… while the check runs.
            using var window = new global::JalriNia.PetWindow();
            window.Show();
            typeof(global::JalriNia.PetWindow).GetMethod("OpenSettings", flags).Invoke(window, null);
            var row = (System.Windows.Forms.ToolStripItem)typeof(global::JalriNia.PetWindow).GetField("versionRow", flags).GetValue(window);
            // Pumps Windows messages for up to 400 × 20 ms (8 s) so that the check's result
            // reaches the row.
            for (int i = 0; i < 400 && row.Text == "正在检查更新…"; i++) { System.Windows.Forms.Application.DoEvents(); System.Threading.Thread.Sleep(20); }
            Version next = new Version(current.Major, current.Minor, current.Build, current.Revision + 1);
            Assert.Equal(expected + (expected == "更新至 " ? next : current), row.Text);
        }
        finally { endpoint.SetValue(null, served); }
    }
}
