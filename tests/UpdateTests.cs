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
    private readonly string root = Path.Combine(Path.GetTempPath(), "jalrinia-" + Guid.NewGuid().ToString("N"));

    public UpdateTests() { Directory.CreateDirectory(root); }

    public void Dispose() { Directory.Delete(root, true); }

    private string Prepare(Uri updates)
    {
        using (UpdateInstaller installer = new UpdateInstaller(root, updates, delegate { })) return installer.Prepare().GetAwaiter().GetResult();
    }

    [Fact]
    public void PrepareInstallsTheLatestGameOnce()
    {
        string game = Prepare(Updates.Endpoint);
        string served = typeof(global::JalriNia.Program).Assembly.Location;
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
        Assert.IsType<InvalidDataException>(Assert.Throws<IOException>(() => Prepare(updates)).InnerException);
        string game = Prepare(Updates.Endpoint);
        string receipt = File.ReadAllText(Path.Combine(root, "current.json"));
        Assert.Equal(game, Prepare(updates));
        Assert.Equal(receipt, File.ReadAllText(Path.Combine(root, "current.json")));
        Assert.Single(Directory.GetFiles(Path.Combine(root, "versions"), "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void ReplaceMovesOrSwapsTheFile()
    {
        string temp = Path.Combine(root, "temp"), target = Path.Combine(root, "target");
        File.WriteAllText(temp, "first");
        UpdateInstaller.Replace(temp, target);
        Assert.Equal("first", File.ReadAllText(target));
        File.WriteAllText(temp, "second");
        UpdateInstaller.Replace(temp, target);
        Assert.Equal("second", File.ReadAllText(target));
        Assert.False(File.Exists(temp));
    }
}
