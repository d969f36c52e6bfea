/*
 * Installs, registers and removes a per-user Windows installation. It picks and checks a target
 * folder, copies the running executable in as both launcher and uninstaller, and writes an
 * uninstall entry under the current user's registry hive. It also creates and removes desktop and
 * Programs shortcuts through the WScript.Shell COM object. The registry value InstallLocation is
 * the shared state: IsRegistered compares paths against it, and registration, version updates and
 * uninstall all depend on it. Uninstall runs in two processes: BeginUninstall starts a temp copy
 * with --finish-uninstall, the root and its own process id, and FinishUninstall waits for that id,
 * deletes files, then removes shortcuts and the key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace JalriNia.Setup {
  /// <summary>
  /// Keeps the registry key path and the per-user Programs and desktop folders, which the second
  /// constructor lets callers supply.
  /// </summary>
  sealed class WindowsInstall {
    /// <summary>
    /// Current and legacy file names; the legacy ones are still checked when validating, locating
    /// and removing an installation.
    /// </summary>
    private const string LauncherName = "Take A Walk Launcher.exe";
    private const string LegacyLauncherName = "JalriNiaLauncher.exe";
    private const string UninstallerName = "Uninstall Take A Walk.exe";
    private const string LegacyUninstallerName = "JalriNiaUninstall.exe";
    /// <summary>
    /// Used as a subkey of Registry.CurrentUser, so registration is per user.
    /// </summary>
    private const string RegistryPath =
      @"Software\Microsoft\Windows\CurrentVersion\Uninstall\JalriNia";
    private readonly string registration;
    private readonly string programs;
    private readonly string desktop;

    /// <summary>
    /// Called only by RefreshShortcutFolders, so that Explorer reloads folders after shortcuts
    /// change.
    /// </summary>
    [DllImport("shell32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern void SHChangeNotify(
      uint eventId,
      uint flags,
      string path,
      IntPtr unused);

    internal WindowsInstall()
      : this(RegistryPath,
             Environment.GetFolderPath(
               Environment.SpecialFolder.Programs),
             Environment.GetFolderPath(
               Environment.SpecialFolder.DesktopDirectory)) {
    }

    internal WindowsInstall(string registration,
                            string programs,
                            string desktop) {
      this.registration = registration;
      this.programs = programs;
      this.desktop = desktop;
    }

    /// <summary>
    /// Prefers the registered root while it still holds a launcher under either name, passed
    /// through ProductLocation; otherwise chooses among fixed drives that are ready.
    /// </summary>
    internal string DefaultLocation {
      get {
        var root = RegisteredRoot();
        if (!string.IsNullOrEmpty(root) &&
            (IsLauncher(Path.Combine(root, LauncherName)) ||
             IsLauncher(Path.Combine(root, LegacyLauncherName))))
          return ProductLocation(root);
        var disks = new List<string>();
        foreach (var drive in DriveInfo.GetDrives())
          if (drive.DriveType == DriveType.Fixed && drive.IsReady)
            disks.Add(drive.Name);
        return DefaultOnDisks(disks);
      }
    }

    /// <summary>
    /// Picks the disk name that sorts first, ignoring case, skipping "C:\". Example: {"C:\", "E:\",
    /// "D:\"} gives D:\Program Files\Take A Walk; an empty list or only "C:\" falls back to
    /// C:\Program Files\Take A Walk.
    /// </summary>
    internal static string DefaultOnDisks(
        IEnumerable<string> disks) {
      string target = null;
      foreach (var disk in disks)
        if (!SamePath(disk, @"C:\") &&
            (target == null ||
             string.Compare(disk, target,
                            StringComparison.OrdinalIgnoreCase) < 0))
          target = disk;
      return ProductLocation(
        Path.Combine(target ?? @"C:\", "Program Files"));
    }

    /// <summary>
    /// Ensures the folder ends in "Take A Walk". D:\Games\Take A Walk stays as it is,
    /// D:\Games\JalriNia becomes its sibling D:\Games\Take A Walk, and D:\Games becomes
    /// D:\Games\Take A Walk.
    /// </summary>
    internal static string ProductLocation(string location) {
      // Rejects relative input with ArgumentException before any name checks.
      var path = AbsolutePath(location);
      // Trailing separators are removed so GetFileName returns the last folder name: "D:\Games\"
      // yields "Games", not an empty string.
      var trimmed = path.TrimEnd('\\', '/');
      var name = Path.GetFileName(trimmed);
      if (SamePath(name, "Take A Walk")) return trimmed;
      if (SamePath(name, "JalriNia"))
        return Path.Combine(Path.GetDirectoryName(trimmed),
                            "Take A Walk");
      // Combines with the untrimmed path so a drive root works: "D:\" gives "D:\Take A Walk",
      // while the trimmed "D:" would give the drive-relative "D:Take A Walk".
      return Path.Combine(path, "Take A Walk");
    }

    /// <summary>
    /// Returns the absolute path without trailing separators, or throws IOException if the folder
    /// cannot hold this installation.
    /// </summary>
    internal static string ValidateLocation(string location) {
      var absolute = AbsolutePath(location);
      var path = absolute.TrimEnd('\\', '/');
      // A drive root is refused: "D:\" trims to "D:", which equals its trimmed path root. An
      // existing file at the path is refused too.
      if (SamePath(path, Path.GetPathRoot(absolute).TrimEnd('\\', '/')) ||
          File.Exists(path))
        throw new IOException("请选择一个安装文件夹。");
      RequireRegularDirectory(path);
      var launcher = Path.Combine(path, LauncherName);
      var legacyLauncher = Path.Combine(path, LegacyLauncherName);
      var uninstaller = Path.Combine(path, UninstallerName);
      var legacyUninstaller = Path.Combine(path, LegacyUninstallerName);
      var current = Path.Combine(path, "current.json");
      var versions = Path.Combine(path, "versions");
      // && binds tighter than ||: the folder fails if it has current.json or versions but no
      // launcher under either name, or if any of the four executable names exists but is not
      // accepted by IsLauncher.
      if (!IsLauncher(launcher) && !IsLauncher(legacyLauncher) &&
          (Exists(current) || Exists(versions)) ||
          InvalidExecutable(launcher) || InvalidExecutable(legacyLauncher) ||
          InvalidExecutable(uninstaller) ||
          InvalidExecutable(legacyUninstaller))
        throw new IOException("此处已有同名文件，请选择其他文件夹。");
      // A versions entry that is a file or a directory link is refused, matching the checks
      // RemoveFiles later relies on.
      RequireRegularDirectory(versions);
      return path;
    }

    /// <summary>
    /// Accepts only UNC paths starting with two backslashes or a drive letter followed by a colon
    /// and a slash. Relative and drive-relative forms such as "C:foo" are refused, because
    /// GetFullPath would resolve them against the current directory.
    /// </summary>
    private static string AbsolutePath(string location) {
      var path = location.Trim();
      if (!path.StartsWith(@"\\", StringComparison.Ordinal) &&
          (path.Length < 3 || path[1] != ':' ||
           (path[2] != '\\' && path[2] != '/')))
        throw new ArgumentException("The path must be absolute.");
      return Path.GetFullPath(path);
    }

    /// <summary>
    /// Returns the executable's folder when the file has a launcher name and that folder either
    /// holds current.json or is the registered root; otherwise null.
    /// </summary>
    internal string LauncherLocation(string executable) {
      var name = Path.GetFileName(executable);
      if (!SamePath(name, LauncherName) &&
          !SamePath(name, LegacyLauncherName)) return null;
      var root = Path.GetDirectoryName(executable);
      return !File.Exists(Path.Combine(root, "current.json")) &&
             !IsRegistered(root)
        ? null : root;
    }

    internal static bool IsUninstaller(string executable) {
      var name = Path.GetFileName(executable);
      return SamePath(name, UninstallerName) ||
             SamePath(name, LegacyUninstallerName);
    }

    /// <summary>
    /// Only a registered root counts, so an uninstaller copy run from elsewhere yields null.
    /// </summary>
    internal string UninstallerLocation(string executable) {
      var root = Path.GetDirectoryName(executable);
      return IsUninstaller(executable) && IsRegistered(root) ? root : null;
    }

    /// <summary>
    /// Both names receive the same source bytes; the role is later told apart by file name through
    /// IsUninstaller and LauncherLocation.
    /// </summary>
    internal void CopyExecutables(string root, string source) {
      ValidateLocation(root);
      Directory.CreateDirectory(root);
      CopyExecutable(source, Path.Combine(root, LauncherName));
      CopyExecutable(source, Path.Combine(root, UninstallerName));
    }

    private static void CopyExecutable(string source, string target) {
      // Skips the copy when the existing target is accepted by IsLauncher and its assembly version
      // is at least the running one, so a newer install is never downgraded.
      if (IsLauncher(target) &&
          AssemblyName.GetAssemblyName(target).Version >=
            Assembly.GetExecutingAssembly().GetName().Version)
        return;
      // The temp file sits beside the target with a fresh GUID name, and CreateNew fails rather
      // than overwrite an existing file.
      var temp = Path.Combine(Path.GetDirectoryName(target),
                              Guid.NewGuid().ToString("N") +
                              ".tmp");
      try {
        using (var input = File.OpenRead(source))
        using (var output = new FileStream(temp, FileMode.CreateNew,
            FileAccess.Write, FileShare.None))
          input.CopyTo(output);
        UpdateInstaller.Replace(temp, target);
      } finally {
        // Removes the temp file if the copy or the replace failed and it is still there.
        if (File.Exists(temp)) File.Delete(temp);
      }
    }

    internal void Register(string root, string version,
                           bool addDesktop, bool addPrograms) {
      var launcher = Path.Combine(root, LauncherName);
      var uninstaller = Path.Combine(root, UninstallerName);
      // Read before the key is overwritten, so shortcuts of an earlier, different location can be
      // removed below.
      var previous = RegisteredRoot();
      using (var key = Registry.CurrentUser.CreateSubKey(
          registration)) {
        key.SetValue("DisplayName", "Take A Walk");
        key.SetValue("DisplayVersion", version);
        key.SetValue("Publisher", "Take A Walk");
        key.SetValue("InstallLocation", root);
        // The icon entry is the quoted launcher path with icon index 0.
        key.SetValue("DisplayIcon", Quote(launcher) + ",0");
        key.SetValue("UninstallString", Quote(uninstaller));
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
      }
      if (!string.IsNullOrEmpty(previous) &&
          !SamePath(root, previous)) RemoveShortcuts(previous);
      RemoveLegacyShortcuts(root);
      // When the desktop option is off, the desktop shortcut is removed only if it points at this
      // launcher.
      if (addDesktop)
        CreateShortcut(DesktopShortcutPath, launcher, root,
                       "Take A Walk · 像素桌宠");
      else RemoveShortcut(DesktopShortcutPath, launcher);
      if (addPrograms) {
        CreateShortcut(ProgramsShortcutPath, launcher, root,
                       "Take A Walk · 像素桌宠");
        CreateShortcut(UninstallShortcutPath, uninstaller, root,
                       "卸载 Take A Walk");
      } else RemoveProgramsShortcuts(root);
      RefreshShortcutFolders();
    }

    /// <summary>
    /// Does nothing unless the key exists and its InstallLocation matches root, ignoring case.
    /// </summary>
    internal void UpdateRegisteredVersion(string root, string version) {
      using (var key = Registry.CurrentUser.OpenSubKey(
          registration, true)) {
        if (key != null &&
            SamePath(key.GetValue("InstallLocation") as string, root))
          key.SetValue("DisplayVersion", version);
      }
    }

    internal void BeginUninstall(string root, bool gameRunning) {
      if (gameRunning) {
        MessageBox.Show("请先退出正在运行的 Take A Walk，再卸载。",
                        "Take A Walk");
        return;
      }
      // An unregistered root returns silently; otherwise the user must answer Yes before anything
      // happens.
      if (!IsRegistered(root) ||
          MessageBox.Show(
            "卸载 Take A Walk 并保留登录会话和游戏设置？",
            "Take A Walk", MessageBoxButtons.YesNo) !=
          DialogResult.Yes)
        return;
      try {
        // The helper runs from a temp copy, so the executables under root are not in use when the
        // helper deletes them.
        var helper = Path.Combine(Path.GetTempPath(),
          "TakeAWalkUninstall-" + Guid.NewGuid().ToString("N") + ".exe");
        File.Copy(Application.ExecutablePath, helper);
        // The helper receives this process id and waits for it to exit before touching files.
        using (var process = Process.GetCurrentProcess())
          Process.Start(new ProcessStartInfo(helper,
            "--finish-uninstall " + Quote(root) + " " +
            process.Id.ToString(CultureInfo.InvariantCulture)) {
            UseShellExecute = false,
            WindowStyle = ProcessWindowStyle.Hidden
          });
      } catch (IOException) {
        ShowUninstallError();
      } catch (UnauthorizedAccessException) {
        ShowUninstallError();
      } catch (Win32Exception) {
        ShowUninstallError();
      }
    }

    /// <summary>
    /// initiatingPid must be plain digits, since NumberStyles.None allows no sign or spaces; a bad
    /// value or unregistered root returns silently.
    /// </summary>
    internal void FinishUninstall(string root, string initiatingPid) {
      int pid;
      if (!IsRegistered(root) ||
          !int.TryParse(initiatingPid, NumberStyles.None,
                        CultureInfo.InvariantCulture, out pid)) return;
      try {
        try {
          // Waits up to 10 seconds; a timeout becomes IOException and shows the error.
          // ArgumentException, raised when no process has that id, is ignored.
          using (var process = Process.GetProcessById(pid))
            if (!process.WaitForExit(10000)) throw new IOException();
        } catch (ArgumentException) {}
        try {
          RemoveFiles(root);
        } catch (UnauthorizedAccessException) {
          // On access denial the removal is retried in an elevated copy; if that fails the
          // registry entry is kept and an error is shown.
          if (!RunElevated("--remove-protected", root).GetAwaiter().GetResult()) {
            ShowUninstallError();
            return;
          }
        }
        // The registration is dropped only after the files are gone.
        Unregister(root);
      } catch (IOException) {
        ShowUninstallError();
      } catch (UnauthorizedAccessException) {
        ShowUninstallError();
      } catch (COMException) {
        ShowUninstallError();
      } catch (Win32Exception) {
        ShowUninstallError();
      }
    }

    /// <summary>
    /// Runs on the thread pool, starts this executable with the runas verb and returns true only
    /// for exit code 0. Native error 1223 returns false; other Win32 errors are rethrown and come
    /// out of GetResult in the caller.
    /// </summary>
    internal static Task<bool> RunElevated(string operation, string root) {
      return Task.Run(() => {
        try {
          using (var process = Process.Start(new ProcessStartInfo(
              Application.ExecutablePath,
              operation + " " + Quote(root)) {
            UseShellExecute = true,
            Verb = "runas"
          })) {
            process.WaitForExit();
            return process.ExitCode == 0;
          }
        } catch (Win32Exception error) {
          if (error.NativeErrorCode == 1223) return false;
          throw;
        }
      });
    }

    /// <summary>
    /// Validates again and requires a launcher, so only an installation folder is emptied.
    /// </summary>
    internal static void RemoveFiles(string root) {
      ValidateLocation(root);
      if (!IsLauncher(Path.Combine(root, LauncherName)) &&
          !IsLauncher(Path.Combine(root, LegacyLauncherName)))
        throw new IOException("The installation launcher is missing.");
      var versions = Path.Combine(root, "versions");
      if (Directory.Exists(versions)) {
        Version version;
        foreach (var directory in Directory.EnumerateDirectories(versions)) {
          var name = Path.GetFileName(directory);
          if (!Version.TryParse(name, out version) || version.Revision < 0 ||
              version.ToString() != name) continue;
          RequireRegularDirectory(directory);
          // Only the known executable is deleted; a version folder with other contents stays.
          DeleteFile(Path.Combine(directory, "JalriNia.exe"));
          DeleteEmpty(directory);
        }
        DeleteEmpty(versions);
      }
      // Known files only; DeleteEmpty keeps root if anything else remains.
      DeleteFile(Path.Combine(root, "current.json"));
      DeleteFile(Path.Combine(root, UninstallerName));
      DeleteFile(Path.Combine(root, LauncherName));
      DeleteFile(Path.Combine(root, LegacyUninstallerName));
      DeleteFile(Path.Combine(root, LegacyLauncherName));
      DeleteEmpty(root);
    }

    private void Unregister(string root) {
      RemoveShortcuts(root);
      Registry.CurrentUser.DeleteSubKey(registration, false);
      RefreshShortcutFolders();
    }

    private void RemoveShortcuts(string root) {
      RemoveShortcut(DesktopShortcutPath, Path.Combine(root, LauncherName));
      RemoveProgramsShortcuts(root);
      RemoveLegacyShortcuts(root);
    }

    private void RemoveProgramsShortcuts(string root) {
      var launcher = Path.Combine(root, LauncherName);
      RemoveShortcut(ProgramsShortcutPath, launcher);
      RemoveShortcut(UninstallShortcutPath,
                     Path.Combine(root, UninstallerName));
      DeleteEmpty(ProgramsFolder);
    }

    /// <summary>
    /// Removes shortcuts in the legacy Programs and desktop locations, but only those pointing at
    /// this root's legacy executables.
    /// </summary>
    private void RemoveLegacyShortcuts(string root) {
      var launcher = Path.Combine(root, LegacyLauncherName);
      var folder = Path.Combine(programs, "苔径");
      RemoveShortcut(Path.Combine(programs, "苔径.lnk"), launcher);
      RemoveShortcut(Path.Combine(folder, "苔径.lnk"), launcher);
      RemoveShortcut(Path.Combine(folder, "卸载苔径.lnk"),
                     Path.Combine(root, LegacyUninstallerName));
      RemoveShortcut(Path.Combine(desktop, "苔径.lnk"), launcher);
      DeleteEmpty(folder);
    }

    /// <summary>
    /// Null when the key is missing or InstallLocation is not a string.
    /// </summary>
    private string RegisteredRoot() {
      using (var key = Registry.CurrentUser.OpenSubKey(registration)) {
        return key == null
          ? null : key.GetValue("InstallLocation") as string;
      }
    }

    private bool IsRegistered(string root) {
      return SamePath(RegisteredRoot(), root);
    }

    private string ProgramsFolder {
      get { return Path.Combine(programs, "Take A Walk"); }
    }

    private string ProgramsShortcutPath {
      get {
        return Path.Combine(ProgramsFolder, "Take A Walk.lnk");
      }
    }

    private string UninstallShortcutPath {
      get {
        return Path.Combine(ProgramsFolder,
          "Uninstall Take A Walk.lnk");
      }
    }

    private string DesktopShortcutPath {
      get { return Path.Combine(desktop, "Take A Walk.lnk"); }
    }

    private void RefreshShortcutFolders() {
      // Only existing folders are notified.
      const uint changeEvent = 0x00001000; // SHCNE_UPDATEDIR
      const uint pathFlags = 0x0005;
      if (Directory.Exists(programs))
        SHChangeNotify(changeEvent, pathFlags, programs, IntPtr.Zero);
      if (Directory.Exists(desktop))
        SHChangeNotify(changeEvent, pathFlags, desktop, IntPtr.Zero);
    }

    private static void CreateShortcut(string path, string target,
                                       string root, string description) {
      // Creates the parent folder first so Save can write into a new Programs subfolder.
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      WithShortcut(path, link => {
        link.TargetPath = target;
        link.WorkingDirectory = root;
        link.IconLocation = target + ",0";
        link.Description = description;
        link.Save();
      });
    }

    /// <summary>
    /// Deletes the .lnk only if it targets the expected executable, so a same-named shortcut to
    /// something else is kept.
    /// </summary>
    private static void RemoveShortcut(string path, string target) {
      if (!File.Exists(path)) return;
      WithShortcut(path, link => {
        if (SamePath((string)link.TargetPath, target)) File.Delete(path);
      });
    }

    /// <summary>
    /// WScript.Shell's CreateShortcut gives an object for the path whether or not the file exists;
    /// both COM objects are released in finally even if edit throws.
    /// </summary>
    private static void WithShortcut(string path, Action<dynamic> edit) {
      var type = Type.GetTypeFromProgID("WScript.Shell", true);
      dynamic shell = Activator.CreateInstance(type);
      dynamic link = null;
      try {
        link = shell.CreateShortcut(path);
        edit(link);
      } finally {
        if (link != null) Marshal.FinalReleaseComObject(link);
        Marshal.FinalReleaseComObject(shell);
      }
    }

    private static bool IsLauncher(string path) {
      return WindowsUpdates.IsLauncher(path);
    }

    /// <summary>
    /// True when something exists at the path, file or directory, that IsLauncher does not accept.
    /// </summary>
    private static bool InvalidExecutable(string path) {
      return Exists(path) && !IsLauncher(path);
    }

    /// <summary>
    /// Ordinal and case-insensitive; two nulls compare equal.
    /// </summary>
    private static bool SamePath(string a, string b) {
      return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    private static bool Exists(string path) {
      return File.Exists(path) || Directory.Exists(path);
    }

    /// <summary>
    /// Wraps the text in double quotes so paths with spaces stay one argument or registry value.
    /// </summary>
    private static string Quote(string text) {
      return "\"" + text + "\"";
    }

    /// <summary>
    /// A missing path passes; a file, or a directory with the reparse-point attribute, throws
    /// IOException.
    /// </summary>
    internal static void RequireRegularDirectory(string path) {
      if (Exists(path) && (!Directory.Exists(path) ||
          ((File.GetAttributes(path) &
            FileAttributes.ReparsePoint) != 0)))
        throw new IOException(
          "安装文件夹内有同名文件或目录链接，请选择其他位置。");
    }

    /// <summary>
    /// Missing files and reparse-point files are skipped rather than deleted.
    /// </summary>
    private static void DeleteFile(string path) {
      if (File.Exists(path) && ((File.GetAttributes(path) &
          FileAttributes.ReparsePoint) == 0)) File.Delete(path);
    }

    /// <summary>
    /// Removes the folder only when it is empty; it does not recurse.
    /// </summary>
    private static void DeleteEmpty(string path) {
      if (Directory.Exists(path) &&
          Directory.GetFileSystemEntries(path).Length == 0)
        Directory.Delete(path);
    }

    private static void ShowUninstallError() {
      MessageBox.Show(
        "卸载未完成。请退出 Take A Walk 后重试。",
        "Take A Walk");
    }
  }
}
