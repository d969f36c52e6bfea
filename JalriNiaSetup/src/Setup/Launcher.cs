/*
 * Chooses what this setup executable does for one run: a protected file operation, finishing or
 * starting an uninstall, or installing or updating and then launching the game. Protected
 * operations run first, outside the lock, and report success through the exit code. Every other
 * run holds a session-wide setup mutex until it returns. Install and update runs end in
 * LaunchWindow, which prepares the game through UpdateInstaller and registers the install or
 * updates its version. When a write is refused, it calls WindowsInstall.RunElevated with the same
 * argument strings that Main routes to RunProtectedOperation.
 */
using System;
using System.Drawing;
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace JalriNia.Setup
{
    internal static class Launcher
    {
        /// <summary>
        /// The "Local\\" prefix scopes the name to the current Windows session, so only a game
        /// instance in this session counts as running.
        /// </summary>
        private const string GameMutex = "Local\\JalriNia-DesktopPet";
        /// <summary>
        /// Both the elevated protected operations and LaunchWindow read updates from this one
        /// endpoint.
        /// </summary>
        private static readonly Uri Updates = WindowsUpdates.Endpoint;

        [STAThread]
        private static void Main(string[] args)
        {
            // Set before any update request so that HTTP calls based on ServicePointManager use
            // TLS 1.2.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            // Checked before the setup mutex is taken: a running setup instance holds that mutex,
            // and WaitOne(0) would make this run exit without doing its work.
            if (args.Length == 2 && (args[0] == "--copy-protected" || args[0] == "--update-protected" || args[0] == "--remove-protected"))
            {
                Environment.ExitCode = RunProtectedOperation(args[0], args[1]);
                return;
            }

            // Requires exactly three arguments, because args[1] and args[2] are passed to
            // FinishUninstall.
            bool finishUninstall = args.Length == 3 && args[0] == "--finish-uninstall";
            using (Mutex setupMutex = new Mutex(false, "Local\\JalriNia-Setup"))
            {
                try
                {
                    // Finishing an uninstall waits up to 15 seconds for another holder to release
                    // the lock. Any other run exits at once if the lock is taken. Returning here
                    // skips the finally block, so ReleaseMutex only runs when this process owns
                    // the mutex.
                    if (!setupMutex.WaitOne(finishUninstall ? 15000 : 0)) return;
                }
                catch (AbandonedMutexException)
                {
                    // That setup instance was stopped before it could release the lock. Continue normally.
                }

                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);

                    WindowsInstall install = new WindowsInstall();
                    if (finishUninstall)
                    {
                        if (GameIsRunning())
                        {
                            MessageBox.Show("请先退出正在运行的 Take A Walk，再卸载。", "Take A Walk");
                        }
                        else
                        {
                            // Either branch ends the run, so a finishing uninstall never falls
                            // through to install or launch.
                            install.FinishUninstall(args[1], args[2]);
                        }
                        return;
                    }

                    string executable = Application.ExecutablePath;
                    // Null means this executable is not an installed launcher, and the run is then
                    // treated as a fresh install.
                    string installedRoot = install.LauncherLocation(executable);
                    // && binds tighter than ||, so the test is: the executable is the uninstaller,
                    // or the only argument is "--uninstall".
                    if (WindowsInstall.IsUninstaller(executable) || args.Length == 1 && args[0] == "--uninstall")
                    {
                        installedRoot = installedRoot ?? install.UninstallerLocation(executable);
                        // If neither location lookup finds an install root, the run ends without
                        // doing anything.
                        if (installedRoot != null) install.BeginUninstall(installedRoot, GameIsRunning());
                        return;
                    }

                    bool installing = installedRoot == null;
                    bool desktopShortcut = false, programsShortcut = false;

                    // While the game is running, an install shows a warning, but an update run
                    // exits silently without launching anything.
                    if (GameIsRunning())
                    {
                        if (installing)
                        {
                            MessageBox.Show("请先退出正在运行的 Take A Walk，再安装。", "Take A Walk");
                        }
                        return;
                    }

                    // The shortcut flags come only from this dialog. Updates leave them false and
                    // never use them, because Register is called only when installing.
                    if (installing)
                    {
                        using (InstallLocationWindow location = new InstallLocationWindow(install.DefaultLocation))
                        {
                            if (location.ShowDialog() != DialogResult.OK) return;
                            installedRoot = location.LocationPath;
                            desktopShortcut = location.AddDesktop;
                            programsShortcut = location.AddPrograms;
                        }
                    }

                    // Application.Run blocks until the window closes, so the setup mutex stays
                    // held for the whole prepare-and-launch sequence.
                    using (LaunchWindow window = new LaunchWindow(installedRoot, Updates, install, installing, desktopShortcut, programsShortcut)) Application.Run(window);
                }
                finally
                {
                    setupMutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Only tests whether the game's named mutex exists. The handle is disposed at once and
        /// never acquired.
        /// </summary>
        private static bool GameIsRunning()
        {
            Mutex mutex;
            if (!Mutex.TryOpenExisting(GameMutex, out mutex)) return false;
            mutex.Dispose();
            return true;
        }

        /// <summary>
        /// Returns 0 on success and 1 when the root fails validation, when an update root does not
        /// match this launcher's own install, or when an expected file or argument error occurs.
        /// Other exceptions propagate.
        /// </summary>
        private static int RunProtectedOperation(string operation, string root)
        {
            try
            {
                WindowsInstall.ValidateLocation(root);
                WindowsInstall install = new WindowsInstall();
                if (operation == "--update-protected" && !string.Equals(install.LauncherLocation(Application.ExecutablePath), root, StringComparison.OrdinalIgnoreCase))
                {
                    return 1;
                }
                if (operation == "--remove-protected")
                {
                    WindowsInstall.RemoveFiles(root);
                    return 0;
                }

                if (operation == "--copy-protected") install.CopyExecutables(root, Application.ExecutablePath);
                // With no window open, the status callback does nothing. GetAwaiter().GetResult()
                // rethrows the original exception rather than an AggregateException, so the catch
                // filter below sees the real type.
                using (UpdateInstaller installer = new UpdateInstaller(root, Updates, delegate { })) installer.Prepare().GetAwaiter().GetResult();
                return 0;
            }
            catch (Exception error)
            {
                if (!IsExpectedFileFailure(error) && !(error is ArgumentException)) throw;
                return 1;
            }
        }

        /// <summary>
        /// Groups the I/O, permission, data, cryptography, Win32, COM and security errors that the
        /// callers report to the user instead of letting them propagate.
        /// </summary>
        private static bool IsExpectedFileFailure(Exception error)
        {
            return error is IOException || error is InvalidDataException || error is UnauthorizedAccessException ||
                error is CryptographicException || error is System.ComponentModel.Win32Exception ||
                error is COMException || error is System.Security.SecurityException;
        }

        private sealed class LaunchWindow : Form
        {
            private readonly string root;
            private readonly Uri updates;
            private readonly WindowsInstall install;
            private readonly bool installing;
            private readonly bool addDesktop;
            private readonly bool addPrograms;
            private readonly Label status;
            private readonly ProgressBar progress;

            internal LaunchWindow(string root, Uri updates, WindowsInstall install, bool installing, bool addDesktop, bool addPrograms)
            {
                this.root = root;
                this.updates = updates;
                this.install = install;
                this.installing = installing;
                this.addDesktop = addDesktop;
                this.addPrograms = addPrograms;
                Text = "Take A Walk";
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                StartPosition = FormStartPosition.CenterScreen;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = MinimizeBox = false;
                ClientSize = new Size(362, 124);
                BackColor = Color.FromArgb(25, 40, 38);

                Label title = new Label { Text = "Take A Walk", ForeColor = Color.FromArgb(246, 222, 164), Bounds = new Rectangle(22, 16, 310, 29) };
                title.Font = new Font("Microsoft YaHei UI", 16f, FontStyle.Bold);
                status = new Label { ForeColor = Color.FromArgb(211, 227, 212), Bounds = new Rectangle(23, 55, 316, 30), Text = "正在准备启动…" };
                progress = new ProgressBar { Style = ProgressBarStyle.Marquee, Bounds = new Rectangle(23, 91, 316, 8), MarqueeAnimationSpeed = 24 };
                Controls.AddRange(new Control[] { title, status, progress });
            }

            /// <summary>
            /// All work starts here, after the window is visible, so the marquee shows while files
            /// are prepared.
            /// </summary>
            protected override async void OnShown(EventArgs e)
            {
                base.OnShown(e);
                try
                {
                    string game = await PrepareGame();
                    // The version is the name of the folder holding the prepared executable: a
                    // path ending in \2.0\game.exe gives "2.0".
                    string version = Path.GetFileName(Path.GetDirectoryName(game));
                    if (installing)
                    {
                        install.Register(root, version, addDesktop, addPrograms);
                    }
                    else
                    {
                        install.UpdateRegisteredVersion(root, version);
                    }
                    ProcessStartInfo start = new ProcessStartInfo(game);
                    start.UseShellExecute = false;
                    start.WorkingDirectory = Path.GetDirectoryName(game);
                    Process.Start(start);
                    // Closing the window ends Application.Run, which lets Main release the setup
                    // mutex.
                    Close();
                }
                catch (Exception error)
                {
                    if (!IsExpectedFileFailure(error)) throw;
                    // After an expected failure the window stays open, showing the message instead
                    // of the progress bar.
                    progress.Visible = false;
                    status.Text = error is UnauthorizedAccessException ? "此目录需要管理员授权。请重试或选择其他位置。" : "Take A Walk 无法安装或启动。请关闭窗口后重试。";
                }
            }

            private async Task<string> PrepareGame()
            {
                Action<string> setStatus = Status;
                using (UpdateInstaller installer = new UpdateInstaller(root, updates, setStatus))
                {
                    // Only UnauthorizedAccessException falls through to the elevated retry. Any
                    // other error propagates to OnShown.
                    try
                    {
                        if (installing) install.CopyExecutables(root, Application.ExecutablePath);
                        return await installer.Prepare();
                    }
                    catch (UnauthorizedAccessException)
                    {
                        status.Text = "正在等待 Windows 授权…";
                    }

                    // The elevated run handles both the copy and the prepare step. Afterwards this
                    // process only reads the result through InstalledGame.
                    bool elevatedCopy = await WindowsInstall.RunElevated(installing ? "--copy-protected" : "--update-protected", root);
                    string preparedGame = installer.InstalledGame();
                    // A fresh install also needs the elevated run to report success. An update
                    // launches whatever InstalledGame returns. The thrown
                    // UnauthorizedAccessException makes OnShown show the
                    // administrator-authorization message.
                    if (preparedGame == null || installing && !elevatedCopy) throw new UnauthorizedAccessException();
                    return preparedGame;
                }
            }

            /// <summary>
            /// Passed to UpdateInstaller as its progress callback, so progress text is written
            /// straight to the status label.
            /// </summary>
            private void Status(string text) { status.Text = text; }
        }
    }
}
