/*
 * Decides which installed game to start, keeping a newer signed release when the update server
 * offers one. Prepare reads the receipt in current.json through Installed, asks WindowsUpdates for
 * the latest manifest and calls Download when that release is newer or nothing usable is
 * installed. Download streams the file to a temp name, checks its size and SHA-256, then swaps in
 * the game and only afterwards the receipt. GamePath is the one folder scheme these steps share.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace JalriNia.Setup
{
    /// <summary>
    /// Keeps the newest signed game release under root\versions\&lt;version&gt;\JalriNia.exe, with its
    /// signed receipt in root\current.json.
    /// </summary>
    internal sealed class UpdateInstaller : IDisposable
    {
        private readonly string root;
        private readonly Action<string> status;
        private readonly WindowsUpdates updates;

        internal UpdateInstaller(string root, Uri updates, Action<string> status)
        {
            this.root = root;
            this.status = status;
            this.updates = new WindowsUpdates(updates);
        }

        /// <summary>
        /// Returns the game to start. A failed check or download falls back to the installed game;
        /// with none installed it ends in an IOException. UnauthorizedAccessException passes through.
        /// </summary>
        internal async Task<string> Prepare()
        {
            WindowsRelease installed = Installed();
            try
            {
                status("正在检查更新…");
                WindowsRelease latest = await updates.Latest(CancellationToken.None);
                if (installed == null || latest.Version > installed.Version)
                {
                    status("正在下载 Take A Walk " + latest.Version + "…");
                    await Download(latest);
                    return GamePath(latest.Version);
                }
            }
            catch (Exception error)
            {
                // Errors that CheckFailed accepts are absorbed here, leaving the installed game to
                // be returned below.
                if (!WindowsUpdates.CheckFailed(error)) throw;
                if (installed == null) throw new IOException("Take A Walk could not be downloaded.", error);
            }
            // Here installed is never null, because the no-install case either returned above or
            // threw.
            return GamePath(installed.Version);
        }

        internal string InstalledGame()
        {
            WindowsRelease installed = Installed();
            // Null means the receipt is missing, fails to verify, or names a game file that is
            // gone.
            return installed == null ? null : GamePath(installed.Version);
        }

        /// <summary>
        /// File.Replace needs an existing target, so the first copy moves instead.
        /// </summary>
        internal static void Replace(string temp, string target)
        {
            if (File.Exists(target)) File.Replace(temp, target, null); else File.Move(temp, target);
        }

        /// <summary>
        /// The release in current.json when its signature holds and its game file exists, else null.
        /// </summary>
        private WindowsRelease Installed()
        {
            string current = Path.Combine(root, "current.json");
            if (!File.Exists(current)) return null;
            try
            {
                WindowsRelease release = updates.ReadRelease(File.ReadAllText(current));
                // A valid receipt whose game file was deleted counts as not installed, so Prepare
                // downloads again.
                return File.Exists(GamePath(release.Version)) ? release : null;
            }
            catch (InvalidDataException)
            {
                // A corrupt or unsigned receipt reads as no installation rather than as an error.
                return null;
            }
        }

        /// <summary>
        /// The game goes in before the receipt, so current.json never names a missing or unchecked file.
        /// </summary>
        private async Task Download(WindowsRelease release)
        {
            string game = GamePath(release.Version);
            Directory.CreateDirectory(Path.GetDirectoryName(game));
            // The random suffix lets the game's temp file be opened with FileMode.CreateNew below,
            // which never overwrites an existing file.
            string temp = game + "." + Guid.NewGuid().ToString("N") + ".tmp";
            string receipt = Path.Combine(root, Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (HttpResponseMessage response = await updates.Fetch("versions/" + release.Version + "/JalriNia.exe", CancellationToken.None))
                using (Stream input = await response.Content.ReadAsStreamAsync())
                using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // CopyBounded throws once more than release.Size bytes arrive, so an oversized
                    // body never fully lands on disk.
                    await WindowsUpdates.CopyBounded(input, output, release.Size, CancellationToken.None);
                }
                // The length check catches short bodies, which CopyBounded lets through.
                if (new FileInfo(temp).Length != release.Size || Hash(temp) != release.Hash)
                {
                    throw new InvalidDataException("The downloaded game does not match its release.");
                }
                Replace(temp, game);
                // The original signed manifest text is stored, so Installed can verify it again on
                // later runs.
                File.WriteAllText(receipt, release.Receipt);
                Replace(receipt, Path.Combine(root, "current.json"));
            }
            finally
            {
                // After a successful Replace the temp files are gone, and on failure they are
                // removed while the exception still propagates.
                if (File.Exists(temp)) File.Delete(temp);
                if (File.Exists(receipt)) File.Delete(receipt);
            }
        }

        private string GamePath(Version version)
        {
            // The folder name matches the version text, because ReadRelease requires
            // version.ToString() to equal the manifest's version.
            return Path.Combine(root, "versions", version.ToString(), "JalriNia.exe");
        }

        private static string Hash(string file)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream input = File.OpenRead(file))
            {
                // The 32 hash bytes become 64 lowercase hex characters, the same form ReadRelease
                // requires of sha256.
                return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
            }
        }

        public void Dispose()
        {
            updates.Dispose();
        }
    }
}
