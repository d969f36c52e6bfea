/*
 * Runs a borderless, topmost desk-pet window in which an animal walks a looping trail served by
 * buses. It renders the scene into an off-screen frame and stretches that frame onto the form, and
 * it adds a pixel-styled settings menu, a chat composer and optional online play. A 25 ms WinForms
 * timer drives each frame: it applies any drag, polls for edited terrain, advances the pet, route
 * or online session in UpdateFrame, re-renders through PlaceFrame and requests a repaint that
 * OnPaint draws. The mouse handlers share press time, press point, window location and the pressed
 * control to tell clicks from long-press drags, and the wheel changes the zoom. Window and pet
 * state go to a StateStore every three seconds and on closing. The Verify methods drive these same
 * fields and helpers and throw through Require when a check fails.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace JalriNia {
    /// <summary>
    /// The form owns every scene, sound and UI helper it creates and releases them in Dispose.
    /// ShowWithoutActivation lets it appear without taking focus; it becomes active only when
    /// clicked or restored.
    /// </summary>
    internal sealed class PetWindow : Form {
        private readonly Pet pet = new Pet();
        private readonly Route route = new Route();
        /// <summary>
        /// Constructed with the same 280 that ResizeIn and Restore use as the unscaled frame width.
        /// scene.Frame holds the latest render, and OnPaint stretches it over the client area.
        /// </summary>
        private readonly Grove scene = new Grove(280);
        private readonly PixelHud hud = new PixelHud();
        private readonly SpeechBubbles speech = new SpeechBubbles();
        private readonly ChatNotices chatNotices = new ChatNotices();
        /// <summary>
        /// Sound output, created with null. UpdateFrame feeds it a new listening field every tick,
        /// and it is suspended while the window has left an online world.
        /// </summary>
        private readonly Soundscape sound = new Soundscape(null);
        /// <summary>
        /// A WinForms timer raises Tick on the UI thread, so the handler can touch the form, the
        /// menu and the helpers directly.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Monotonic clock in seconds. It is the source for frame deltas, the save and terrain
        /// intervals, press timing and chat-notice expiry.
        /// </summary>
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly ContextMenuStrip menu = new ContextMenuStrip();
        private readonly ToolStripMenuItem environmentRow;
        private readonly ToolStripMenuItem footstepRow;
        private readonly ToolStripMenuItem nearbyRow;
        private readonly ToolStripMenuItem topmostRow;
        private readonly ToolStripMenuItem versionRow;
        private readonly Icon windowIcon = Program.LoadAppIcon(SystemInformation.IconSize);
        /// <summary>
        /// Token source of the update check now in flight, or null. CheckForUpdate compares against
        /// it, so a check that was cancelled or replaced cannot write to the version row.
        /// </summary>
        private CancellationTokenSource updateCheck;
        /// <summary>
        /// Persists window position, scale, volumes and, offline, the pet. It may be null, in which
        /// case nothing is saved and terrain is never polled.
        /// </summary>
        private readonly StateStore store;
        /// <summary>
        /// Created only in online mode, where it stores the nearby-only chat choice; offline it
        /// stays null.
        /// </summary>
        private readonly StateStore chatMode;
        private bool nearbyOnly;
        private readonly bool onlineMode;
        /// <summary>
        /// Decides whether the composer's FormClosed handler gives focus back to this window.
        /// OpenComposer sets it to true, and CloseComposer overwrites it with its argument.
        /// </summary>
        private bool returningChatFocus = true;
        private OnlinePlay online;
        /// <summary>
        /// Clock readings in seconds. previousTime is the last tick, lastSave the last periodic
        /// save and lastTerrainCheck the last terrain poll.
        /// </summary>
        private double previousTime;
        private double lastSave;
        private double lastTerrainCheck;
        /// <summary>
        /// Terrain file timestamp that was last applied. ReloadEditedTerrain does nothing while the
        /// current timestamp still equals it.
        /// </summary>
        private DateTime terrainTimestamp;
        /// <summary>
        /// World X of the frame's left edge. It is eased toward TargetCamera each tick and kept in
        /// range with Route.Wrap.
        /// </summary>
        private double camera;
        private bool hover;
        private bool resourcesDisposed;
        /// <summary>
        /// Outcome of the last SaveState. When true, the menu shows the save-problem row and
        /// FitMenu makes room for it.
        /// </summary>
        private bool saveFailed;
        /// <summary>
        /// Teleport animation in progress, or null. While it is set, OnPaint draws only the
        /// transition, walk clicks are ignored and the route or session is advanced with its last
        /// argument false.
        /// </summary>
        private PortTransition portTransition;
        private ChatComposer composer;
        private ChatNoticeWindow noticeWindow;
        private OnlineRosterWindow rosterWindow;
        /// <summary>
        /// Steering chosen by clicks. The checks expect 1 after a right-quarter click, -1 after a
        /// left one and 0 when stopped. It goes to the pet, the route and the HUD every frame.
        /// </summary>
        private int automaticDirection;
        /// <summary>
        /// Press bookkeeping shared by OnMouseDown, UpdateDrag and OnMouseUp: the control under the
        /// press, whether the press hit the settings button, and the press time, screen point and
        /// window location.
        /// </summary>
        private WalkControl pressedControl;
        private bool settingsPressed;
        /// <summary>
        /// Zoom applied to the 280×94 frame. ResizeIn clamps it to what fits the working area.
        /// </summary>
        private double scale;
        /// <summary>
        /// Wheel delta that does not yet add up to a whole 120-unit notch, kept between wheel
        /// events.
        /// </summary>
        private int wheelCarry;
        private bool mouseHeld;
        private bool dragging;
        private double pressedAt;
        private Point pressPoint;
        private Point pressLocation;
        /// <summary>
        /// Raised by RequestSignOut after the sign-out row is clicked. That row exists only in
        /// online mode.
        /// </summary>
        internal event EventHandler SignOutRequested;
        protected override bool ShowWithoutActivation {
            // Returning true lets Show display the window without activating it, so the
            // application in use keeps the keyboard.
            get { return true; }
        }
        public PetWindow(StateStore store = null) : this(store, false) {
        }
        /// <summary>
        /// The steps run in a set order. Size and corner placement come first, so Restore can clamp
        /// against them; the camera is snapped and the first frame rendered next; the menu and its
        /// handlers follow; the timer handler is attached last.
        /// </summary>
        internal PetWindow(StateStore store, bool onlineMode) {
            this.store = store;
            this.onlineMode = onlineMode;
            chatMode = onlineMode ? StateStore.ForChatMode() : null;
            // chatMode is null offline, so the nearby-only option starts unchecked there and is
            // never saved.
            nearbyOnly = chatMode?.LoadNearbyOnly() == true;
            Text = "Take A Walk";
            Icon = windowIcon;
            KeyPreview = true;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Color.FromArgb(17, 37, 52);
            // UserPaint with optimized double buffering lets OnPaint draw the whole frame without
            // a background erase. Selectable lets the form take focus, which ProcessCmdKey needs
            // for Return, Escape and M.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            Rectangle work = Screen.PrimaryScreen.WorkingArea;
            // Default zoom is 2 on a primary working area of at least 1600×750 and 1 on anything
            // smaller; Restore may replace it.
            scale = work.Width >= 1600 && work.Height >= 750 ? 2 : 1;
            PositionAtCorner();
            if(store != null) {
                // In online mode the StateStore.ForUser() state is used when the mode's own store
                // returns null. Restore ignores null, so with no saved state the corner placement
                // stands.
                Restore(store.Load() ?? (onlineMode ? StateStore.ForUser().Load() : null));
                // Records the terrain timestamp at load, so the first timer poll does not apply
                // terrain that has not changed.
                terrainTimestamp = TerrainConfig.Timestamp;
            }
            // The camera is snapped rather than eased so the first frame already frames the pet.
            // PlaceFrame renders it, so the first paint has a picture.
            camera = TargetCamera();
            PlaceFrame();
            // The renderer reads the volumes and the current animal through delegates at paint
            // time, so rows show live values without being rebuilt.
            menu.Renderer = new PixelHud.MenuRenderer(() => sound.Volumes, () => pet.Animal);
            menu.ShowImageMargin = menu.ShowCheckMargin = false;
            menu.Padding = new Padding(6);
            // Rows are added in display order. The animal row is first, which ReceiveWorld and
            // VerifyAnimalMenu rely on when they use menu.Items[0].
            var animal = AddMenu("更换动物", PixelHud.MenuAction.Animal, SwitchAnimal);
            environmentRow = AddMenu("环境音", PixelHud.MenuAction.EnvironmentVolume,
                delegate { sound.CycleEnvironmentVolume(); SaveVolume(); });
            footstepRow = AddMenu("脚步声", PixelHud.MenuAction.FootstepVolume,
                delegate { sound.CycleFootstepVolume(); SaveVolume(); });
            nearbyRow = AddMenu("仅附近发言", PixelHud.MenuAction.Nearby, delegate {
                nearbyOnly = !nearbyOnly;
                nearbyRow.Checked = nearbyOnly;
                if(chatMode != null) chatMode.SaveNearbyOnly(nearbyOnly);
            });
            // Sets the check mark from the loaded setting; the click handler keeps it in step
            // afterwards.
            nearbyRow.Checked = nearbyOnly;
            AddMenu("帮助手册", PixelHud.MenuAction.Help, ShowHelpGuide);
            var rosterRow = AddMenu("在线名单", PixelHud.MenuAction.OnlineRoster, ShowOnlineRoster);
            // Disabled at build time; the Opening handler enables it only while an online session
            // exists.
            rosterRow.Enabled = false;
            topmostRow = AddMenu("窗口置顶", PixelHud.MenuAction.Topmost, delegate { SetTopmost(!TopMost); });
            topmostRow.Checked = TopMost;
            // Only online mode adds the sign-out row. That changes menu.Items.Count, which FitMenu
            // uses for the menu height.
            if(onlineMode) AddMenu("退出登录", PixelHud.MenuAction.SignOut, RequestSignOut);
            AddMenu("关闭游戏", PixelHud.MenuAction.Exit, delegate { Close(); });
            versionRow = AddMenu("当前版本：" + Program.CurrentVersion, PixelHud.MenuAction.Version,
                BeginUpdate);
            // Starts disabled; CheckForUpdate enables it only when a newer release is found, and
            // its click then runs BeginUpdate.
            versionRow.Enabled = false;
            var saveProblem = AddMenu("存档不可用", PixelHud.MenuAction.SaveProblem, null);
            // The save-problem row has no click handler. Available false hides it and takes it out
            // of layout; Opening shows it only after a failed save.
            saveProblem.Enabled = saveProblem.Available = false;
            // Toggle rows set this flag in ItemClicked, and the Closing handler that follows reads
            // it. Changing the animal, either volume, nearby-only or topmost therefore keeps the
            // menu open for more clicks, while any other row closes it.
            bool keepMenuOpen = false;
            menu.ItemClicked += delegate(object sender, ToolStripItemClickedEventArgs e) {
                keepMenuOpen = e.ClickedItem == animal || e.ClickedItem == environmentRow ||
                    e.ClickedItem == footstepRow || e.ClickedItem == nearbyRow ||
                    e.ClickedItem == topmostRow;
            };
            menu.Closing += delegate(object sender, ToolStripDropDownClosingEventArgs e) {
                if(keepMenuOpen && e.CloseReason == ToolStripDropDownCloseReason.ItemClicked)
                    e.Cancel = true;
                // Cleared after every close attempt, so a later close for another reason, such as
                // clicking elsewhere, is not cancelled by a stale flag.
                keepMenuOpen = false;
            };
            menu.MouseUp += delegate(object sender, MouseEventArgs e) {
                // A left click on the menu's padding, where no row is, closes it as if the user
                // had clicked outside.
                if(e.Button == MouseButtons.Left && menu.GetItemAt(e.Location) == null)
                    menu.Close(ToolStripDropDownCloseReason.AppClicked);
            };
            // Refreshes every state-dependent row just before the menu is shown. The version row
            // is reset to a checking placeholder that CheckForUpdate replaces once the menu has
            // opened.
            menu.Opening += delegate {
                animal.AccessibleDescription = "当前动物为" + AnimalArt.Name(pet.Animal);
                rosterRow.Enabled = online != null;
                RefreshVolumeRows();
                saveProblem.Available = saveFailed;
                SetVersionRow("正在检查更新…", false);
                FitMenu();
            };
            // The update check runs only while the menu is open; closing the menu cancels it, and
            // both events repaint the window.
            menu.Opened += delegate { CheckForUpdate(); Invalidate(); };
            menu.Closed += delegate { CancelUpdateCheck(); Invalidate(); };
            // AutoSize is off so the explicit size set by FitMenu is kept.
            menu.AutoSize = false;
            FitMenu();
            // 25 ms gives about 40 ticks per second, and each tick re-renders the frame.
            timer.Interval = 25;
            timer.Tick += delegate {
                double now = clock.Elapsed.TotalSeconds;
                // Dragging is applied first, from the live cursor position, so the window follows
                // the mouse before the frame is rendered.
                UpdateDrag(now, Cursor.Position);
                // Only offline, and only with a store, is the terrain file polled, at most once a
                // second. Online sessions never reload terrain here.
                if(!onlineMode && store != null && now - lastTerrainCheck >= 1) {
                    ReloadEditedTerrain();
                    lastTerrainCheck = now;
                }
                // Passes the full time since the last tick. UpdateFrame caps some uses of it at
                // 0.05 s but hands the pet and route the real value.
                UpdateFrame(now - previousTime);
                // Notice windows are moved only when Advance reports a change to the set of
                // notices.
                if(chatNotices.Advance(now)) PositionChatNotices();
                previousTime = now;
                // Saves every three seconds but never mid-drag, so the position is written once
                // the window settles rather than at every intermediate spot.
                if(now - lastSave >= 3 && !dragging) { SaveState(); lastSave = now; }
                if(Visible) Invalidate();
            };
        }
        /// <summary>
        /// Copies the handler list at click time and posts the call with BeginInvoke, so
        /// subscribers run after the menu click has finished rather than inside the menu's own
        /// event.
        /// </summary>
        private void RequestSignOut(object sender, EventArgs e) {
            EventHandler request = SignOutRequested;
            if(request != null) BeginInvoke(new Action(delegate {
                request(this, EventArgs.Empty);
            }));
        }
        /// <summary>
        /// Keeps the composer and notice window pinned the same way as the pet window, so they
        /// neither sink below it nor stay above other windows after it is unpinned.
        /// </summary>
        private void SetTopmost(bool value) {
            TopMost = value;
            topmostRow.Checked = value;
            if(composer != null) composer.TopMost = value;
            if(noticeWindow != null) noticeWindow.SetTopmost(value);
        }
        /// <summary>
        /// Returns false for a disposed window, and in online mode while no world is joined, but
        /// only after pinning the window topmost. Otherwise it re-renders and shows a hidden
        /// window, leaves the minimized state, activates the window and restarts the timer, then
        /// reports true.
        /// </summary>
        internal bool RestoreFromTray() {
            if(IsDisposed) return false;
            SetTopmost(true);
            if(onlineMode && online == null) return false;
            if(!Visible) { PlaceFrame(); Show(); }
            if(WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            timer.Start();
            Invalidate();
            return true;
        }
        /// <summary>
        /// Replaces the 268×38 size that AddMenu gives each row with 201×26. The menu becomes 209
        /// wide, which is 201 plus 4 px padding on each side, and 26 px tall per shown row plus 8.
        /// The save-problem row counts only when saveFailed is true. Offline there are 10 rows, so
        /// a working save gives 26×9+8 = 242 px; the online sign-out row raises that to 268.
        /// </summary>
        private void FitMenu() {
            menu.Padding = new Padding(4);
            foreach(ToolStripItem item in menu.Items) item.Size = new Size(201, 26);
            menu.Size = new Size(209, 26 * (menu.Items.Count - (saveFailed ? 0 : 1)) + 8);
        }
        private void OpenSettings() {
            // Opens the menu below and to the left of the settings button's bottom-right corner,
            // with a 3 px gap, so it drops toward the window's interior.
            var button = PixelHud.SettingsBounds(ClientRectangle);
            menu.Show(PointToScreen(new Point(button.Right, button.Bottom + 3)),
                ToolStripDropDownDirection.BelowLeft);
        }
        private void SetVersionRow(string text, bool canUpdate) {
            // Invalidate makes the custom renderer redraw the row at once, even while the menu is
            // already open.
            versionRow.Text = text; versionRow.Enabled = canUpdate; versionRow.Invalidate();
        }
        /// <summary>
        /// As an async void method it resumes on the UI thread after the await. Each call cancels
        /// any earlier check and starts one limited to 8 seconds. The result is applied only while
        /// updateCheck still refers to this check, so a check cancelled by closing the menu, or
        /// replaced by reopening it, leaves the row alone.
        /// </summary>
        private async void CheckForUpdate() {
            CancelUpdateCheck();
            var check = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            updateCheck = check;
            try {
                try {
                    using(var updates = new WindowsUpdates(WindowsUpdates.Endpoint)) {
                        WindowsRelease release = await updates.Latest(check.Token);
                        if(updateCheck == check) {
                            // A higher release version turns the row into an enabled update
                            // action. An equal or lower version shows the current version,
                            // disabled.
                            bool newer = release.Version > Program.CurrentVersion;
                            SetVersionRow(newer ? "更新至 " + release.Version : "当前版本：" + Program.CurrentVersion,
                                newer);
                        }
                    }
                } catch(Exception ex) {
                    // Exceptions that WindowsUpdates.CheckFailed does not accept propagate.
                    // Accepted ones, a cancelled or timed-out request among them if CheckFailed
                    // accepts those, reset the row to the current version.
                    if(!WindowsUpdates.CheckFailed(ex)) throw;
                    if(updateCheck == check) SetVersionRow("当前版本：" + Program.CurrentVersion, false);
                }
            } finally {
                // Clears the field only if no newer check has replaced it, then disposes this
                // source. CancelUpdateCheck may already have cancelled it but never disposes it.
                if(updateCheck == check) updateCheck = null;
                check.Dispose();
            }
        }
        /// <summary>
        /// Detaches the source before cancelling it, so the running CheckForUpdate finds a mismatch
        /// after its await and does not touch the row. Disposal is left to that check's finally
        /// block.
        /// </summary>
        private void CancelUpdateCheck() {
            CancellationTokenSource check = updateCheck;
            updateCheck = null;
            if(check != null) check.Cancel();
        }
        private void BeginUpdate(object sender, EventArgs e) {
            try {
                // When Program.QueueInstalledUpdate returns true, the window closes and the
                // browser is not opened.
                if(Program.QueueInstalledUpdate()) { Close(); return; }
                // The setup file name is resolved relative to the update endpoint, with spaces
                // escaped as %20, and opened through the shell.
                Process.Start(new ProcessStartInfo(new Uri(WindowsUpdates.Endpoint,
                    "Take%20A%20Walk%20Setup.exe").AbsoluteUri) { UseShellExecute = true });
            } catch(Exception ex) {
                // Only Win32, IO and access-denied failures become a message box; any other
                // exception propagates unchanged.
                if(!(ex is Win32Exception) && !(ex is IOException) &&
                    !(ex is UnauthorizedAccessException)) throw;
                MessageBox.Show(this, "无法打开更新入口，请稍后重试。", "Take A Walk");
            }
        }
        /// <summary>
        /// Applies the user's terrain file when its timestamp differs from the one last applied. A
        /// null config is passed to ApplyTerrain only when the timestamp equals the zero file time.
        /// Any other null result returns before terrainTimestamp is updated, so the next poll a
        /// second later tries again.
        /// </summary>
        private void ReloadEditedTerrain() {
            DateTime timestamp = TerrainConfig.Timestamp;
            if(timestamp == terrainTimestamp) return;
            TerrainConfig config = TerrainConfig.LoadUser();
            if(config == null && timestamp != DateTime.FromFileTimeUtc(0)) return;
            scene.ApplyTerrain(config);
            terrainTimestamp = timestamp;
        }
        private ToolStripMenuItem AddMenu(string title, PixelHud.MenuAction action, EventHandler click) {
            // Tag holds the menu action, which the Verify methods use to find rows. click may be
            // null for rows with no action. FitMenu later replaces the size given here.
            var item = new ToolStripMenuItem(title) { AutoSize = false, Size = new Size(268, 38), Tag = action };
            if(click != null) item.Click += click;
            menu.Items.Add(item);
            return item;
        }
        private void ShowHelpGuide(object sender, EventArgs e) {
            // Closes the menu first so the modal guide does not open behind an open drop-down. The
            // guide is disposed when ShowDialog returns.
            menu.Close();
            using(var guide = new HelpWindow()) guide.ShowDialog(this);
        }
        private void ShowOnlineRoster(object sender, EventArgs e) {
            if(online == null) return;
            menu.Close();
            // rosterWindow is set only while the modal roster is open, so LeaveWorld can close it.
            // The finally block clears it even if ShowDialog throws.
            using(var roster = new OnlineRosterWindow(online.Roster)) {
                rosterWindow = roster;
                try { roster.ShowDialog(this); }
                finally { rosterWindow = null; }
            }
        }
        /// <summary>
        /// Applies the saved volumes and scale. It finds the screen that holds a rectangle of
        /// 280×94 times the saved scale at the saved corner, re-clamps the scale with ResizeIn and
        /// clamps the position into that screen's working area; a Left past the right edge becomes
        /// area.Right - Width. Online mode stops after the window fields, because pet position,
        /// animal and facing come from the world session.
        /// </summary>
        private void Restore(DeskState state) {
            if(state == null) return;
            sound.Volumes = state.Volumes;
            scale = state.Scale;
            var bounds = new Rectangle(state.Left, state.Top,
                (int)Math.Round(280 * scale), (int)Math.Round(94 * scale));
            Rectangle area = Screen.FromRectangle(bounds).WorkingArea;
            ResizeIn(area);
            Location = new Point(Math.Max(area.Left, Math.Min(area.Right - Width, state.Left)),
                Math.Max(area.Top, Math.Min(area.Bottom - Height, state.Top)));
            if(onlineMode) return;
            pet.SetOnTrail(state.PlayerX);
            pet.ChangeAnimal(state.Animal);
            pet.Facing = state.Facing;
        }
        private void SaveState() {
            if(store == null) return;
            // Online saves only position, scale and volumes; offline saves a full DeskState with
            // pet X, facing and animal. A false return from either store call marks the save as
            // failed until a later save succeeds.
            saveFailed = onlineMode
                ? !store.SaveWindow(Left, Top, scale, sound.Volumes)
                : !store.Save(new DeskState(Left, Top, scale, pet.X, pet.Facing, false,
                    pet.Animal, sound.Volumes));
        }
        private void SwitchAnimal(object sender, EventArgs e) {
            // Online, the change is only requested from the session. The menu row's description is
            // refreshed later in ReceiveWorld, once the pet's animal has actually changed.
            if(online != null) {
                online.ChangeAnimal();
                return;
            }
            // Offline, the next animal takes effect at once. The row's description is updated,
            // state is saved and the frame re-rendered so the new sprite shows before the next
            // tick.
            pet.ChangeAnimal(AnimalArt.Next(pet.Animal));
            var item = (ToolStripItem)sender;
            item.AccessibleDescription = "当前动物为" + AnimalArt.Name(pet.Animal);
            item.Invalidate();
            SaveState();
            PlaceFrame();
            Invalidate();
        }
        private void PositionAtCorner() {
            Rectangle work = Screen.PrimaryScreen.WorkingArea;
            // Sizes the window to fit the primary working area, then puts it 12 px in from the
            // bottom-right corner.
            ResizeIn(work);
            Location = new Point(work.Right - Width - 12, work.Bottom - Height - 12);
        }
        /// <summary>
        /// fit is the largest scale that leaves a 12 px margin on each side of the working area.
        /// maximum clamps it to 0.5–4, and scale is kept between min(1, maximum) and maximum. On a
        /// 1920×1040 area, fit is min(1896/280, 1016/94) ≈ 6.77, so maximum is 4 and scale stays in
        /// 1–4. On a 164 px wide area, fit is 0.5, so scale is forced to 0.5.
        /// </summary>
        private void ResizeIn(Rectangle area) {
            double fit = Math.Min((area.Width - 24.0) / 280, (area.Height - 24.0) / 94);
            double maximum = Math.Max(0.5, Math.Min(4, fit));
            scale = Math.Max(Math.Min(1, maximum), Math.Min(maximum, scale));
            // At scale 2 the client area becomes 560×188; rounding keeps fractional zooms such as
            // 1.25 on whole pixels, 350×118.
            ClientSize = new Size((int)Math.Round(280 * scale),
                (int)Math.Round(94 * scale));
        }
        /// <summary>
        /// Moves the window only after the button has been held at least 0.32 s and the cursor has
        /// travelled at least 4 px, counting X and Y distance together. Once dragging starts the
        /// distance test is skipped, so small moves keep following. The new location is the
        /// press-time location plus the cursor's offset: a press at (100,100) with the cursor now
        /// at (80,80) moves the window by (-20,-20).
        /// </summary>
        private void UpdateDrag(double now, Point mouse) {
            if(!mouseHeld || now - pressedAt < .32) return;
            if(!dragging && (Math.Abs(mouse.X - pressPoint.X) + Math.Abs(mouse.Y - pressPoint.Y) < 4))
                return;
            dragging = true;
            Cursor = Cursors.SizeAll;
            Location = new Point(pressLocation.X + mouse.X - pressPoint.X,
                pressLocation.Y + mouse.Y - pressPoint.Y);
        }
        /// <summary>
        /// Clears all press state and restores the cursor. It runs on release, on loss of capture
        /// and on deactivation, so a press never outlives any of these.
        /// </summary>
        private void EndDrag() {
            settingsPressed = false;
            mouseHeld = dragging = false;
            Cursor = Cursors.Default;
        }
        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            // Resets previousTime so the first tick's delta excludes the time spent before the
            // window was shown.
            previousTime = clock.Elapsed.TotalSeconds;
            timer.Start();
        }
        protected override void OnFormClosing(FormClosingEventArgs e) {
            // The base runs first so FormClosing subscribers can cancel. Only a close that goes
            // ahead closes the composer without refocusing, stops the timer and saves.
            base.OnFormClosing(e);
            if(e.Cancel) return;
            CloseComposer(false);
            timer.Stop();
            SaveState();
        }
        /// <summary>
        /// Updates the accessible descriptions the volume rows carry and repaints both rows; the
        /// values come straight from the sound's current volumes.
        /// </summary>
        private void RefreshVolumeRows() {
            SoundVolumes volumes = sound.Volumes;
            environmentRow.AccessibleDescription = "当前环境音量 " + VolumeLevels.Format(volumes.Environment);
            footstepRow.AccessibleDescription = "当前脚步音量 " + VolumeLevels.Format(volumes.Footsteps);
            environmentRow.Invalidate();
            footstepRow.Invalidate();
        }
        /// <summary>
        /// Shared by both volume rows and the mute key: refresh the rows, persist, and repaint the
        /// HUD.
        /// </summary>
        private void SaveVolume() {
            RefreshVolumeRows();
            SaveState();
            Invalidate();
        }
        /// <summary>
        /// Cancels any running teleport animation and builds a session over the shared pet, route
        /// and speech objects, then wires its teleport, error, chat-sound and world-chat events.
        /// The camera is snapped before the window is shown, sound is resumed, and previousTime is
        /// reset just before the timer starts so the first delta is small.
        /// </summary>
        internal void JoinWorld(WorldLink link, WorldMessage message) {
            ClearPortTransition();
            online = new OnlinePlay(link, message, pet, route, speech);
            online.Teleported += FinishPort;
            online.PortFailed += ReportPortError;
            online.ChatFailed += ReportChatError;
            online.ChatBubbleAdded += sound.PlayChatBubble;
            online.WorldChat += ShowWorldChat;
            camera = TargetCamera(); PlaceFrame();
            sound.Suspended = false;
            base.Show();
            previousTime = clock.Elapsed.TotalSeconds;
            timer.Start();
        }
        /// <summary>
        /// Stops the timer first so no tick reaches the session while it is torn down. State is
        /// saved before the session is disposed, and the route's online passenger is cleared so
        /// later local ticks do not refer to it. The window is hidden, not closed.
        /// </summary>
        internal void LeaveWorld() {
            timer.Stop();
            ClearPortTransition();
            CloseComposer(false);
            ClearChatNotices();
            menu.Close();
            if(rosterWindow != null) rosterWindow.Close();
            sound.Suspended = true;
            automaticDirection = 0;
            Capture = false;
            SaveState();
            if(online != null) online.Dispose();
            online = null; route.SetOnlinePassenger(null);
            Hide();
        }
        internal void ReceiveWorld(WorldMessage message) {
            if(online == null) return;
            AnimalKind previous = pet.Animal;
            online.Receive(message);
            if(pet.Animal != previous) {
                // Items[0] is the animal row, the first row the constructor adds. It is refreshed
                // only when the received message actually changed the pet's animal.
                ToolStripItem item = menu.Items[0];
                item.AccessibleDescription = "当前动物为" + AnimalArt.Name(pet.Animal);
                item.Invalidate();
            }
        }
        private void UpdateFrame(double elapsed) {
            if(portTransition != null) {
                // OnArrival is read before the advance. If this advance turns it true while the
                // window is visible, scene.Frame still holds the departure scene, because
                // PlaceFrame has not run yet this tick; that frame is captured for OnPaint. When
                // Advance returns false the animation is over and is disposed.
                bool enteredScene = !portTransition.OnArrival;
                if(!portTransition.Advance(elapsed)) ClearPortTransition();
                else if(enteredScene && portTransition.OnArrival && Visible)
                    portTransition.CaptureDeparture(scene.Frame);
            }
            speech.Advance(elapsed);
            // step caps the tick at 0.05 s for the riding clock and camera easing, so a stalled UI
            // does not make them jump; walking, the route and the session still receive the full
            // elapsed time.
            double step = Math.Min(0.05, elapsed);
            int steering = automaticDirection;
            MotionEvent pedestrianEvent = MotionEvent.None;
            // The session's bus positions are applied before anything moves, so the pet and route
            // advance against the same fleet this tick.
            if(online != null) online.ApplyFleet();
            // A riding pet does not walk; only its animation clock runs, at the capped step.
            if(route.Riding) pet.Clock += step;
            else pedestrianEvent = pet.Advance(elapsed, steering,
                online != null && online.EventMovement);
            // Online, the session advances the shared route itself; offline the route is advanced
            // here. Both receive false as their last argument while a teleport animation plays.
            if(online != null) online.Advance(elapsed, steering, portTransition == null);
            else route.Advance(elapsed, pet, steering, portTransition == null);
            // A footstep or landing sound plays only if the pet is still on foot after the route
            // update, so the tick on which it boards is silent.
            if(pedestrianEvent != MotionEvent.None && !route.Riding)
                sound.PlayMotion(pedestrianEvent);
            // The listener follows the bus while riding, and during the departure half of a
            // teleport it follows the pose still shown at the old spot.
            double cueX = route.Riding ? route.PassengerBus.X : pet.X;
            if(portTransition != null && !portTransition.OnArrival)
                cueX = portTransition.VisiblePose(pet).X;
            // Offline passes no day time, online uses the session's shared time of day.
            sound.Field = scene.Listen(cueX, route, online == null ? (double?)null : online.DayTime);
            // Moves the camera a fraction min(1, 7×step) of the wrapped offset to its target each
            // tick. At 25 ms ticks that is 17.5% of the remaining distance, and because step is at
            // most 0.05 the fraction never exceeds 0.35, so the camera never overshoots.
            camera = Route.Wrap(camera + Route.Offset(camera, TargetCamera()) * Math.Min(1, step * 7));
            // A minimized window skips rendering, but the simulation and sound above still
            // advance.
            if(WindowState != FormWindowState.Minimized) PlaceFrame();
        }
        /// <summary>
        /// Puts the pet 126 px from the frame's left edge. OnPaint's speech anchor, 140 +
        /// Offset(camera + 140, pet.X), reduces to the same 126 once the camera has settled.
        /// </summary>
        private double TargetCamera() { return Route.Wrap(pet.X - 126); }
        private void PlaceFrame() {
            // During a teleport the camera, the visible pet and the glow come from the animation;
            // otherwise from live state. Online actors are prepared for the same camera before
            // rendering, so remote players line up with the scene.
            PortTransition transition = portTransition;
            double frameCamera = transition == null ? camera : transition.Camera(camera);
            Pet visiblePet = transition == null ? pet : transition.VisiblePose(pet);
            OnlineActors actors = online == null ? null : online.PrepareActors(frameCamera);
            scene.Render(frameCamera, visiblePet, route, true, online == null ? (double?)null : online.DayTime, false, actors,
                transition == null ? (PortGlow?)null : transition.Glow);
        }
        protected override void OnPaint(PaintEventArgs e) {
            // The scene is always painted first. During a teleport the captured departure frame
            // and a warm full-window flash of strength CutGlowAlpha are drawn over it, and the HUD
            // and speech are skipped.
            Grove.DrawScaled(e.Graphics, scene.Frame, ClientRectangle);
            if(portTransition != null) {
                portTransition.DrawDeparture(e.Graphics, ClientRectangle);
                int cut = portTransition.CutGlowAlpha;
                if(cut > 0) using(var brush = new SolidBrush(Color.FromArgb(cut, 255, 233, 166)))
                    e.Graphics.FillRectangle(brush, ClientRectangle);
                return;
            }
            // The cursor is read at paint time, so hover highlights follow the mouse even between
            // move events.
            Point point = PointToClient(Cursor.Position);
            bool settingsHover = hover && PixelHud.SettingsBounds(ClientRectangle).Contains(point);
            // Walk controls are hit-tested only while hovering and away from the settings button,
            // so the two never highlight together.
            WalkControl control = hover && !settingsHover ? ControlAt(point) : WalkControl.None;
            hud.Draw(e.Graphics, ClientRectangle, pet, route, hover, settingsHover,
                settingsPressed, online == null ? (int?)null : online.OnlineCount, menu.Visible,
                control, automaticDirection, clock.Elapsed.TotalSeconds,
                online != null && online.BoardingBlocked);
            double speechGroundX = 140 + Route.Offset(camera + 140, pet.X);
            // While riding, speech sits at a fixed height of 24. On foot it sits at the species'
            // speech anchor above the ground, raised by the current jump height.
            double speechY = route.Riding ? 24.0
                : Grove.ActorGround + AnimalArt.SpeechTop(pet.Animal) - pet.Height;
            // Offline draws only the local bubbles; online the actors draw everyone's bubbles,
            // including the local speech at the same anchor.
            if(online == null) speech.Draw(e.Graphics, ClientRectangle, speechGroundX, speechY, null);
            else online.Actors.DrawSpeech(e.Graphics, ClientRectangle, camera, route, speech,
                speechGroundX, speechY);
        }
        protected override void OnMouseEnter(EventArgs e) {
            base.OnMouseEnter(e); hover = true; Invalidate();
        }
        protected override void OnMouseLeave(EventArgs e) {
            base.OnMouseLeave(e); hover = false; Invalidate();
        }
        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            // Only the left button is handled; other buttons leave the press state alone.
            if(e.Button != MouseButtons.Left) return;
            // Activation and focus make Return, Escape and M reach ProcessCmdKey after a click.
            Activate(); Focus();
            // A press on the settings button, ignored during a teleport, only captures the mouse
            // and marks the button pressed. It does not start a drag or a walk click.
            settingsPressed = portTransition == null &&
                PixelHud.SettingsBounds(ClientRectangle).Contains(e.Location);
            if(settingsPressed) { Capture = true; Invalidate(); return; }
            // Records what UpdateDrag and OnMouseUp compare against: press time, cursor screen
            // point, window location and the control under the press. Capture keeps the moves and
            // the release arriving even outside the window.
            pressedAt = clock.Elapsed.TotalSeconds;
            pressPoint = PointToScreen(e.Location);
            pressLocation = Location;
            pressedControl = ControlAt(e.Location);
            mouseHeld = true;
            Capture = true;
            Invalidate();
        }
        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            if(e.Button != MouseButtons.Left) return;
            // Checks whether the release landed on the settings button before EndDrag clears
            // settingsPressed; the menu opens only if both press and release were on the button.
            bool button = PixelHud.SettingsBounds(ClientRectangle).Contains(e.Location);
            bool settings = settingsPressed && button;
            Point screen = PointToScreen(e.Location);
            WalkControl control = ControlAt(e.Location);
            // A walk click requires a press that never became a drag, a release off the settings
            // button on the same control as the press, within 0.32 s, and less than 4 px from the
            // press point. ClickSceneryAt in the checks meets all of these by pressing and
            // releasing at once.
            bool click = mouseHeld && !dragging && !button && control != WalkControl.None &&
                control == pressedControl && clock.Elapsed.TotalSeconds - pressedAt < .32 &&
                Math.Abs(screen.X - pressPoint.X) + Math.Abs(screen.Y - pressPoint.Y) < 4;
            // Press state is cleared before acting, so opening the modal menu or starting a walk
            // happens with no drag pending.
            EndDrag(); Capture = false;
            if(settings) OpenSettings();
            else if(click && portTransition == null) {
                // ApplyWalkControl updates the steering by reference and returns the motion to
                // sound, such as a jump; clicks are ignored during a teleport.
                MotionEvent action = pet.ApplyWalkControl(control, ref automaticDirection);
                if(action != MotionEvent.None) sound.PlayMotion(action);
            }
            Invalidate();
        }
        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            // Cursor updates are skipped while a press or drag is active, so the move cursor set
            // by UpdateDrag stays. The hand cursor shows only when hovering a clickable area
            // outside a teleport.
            if(!mouseHeld && !dragging)
                Cursor = hover && portTransition == null && (PixelHud.SettingsBounds(ClientRectangle).Contains(e.Location) ||
                    ControlAt(e.Location) != WalkControl.None)
                    ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }
        private WalkControl ControlAt(Point point) {
            // Passes the client size rather than the frame size, so the quarter-based controls
            // grow with zoom. The current steering and route decide which controls are live; all
            // are off while aboard a moving bus.
            return WalkControls.At(point.X, point.Y, ClientSize.Width, ClientSize.Height,
                automaticDirection, route);
        }
        protected override void OnMouseCaptureChanged(EventArgs e) {
            // Losing capture for any reason, including another window taking it, ends the press,
            // so a drag cannot continue without the button held.
            base.OnMouseCaptureChanged(e); if(!Capture) EndDrag();
        }
        protected override void OnMouseWheel(MouseEventArgs e) {
            base.OnMouseWheel(e);
            ResizeByWheel(e.Delta);
        }
        /// <summary>
        /// Adds the delta to the carry and acts once whole 120-unit notches have built up. Two
        /// events of +60 give one step of +0.25 zoom. Integer division and remainder truncate
        /// toward zero, so -180 gives one step down and leaves -60 carried. The bottom-right corner
        /// is kept as the anchor, then clamped into the working area.
        /// </summary>
        private void ResizeByWheel(int delta) {
            wheelCarry += delta;
            int steps = wheelCarry / 120;
            if(steps == 0) return;
            wheelCarry %= 120;
            Rectangle area = Screen.FromRectangle(Bounds).WorkingArea;
            Point anchor = new Point(Right, Bottom);
            scale += steps * .25;
            ResizeIn(area);
            Location = new Point(Math.Max(area.Left, Math.Min(area.Right - Width, anchor.X - Width)),
                Math.Max(area.Top, Math.Min(area.Bottom - Height, anchor.Y - Height)));
            Invalidate();
        }
        /// <summary>
        /// Commands are handled here so they work without a focused child control; returning true
        /// consumes the key. Return opens or focuses the composer only while this window holds
        /// focus and the menu is closed.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message message, Keys key) {
            if(key == Keys.Return && ContainsFocus && !menu.Visible) {
                OpenComposer();
                return true;
            }
            // Escape closes an open composer and asks for focus to come back to this window.
            if(key == Keys.Escape && composer != null && ContainsFocus) {
                CloseComposer(true);
                return true;
            }
            // Mute toggles only when the menu and composer are closed, so typing the letter in
            // chat is not taken as a command.
            if(key == Keys.M && ContainsFocus && !menu.Visible && composer == null) {
                // Only a fresh key press toggles mute; auto-repeats are ignored.
                bool wasHeld = (message.LParam.ToInt64() & (1 << 30)) != 0;
                if(!wasHeld) { sound.ToggleMute(); SaveVolume(); }
                return true;
            }
            return base.ProcessCmdKey(ref message, key);
        }
        private void OpenComposer() {
            // A second Return while the composer is open only refocuses its input.
            if(composer != null) { composer.FocusInput(); return; }
            Capture = false;
            // Floating notices are cleared when the composer opens; ShowWorldChat adds no new ones
            // while it stays open.
            returningChatFocus = true;
            ClearChatNotices();
            composer = new ChatComposer(Screen.FromControl(this).WorkingArea, Bounds,
                online == null ? null : online.History) { TopMost = TopMost };
            composer.Sent += SendChat;
            // FormClosed resets the field so the next Return builds a fresh composer. Focus comes
            // back only if the close asked for it and this window is still visible.
            composer.FormClosed += delegate {
                composer = null;
                if(returningChatFocus && Visible) {
                    Activate();
                    Focus();
                }
            };
            composer.Show(this);
        }
        /// <summary>
        /// Moving or resizing the pet window moves the composer and the chat notices with it.
        /// </summary>
        protected override void OnLocationChanged(EventArgs e) {
            base.OnLocationChanged(e);
            PositionComposer();
            PositionChatNotices();
        }
        protected override void OnSizeChanged(EventArgs e) {
            base.OnSizeChanged(e);
            PositionComposer();
            PositionChatNotices();
        }
        /// <summary>
        /// The composer is placed relative to the pet window within the working area of the screen
        /// that holds the window.
        /// </summary>
        private void PositionComposer() {
            if(composer != null)
                composer.PlaceAbove(Screen.FromRectangle(Bounds).WorkingArea, Bounds);
        }
        /// <summary>
        /// World chat becomes a floating notice only while the composer is closed and the window is
        /// visible and not minimized. The notice window is created on the first notice and reused
        /// after that.
        /// </summary>
        private void ShowWorldChat(string text) {
            if(composer != null || !Visible || WindowState == FormWindowState.Minimized) return;
            chatNotices.Add(text, clock.Elapsed.TotalSeconds);
            if(noticeWindow == null) noticeWindow = new ChatNoticeWindow(this);
            PositionChatNotices();
        }
        /// <summary>
        /// Passes the current clock so the notice window can lay out notices by age.
        /// </summary>
        private void PositionChatNotices() {
            if(noticeWindow != null) noticeWindow.Place(Screen.FromRectangle(Bounds).WorkingArea,
                Bounds, chatNotices.Items, clock.Elapsed.TotalSeconds);
        }
        private void ClearChatNotices() {
            chatNotices.Clear();
            if(noticeWindow != null) noticeWindow.Hide();
        }
        /// <summary>
        /// The return value tells the composer whether the text was accepted. Port commands are
        /// checked first, so a command is never spoken as chat.
        /// </summary>
        private bool SendChat(string text) {
            if(TrailCommand.IsPort(text)) {
                // A new port is refused while the previous teleport animation is still playing.
                if(portTransition != null) {
                    ReportPortError("正在传送，请稍候");
                    return false;
                }
                int distance; int? station;
                // A port that fails to parse leaves pet, route and chat unchanged. The error
                // string is shown in the composer, not as a bubble.
                if(!TrailCommand.TryParsePort(text, out distance, out station)) {
                    ReportPortError("用法 1-100 或 /port 1，地块 1–12，距离为非负整数米");
                    return false;
                }
                // Online, the session performs the port and its Teleported event later calls
                // FinishPort; the request's result is passed back to the composer.
                if(online != null) return online.RequestPort(distance, station);
                // The origin is captured before PlaceAfterPort moves the pet, so the animation can
                // still show the departure pose and whether the pet was on foot.
                PortOrigin origin = new PortOrigin(pet, !route.Riding);
                route.PlaceAfterPort(pet, distance, station);
                FinishPort(origin);
                return true;
            }
            // Online speech goes to the session with the nearby-only choice; offline speech wakes
            // the pet, adds a local bubble and plays the bubble sound for index 0.
            if(online != null) return online.Say(text, nearbyOnly);
            pet.WakeForSpeech(); speech.Add(text); sound.PlayChatBubble(0); Invalidate();
            return true;
        }
        /// <summary>
        /// Shared by offline ports and the session's Teleported event. Steering is reset, so a walk
        /// started before the port does not continue after it. The animation is created only for a
        /// visible, non-minimized window, and the camera snaps to the new position behind the
        /// animation.
        /// </summary>
        private void FinishPort(PortOrigin origin) {
            automaticDirection = 0;
            ClearPortTransition();
            if(Visible && WindowState != FormWindowState.Minimized)
                portTransition = new PortTransition(origin, camera, pet);
            camera = TargetCamera();
            SaveState();
            if(WindowState == FormWindowState.Minimized) return;
            PlaceFrame(); Invalidate();
        }
        /// <summary>
        /// Disposing releases the animation's captured departure frame; the null check makes
        /// repeated calls harmless.
        /// </summary>
        private void ClearPortTransition() {
            if(portTransition == null) return;
            portTransition.Dispose();
            portTransition = null;
        }
        /// <summary>
        /// Errors are shown only in an open composer; without one they are dropped.
        /// </summary>
        private void ReportPortError(string message) {
            if(composer != null) composer.ShowCommandError(message);
        }
        private void ReportChatError(string text, string message) {
            if(composer != null) composer.ShowSendError(text, message);
        }
        /// <summary>
        /// Each malformed command (missing argument, out-of-range values, double dash, fraction, no
        /// prefix on a station-only form) must return false and leave pet X and the bubble count
        /// unchanged. The working ports show eight world units per meter: 1-100 lands at 800.
        /// 12-100 lands at 11×23040 + 800 = 254240. 01-2880 is 23040 units, clamped to 23039 so it
        /// stays in terrain 1. An oversized offset clamps to 276479, the last X of the world.
        /// </summary>
        internal void VerifyPortCommand() {
            int bubbles = speech.Count; double before = pet.X;
            foreach(string command in new[] { "/port", "/port 00-255", "/port 13", "14-100",
                "/port 1--1", "/port 1-2.5" }) {
                Require(!SendChat(command) && pet.X == before && speech.Count == bubbles,
                    "invalid port leaves the player and chat unchanged");
            }
            // Starts from a walking rider so the first valid port also proves it clears steering
            // and takes the pet off the bus.
            automaticDirection = 1; route.SetOnlinePassenger(0);
            Require(SendChat("1-100") && pet.X == 800 && camera == TargetCamera() &&
                automaticDirection == 0 && !route.Riding && speech.Count == bubbles,
                "port uses terrain-local meters and exits the bus");
            Require(SendChat("/PORT 12-100") && pet.X == 254240,
                "prefixed meter command uses the final terrain");
            Require(SendChat("/port 01-2880") && pet.X == 23039,
                "a port at the terrain width stays inside that terrain");
            Require(SendChat("12-99999999999999999999999999") && pet.X == 276479,
                "large offsets clamp without overflowing");
            for(int station = 1; station <= 12; station++) {
                Require(SendChat("/port " + station) && pet.X == Route.Station(station - 1),
                    "a station command reaches the center of its terrain");
            }
            // The station span runs from 79 units left to 92 units right of the station center. A
            // meter port that lands inside it is pushed out: 1450 m lands 80 units right of the
            // 1440 m point and exits right to center + 93, while 1440 m exits left to center − 80,
            // the shorter way out.
            int stationCenter = Route.Station(0);
            int startRight = stationCenter + 92 + 1;
            int startLeft = stationCenter - 79 - 1;
            Require(SendChat("1-1450") && pet.X == startRight,
                "a meter port moves past the station sign on the right");
            Require(SendChat("1-1440") && pet.X == startLeft,
                "a meter port at the center chooses the shorter path out of the station");
            // Advances just past the next bus arrival to show that a pet placed outside the span
            // is not boarded automatically, while a station-only port onto the platform is.
            route.Advance(route.NextArrival(0) + .025, pet, 0, true);
            Require(route.AtStop(0) != null && !route.Riding && pet.X == startLeft,
                "the landing is outside automatic boarding");
            Require(SendChat("/port 1") && pet.X == stationCenter,
                "station-only port goes directly to the platform");
            route.Advance(.025, pet, 0, true);
            Require(route.Riding, "returning to the platform restores automatic boarding");
        }
        /// <summary>
        /// Follows one animation through its timeline. At 0 s the departure pose is fully visible.
        /// At 0.22 s it brightens and fades. At 0.44 s the destination scene appears, the animal
        /// hidden and the camera offset −52 from its target. At 0.72 s the animal fades in as the
        /// camera overshoots. Just past 1 s everything settles. Leaving a bus shows the glow
        /// without the passenger.
        /// </summary>
        internal void VerifyPortAnimation() {
            Pet departure = new Pet(), arrival = new Pet();
            departure.SetOnTrail(276460); arrival.SetOnTrail(35);
            double sourceCamera = Route.Wrap(departure.X - 126);
            double destinationCamera = Route.Wrap(arrival.X - 126);
            PortTransition transition = new PortTransition(
                new PortOrigin(departure, true), sourceCamera, arrival);
            Require(!transition.OnArrival && transition.VisiblePose(arrival).X == departure.X &&
                transition.Glow.Opacity == 1, "a port keeps the visible actor in the original scene at the start");
            transition.Advance(.22);
            Require(transition.Glow.Light > 0 && transition.Glow.Opacity < 1 &&
                transition.Glow.Opacity > 0, "the original animal brightens before it fades");
            transition.Advance(.22);
            Require(transition.OnArrival && transition.VisiblePose(arrival) == arrival &&
                transition.Glow.Opacity == 0 && transition.CutGlowAlpha > 0 &&
                Math.Abs(Route.Offset(destinationCamera, transition.Camera(destinationCamera)) + 52) < .001,
                "the destination scene enters as the animal is hidden at peak light");
            double settle = .28;
            transition.Advance(settle);
            Require(transition.Glow.Opacity > 0 &&
                Route.Offset(destinationCamera, transition.Camera(destinationCamera)) > 0,
                "the arriving animal reappears as the destination camera overshoots and returns");
            transition.Advance(settle + .001);
            Require(!transition.Advance(0) && transition.Glow.Opacity == 1 &&
                transition.Glow.Light == 0 && transition.Camera(destinationCamera) == destinationCamera,
                "the transition settles after one second");
            PortTransition offBus = new PortTransition(new PortOrigin(departure, false),
                sourceCamera, arrival);
            offBus.Advance(.2);
            Require(offBus.Glow.Opacity == 0 && offBus.Glow.Light > 0,
                "leaving a bus shows light while its passenger stays hidden");
        }
        internal void VerifyComposerPosition() {
            // The display sits at negative X, like a monitor left of the primary one, to check
            // placement in negative coordinates. The composer sits 6 px above the window, matches
            // its left edge and width, and flips to 6 px below it when there is no room above.
            var display = new Rectangle(-850, 0, 850, 640);
            var window = new Rectangle(-700, 300, 630, 180);
            using(var composer = new ChatComposer(display, window, null)) {
                Require(composer.Left == window.Left && composer.Bottom == window.Top - 6 &&
                    composer.Font.Unit == GraphicsUnit.Pixel && composer.Font.Size == 14,
                    "chat uses 14 pixels above the left edge of the pet window");
                window = new Rectangle(-750, 230, 280, 94);
                composer.PlaceAbove(display, window);
                Require(composer.Left == window.Left && composer.Bottom == window.Top - 6 &&
                    composer.Width == window.Width,
                    "open chat follows the owner as it moves and resizes");
                window.Y = 2;
                composer.PlaceAbove(display, window);
                Require(composer.Top == window.Bottom + 6 && display.Contains(composer.Bounds),
                    "chat stays on screen near the top edge");
            }
            // Sixteen records with ids 1–16. The composer shows the newest five, ids 12–16, and
            // scrolling back reaches id 1, still with five visible rows.
            var history = new ChatHistory(null);
            for(int record = 1; record <= 16; record++) history.Add(new ChatRecord {
                messageId = record.ToString(), nickname = "旅客", text = "湖边见",
                serverTimeMs = 1760000000000L + record });
            window = new Rectangle(-700, 400, 630, 180);
            using(var composer = new ChatComposer(display, window, history)) {
                Require(composer.VisibleHistoryRows == 5 && composer.Bottom == window.Top - 6 &&
                    history.Page()[0].messageId == "12", "chat opens above the window with the newest five records");
                composer.VerifyHistoryStyleAndWheel(11);
                Require(composer.VisibleHistoryRows == 5 && history.Page()[0].messageId == "1",
                    "older chat fills the history panel");
            }
        }
        private void CloseComposer(bool returnFocus) {
            // Records whether focus should come back before closing, because the composer's
            // FormClosed handler reads this flag when it runs.
            returningChatFocus = returnFocus;
            if(composer != null) composer.Close();
        }
        protected override void WndProc(ref Message m) {
            // Answers the Win32 mouse-activation message itself, returning the activate result,
            // instead of passing it to the base handling.
            if(m.Msg == 0x21) { m.Result = new IntPtr(1); return; }
            base.WndProc(ref m);
        }
        protected override void OnDeactivate(EventArgs e) {
            // Losing activation ends any press and releases capture, so no drag continues while
            // another window is active.
            base.OnDeactivate(e); Capture = false; EndDrag(); Invalidate();
        }
        /// <summary>
        /// Checks that movement keys and their key messages, built as WM_KEYDOWN (0x100), are
        /// neither consumed nor move the pet. It then drives the click areas: left, middle and
        /// right at 1/8, 1/2 and 7/8 of the width. It covers starting, reversing and stopping a
        /// walk, jumping, sleeping after five idle seconds, waking on speech, wrapping across the
        /// world seam, boarding, disembarking and reboarding, and a full loop that sets all 12
        /// region bits (4095). It finishes by calling the smaller checks.
        /// </summary>
        internal void VerifyControls() {
            double originalX = pet.X; int originalFacing = pet.Facing;
            foreach(Keys key in new[] { Keys.W, Keys.A, Keys.S, Keys.D,
                    Keys.Left, Keys.Up, Keys.Right, Keys.Down }) {
                Message message = Message.Create(Handle, 0x100, new IntPtr((int)key), new IntPtr(1));
                Require(!ProcessCmdKey(ref message, key), "the former movement key is not consumed: " + key);
                OnKeyDown(new KeyEventArgs(key)); UpdateFrame(.025); OnKeyUp(new KeyEventArgs(key));
                Require(pet.X == originalX && pet.Height == 0 && pet.Motion == AnimalMotion.Stand &&
                    pet.Facing == originalFacing, "the former movement key does not change the pet: " + key);
            }
            OnMouseEnter(EventArgs.Empty);
            int leftCenter = ClientSize.Width / 8, middle = ClientSize.Width / 2,
                rightCenter = ClientSize.Width * 7 / 8;
            // Pressing at the right quarter and releasing at the left fails the same-control rule,
            // so steering stays 0.
            OnMouseDown(SceneMouseEvent(rightCenter));
            OnMouseUp(SceneMouseEvent(leftCenter));
            Require(automaticDirection == 0, "releasing far from the press cancels the click");
            Require(ControlAt(SceneMouseEvent(middle).Location) == WalkControl.Jump,
                "the middle can jump while idle on foot");
            ClickSceneryAt(rightCenter);
            Require(automaticDirection == 1, "the right quarter starts a walk");
            ClickSceneryAt(rightCenter);
            Require(automaticDirection == 0, "the active arrow can cancel walking before the first frame");
            ClickSceneryAt(rightCenter);
            for(int i = 0; i < 32; i++) UpdateFrame(.025);
            Require(pet.X > originalX + 30 && Route.Offset(11276, camera) > 20 && pet.Walking,
                "a right-side click moves the pet and camera");

            double walkingX = pet.X;
            // A settings click whose menu opening is cancelled must not stop the walk; the
            // temporary Opening handler is removed in finally even if a check throws.
            var cancelledSettings = new MouseEventArgs(MouseButtons.Left, 1,
                PixelHud.SettingsBounds(ClientRectangle).Left + 1,
                PixelHud.SettingsBounds(ClientRectangle).Top + 1, 0);
            bool settingsRequested = false;
            CancelEventHandler contextOpening = delegate(object sender, CancelEventArgs e) {
                settingsRequested = true; e.Cancel = true;
            };
            menu.Opening += contextOpening;
            try { OnMouseDown(cancelledSettings); OnMouseUp(cancelledSettings); }
            finally { menu.Opening -= contextOpening; }
            Require(settingsRequested && automaticDirection == 1 && pet.Walking,
                "opening settings preserves the active walk");

            AnimalKind oldAnimal = pet.Animal;
            // Clicking the animal row keeps the walk going. The original animal is restored with
            // ChangeAnimal afterwards so later checks use the same sprite.
            menu.Items[0].PerformClick();
            UpdateFrame(.025);
            Require(pet.Animal == AnimalArt.Next(oldAnimal) && pet.X > walkingX &&
                automaticDirection == 1 && pet.Walking,
                "selecting a settings option preserves the active walk");
            pet.ChangeAnimal(oldAnimal);
            double turnX = pet.X;
            ClickSceneryAt(rightCenter);
            UpdateFrame(.025);
            Require(pet.X == turnX && automaticDirection == 0 && !pet.Walking,
                "clicking the active right arrow stops immediately");
            ClickSceneryAt(rightCenter);
            UpdateFrame(.025);

            ClickSceneryAt(leftCenter);
            double beforeTurn = pet.X;
            for(int i = 0; i < 16; i++) UpdateFrame(.025);
            Require(pet.X < beforeTurn && automaticDirection == -1 && pet.Walking,
                "the opposite arrow turns without pausing");
            turnX = pet.X;
            ClickSceneryAt(leftCenter);
            UpdateFrame(.025);
            Require(pet.X == turnX && automaticDirection == 0 && !pet.Walking,
                "clicking the active left arrow stops immediately");
            ClickSceneryAt(leftCenter);
            UpdateFrame(.025);

            Require(ControlAt(SceneMouseEvent(middle).Location) == WalkControl.Pause,
                "the middle is active while walking");
            ClickSceneryAt(middle);
            double stoppedX = pet.X;
            UpdateFrame(.025);
            Require(pet.X == stoppedX && automaticDirection == 0 && !pet.Walking && pet.Height == 0,
                "the middle stops immediately");
            ClickSceneryAt(middle);
            UpdateFrame(.025);
            Require(pet.X == stoppedX && automaticDirection == 0 &&
                pet.Motion == AnimalMotion.Jump && pet.Height > 0,
                "an idle middle click jumps in place");
            double jumpTime = pet.MotionTime;
            ClickSceneryAt(middle);
            Require(pet.MotionTime == jumpTime, "another click does not restart an airborne jump");
            // The exact remaining jump time of the animal under test is passed in one advance, so
            // the landing event is reported on that call.
            Require(pet.Advance(.6776315789473685, 0, false) == MotionEvent.Land,
                "the jump completes with a landing");
            pet.Advance(.245, 0, false); pet.Advance(5, 0, false);
            Require(pet.Sleeping, "the desk pet falls asleep while standing still");
            SendChat("测试发言");
            Require(pet.Motion == AnimalMotion.Stand && speech.Count == 1,
                "sending chat wakes the desk pet and adds a bubble");

            speech.Clear();
            int frameCamera = (int)Math.Round(camera);
            // The fourth Render argument on and off leaves the bank pixel at row 69 identical but
            // changes the water pixel at row 87, so the reflection is confined below the bank.
            scene.Render(frameCamera, pet, route, true, 360, false);
            int bankPixel = scene.Frame.GetPixel(70, 69).ToArgb();
            int waterPixel = scene.Frame.GetPixel(70, 87).ToArgb();
            scene.Render(frameCamera, pet, route, false, 360, false);
            Require(bankPixel == scene.Frame.GetPixel(70, 69).ToArgb(), "reflection stays below bank");
            Require(waterPixel != scene.Frame.GetPixel(70, 87).ToArgb(), "reflection changes water");
            // A fresh pet stands at 4.99 s and sleeps at exactly 5 s of idleness. Speech resets
            // the idle clock and motion time, and walking wakes it.
            Pet sleeping = new Pet();
            sleeping.Advance(4.99, 0, false);
            Require(sleeping.Motion == AnimalMotion.Stand, "idle pet stands before five seconds");
            sleeping.Advance(.01, 0, false);
            Require(sleeping.Sleeping, "idle pet sleeps at five seconds");
            sleeping.WakeForSpeech();
            Require(sleeping.Motion == AnimalMotion.Stand && sleeping.MotionTime == 0,
                "speech immediately restores standing");
            sleeping.Advance(4.99, 0, false);
            Require(!sleeping.Sleeping, "speech starts a fresh five-second idle period");
            sleeping.Advance(.01, 0, false);
            Require(sleeping.Sleeping, "the pet sleeps again after five seconds of silence and no movement");
            sleeping.Advance(.025, 1, false);
            Require(sleeping.Walking && !sleeping.Sleeping, "wake on movement");
            sleeping.WakeForSpeech();
            Require(sleeping.Motion == AnimalMotion.Walk,
                "speech during a walk leaves the walk in progress");
            // 276479.9 plus one tick to the right wraps below 1, and 0.1 to the left wraps above
            // 276479, so the world is a 276480-unit loop.
            sleeping.SetOnTrail(276479.9); sleeping.Advance(.025, 1, false);
            Require(sleeping.X < 1 && sleeping.Walking, "walk right across world seam");
            sleeping.SetOnTrail(.1); sleeping.Advance(.025, -1, false);
            Require(sleeping.X > 276479 && sleeping.Walking, "walk left across world seam");
            // 52 units before station 0 is inside the boarding span; up to 160 ticks (4 s) are
            // allowed for a bus to pick the pet up.
            pet.SetOnTrail(Route.Station(0) - 52);
            for(int i = 0; i < 160 && !route.Riding; i++) UpdateFrame(.025);
            Require(route.Riding, "automatic boarding within station");
            ClickSceneryAt(rightCenter);
            UpdateFrame(.025);
            Require(!route.Riding && pet.X > Route.Station(0) && Route.AtStation(pet.X),
                "the right quarter disembarks at an open stop");
            ClickSceneryAt(middle); UpdateFrame(.025);
            Require(!route.Riding, "disembarking does not immediately reboard");
            for(int i = 0; i < 36; i++) UpdateFrame(.025);
            Require(route.Riding, "stopping in the station allows reboarding");
            ClickSceneryAt(leftCenter);
            UpdateFrame(.025);
            Require(!route.Riding && pet.X < Route.Station(0),
                "the left quarter disembarks at an open stop");
            // After leaving the bus to the left, the pet walks out of the span and stops. The bus
            // still waits at stop 0, yet the pet is not reboarded.
            for(int i = 0; i < 39; i++) UpdateFrame(.025);
            ClickSceneryAt(middle);
            for(int i = 0; i < 36; i++) UpdateFrame(.025);
            Require(!route.Riding && !Route.AtStation(pet.X) && route.AtStop(0) != null,
                "walking out of the station avoids reboarding while the bus waits");
            // Walking right for 5422 one-second steps sets one bit per region visited. 4095 has
            // all 12 bits set, and the walker ends back in region 0.
            int regions = 0; Pet walker = new Pet();
            for(int i = 0; i < 5422; i++) {
                walker.Advance(1, 1, true);
                regions |= 1 << Route.Region(walker.X);
            }
            Require(regions == 4095 && Route.Region(walker.X) == 0,
                "walking a full loop reaches all biomes");
            VerifyFleet();
            VerifyContinuousRide();
            VerifyLandscapeSeam();
            VerifyDaylight();
            VerifyHudVisibility();
            Require(Route.AtStation(Route.Station(0) + 57), "platform sign is inside the station");
            // Compares the surf channel of the recorded soundscape at station 0 and station 3; the
            // first must be louder by more than 0.15.
            VerifyBusRendering(); int slot = (int)Recording.Surf;
            Require(scene.Listen(Route.Station(0), route, 360).Left[slot] >
                scene.Listen(Route.Station(3), route, 360).Left[slot] + .15,
                "recorded surf follows the coast");
            VerifyWindowGestures();
        }
        private void ClickSceneryAt(int x) {
            // Press and release at the same point in one call pass every click rule in OnMouseUp,
            // including the 0.32 s limit.
            MouseEventArgs press = SceneMouseEvent(x); OnMouseDown(press); OnMouseUp(press);
        }
        private MouseEventArgs SceneMouseEvent(int x) {
            // Points at the vertical middle of the client area, where the walk controls are
            // hit-tested.
            return new MouseEventArgs(MouseButtons.Left, 1, x, ClientSize.Height / 2, 0);
        }
        /// <summary>
        /// Checks HUD visibility on the unscaled frame: readouts, arrows, settings and online count
        /// hidden without hover and shown with it. It covers station distances that wrap at both
        /// world edges, the arrival notice while riding, and the controls locked while a bus moves
        /// but open again when it docks. Distances format as rounded meters.
        /// </summary>
        private void VerifyHudVisibility() {
            Route distanceRoute = new Route();
            Pet distancePet = new Pet(); distancePet.SetOnTrail(Route.Station(0));
            double stopDistance, nextDistance;
            Route.StationDistances(distancePet.X, out stopDistance, out nextDistance);
            Require(stopDistance == Route.RegionWidth && nextDistance == Route.RegionWidth,
                "station center points to adjacent stops");
            Route.StationDistances(-8, out stopDistance, out nextDistance);
            Require(stopDistance == Route.Station(0) - 8 && nextDistance == Route.Station(0) + 8,
                "station distances wrap at the left edge");
            Route.StationDistances(276504, out stopDistance, out nextDistance);
            Require(stopDistance == Route.Station(0) + 24 && nextDistance == Route.Station(0) - 24,
                "station distances wrap at the right edge");
            // Fixed HUD areas measured in the unscaled frame; Stamp over each one reports whether
            // anything was drawn there.
            var frameBounds = new Rectangle(0, 0, Grove.Width, Grove.Height);
            var leftReadout = new Rectangle(0, frameBounds.Bottom - 19, 48, 19);
            var rightReadout = new Rectangle(frameBounds.Right - 48, frameBounds.Bottom - 19, 48, 19);
            var onlineReadout = new Rectangle(frameBounds.Width / 2 - 51, frameBounds.Bottom - 22, 102, 22);
            var settings = PixelHud.SettingsBounds(frameBounds);
            var leftArrow = new Rectangle(5, frameBounds.Height / 2 - 17, 36, 34);
            var rightArrow = new Rectangle(frameBounds.Width - 41, leftArrow.Y, 36, 34);
            var pauseButton = new Rectangle(frameBounds.Width / 2 - 13, leftArrow.Y, 26, 34);
            var placeWithTime = new Rectangle(0, 0, settings.Left, 27);
            var nextArrivals = new Rectangle(leftArrow.Left, 44, leftArrow.Width, 20);
            using(Bitmap image = new Bitmap(frameBounds.Width, frameBounds.Height))
            using(Graphics graphics = Graphics.FromImage(image)) {
                // Half-pixel offset matches how the frame is sampled, so the stamps are
                // repeatable.
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                hud.Draw(graphics, frameBounds, distancePet, distanceRoute, false, false, false, 2, false);
                Require(Stamp(image, settings) == 0 && Stamp(image, onlineReadout) == 0 &&
                    Stamp(image, leftArrow) == 0, "settings, arrows and the online count are hidden without hover");
                hud.Draw(graphics, frameBounds, distancePet, distanceRoute, true, false, false, 2, false);
                int waiting = Stamp(image, placeWithTime);
                Require(waiting != 0 && Stamp(image, leftArrow) != 0 && Stamp(image, rightArrow) != 0 &&
                    Stamp(image, pauseButton) == 0, "station waiting and both arrows appear on hover");
                VerifyHudZoom(distancePet, distanceRoute);
                graphics.Clear(Color.Transparent);
                hud.Draw(graphics, frameBounds, distancePet, distanceRoute, true, false, false, 2, false, WalkControl.None, 0, 0, true);
                int pedestrianWaiting = Stamp(image, placeWithTime);
                Require(pedestrianWaiting != waiting,
                    "waiting text is hidden while reboarding is blocked");
                graphics.Clear(Color.Transparent);
                while(!distanceRoute.Riding) distanceRoute.Advance(.025, distancePet, 0, true);
                hud.Draw(graphics, frameBounds, distancePet, distanceRoute, true, false, false, 2, false);
                Require(Stamp(image, placeWithTime) == pedestrianWaiting &&
                    Stamp(image, settings) != 0 && Stamp(image, onlineReadout) != 0 &&
                    Stamp(image, leftReadout) != 0 && Stamp(image, rightReadout) != 0,
                    "a docked passenger sees the place, distances and online count");
                graphics.Clear(Color.Transparent);
                hud.Draw(graphics, frameBounds, distancePet, distanceRoute, false, false, false, 2, false);
                Color cleared = image.GetPixel(30, 12);
                Require(cleared.A == 0 && Stamp(image, settings) == 0 && Stamp(image, leftReadout) == 0 &&
                    Stamp(image, rightReadout) == 0 && Stamp(image, onlineReadout) == 0,
                    "mouse leave hides the readouts and top overlays");
                // Advancing just past the dwell time sets the bus moving. At that point every walk
                // control reads None and the notice names the next stop.
                distanceRoute.Advance(distanceRoute.PassengerBus.Remaining + .05, distancePet, 0, true);
                Require(distanceRoute.NextStopArrival == "03:50后到达" + Route.Names[1] &&
                    WalkControls.At(20, 45.0, frameBounds.Width, frameBounds.Height, 0, distanceRoute) == WalkControl.None &&
                    WalkControls.At(frameBounds.Right - 20, 45.0, frameBounds.Width, frameBounds.Height, 0,
                        distanceRoute) == WalkControl.None &&
                    WalkControls.At(frameBounds.Width / 2, 45.0,
                        frameBounds.Width, frameBounds.Height, 0, distanceRoute) == WalkControl.None,
                    "the departure points to the next stop and locks all movement while aboard");
                hud.Draw(graphics, frameBounds, distancePet, distanceRoute, false, false, false, 2, false);
                Require(Stamp(image, placeWithTime) == 0 && Stamp(image, settings) == 0 && Stamp(image, onlineReadout) == 0,
                    "the arrival notice and other overlays are hidden off hover");
                hud.Draw(graphics, frameBounds, distancePet, distanceRoute, false, false, false, 2, true);
                Require(Stamp(image, placeWithTime) == 0 && Stamp(image, settings) != 0,
                    "opening settings alone does not keep the arrival notice visible");
                graphics.Clear(Color.Transparent);
                hud.Draw(graphics, frameBounds, distancePet, distanceRoute, true, false, false, null, false, WalkControl.Right, 0, 0);
                Require(Stamp(image, placeWithTime) != 0 && Stamp(image, nextArrivals) == 0 &&
                    Stamp(image, rightArrow) == 0,
                    "hover brings back the arrival notice while the bus is moving");
                distanceRoute.Advance(distanceRoute.PassengerBus.UntilNextStop + .05, distancePet, 0, true);
                graphics.Clear(Color.Transparent);
                hud.Draw(graphics, frameBounds, distancePet, distanceRoute, true, false, false, null, false, WalkControl.Right, 0, 0);
                Require(distanceRoute.NextStopArrival == null && Stamp(image, nextArrivals) != 0 &&
                    Stamp(image, rightArrow) != 0 &&
                    WalkControls.At(frameBounds.Right - 20, 45.0, frameBounds.Width, frameBounds.Height, 0,
                        distanceRoute) == WalkControl.Right &&
                    WalkControls.At(frameBounds.Width / 2, 45.0,
                        frameBounds.Width, frameBounds.Height, 0, distanceRoute) == WalkControl.None,
                    "docking restores disembarkation arrows and clears the arrival notice");
                graphics.Clear(Color.Transparent);
                Pet offStop = new Pet(); offStop.SetOnTrail(Route.Station(0) - 200);
                Route offRoute = new Route();
                hud.Draw(graphics, frameBounds, offStop, offRoute, true, false, false, null, false);
                Require(image.GetPixel(30, 12).A > 0 && Stamp(image, onlineReadout) == 0 &&
                    !offRoute.WaitingAtStop(offStop, 0), "outside a station hover shows the place without a wait or online count");
                int arrowIdle = Stamp(image, leftArrow);
                graphics.Clear(Color.Transparent);
                hud.Draw(graphics, frameBounds, offStop, offRoute, true, false, false, null, false, WalkControl.Left, 0, 0);
                Require(Stamp(image, leftArrow) != arrowIdle && Stamp(image, pauseButton) == 0,
                    "only the hovered arrow grows");
                graphics.Clear(Color.Transparent);
                hud.Draw(graphics, frameBounds, offStop, offRoute, true, false, false, null, false,
                    WalkControl.Pause, -1, 0);
                int leftHovered = Stamp(image, leftArrow), pauseShown = Stamp(image, pauseButton),
                    rightHovered = Stamp(image, rightArrow);
                graphics.Clear(Color.Transparent);
                hud.Draw(graphics, frameBounds, offStop, offRoute, true, false, false, null, false,
                    WalkControl.Pause, -1, .5);
                Require(leftHovered != arrowIdle && Stamp(image, leftArrow) != leftHovered &&
                    Stamp(image, rightArrow) == rightHovered && pauseShown != 0 &&
                    Stamp(image, pauseButton) == pauseShown,
                    "only the active direction has an orbit and center hover shows pause");
                graphics.Clear(Color.Transparent);
                hud.Draw(graphics, frameBounds, offStop, offRoute, true, false, false, null, false,
                    WalkControl.Pause, 0, 0);
                Require(Stamp(image, pauseButton) == 0 && Stamp(image, leftArrow) == arrowIdle,
                    "stopping clears the orbit and hides pause even when the pointer stays in the middle");
                int distanceHidden = Stamp(image, leftReadout), distanceShown = Stamp(image, rightReadout);
                Route.StationDistances(offStop.X, out stopDistance, out nextDistance);
                // offStop stands 200 units before station 0, so the next station is 200 away and
                // the previous one 23040 − 200 = 22840. 200 formats as 25m and 204 as 26m, eight
                // units per meter with halves rounded up.
                Require(stopDistance == 22840 && nextDistance == 200 &&
                    PixelHud.FormatDistance(nextDistance) == "25m" &&
                    PixelHud.FormatDistance(204) == "26m",
                    "station distances use rounded integer meters");
                offStop.SetOnTrail(offStop.X + 80);
                graphics.Clear(Color.Transparent);
                hud.Draw(graphics, frameBounds, offStop, offRoute, true, false, false, null, false);
                Require(Stamp(image, leftReadout) != distanceHidden &&
                    Stamp(image, rightReadout) != distanceShown,
                    "both rendered distances update while hovering as the pet moves");
                graphics.Clear(Color.Transparent);
                hud.Draw(graphics, frameBounds, offStop, offRoute, true, false, false, 1, false);
                int oneOnline = Stamp(image, onlineReadout);
                graphics.Clear(Color.Transparent);
                hud.Draw(graphics, frameBounds, offStop, offRoute, true, false, false, 2, false);
                Require(oneOnline != 0 && Stamp(image, onlineReadout) != oneOnline,
                    "the bottom center online count updates while hovering");
                Require(Stamp(image, new Rectangle(frameBounds.Width / 2 - 38,
                    onlineReadout.Top, 25, onlineReadout.Height)) != 0 &&
                    image.GetPixel(onlineReadout.Left, onlineReadout.Top + 10).A == 0,
                    "the online readout has a label and transparent edges");
                Require(Stamp(image, settings) != 0 && ContextMenuStrip == null,
                    "the settings button remains visible on hover");
            }
        }
        /// <summary>
        /// Draws the HUD at 400×94 and at double size. The place text, the waiting status and the
        /// settings button keep their pixel size, and the online label stays centered. The walk
        /// quarters scale with width: at both widths the column just left of width/4 is Left,
        /// width·3/4 is Right, and width/4 while walking is Pause.
        /// </summary>
        private void VerifyHudZoom(Pet pet, Route route) {
            var bounds = new Rectangle(0, 0, 400, 94);
            var doubled = new Rectangle(0, 0, bounds.Width * 2, bounds.Height * 2);
            using(Bitmap normal = new Bitmap(bounds.Width, bounds.Height))
            using(Graphics normalGraphics = Graphics.FromImage(normal))
            using(Bitmap zoomed = new Bitmap(doubled.Width, doubled.Height))
            using(Graphics zoomedGraphics = Graphics.FromImage(zoomed)) {
                normalGraphics.PixelOffsetMode = zoomedGraphics.PixelOffsetMode =
                    System.Drawing.Drawing2D.PixelOffsetMode.Half;
                hud.Draw(normalGraphics, bounds, pet, route, true, false, false, 2, false);
                hud.Draw(zoomedGraphics, doubled, pet, route, true, false, false, 2, false);
                var normalPlace = new Rectangle(0, 0, bounds.Width - 33, 29);
                Require(Stamp(zoomed, normalPlace) == Stamp(normal, normalPlace),
                    "the place and waiting status keep their size at double zoom");
                var normalSettings = PixelHud.SettingsBounds(bounds);
                var zoomedSettings = PixelHud.SettingsBounds(doubled);
                Require(normalSettings.Size == zoomedSettings.Size &&
                    Stamp(zoomed, zoomedSettings) == Stamp(normal, normalSettings),
                    "the settings button keeps its size at double zoom");
                foreach(int width in new[] { bounds.Width, doubled.Width }) {
                    Require(WalkControls.At(width / 4 - 1, 40.0, width,
                        bounds.Height, 0, route) == WalkControl.Left, "the left quarter expands with zoom");
                    Require(WalkControls.At(width * 3 / 4, 40.0, width,
                        bounds.Height, 0, route) == WalkControl.Right, "the right quarter expands with zoom");
                    Require(WalkControls.At(width / 4, 40.0, width,
                        bounds.Height, 1, route) == WalkControl.Pause,
                        "the pause area starts at the one-quarter boundary");
                }
                var normalRead = new Rectangle(bounds.Width / 2 - 45, bounds.Bottom - 22, 90, 22);
                var offsetZoomedRead = normalRead; offsetZoomedRead.Offset((doubled.Width - bounds.Width) / 2,
                    doubled.Height - bounds.Height);
                Require(Stamp(zoomed, offsetZoomedRead) == Stamp(normal, normalRead),
                    "the online label stays centered at double zoom");
            }
        }
        /// <summary>
        /// Folds the alpha of every pixel in the region into a wrapping 31-multiplier hash. An
        /// entirely transparent region always yields 0, which the checks take as nothing drawn; any
        /// drawing changes the value unless the hash happens to cancel out.
        /// </summary>
        private static int Stamp(Bitmap frame, Rectangle region) {
            unchecked {
                int value = 0;
                for(int y = region.Top; y < region.Bottom; y++)
                    for(int x = region.Left; x < region.Right; x++)
                        value = value * 31 + frame.GetPixel(x, y).A;
                return value;
            }
        }
        /// <summary>
        /// Serializes the defaults with an edited first location and two extra signature elements,
        /// one near the world's end and one near its start. It applies the parsed result and checks
        /// that a cached tile, the water value and the place name change while station distances do
        /// not. The scene is reset in finally, and a malformed color is rejected with
        /// FormatException.
        /// </summary>
        internal void VerifyTerrainConfig() {
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            TerrainConfig config = WorldTerrain.Defaults();
            config.locations[0].name = "编辑测试"; config.locations[0].water = 0;
            config.locations[0].foliage = 0; config.locations[0].landmark = 8;
            config.locations[0].relief = 1.8; config.locations[0].pathColor = "#fe36bc";
            config.elements.Add(SceneElement.Make("signature-0-0", ElementKind.Signature, 276464, 65,
                0, 0, 1, 180, 1));
            config.elements.Add(SceneElement.Make("+distance-test", ElementKind.Signature, 48, 65,
                0, 0, 1, 180, 1));
            string json = serializer.Serialize(config);
            scene.Render(1200, new Pet(), new Route(), true, 360, false);
            int original = scene.Frame.GetPixel(80, 67).ToArgb(); double stopDistance, nextDistance;
            try {
                scene.ApplyTerrain(TerrainConfig.Parse(json));
                Route.StationDistances(24, out stopDistance, out nextDistance);
                Require(stopDistance == Route.Station(0) + 24 &&
                    nextDistance == Route.Station(0) - 24,
                    "moved and added landmarks do not change the station distances");
                scene.Render(1200, new Pet(), new Route(), true, 360, false);
                var edited = scene.Frame.GetPixel(80, 67);
                Require(edited.ToArgb() != original && edited.R > 240 && edited.B > 175 &&
                    WorldTerrain.Water(1400) == 0 && WorldTerrain.Place(1400).EndsWith("编辑测试"),
                    "editor config updates a cached terrain tile, water and location label");
            } finally { scene.ApplyTerrain(null); }
            bool rejected = false;
            try { TerrainConfig.Parse(json.Replace("#fe36bc", "broken")); }
            catch(FormatException) { rejected = true; }
            Require(rejected, "invalid editor terrain is rejected");
        }
        /// <summary>
        /// Each of the 12 regions × 4 slots must have exactly one signature element near its
        /// catalog X, with a unique id and the catalog label. It must render an opaque pixel at the
        /// frame center. The cave station's top pixel must look the same at two different times of
        /// day.
        /// </summary>
        internal void VerifyBiomeCatalog() {
            var assigned = new HashSet<string>();
            for(int region = 0; region < 12; region++)
                for(int slot = 0; slot < 4; slot++) {
                    int x = Biomes.LandmarkX(region, slot);
                    SceneElement item = WorldTerrain.Signatures(x - 1, x + 1).Find(
                        candidate => candidate.style / Biomes.PlacesPerBiome == region && candidate.seed == slot);
                    Require(item != null && assigned.Add(item.id) &&
                        item.Label == Biomes.Landmarks[region, slot],
                        "each catalog landmark is placed and independently editable");
                    scene.Render(x - 140, new Pet(), new Route(), true, 360, true);
                    Require(scene.Frame.GetPixel(140, 65).A == 255,
                        "catalog landmark renders inside a complete scene");
                }
            int caveStation = Route.Station(8);
            scene.Render(caveStation, new Pet(), new Route(), true, 60, true);
            Color night = scene.Frame.GetPixel(140, 0);
            scene.Render(caveStation, new Pet(), new Route(), true, 360, true);
            Require(night == scene.Frame.GetPixel(140, 0), "cave ceiling excludes daylight");
        }
        /// <summary>
        /// Places a plant, then a cottage, at the pet's X, first at y 64 and then at y 70. The last
        /// Render argument toggles the pair of frames whose difference is the pet's footprint. At y
        /// 70 the item must hide more than five pet pixels in the top 24 rows, and the cottage must
        /// also reduce the pet's reflection below the waterline.
        /// </summary>
        internal void VerifyForegroundOcclusion() {
            int playerColumn = 140;
            int station = Route.Station(1);
            int camera = station - playerColumn;
            Pet walker = new Pet();
            Route occlusionRoute = new Route();
            walker.SetOnTrail(station);
            var area = new Rectangle(playerColumn - 24, 42, 47, 52);
            TerrainConfig config = WorldTerrain.Defaults();
            try {
                foreach(ElementKind kind in new[] { ElementKind.Plant, ElementKind.Cottage }) {
                    SceneElement item = SceneElement.Make("+occlusion", kind, station, 64,
                        WorldTerrain.SectionAt(station), 317, 2.1, 180, 1);
                    config.elements.Clear();
                    config.elements.Add(item);
                    scene.ApplyTerrain(config);
                    scene.Render(camera, walker, occlusionRoute, true, 360, false);
                    using(Bitmap backWithPet = scene.Frame.Clone(area, scene.Frame.PixelFormat)) {
                        scene.Render(camera, walker, occlusionRoute, true, 360, true);
                        using(Bitmap backWithoutPet = scene.Frame.Clone(area, scene.Frame.PixelFormat)) {
                            item.y = 70;
                            scene.ApplyTerrain(config);
                            scene.Render(camera, walker, occlusionRoute, true, 360, false);
                            using(Bitmap frontWithPet = scene.Frame.Clone(area, scene.Frame.PixelFormat)) {
                                scene.Render(camera, walker, occlusionRoute, true, 360, true);
                                int masked = 0, backReflection = 0, frontReflection = 0;
                                for(int y = 0; y < area.Height; y++)
                                    for(int x = 0; x < area.Width; x++) {
                                        bool backChanged = backWithPet.GetPixel(x, y) != backWithoutPet.GetPixel(x, y);
                                        bool frontChanged = frontWithPet.GetPixel(x, y) !=
                                            scene.Frame.GetPixel(area.X + x, area.Y + y);
                                        if(y < 24 && backChanged && !frontChanged) masked++;
                                        if(area.Y + y >= Grove.Waterline) {
                                            if(backChanged) backReflection++;
                                            if(frontChanged) frontReflection++;
                                        }
                                    }
                                Require(masked > 5, "moving a " + kind + " in front of the trail masks the player's pixels");
                                if(kind == ElementKind.Cottage)
                                    Require(frontReflection < backReflection, "reflection respects foreground occlusion");
                            }
                        }
                    }
                }
            } finally { scene.ApplyTerrain(null); }
            // At the hollow landmark the pet 15 units left of it stays hidden behind the pillar
            // column but visible through the opening.
            int hollow = Biomes.LandmarkX(4, 1);
            walker.SetOnTrail(hollow - 15);
            int row = 59;
            scene.Render(hollow - playerColumn, walker, occlusionRoute, true, 360, false);
            Color pillar = scene.Frame.GetPixel(playerColumn - 18, row);
            Color opening = scene.Frame.GetPixel(playerColumn - 8, row);
            scene.Render(hollow - playerColumn, walker, occlusionRoute, true, 360, true);
            Require(pillar == scene.Frame.GetPixel(playerColumn - 18, row) &&
                opening != scene.Frame.GetPixel(playerColumn - 8, row),
                "the hollow tree occludes the pet at the pillar and leaves the opening visible");
        }
        /// <summary>
        /// Checks the frame count of each sprite row per species. Each selectable animal must walk,
        /// sleep, wake on speech and jump. 43 ticks of 25 ms cover the whole jump, which must rise
        /// above 10, show a late jump frame at ground level and report exactly one landing. Legacy
        /// pose names map to current motions. Each species draws from the expected sheet cell
        /// facing both ways.
        /// </summary>
        internal void VerifySpriteAnimation() {
            VerifyAnimationRows(AnimalKind.Fox, new[] { 5, 8, 11, 6 });
            VerifyAnimationRows(AnimalKind.RedPanda, new[] { 6, 8, 8, 8 });
            VerifyAnimationRows(AnimalKind.Cat, new[] { 4, 8, 7, 4 });
            VerifyAnimationRows(AnimalKind.Ferret, new[] { 7, 4, 8, 8 });
            VerifyAnimationRows(AnimalKind.FireElemental, new[] { 8, 8, 8, 8 });
            foreach(AnimalKind animal in AnimalArt.Selectable) {
                Pet pet = new Pet();
                pet.ChangeAnimal(animal);
                pet.Advance(.025, 1, true);
                Require(pet.Motion == AnimalMotion.Walk, animal + " runs while moving");
                pet.Advance(.025, 0, true);
                pet.Advance(5, 0, false);
                Require(pet.Sleeping, animal + " sleeps after standing still");
                pet.WakeForSpeech();
                Require(pet.Motion == AnimalMotion.Stand, animal + " wakes when speaking");
                Require(pet.StartJump(), animal + " can start a jump");
                int landings = 0; bool rendered = false, landingFrame = false;
                for(int i = 0; i < 43; i++) {
                    if(pet.Advance(.025, 0, false) == MotionEvent.Land) landings++;
                    rendered |= pet.Height > 10;
                    landingFrame |= pet.Motion == AnimalMotion.Jump && pet.Height == 0 &&
                        AnimalArt.FrameIndex(pet) >= AnimalArt.FrameCount(animal, AnimalMotion.Jump) - 3;
                }
                Require(rendered && landingFrame && landings == 1 && pet.Motion == AnimalMotion.Stand,
                    animal + " renders its jump arc and landing, with one landing sound");
            }
            WorldPlayer pose = new WorldPlayer { id = "fixture", x = 11402, facing = 1,
                animal = "squirrel", motion = "standAlternate" };
            AnimalKind kind; AnimalMotion motion;
            Require(pose.ReadPose(out kind, out motion) && motion == AnimalMotion.Stand &&
                AnimalArt.DisplayKind(kind) == AnimalKind.Fox,
                "older animals and poses render with the current sprite set without changing coordinates");
            pose.motion = "crouch";
            Require(pose.ReadPose(out kind, out motion) && motion == AnimalMotion.Sleep,
                "legacy prone players can be rendered with a sleep frame");
            Pet remote = new Pet();
            foreach(int facing in new[] { -1, 1 }) {
                remote.SetOnlinePose(11402, 0, facing, AnimalKind.Fox, AnimalMotion.Stand, 0);
                VerifySpriteOrigin(remote, "JalriNia.Sprite.Fox Sprite.stand.Fox-Sprite-Sheet_01.png");
                remote.SetOnlinePose(11402, 10, facing, AnimalKind.Fox, AnimalMotion.Jump, .32);
                VerifySpriteOrigin(remote, "JalriNia.Sprite.Fox Sprite.jump.Fox-Sprite-Sheet_47.png");
                remote.SetOnlinePose(11402, 0, facing, AnimalKind.RedPanda, AnimalMotion.Stand, 0);
                VerifySpriteOrigin(remote, "JalriNia.Sprite.Red Panda Sprite.stand.Red-Panda-Sprite-Sheet_01.png");
                remote.SetOnlinePose(11402, 0, facing, AnimalKind.Cat, AnimalMotion.Stand, 0);
                VerifySpriteOrigin(remote, "JalriNia.Sprite.Cat Sprite.stand.Cat-Sprite-Sheet_01.png");
                remote.SetOnlinePose(11402, 0, facing, AnimalKind.Ferret, AnimalMotion.Stand, 0);
                VerifySpriteOrigin(remote, "JalriNia.Sprite.Ferret Sprite.stand.Ferret-Sprite-Sheet_01.png");
                remote.SetOnlinePose(11402, 0, facing, AnimalKind.FireElemental, AnimalMotion.Stand, 0);
                VerifySpriteOrigin(remote, "JalriNia.Sprite.Fire Elemental Sprite.stand.Fire-Elemental-Sprite-Sheet_17.png");
            }
        }
        /// <summary>
        /// Finds the first railway prop style with foot rows, then places a tree, pole and
        /// foreground silhouette so their scaled base lands on the road line and one row below it.
        /// The checks expect depth class 0 at the line and 2 below it, and fewer covered pixels of
        /// the bus and pet when the base sits on the line.
        /// </summary>
        internal void VerifyTrunkOcclusion() {
            const int region = 1;
            int station = Route.Station(region);
            int playerColumn = 140;
            int camera = station - playerColumn;
            int lampStyle = 0;
            while(BiomeArt.RegionalFootRows(Biome.Railway, lampStyle, false) == 0) lampStyle++;
            SceneElement[] items = {
                SceneElement.Make("+tree-test", ElementKind.Birch, station, 65, 24, 337, 2, 180, 1),
                SceneElement.Make("+pole-test", ElementKind.BiomeProp, station, 65, 18, lampStyle, 2, 180, 1),
                SceneElement.Make("+silhouette-test", ElementKind.Foreground, station, 65, 18, lampStyle, 2, 180, 1) };
            Pet rider = new Pet();
            rider.SetOnTrail(station + 500);
            Pet walker = new Pet();
            walker.SetOnTrail(station);
            Route boardedRoute = new Route();
            boardedRoute.Advance(boardedRoute.NextArrival(region) + .25, rider, 0, true);
            TerrainConfig config = WorldTerrain.Defaults();
            var area = new Rectangle(playerColumn - 16, 26, 33, 40);
            try {
                foreach(SceneElement item in items) {
                    int[] riderPixels = new int[2], walkerPixels = new int[2];
                    for(int offset = 0; offset < 2; offset++) {
                        // FootRows × scale is the height of the trunk or pole base, so this y puts
                        // its bottom row exactly on the road line for offset 0 and one row lower
                        // for offset 1.
                        item.y = Grove.RoadLine - item.FootRows * item.scale + 1 + offset;
                        Require(item.FootY == Grove.RoadLine + offset && (int)item.Depth == (offset == 0 ? 0 : 2),
                            "the road line is classified by the scale-adjusted end of the trunk or pole");
                        config.elements.Clear();
                        config.elements.Add(item);
                        scene.ApplyTerrain(config);
                        scene.Render(camera, rider, boardedRoute, false, 360, true);
                        using(Bitmap hidden = scene.Frame.Clone(area, scene.Frame.PixelFormat)) {
                            scene.Render(camera, rider, boardedRoute, false, 360, false);
                            using(Bitmap shown = scene.Frame.Clone(area, scene.Frame.PixelFormat)) {
                                scene.Render(camera, walker, boardedRoute, false, 360, false);
                                for(int y = 0; y < area.Height; y++)
                                    for(int x = 0; x < area.Width; x++) {
                                        Color baseColor = shown.GetPixel(x, y);
                                        if(hidden.GetPixel(x, y) != baseColor) riderPixels[offset]++;
                                        if(scene.Frame.GetPixel(area.X + x, area.Y + y) != baseColor)
                                            walkerPixels[offset]++;
                                    }
                            }
                        }
                    }
                    Require(riderPixels[1] < riderPixels[0] && walkerPixels[1] < walkerPixels[0],
                        "a trunk or pole covers the bus and player only when its base crosses the road line");
                }
            } finally { scene.ApplyTerrain(null); }
        }
        /// <summary>
        /// Draws the actor at origin (24,37) in a 48×48 image and compares alpha with the 32×32
        /// sheet cell placed at (8,5), mirrored when facing left. 24 = 8 + 16 and 37 = 5 + 32 make
        /// the origin the cell's bottom center. The topmost painted row gives HeadTop, and the
        /// species speech anchor must not sit below it. A shadow then starts at the origin row and
        /// touches the paws only when the actor is not jumping.
        /// </summary>
        private static void VerifySpriteOrigin(Pet actor, string resource) {
            using(Stream stream = typeof(PetWindow).Assembly.GetManifestResourceStream(resource))
            using(Bitmap art = new Bitmap(stream))
            using(Bitmap image = new Bitmap(48, 48)) {
                using(Grove.Pixels pixels = new Grove.Pixels(image)) AnimalArt.Draw(pixels, 24, 37, actor);
                int headTop = 32;
                for(int y = 0; y < image.Height; y++)
                    for(int x = 0; x < image.Width; x++) {
                        int artColumn = x - 8, artRow = y - 5;
                        int alpha = artColumn >= 0 && artColumn < 32 && artRow >= 0 && artRow < 32
                            ? art.GetPixel(actor.Facing < 0 ? 31 - artColumn : artColumn, artRow).A : 0;
                        Require(alpha == image.GetPixel(x, y).A, "sprite uses the same 32×32 bottom-center origin in both directions");
                        if(alpha != 0) headTop = Math.Min(headTop, artRow);
                    }
                Require(AnimalArt.HeadTop(actor) == headTop - 32 && !(AnimalArt.SpeechTop(actor.Animal) > headTop - 32),
                    "the species' stable speech anchor stays above the painted sprite");
                int jump = (int)Math.Round(actor.Height), origin = 37 + jump;
                using(Grove.Pixels pixels = new Grove.Pixels(image)) Grove.DrawPetShadow(pixels, 24, origin, jump, 1);
                Color baseline = image.GetPixel(24, origin);
                Require(baseline.A == 255,
                    "the first shadow row starts at the ground anchor");
                bool overlaps = false;
                for(int x = 0; x < image.Width; x++)
                    overlaps |= image.GetPixel(x, origin - 1).A > 0 && image.GetPixel(x, origin).A > 0;
                Require(overlaps == (jump == 0), "standing paws touch the shadow and jumps lift away from it");
            }
        }
        /// <summary>
        /// Each species must register every source row and report the expected number of non-empty
        /// cells per row.
        /// </summary>
        private static void VerifyAnimationRows(AnimalKind kind, int[] counts) {
            Require(AnimalArt.RowCount == counts.Length, "every source row is registered for " + kind);
            for(int row = 0; row < counts.Length; row++)
                Require(AnimalArt.FrameCount(kind, AnimalArt.RowMotion(row)) == counts[row],
                    kind + " row " + row + " uses its non-empty cells");
        }
        /// <summary>
        /// Clicks the first row once per selectable animal. The i-th click expects Selectable[i mod
        /// count], which holds when the pet starts on the first one, and neither position nor
        /// facing may change.
        /// </summary>
        internal void VerifyAnimalMenu() {
            ToolStripMenuItem animal = (ToolStripMenuItem)menu.Items[0];
            Require((PixelHud.MenuAction)animal.Tag == PixelHud.MenuAction.Animal,
                "the context menu exposes animal selection");
            double position = pet.X; int facing = pet.Facing;
            for(int i = 1; i <= AnimalArt.Selectable.Count; i++) {
                AnimalKind expected = AnimalArt.Selectable[i % AnimalArt.Selectable.Count];
                animal.PerformClick();
                Require(pet.Animal == expected && pet.X == position && pet.Facing == facing,
                    "the menu cycles to " + expected + " without moving or turning the pet");
            }
        }
        internal void VerifyHelpMenu() {
            ToolStripMenuItem help = null;
            foreach(ToolStripMenuItem item in menu.Items)
                if((PixelHud.MenuAction)item.Tag == PixelHud.MenuAction.Help) help = item;
            Require(help != null && help.Enabled && help.Text == "帮助手册",
                "settings offers the help guide");
            // ShowDialog blocks in its own message loop, so a 35 ms timer started before the click
            // polls the open forms, inspects the guide's controls and closes it with its cancel
            // button. The station list is read as a 2×6 grid, column index/6 and row index%6, and
            // each of the 12 entries must be fully inside the list.
            bool opened = false, walk = false, port = false, windowGestures = false;
            int stations = 0;
            using(System.Windows.Forms.Timer check = new System.Windows.Forms.Timer { Interval = 35 }) {
                check.Tick += delegate {
                    HelpWindow guide = null;
                    foreach(Form form in Application.OpenForms) if(form is HelpWindow) guide = (HelpWindow)form;
                    if(guide == null) return;
                    check.Stop();
                    opened = guide.Visible && guide.Text == "帮助手册";
                    foreach(Control child in guide.Controls[0].Controls) {
                        if(child.Text == "点击左侧或右侧开始移动，再点同一侧可停下。点击中间，移动时停下，站立时跳跃。") walk = child.Bottom < guide.ClientSize.Height;
                        if(child.Text == "按回车打开聊天框，发送下方指令，即可传送到对应公交站。") port = child.Bottom < guide.ClientSize.Height;
                        if(child.Text == "在桌宠窗口上滚动鼠标滚轮，缩放窗口大小。\n按住鼠标左键约 0.3 秒后拖动，移动窗口位置。") windowGestures = child.Bottom < guide.ClientSize.Height;
                        TableLayoutPanel list = child as TableLayoutPanel;
                        if(list != null) {
                            if(child.Bottom <= guide.ClientSize.Height)
                                for(int index = 0; index < 12; index++) {
                                    Control entry = list.GetControlFromPosition(index / 6, index % 6);
                                    if(entry != null && entry.Text == HelpGuide.StationEntry(index) &&
                                        entry.Bottom <= list.Height && entry.Right <= list.Width) ++stations;
                                }
                        }
                    }
                    guide.CancelButton.PerformClick();
                };
                check.Start(); help.PerformClick();
            }
            Require(opened && walk && port && windowGestures && stations == 12 &&
                HelpGuide.StationEntry(0).Contains("/port 1  礁石海岸 · 潮间驿") &&
                HelpGuide.StationEntry(11).Contains("/port 12  沙丘荒漠 · 沙海驿"),
                "help opens with all instructions and twelve visible station addresses");
        }
        /// <summary>
        /// Builds a roster around a local player at station 0 and a second bus with phase 240. It
        /// opens the roster window and checks that joining, riding bus 1 and leaving each update
        /// the open list immediately.
        /// </summary>
        internal void VerifyOnlineRosterMenu() {
            ToolStripMenuItem item = null;
            foreach(ToolStripMenuItem candidate in menu.Items)
                if((PixelHud.MenuAction)candidate.Tag == PixelHud.MenuAction.OnlineRoster) item = candidate;
            Require(item != null && item.Text == "在线名单", "settings offers the online roster");
            Route testRoute = new Route();
            Pet player = new Pet(); player.SetOnTrail(Route.Station(0));
            testRoute.Fleet[1].SetPhase(240);
            OnlineRoster roster = new OnlineRoster("self", player, testRoute, () => 1000);
            roster.Receive(new WorldPlayer { id = "self", nickname = "旅客小河" }, 1000);
            using(OnlineRosterWindow window = new OnlineRosterWindow(roster)) {
                TableLayoutPanel panel = (TableLayoutPanel)window.Controls[0];
                ListBox list = (ListBox)panel.GetControlFromPosition(0, 1);
                Require(list.Items.Count == 1 && (string)list.Items[0] == "旅客小河（自己）    " +
                    WorldTerrain.Place(Route.Station(0)),
                    "the list shows the signed-in player's nickname and location");
                roster.Receive(new WorldPlayer { id = "guest", nickname = "旅客松柏", busId = 1 }, 1000);
                Require(list.Items.Count == 2 && (string)list.Items[1] == "旅客松柏  ·  2路公交    " +
                    WorldTerrain.Place(Route.Station(1)),
                    "joining updates the open roster with the passenger's route and location");
                roster.Remove("guest");
                Require(list.Items.Count == 1, "departing updates the open roster");
            }
        }
        /// <summary>
        /// Boards one pet at station 1 and keeps another 3000 units away so it never boards. After
        /// 16 more seconds the bus is moving. Listening from the bus position gives the cabin
        /// filter only to the rider; every outdoor channel below the bus slot stays identical, and
        /// the bus recording stays below 40% of its outdoor level.
        /// </summary>
        internal void VerifyRidingPresentation() {
            Pet rider = new Pet(), remote = new Pet();
            Route ridingRoute = new Route(), remoteRoute = new Route();
            rider.SetOnTrail(Route.Station(1));
            remote.SetOnTrail(Route.Station(1) + 3000);
            double firstArrival = ridingRoute.NextArrival(1) + .01;
            ridingRoute.Advance(firstArrival, rider, 0, true);
            remoteRoute.Advance(firstArrival, remote, 0, true);
            ridingRoute.Advance(16, rider, 0, true);
            remoteRoute.Advance(16, remote, 0, true);
            Require(ridingRoute.Riding && !ridingRoute.PassengerBus.Boarding && !remoteRoute.Riding,
                "test follows a moving occupied bus");
            int camera = (int)Math.Round(rider.X) - 140;
            VerifyPassengerWindows(camera, rider, ridingRoute);
            Acoustics riding = scene.Listen(ridingRoute.PassengerBus.X, ridingRoute, 360);
            Acoustics outside = scene.Listen(ridingRoute.PassengerBus.X, remoteRoute, 360);
            Require(riding.InsideBus && !outside.InsideBus, "the cabin filter is active only for riders");
            int busSlot = (int)Recording.BusMoving;
            for(int slot = 0; slot < busSlot; slot++)
                Require(riding.Left[slot] == outside.Left[slot] && riding.Right[slot] == outside.Right[slot],
                    "the moving rider keeps the outdoor sound mix at the bus location");
            Require(riding.Left[busSlot] > 0 && riding.Left[busSlot] < outside.Left[busSlot] * .4,
                "the bus recording blends below outdoor sound while riding");
        }
        /// <summary>
        /// The baseline uses an empty actor set, and rendering without actors shows the local rider
        /// in the first of four windows. Remote riders are then added one at a time: with four
        /// aboard the four windows fill, with five the six-band layout shows five, and with nine on
        /// the bus eight bands fill and the ninth is hidden. The expected order matches sorting by
        /// player id with the local rider under id b, and removing a seats the hidden rider.
        /// </summary>
        private void VerifyPassengerWindows(int camera, Pet rider, Route ridingRoute) {
            Rectangle[] windows = { new Rectangle( 99, 29, 15, 15), new Rectangle(116, 29, 14, 15),
                                    new Rectangle(132, 29, 14, 15), new Rectangle(155, 29, 11, 15) };
            Rectangle[] six = PassengerBands(new[] { -41, -22, -7, 8, 23, 43 }, 29, 15);
            Rectangle[] eight = PassengerBands(new[] { -41, -30, -20, -10, 0, 10, 20, 30, 43 }, 29, 15);
            using(OnlineActors actors = new OnlineActors()) {
                scene.Render(camera, rider, ridingRoute, true, 360, false, actors);
                Bitmap baseline = new Bitmap(scene.Frame);
                try {
                    scene.Render(camera, rider, ridingRoute, true, 360, false);
                    CheckPassengerPixels(baseline, windows, 1);
                    int bus = ridingRoute.PassengerBus.Id;
                    string[] keys = { "d", "c", "a", "z", "g", "f", "e", "h" };
                    string[] animals = { "ferret", "redPanda", "cat", "fireElemental", "ferret",
                                         "fireElemental", "fox", "redPanda" };
                    actors.Receive(new WorldPlayer { id = "other", animal = "fireElemental",
                        motion = "stand", facing = 1, busId = (bus + 1) % 12,
                        x = rider.X }, 0, 0);
                    for(int index = 0; index < keys.Length; index++) {
                        actors.Receive(new WorldPlayer { id = keys[index], animal = animals[index],
                            motion = "sleep", facing = -1, busId = bus, x = rider.X }, 0, 0);
                        if(index == 2 || index == 3) {
                            actors.PrepareFrame(0, camera, "b", rider, ridingRoute);
                            scene.Render(camera, rider, ridingRoute, true, 360, false, actors);
                            CheckPassengerPixels(baseline, index == 2 ? windows : six,
                                index == 2 ? 4 : 5);
                        }
                    }
                    actors.PrepareFrame(0, camera, "b", rider, ridingRoute);
                    var riders = actors.Passengers(bus);
                    Require(riders.Count == 8 && riders[0].Animal == AnimalKind.Cat &&
                        riders[1] == rider && riders[2].Animal == AnimalKind.RedPanda &&
                        riders[3].Animal == AnimalKind.Ferret && riders[7].Animal == AnimalKind.RedPanda,
                        "visible passengers are ordered consistently and the ninth rider is hidden");
                    Require(actors.Passengers((bus + 1) % 12).Count == 1,
                        "passengers are grouped by their own bus, independent of their last world coordinate");
                    scene.Render(camera, rider, ridingRoute, true, 360, false, actors);
                    CheckPassengerPixels(baseline, eight, 8);
                    using(Bitmap eightRiders = new Bitmap(scene.Frame)) {
                        rider.SetOnlinePose(rider.X, 12, rider.Facing, rider.Animal, AnimalMotion.Jump, .18);
                        scene.Render(camera, rider, ridingRoute, true, 360, false, actors);
                        // A jumping local rider must not change any pixel above the sill, so
                        // passengers in the bus do not show jumps.
                        CheckPassengerPixels(eightRiders, eight, 0);
                    }
                    actors.Remove("a");
                    actors.PrepareFrame(0, camera, "b", rider, ridingRoute);
                    Require(riders[0] == rider && riders[7].Animal == AnimalKind.FireElemental,
                        "an extra rider becomes visible when a seat opens");
                } finally { baseline.Dispose(); }
            }
        }
        /// <summary>
        /// Turns n edge offsets around the frame center 140 into n−1 adjacent bands; edges −41 and
        /// −22 give a band starting at x 99 that is 19 px wide.
        /// </summary>
        private static Rectangle[] PassengerBands(int[] edges, int top, int height) {
            Rectangle[] result = new Rectangle[edges.Length - 1];
            for(int i = 0; i < result.Length; i++) result[i] = new Rectangle(
                140 + edges[i], top, edges[i + 1] - edges[i], height);
            return result;
        }
        /// <summary>
        /// Every pixel that differs from the baseline in the top 70 rows must fall inside one of
        /// the bands, and exactly the first visible bands may contain changes.
        /// </summary>
        private void CheckPassengerPixels(Bitmap baseline, Rectangle[] windows, int visible) {
            int[] changed = new int[windows.Length];
            for(int y = 0; y < 70; y++)
                for(int x = 0; x < 280; x++)
                    if(baseline.GetPixel(x, y) != scene.Frame.GetPixel(x, y)) {
                        int windowIndex = Array.FindIndex(windows, pane => pane.Contains(x, y));
                        Require(windowIndex >= 0, "passenger art is contained inside the windows above the sill");
                        ++changed[windowIndex];
                    }
            for(int i = 0; i < windows.Length; i++) Require(changed[i] > 0 == i < visible,
                "each occupied seat shows one standing passenger head");
        }
        /// <summary>
        /// Each click on a volume row advances that channel through 0, 25, 50, 75 and 100 from a
        /// starting 100, leaving the other channel alone. Mute silences both channels and a second
        /// toggle brings back the earlier levels. The sound is left at full volume afterwards.
        /// </summary>
        internal void VerifyVolumeControls() {
            sound.Volumes = new SoundVolumes(100, 50);
            foreach(int level in new[] { 0, 25, 50, 75, 100 }) {
                environmentRow.PerformClick();
                Require(sound.Volumes.Environment == level && sound.Volumes.Footsteps == 50 &&
                    environmentRow.AccessibleDescription.EndsWith(VolumeLevels.Format(level)),
                    "cycling the environment setting leaves footsteps at their chosen level");
            }
            sound.Volumes = new SoundVolumes(25, 100);
            foreach(int level in new[] { 0, 25, 50, 75, 100 }) {
                footstepRow.PerformClick();
                Require(sound.Volumes.Footsteps == level && sound.Volumes.Environment == 25 &&
                    footstepRow.AccessibleDescription.EndsWith(VolumeLevels.Format(level)),
                    "cycling the footstep setting leaves the environment at its chosen level");
            }
            sound.Volumes = new SoundVolumes(50, 25);
            sound.ToggleMute();
            Require(sound.IsSilent, "the mute shortcut silences both channels");
            sound.ToggleMute();
            Require(sound.Volumes.Environment == 50 && sound.Volumes.Footsteps == 25,
                "the mute shortcut restores both previous levels");
            sound.Volumes = SoundVolumes.Full;
            RefreshVolumeRows();
        }
        /// <summary>
        /// Expects 48 signature landmarks, 12 biomes × 4. Each scenery family must show more than
        /// 12 distinct gaps between sites in the sample range. In every biome, 12 screens 280 apart
        /// must all look different, and re-rendering the first one after reapplying the active
        /// terrain must match it exactly.
        /// </summary>
        internal void VerifyScenery() {
            List<SceneElement> catalog = WorldTerrain.Signatures(0, Route.WorldWidth);
            Require(catalog.Count == 48, "each biome has four arrangement landmarks");
            SceneryField.Kind[] families = { default(SceneryField.Kind), SceneryField.Kind.Understory,
                SceneryField.Kind.Structure, SceneryField.Kind.Lamp, SceneryField.Kind.Water };
            foreach(SceneryField.Kind kind in families) {
                HashSet<int> spacings = new HashSet<int>();
                int previous = -1;
                foreach(SceneryField.Site site in SceneryField.Between(kind, 22440, 34040)) {
                    if(previous >= 0) spacings.Add(site.X - previous);
                    previous = site.X;
                }
                Require(spacings.Count > 12, "each scenery family uses nonuniform spacing");
            }

            foreach(Biome biome in Enum.GetValues(typeof(Biome))) {
                int start = (int)biome * Route.RegionWidth;
                int camera = start + 800;
                HashSet<int> variants = new HashSet<int>();
                Pet pet = new Pet(); pet.SetOnTrail(camera + 140);
                Route testRoute = new Route();
                scene.Render(camera, pet, testRoute, true, 360, true);
                int anchor = LandFingerprint();
                for(int phase = 0; phase < 12; phase++) {
                    scene.Render(camera + phase * 280, pet, testRoute, true, 360, true);
                    Require(variants.Add(LandFingerprint()),
                        "adjacent sample screens have distinct scenery in " + biome);
                }
                scene.ApplyTerrain(WorldTerrain.Active);
                scene.Render(camera, pet, testRoute, true, 360, true);
                Require(anchor == LandFingerprint(),
                    "returning to the same X regenerates the same view in " + biome);
            }
            Require(RidgeLayers.Speeds[0] < RidgeLayers.Speeds[1] &&
                RidgeLayers.Speeds[1] < RidgeLayers.Speeds[2], "three distinct parallax speeds");
            VerifyForestDepths();
        }
        /// <summary>
        /// For each tree-like element with foot rows, computes the range of camera positions in
        /// which its bounds overlap the 280 px frame, with parallax scaling movement around the
        /// center column 140. With parallax 1 that range runs from Left − 279 to Right. Adding 1 at
        /// the start and subtracting 1 at the end of each range, for near (foot below 65) and far
        /// trees separately, lets a running sum count visible trees per camera position. Wherever
        /// three or more are visible, both near and far must be present.
        /// </summary>
        private static void VerifyForestDepths() {
            int[] nearDepths = new int[Route.WorldWidth], farDepths = new int[Route.WorldWidth];
            foreach(SceneElement item in WorldTerrain.Visuals(0, Route.WorldWidth, true)) {
                Biome biome = (Biome)(item.style / Biomes.PlacesPerBiome);
                bool tree = item.kind == ElementKind.Tree || item.kind == ElementKind.Birch ||
                    item.kind == ElementKind.Pine || WorldTerrain.IsWoodland(biome) &&
                    (item.IsForeground || item.kind == ElementKind.Signature ||
                     item.kind == ElementKind.BiomeProp &&
                     (biome == Biome.Maple || biome == Biome.Sakura || biome == Biome.Bamboo));
                if(tree && item.FootRows != 0) {
                    RectangleF bounds = item.Bounds();
                    double center = 140;
                    int first = (int)Math.Floor(item.x - center + (bounds.Left - item.x - center) / item.Parallax) + 1;
                    int last = (int)Math.Ceiling(item.x - center + (bounds.Right - item.x + center) / item.Parallax);
                    first = (int)Route.Wrap(first);
                    last = (int)Route.Wrap(last);
                    int[] depths = item.FootY > 65 ? nearDepths : farDepths;
                    depths[first]++;
                    depths[last]--;
                    // A range that wraps past the world end, with first after last, also adds a
                    // start at 0, so the part after the seam is counted too.
                    if(first > last) depths[0]++;
                }
            }
            int near = 0, far = 0, dense = 0;
            for(int x = 0; x < Route.WorldWidth; x++) {
                near += nearDepths[x];
                far += farDepths[x];
                if(near + far >= 3) {
                    dense++;
                    Require(near > 0 && far > 0, "dense trees occupy both sides of the path at " + x);
                }
            }
            Require(dense > 0, "the tree depth scan includes dense woodland");
        }
        /// <summary>
        /// Samples every 4th column of every 3rd row between rows 8 and 62, covering the land above
        /// the path, and folds the colors into a wrapping hash.
        /// </summary>
        private int LandFingerprint() {
            unchecked {
                int value = 17;
                for(int y = 8; y < 65; y += 3)
                    for(int x = 4; x < 280; x += 4) value = value * 31 + scene.Frame.GetPixel(x, y).ToArgb();
                return value;
            }
        }
        /// <summary>
        /// Keeps the camera fixed on the third railway landmark and moves the pedestrian from 78 to
        /// 24 units past it. The first lamp must brighten by more than 50 red on entry, the second
        /// at clock 0.61, and both must return to their starting values at 1.4.
        /// </summary>
        internal void VerifyRailwaySignal() {
            int landmark = Biomes.LandmarkX(3, 3);
            int pedestrianPosition = 140;
            int camera = landmark - pedestrianPosition;
            Pet pedestrian = new Pet();
            Route signalRoute = new Route();
            pedestrian.SetOnTrail(landmark + 78);
            scene.Render(camera, pedestrian, signalRoute, true, 340, false);
            int first = pedestrianPosition - 22, second = pedestrianPosition - 10;
            const int lamp = 30;
            int firstBefore = scene.Frame.GetPixel(first, lamp).R;
            int secondBefore = scene.Frame.GetPixel(second, lamp).R;
            pedestrian.SetOnTrail(landmark + 24);
            scene.Render(camera, pedestrian, signalRoute, true, 340, false);
            Require(scene.Frame.GetPixel(first, lamp).R > firstBefore + 50,
                "crossing flashes on entry");
            pedestrian.Clock = .61;
            scene.Render(camera, pedestrian, signalRoute, true, 340, false);
            Require(scene.Frame.GetPixel(second, lamp).R > secondBefore + 50,
                "crossing flashes the second lamp");
            pedestrian.Clock = 1.4;
            scene.Render(camera, pedestrian, signalRoute, true, 340, false);
            Require(scene.Frame.GetPixel(first, lamp).R == firstBefore &&
                scene.Frame.GetPixel(second, lamp).R == secondBefore,
                "crossing stops flashing until the next approach");
        }
        /// <summary>
        /// After the first arrival plus 0.02 s, every stop holds the bus with its own index and the
        /// next arrival is 239.98 s away. Each round advances 9.97 s, still inside the 10 s dwell,
        /// then 230 s to 239.99 with the next bus under 0.011 s out, then 0.03 s to the next
        /// arrival. After it, every stop is served by the bus one index lower; the loop runs 13
        /// times to wrap around the fleet.
        /// </summary>
        private static void VerifyFleet() {
            Route route = new Route();
            Pet rider = new Pet();
            Require(route.Fleet.Count == 12, "one bus per station interval");
            route.Advance(route.NextArrival(0) + .02, rider, 0, true);
            for(int i = 0; i <= route.Fleet.Count; i++) {
                for(int stop = 0; stop < Route.Names.Length; stop++) {
                    int bus = Route.WrapStop(stop - i);
                    Require(route.AtStop(stop) == route.Fleet[bus] &&
                        Math.Abs(route.NextArrival(stop) - 239.98) < .000001,
                        "each station receives successive buses exactly four minutes apart");
                }
                if(i == route.Fleet.Count) return;
                route.Advance(9.97, rider, 0, true);
                Require(route.AtStop(0) != null, "all buses hold their stations for ten seconds");
                route.Advance(230, rider, 0, true);
                Require(route.AtStop(0) == null && route.NextArrival(0) < .011,
                    "next bus approaches before arrival");
                route.Advance(.03, rider, 0, true);
            }
        }
        /// <summary>
        /// At start every station's sign shows the next bus 00:03 away, brighter than the row above
        /// it even at night time 55. After 1.1 s it shows 00:02. 2.25 s into a dwell it shows the
        /// departure timer 00:08, and 8 s later the next arrival 03:50.
        /// </summary>
        internal void VerifyStationSigns() {
            Route route = new Route();
            Pet pedestrian = new Pet();
            int pedestrianPosition = 140, signColumn = pedestrianPosition + 51 + 20;
            int signRow = 45;
            for(int station = 0; station < Route.Names.Length; station++) {
                StopCountdown idle = route.CountdownAt(station);
                Require(!idle.Departing && idle.TimeText == "00:03",
                    "every station displays its next bus");
                int landmark = Route.Station(station);
                pedestrian.SetOnTrail(landmark - 85);
                scene.Render(landmark - pedestrianPosition, pedestrian, route, true, 55, false);
                Require(scene.Frame.GetPixel(signColumn, signRow).G >
                    scene.Frame.GetPixel(signColumn, signRow - 1).G + 45,
                    "the in-world sign is legible at night at station " + station);
            }
            route.Advance(1.1, pedestrian, 0, true);
            Require(route.CountdownAt(0).TimeText == "00:02",
                "waiting sign counts down each second");
            route.Advance(route.NextArrival(0) + 2.25, pedestrian, 0, true);
            for(int station = 0; station < Route.Names.Length; station++) {
                Require(route.CountdownAt(station).Departing &&
                    route.CountdownAt(station).TimeText == "00:08",
                    "every station switches to the departure timer while its bus is stopped");
            }
            route.Advance(8, pedestrian, 0, true);
            Require(!route.CountdownAt(0).Departing && route.CountdownAt(0).TimeText == "03:50",
                "departing bus switches the sign back to the next arrival");
        }
        /// <summary>
        /// A cottage at y 64 leaves the bus visible at the sample pixel, while moved to y 66 it
        /// hides the bus but not the pet standing at the station. The bus then eases out until it
        /// reaches the countdown sign, within at most 120 ticks, and must pass behind the sign's
        /// glass while its body stays visible beside it.
        /// </summary>
        internal void VerifyBusOcclusion() {
            const int region = 1;
            int station = Route.Station(region);
            int camera = station - 140;
            Pet pedestrian = new Pet();
            Route route = new Route();
            pedestrian.SetOnTrail(station + 300);
            route.Advance(route.NextArrival(region) + .25, pedestrian, 0, true);
            TerrainConfig config = WorldTerrain.Defaults();
            SceneElement cottage = SceneElement.Make("+bus-occlusion", ElementKind.Cottage, station, 64,
                WorldTerrain.SectionAt(station), 317, 2.1, 180, 1);
            config.elements.Add(cottage);
            try {
                scene.ApplyTerrain(config);
                scene.Render(camera, pedestrian, route, true, 360, false);
                int row = 58;
                Color baselineVisible = scene.Frame.GetPixel(146, row);
                scene.Render(camera, pedestrian, route, true, 360, true);
                Require(baselineVisible != scene.Frame.GetPixel(146, row),
                    "the bus is in front of scenery across the road");
                cottage.y = 66;
                scene.ApplyTerrain(config);
                scene.Render(camera, pedestrian, route, true, 360, false);
                Color baselineHidden = scene.Frame.GetPixel(146, row);
                scene.Render(camera, pedestrian, route, true, 360, true);
                Require(baselineHidden == scene.Frame.GetPixel(146, row),
                    "roadside scenery masks the bus before reflections");
                pedestrian.SetOnTrail(station);
                scene.Render(camera, pedestrian, route, true, 360, false);
                Require(scene.Frame.GetPixel(146, row) != baselineHidden,
                    "the same roadside scenery is behind the pet");
            } finally { scene.ApplyTerrain(null); }
            pedestrian.SetOnTrail(station + 300);
            const int countdownX = 71, countdownY = 45;
            Bus target = route.AtStop(region);
            route.Advance(9.75, pedestrian, 0, true);
            for(int wait = 0; wait < 120 && Route.Offset(station, target.X) < countdownX; wait++)
                route.Advance(.025, pedestrian, 0, true);
            Require(Route.Offset(station, target.X) >= countdownX,
                "the easing bus reaches the countdown sign");
            scene.Render(camera, pedestrian, route, true, 360, false);
            Color visibleGlass = scene.Frame.GetPixel(140 + countdownX, countdownY);
            Color visibleSilhouette = scene.Frame.GetPixel(140 + countdownX + 29, 52);
            scene.Render(camera, pedestrian, route, true, 360, true);
            Require(visibleGlass == scene.Frame.GetPixel(140 + countdownX, countdownY) &&
                visibleSilhouette != scene.Frame.GetPixel(140 + countdownX + 29, 52),
                "passing buses travel behind the countdown sign");
        }
        /// <summary>
        /// Boarding at stop 0 lets 9.976 s of the dwell pass with the bus still boarding. At 10.01
        /// s it has left for stop 1, and the left steering is ignored aboard. At 239.99 s it is
        /// still within about 101.6 units of station 1, and at 240.001 s it is docked with a new
        /// full dwell. The rider then stays on the same bus through every stop of the loop, and
        /// right steering disembarks it at the end.
        /// </summary>
        private static void VerifyContinuousRide() {
            Route route = new Route();
            Pet rider = new Pet();
            rider.SetOnTrail(Route.Station(0));
            route.Advance(route.NextArrival(0) + .001, rider, 0, true);
            Bus bus = route.PassengerBus;
            Require(bus != null, "rider boards the bus serving the station");
            route.Advance(9.975, rider, 0, true);
            Require(route.PassengerBus == bus && bus.Boarding && bus.Stop == 0 &&
                bus.Remaining <= .026, "bus waits the full 10 seconds");
            route.Advance(.034, rider, -1, true);
            Require(route.PassengerBus == bus && !bus.Boarding && bus.Stop == 1,
                "A cannot disembark on a moving bus");
            route.Advance(229.98, rider, 0, true);
            Require(!bus.Boarding && Route.Offset(bus.X, Route.Station(1)) <=
                101.59779735682818, "bus is still travelling just before the scheduled arrival");
            route.Advance(.011, rider, 0, true);
            Require(bus.Boarding && bus.Stop == 1 && bus.Remaining > 9.99,
                "230 seconds driving between stops, then the next 10-second dwell");
            for(int stop = 2; stop <= Route.Names.Length; stop++) {
                route.Advance(bus.UntilNextStop + .001, rider, 0, true);
                int expected = Route.WrapStop(stop);
                Require(route.PassengerBus == bus && bus.Boarding && bus.Stop == expected &&
                    rider.X == Route.Station(expected),
                    "the rider remains on the same bus throughout the loop");
            }
            route.Advance(.025, rider, 1, true);
            Require(!route.Riding && Route.AtStation(rider.X),
                "D disembarks after one full loop");
        }
        private void VerifyLandscapeSeam() {
            // 276340 is 140 short of the world's end, so a pet at X 0 sits at the frame center and
            // both edges of the frame come from opposite sides of the seam.
            int camera = 276340;
            Pet seamPet = new Pet(); seamPet.SetOnTrail(0);
            Require(WorldTerrain.Water(-600) < WorldTerrain.Water(0) &&
                WorldTerrain.Water(0) < WorldTerrain.Water(600),
                "water gradually blends across the world seam");
            scene.Render(camera, seamPet, route, true, 360, false);
            int left = scene.Frame.GetPixel(0, 65).ToArgb();
            int right = scene.Frame.GetPixel(279, 65).ToArgb();
            Require(left != right && scene.Frame.GetPixel(140, 65).A == 255,
                "wrapped scene renders both palettes without a gap");
        }
        /// <summary>
        /// Samples the sky at times 0, 360 and 720; the noon frame must be much bluer, and 720 must
        /// repeat time 0 exactly.
        /// </summary>
        private void VerifyDaylight() {
            scene.Render(Route.Station(2) - 140, pet, route, true, 0, false);
            Color dawn = scene.Frame.GetPixel(80, 1);
            scene.Render(Route.Station(2) - 140, pet, route, true, 360, false);
            Color noon = scene.Frame.GetPixel(80, 1);
            scene.Render(Route.Station(2) - 140, pet, route, true, 720, false);
            Require(noon.B > dawn.B + 30 && dawn == scene.Frame.GetPixel(80, 1),
                "rendered daylight repeats every 12 minutes");
        }
        /// <summary>
        /// Draws the docked bus 0 at X 60 in a 120×80 image and measures its opaque bounds, tire
        /// contact rows, translucent windows and one-pixel trim. A moving bus's wheel pixels must
        /// change between phases and its body may rise by one row, while a docked bus's wheels stay
        /// still. Every fleet id must get a distinct roof and body color pair and a distinct
        /// route-number shape.
        /// </summary>
        private static void VerifyBusRendering() {
            using(Bitmap image = new Bitmap(120, 80)) {
                Route route = new Route();
                Pet rider = new Pet();
                route.Advance(route.NextArrival(0) + .25, rider, 0, true);
                Bus bus = route.Fleet[0];
                using(Grove.Pixels pixels = new Grove.Pixels(image)) {
                    Landscape.Bus(pixels, 60, bus, null);
                }
                int minimumX = image.Width, maximumX = 0, minimumY = image.Height, maximumY = 0;
                for(int y = 0; y < image.Height; y++)
                    for(int x = 0; x < image.Width; x++)
                        if(image.GetPixel(x, y).A != 0) {
                            minimumX = Math.Min(minimumX, x); maximumX = Math.Max(maximumX, x);
                            minimumY = Math.Min(minimumY, y); maximumY = Math.Max(maximumY, y);
                        }
                Require(maximumX - minimumX + 1 >= 92 && minimumY == 24 && maximumY == 68 &&
                    maximumY < 70, "the parked bus casts a compact shadow within the dry road");
                int contactY = 67, rearX = 34, frontX = 87;
                Require(contactY > 65 && image.GetPixel(rearX - 2, contactY).A == 255 &&
                    image.GetPixel(rearX + 2, contactY).A == 255 &&
                    image.GetPixel(frontX - 2, contactY).A == 255 &&
                    image.GetPixel(frontX + 2, contactY).A == 255 &&
                    image.GetPixel(rearX, contactY + 1).A > image.GetPixel(60, contactY + 1).A &&
                    image.GetPixel(frontX, contactY + 1).A > image.GetPixel(60, contactY + 1).A,
                    "both tires have a flat contact patch and a darker shadow underneath");
                int glass = image.GetPixel(30, 34).A;
                Require(glass > 0 && glass < 255,
                    "window exposes scenery through translucent glass");
                Require(image.GetPixel(rearX + 5, contactY).A < 255 && image.GetPixel(rearX, contactY).A == 255 &&
                    image.GetPixel(rearX + 5, contactY - 4).A == 255,
                    "round tire narrows toward the ground");
                Require(image.GetPixel(25, 25) != image.GetPixel(25, 26),
                    "one-pixel bus trim uses the scene grid");
                Bus moving = new Bus(0);
                moving.SetPhase(40);
                string wheels = WheelPixels(image, moving);
                moving.SetPhase(40.1);
                Require(wheels != WheelPixels(image, moving),
                    "wheel spokes rotate as the bus advances");
                bool raised = false, lowered = false;
                for(int step = 0; step < 80 && (!raised || !lowered); step++) {
                    moving.SetPhase(40 + step * .16);
                    WheelPixels(image, moving);
                    raised |= image.GetPixel(60, 23).A > 0;
                    lowered |= image.GetPixel(60, 23).A == 0;
                    Require(image.GetPixel(60, 22).A == 0 && image.GetPixel(rearX, contactY).A == 255 &&
                        image.GetPixel(frontX, contactY).A == 255,
                        "the chassis moves at most one pixel while both axles stay on the road");
                }
                Require(raised && lowered, "moving buses pick up intermittent suspension bumps");
                string parked = WheelPixels(image, bus);
                route.Advance(1, rider, 0, true);
                Require(parked == WheelPixels(image, bus), "wheel spokes stay still while the bus is stopped");
                HashSet<string> symbols = new HashSet<string>();
                var liveries = new HashSet<Tuple<int, int>>();
                for(int fleet = 0; fleet < route.Fleet.Count; fleet++) {
                    Bus measured = route.Fleet[fleet];
                    using(Grove.Pixels pixels = new Grove.Pixels(image)) {
                        pixels.Canvas.Clear(Color.Transparent);
                        Landscape.Bus(pixels, 60, measured, null);
                    }
                    Require(measured.Id == fleet,
                        "the livery and route sign use the stable fleet ID");
                    int top = 24;
                    Require(image.GetPixel(30, top + 10).A == glass,
                        "every livery preserves translucent windows");
                    Require(liveries.Add(Tuple.Create(image.GetPixel(25, top + 2).ToArgb(),
                        image.GetPixel(15, top + 32).ToArgb())), "every route has a distinct roof and body combination");
                    StringBuilder numberShape = new StringBuilder();
                    for(int y = top + 23; y < top + 33; y++)
                        for(int x = 49; x < 70; x++) numberShape.Append(image.GetPixel(x, y).ToArgb() == -5187 ? '#' : '.');
                    Require(numberShape.ToString().Contains("#") && symbols.Add(numberShape.ToString()),
                        "every route displays its own number");
                }
            }
        }
        /// <summary>
        /// Redraws the bus from a cleared canvas and serializes the 11×10 block around the rear
        /// wheel, columns 29–39 and rows 57–66, so two calls can be compared as strings.
        /// </summary>
        private static string WheelPixels(Bitmap image, Bus bus) {
            using(Grove.Pixels pixels = new Grove.Pixels(image)) {
                pixels.Canvas.Clear(Color.Transparent);
                Landscape.Bus(pixels, 60, bus, null);
            }
            StringBuilder result = new StringBuilder();
            for(int row = 57; row < 67; row++)
                for(int column = 29; column <= 39; column++)
                    result.Append(image.GetPixel(column, row).ToArgb());
            return result.ToString();
        }
        /// <summary>
        /// Two +60 wheel events make one 120-unit notch: the first leaves the size unchanged and
        /// the second grows it, and −120 brings it back. The drag checks follow the UpdateDrag
        /// thresholds: 0.19 s after the press nothing moves, 0.34 s later the window follows the 20
        /// px offset, and after EndDrag it no longer does. The original location is restored at the
        /// end.
        /// </summary>
        private void VerifyWindowGestures() {
            Size startSize = Size;
            Point startLocation = Location;
            ResizeByWheel(60);
            Require(Size == startSize, "partial wheel tick");
            ResizeByWheel(60);
            Require(Width > startSize.Width, "wheel zoom in");
            ResizeByWheel(-120);
            Require(Size == startSize, "wheel zoom out");

            mouseHeld = true;
            pressedAt = 1;
            pressLocation = Location;
            pressPoint = new Point(100, 100);
            UpdateDrag(1.19, new Point(80, 80));
            Require(Location == pressLocation, "click doesn't move window");
            UpdateDrag(1.34, new Point(80, 80));
            Require(Location == new Point(pressLocation.X - 20, pressLocation.Y - 20),
                "long press drags");
            EndDrag();
            Point releaseLocation = Location;
            UpdateDrag(2, new Point(40, 40));
            Require(Location == releaseLocation, "release ends drag");
            Location = startLocation;
        }
        /// <summary>
        /// Turning topmost off through the menu, hiding the window and ticking must keep the sound
        /// field updating. RestoreFromTray must then show the window, pin it and keep the chosen
        /// volumes, and it must also pin a window that is already visible.
        /// </summary>
        internal void VerifyTrayRestore() {
            ToolStripMenuItem topmost = null;
            foreach(ToolStripMenuItem item in menu.Items)
                if((PixelHud.MenuAction)item.Tag == PixelHud.MenuAction.Topmost) topmost = item;
            Require(topmost != null && TopMost, "settings offers a topmost toggle");
            topmost.PerformClick();
            Require(!TopMost && !topmost.Checked, "the menu turns off topmost");
            sound.Volumes = new SoundVolumes(50, 25);
            Hide();
            Acoustics before = sound.Field;
            UpdateFrame(.04);
            Require(!sound.IsSilent && !ReferenceEquals(sound.Field, before),
                "audio keeps updating while hidden");
            Require(RestoreFromTray() && Visible && TopMost &&
                sound.Volumes.Environment == 50 && sound.Volumes.Footsteps == 25,
                "tray restore shows and pins the same window at its chosen volumes");
            topmost.PerformClick();
            Require(!TopMost && RestoreFromTray() && TopMost,
                "tray restore also pins a visible window");
            Hide();
            sound.Volumes = SoundVolumes.Full;
        }
        /// <summary>
        /// Returns what the sound object's WaitForPlayback reports about audio output.
        /// </summary>
        internal bool VerifyAudioOutput() { return sound.WaitForPlayback(); }
        /// <summary>
        /// Fails the running check by throwing InvalidOperationException with the feature text as
        /// the message.
        /// </summary>
        private static void Require(bool condition, String feature) {
            if(!condition) throw new InvalidOperationException(feature);
        }
        /// <summary>
        /// Renders eight biome rows of five 280×94 frames each: a general view 2200 into the biome,
        /// then its four landmarks. Frames are drawn on a 290 px column and 128 px row grid, which
        /// is why the sheet is 10 + 5×290 = 1460 wide. Per-column pet clocks and time values are
        /// fixed, so the sheet comes out the same each run; it is saved as PNG at the full path.
        /// </summary>
        internal void SavePreview(string path) {
            Biome[] order = { Biome.Snow, Biome.Railway, Biome.Bamboo, default(Biome), Biome.Sakura,
                Biome.Clouds, Biome.Flowers, Biome.Cave };
            using(Bitmap composite = new Bitmap(1460, order.Length * 128 + 10)) {
                using(Graphics graphics = Graphics.FromImage(composite))
                using(Font font = new Font("Microsoft YaHei", 16, GraphicsUnit.Pixel)) {
                    graphics.Clear(Color.FromArgb(25, 33, 39));
                    for(int row = 0; row < order.Length; row++) {
                        Biome biome = order[row];
                        int start = (int)biome * Route.RegionWidth;
                        for(int column = 0; column < 5; column++) {
                            Route previewRoute = new Route();
                            Pet previewPet = new Pet();
                            int x = column == 0 ? start + 2200 : Biomes.LandmarkX((int)biome, column - 1);
                            // The pet stands 53 units left of the target X, except 26 units right
                            // of it in the railway biome's last column.
                            int offset = biome == Biome.Railway && column == 4 ? 26 : -53;
                            previewPet.SetOnTrail(x + offset);
                            previewPet.Clock = biome == Biome.Railway && column == 0 ? 21.6 : 13.2 + column * 1.19;
                            if(biome == default(Biome) && column == 2) previewPet.Clock = 13;
                            double time = column == 0 || column == 2 || column == 3 ? 345 : 518;
                            if(biome == Biome.Bamboo && column == 1) time = 535;
                            if(biome == default(Biome) && column == 2) time = 531;
                            scene.Render(x - 140, previewPet, previewRoute, true, time, false);
                            int left = 10 + column * 290, top = 10 + row * 128;
                            Grove.DrawScaled(graphics, scene.Frame, new Rectangle(left, top, Grove.Width, Grove.Height));
                            string label = column == 0 ? Biomes.Names[(int)biome] : Biomes.Landmarks[(int)biome, column - 1];
                            graphics.DrawString(label, font, Brushes.Wheat, left + 1, top + 94 + 5);
                        }
                    }
                }
                composite.Save(Path.GetFullPath(path), ImageFormat.Png);
            }
        }
        protected override void Dispose(bool disposing) {
            // resourcesDisposed makes a second Dispose(true) a no-op for this class's resources.
            // The teleport animation and update check are stopped before the timer and windows are
            // disposed, and the sound and scene go last.
            if(disposing && !resourcesDisposed) {
                resourcesDisposed = true;
                ClearPortTransition();
                CancelUpdateCheck();
                timer.Dispose();
                if(composer != null) composer.Dispose(); if(noticeWindow != null) noticeWindow.Dispose();
                if(online != null) online.Dispose(); speech.Dispose();
                menu.Dispose(); windowIcon.Dispose(); sound.Dispose(); scene.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
