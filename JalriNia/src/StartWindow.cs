/*
 * Runs the app's start screen: a login or registration popup over a painted lake scene, a status
 * area with retry and sign-out buttons, and a tray icon. When shown, it tries to restore a saved
 * session and checks it against the account service within eight seconds. A valid session, or a
 * successful sign-in, leads to ConnectWorld, which keeps a world link open and reconnects after
 * drops. The first welcome message creates the PetWindow and hides this form. The shared busy flag
 * and the lifetime token keep requests from overlapping and stop all work when the window is
 * disposed.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JalriNia {
    /// <summary>
    /// The form has three visible states: the popup open (login or register), the home status area
    /// with its action and sign-out buttons, and hidden while the game window is in use.
    /// </summary>
    internal sealed class StartWindow : Form {
        private readonly Panel popup;
        private readonly Label title;
        private readonly Label status;
        private readonly Label homeStatus;
        private readonly Button logIn;
        private readonly Button signUp;
        private readonly Button dismiss;
        private readonly Button submit;
        private readonly Button requestCode;
        private readonly Button homeAction;
        private readonly Button signOut;
        private readonly TextBox email;
        private readonly TextBox password;
        private readonly TextBox nickname;
        private readonly TextBox code;
        private readonly Panel emailRow, passwordRow, nicknameRow, codeRow;
        /// <summary>
        /// Created on first use by Accounts() and disposed only if it was ever created.
        /// </summary>
        private AccountService accounts;
        /// <summary>
        /// Set after a session check or sign-in succeeds; ConnectWorld, OnHomeAction and OnSignOut
        /// all branch on whether it is null.
        /// </summary>
        private AccountService.User user;
        private PetWindow game;
        /// <summary>
        /// Non-null while a ConnectWorld loop is running, which stops a second loop from starting;
        /// CancelWorld clears it.
        /// </summary>
        private CancellationTokenSource worldConnection;
        private readonly Font body = new Font("Microsoft YaHei", 14, GraphicsUnit.Pixel), heading = new Font("Microsoft YaHei", 14, FontStyle.Bold, GraphicsUnit.Pixel);
        private readonly Icon appIcon = Program.LoadAppIcon(new Size(32, 32));
        private readonly NotifyIcon tray = new NotifyIcon();
        private readonly Bitmap artwork = CreateArtwork();
        /// <summary>
        /// Ticks four times a second to redraw the resend countdown; RefreshCodeButton stops it
        /// when no seconds are left.
        /// </summary>
        private readonly System.Windows.Forms.Timer countdown = new System.Windows.Forms.Timer { Interval = 250 };
        /// <summary>
        /// Cancelled in Dispose; every request and the world loop use this token or one linked to
        /// it.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// Starts at DateTime.MinValue, so a code can be requested at once until the server returns
        /// a cooldown.
        /// </summary>
        private DateTime codeAvailableAt;
        /// <summary>
        /// busy is true while RunRequest is pending; most handlers return early while it is set.
        /// </summary>
        private bool register, busy;
        private static readonly Color Ink = Color.FromArgb(16, 27, 36), Card = Color.FromArgb(25, 40, 49), Field = Color.FromArgb(16, 30, 38), Edge = Color.FromArgb(62, 87, 92), TextColor = Color.FromArgb(248, 233, 202), Muted = Color.FromArgb(171, 197, 192), Amber = Color.FromArgb(242, 190, 126), ErrorColor = Color.FromArgb(255, 173, 157);

        public StartWindow() {
            Text = "Take A Walk";
            Icon = appIcon;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Ink;
            ForeColor = TextColor;
            Font = body;
            DoubleBuffered = true;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            KeyPreview = true;
            var work = Screen.PrimaryScreen.WorkingArea;
            // The client size is clamped to the working area, e.g. a 1366×728 area gives 816×466,
            // while a 780-pixel-wide area gives 760 wide.
            ClientSize = new Size(Math.Min(816, work.Size.Width - 20), Math.Min(466, work.Size.Height - 56));

            homeStatus = Caption("", body, new Rectangle(39, 134, 308, 42), TextColor);
            homeStatus.Visible = false;
            homeAction = MakeButton("登录", new Rectangle(43, 194, 130, 36), true);
            homeAction.Visible = false;
            homeAction.Click += OnHomeAction;
            signOut = MakeButton("退出登录", new Rectangle(185, 194, 102, 36), false);
            signOut.Visible = false;
            signOut.Click += OnSignOut;
            Controls.AddRange(new Control[] { homeStatus, homeAction, signOut });

            // The popup keeps a 26-pixel margin from the right edge (376 − 350); its height and
            // top are set by SetMode.
            popup = new Panel { AccessibleName = "登录或注册", BackColor = Card, BorderStyle = BorderStyle.FixedSingle, Width = 350, Left = ClientSize.Width - 376 };
            title = Caption("登录", heading, new Rectangle(22, 16, 240, 38), TextColor);
            dismiss = MakeButton("×", new Rectangle(302, 17, 27, 27));
            dismiss.AccessibleName = "关闭登录注册窗口";
            dismiss.Click += (_, __) => ClosePopup();
            logIn = MakeButton("登录", new Rectangle(22, 64, 146, 31));
            signUp = MakeButton("注册", new Rectangle(179, 64, 147, 31));
            logIn.Click += (_, __) => SetMode(false);
            signUp.Click += (_, __) => SetMode(true);
            // Length limits are 30 for the nickname, 254 for the email, 128 for the password and 6
            // for the code; the code field is 179 wide, leaving room for the send button at x 190.
            nicknameRow = Input("昵称", 30, 304, out nickname);
            emailRow = Input("邮箱", 254, 304, out email);
            passwordRow = Input("密码", 128, 304, out password);
            password.UseSystemPasswordChar = true;
            codeRow = Input("邮箱验证码", 6, 179, out code);
            requestCode = MakeButton("发送验证码", new Rectangle(190, 18, 114, 30));
            requestCode.Click += OnSendCode;
            codeRow.Controls.Add(requestCode);
            submit = MakeButton("登录", new Rectangle(22, 251, 304, 36), true);
            submit.Click += OnSubmit;
            status = Caption("", body, new Rectangle(22, 295, 304, 36), Muted);
            popup.Controls.AddRange(new Control[] { title, dismiss, logIn, signUp, nicknameRow, emailRow, passwordRow, codeRow, submit, status });
            Controls.Add(popup);
            countdown.Tick += (_, __) => RefreshCodeButton();
            // The form is not yet visible, so SetMode lays out login mode without moving focus.
            SetMode(false);

            tray.Icon = appIcon;
            tray.Text = "Take A Walk · 双击恢复并置顶";
            tray.MouseDoubleClick += OnTrayDoubleClick;
            tray.Visible = true;
        }

        /// <summary>
        /// The game window restores itself first; only when it is missing or RestoreFromTray
        /// returns false is this form brought back.
        /// </summary>
        private void OnTrayDoubleClick(object sender, MouseEventArgs e) {
            if (e.Button != MouseButtons.Left || IsDisposed) return;
            if (game != null && game.RestoreFromTray()) return;

            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// When no session can be restored, the login popup stays open with focus on the email
        /// field; otherwise the popup is hidden and the session is checked while homeStatus shows
        /// progress.
        /// </summary>
        protected override async void OnShown(EventArgs e) {
            base.OnShown(e);
            AccountService account;
            try { account = Accounts(); }
            catch (AccountService.Failure failure) { ShowStatus(failure.Message, true); email.Focus(); return; }

            if (!account.TryRestoreSession()) {
                email.Focus();
                return;
            }

            popup.Hide();
            AcceptButton = null;
            homeStatus.Show();
            bool checkedSession = false;
            // The linked source is cancelled after eight seconds or when lifetime is cancelled;
            // RunRequest then reports a timeout unless the window is closing.
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token)) {
                deadline.CancelAfter(TimeSpan.FromSeconds(8));
                await RunRequest(async () => {
                    user = await account.GetSession(deadline.Token);
                    checkedSession = true;
                }, "正在验证登录…");
            }

            // checkedSession tells apart a check that returned no user (expired login) from a
            // failed request, whose error RunRequest has already written to homeStatus and which
            // is carried over to the popup.
            if (IsDisposed) return;
            if (user != null) ConnectWorld();
            else ReturnToLogin(checkedSession ? "登录已失效，请重新登录。" : homeStatus.Text);
        }

        /// <summary>
        /// UseMnemonic is off so an '&amp;' in the text shows as written, and AutoEllipsis cuts off
        /// text that overflows the fixed bounds.
        /// </summary>
        private Label Caption(string text, Font font, Rectangle rect, Color color) {
            return new Label { Text = text, Font = font, Bounds = rect, ForeColor = color, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false, AutoEllipsis = true };
        }

        private Button MakeButton(string text, Rectangle bounds, bool primary = false) {
            var button = new Button { Text = text, Bounds = bounds, FlatStyle = FlatStyle.Flat, Font = body, Cursor = Cursors.Hand, UseVisualStyleBackColor = false };
            PaintButton(button, primary);
            return button;
        }

        /// <summary>
        /// Static and reused by SetMode to mark the active login or register tab with the primary
        /// colours.
        /// </summary>
        private static void PaintButton(Button button, bool primary) {
            button.BackColor = primary ? Amber : Card;
            button.ForeColor = primary ? Ink : TextColor;
            button.FlatAppearance.BorderColor = primary ? Amber : Edge;
            button.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(255, 211, 152) : Edge;
        }

        /// <summary>
        /// The field border is made by nesting panels: an Edge-coloured panel, a surface inset by
        /// one pixel and a borderless TextBox. Focus turns the border amber. The caption fills the
        /// top 17 pixels and the field starts at y 18.
        /// </summary>
        private Panel Input(string name, int limit, int width, out TextBox input) {
            var holder = new Panel { Size = new Size(304, 48) };
            var border = new Panel { BackColor = Edge, Bounds = new Rectangle(0, 18, width, 30), TabIndex = 0 };
            var surface = new Panel { BackColor = Field, Bounds = new Rectangle(1, 1, width - 2, 28) };
            input = new TextBox { Bounds = new Rectangle(8, 5, width - 18, 21), BorderStyle = BorderStyle.None, BackColor = Field, ForeColor = TextColor, MaxLength = limit, AccessibleName = name, Font = body };
            input.Enter += (_, __) => border.BackColor = Amber;
            input.Leave += (_, __) => border.BackColor = Edge;
            surface.Controls.Add(input);
            border.Controls.Add(surface);
            holder.Controls.Add(Caption(name, body, new Rectangle(0, 0, 260, 17), Muted));
            holder.Controls.Add(border);
            return holder;
        }

        /// <summary>
        /// Ignored while busy. Login mode is 344 pixels tall and register mode 414, centred
        /// vertically but at least 6 from the top; e.g. a 466-pixel client in register mode gives
        /// top (466 − 414) / 2 = 26. The password is cleared on every switch.
        /// </summary>
        private void SetMode(bool registering) {
            if (busy) return;
            register = registering;
            popup.Height = register ? 414 : 344;
            popup.Top = Math.Max(6, (ClientSize.Height - popup.Height) / 2);
            title.Text = submit.Text = register ? "注册" : "登录";
            PaintButton(logIn, !register);
            PaintButton(signUp, register);
            nicknameRow.Visible = codeRow.Visible = register;
            nicknameRow.Location = new Point(22, 108);
            emailRow.Location = new Point(22, register ? 163 : 117);
            passwordRow.Location = new Point(22, register ? 218 : 180);
            codeRow.Location = new Point(22, 273);
            submit.Top = register ? 333 : 249;
            status.Top = register ? 371 : 289;
            password.Clear();
            ShowStatus("", false);
            AcceptButton = submit;
            RefreshCodeButton();
            // Focus is only set once the form is visible, because the constructor also calls this.
            if (Visible) (register ? nickname : email).Focus();
            Invalidate();
        }

        /// <summary>
        /// Ignored while busy. Clears the secret fields and makes homeAction the Enter-key target.
        /// </summary>
        private void ClosePopup() {
            if (busy) return;
            password.Clear();
            code.Clear();
            popup.Hide();
            AcceptButton = homeAction;
            homeAction.Show();
            homeAction.Focus();
            Invalidate();
        }

        /// <summary>
        /// Escape is consumed whenever the popup is open, even if ClosePopup then does nothing
        /// because a request is running.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message message, Keys key) {
            if (key == Keys.Escape && popup.Visible) {
                ClosePopup();
                return true;
            }
            return base.ProcessCmdKey(ref message, key);
        }

        private bool ReadEmail(out string address) {
            address = email.Text.Trim();
            if (address.IndexOf('@') > 0 && !address.EndsWith("@") && !address.Contains(" ")) return true;
            ShowStatus("请填写有效的邮箱地址。", true);
            email.Focus();
            return false;
        }

        /// <summary>
        /// Blocked while the cooldown runs. The server's answer sets the cooldown, e.g. 60 makes
        /// the button count down from "60 秒后重发". Focus moves to the code field whether or not the
        /// request succeeded.
        /// </summary>
        private async void OnSendCode(object sender, EventArgs e) {
            if (busy || DateTime.UtcNow < codeAvailableAt || !ReadEmail(out string address)) return;

            await RunRequest(async () => {
                int seconds = await Accounts().SendCode(address, lifetime.Token);
                codeAvailableAt = DateTime.UtcNow.AddSeconds(seconds);
                countdown.Start();
                ShowStatus("验证码已发送，请查收邮件。");
            });
            if (!IsDisposed) code.Focus();
        }

        /// <summary>
        /// Checks run in this order: email, password length of at least 8, then nickname and a
        /// 6-digit code in register mode. Login passes a null name; the trimmed code text is passed
        /// in both modes.
        /// </summary>
        private async void OnSubmit(object sender, EventArgs e) {
            if (busy || !ReadEmail(out string address)) return;
            string name = register ? nickname.Text.Trim() : null, verification = code.Text.Trim();
            if (password.Text.Length < 8) {
                ShowStatus("请输入至少 8 位密码。", true);
                password.Focus();
                return;
            }
            // The register test comes first, so the null name of login mode is never read.
            if (register && (name.Length == 0 || !IsCode(verification))) {
                ShowStatus(name.Length == 0 ? "请输入昵称。" : "请输入 6 位邮箱验证码。", true);
                (name.Length == 0 ? nickname : code).Focus();
                return;
            }

            await RunRequest(async () => {
                user = await Accounts().SignIn(address, password.Text, name, verification, lifetime.Token);
                password.Clear();
                code.Clear();
            });
            // RunRequest swallows failures, so user stays null after a failed sign-in and the
            // popup stays open with the error.
            if (!IsDisposed && user != null) {
                ClosePopup();
                ConnectWorld();
            }
        }

        /// <summary>
        /// Accepts exactly six ASCII digits, so "12345a" and full-width digits are rejected.
        /// </summary>
        private static bool IsCode(string value) {
            if (value.Length != 6) return false;
            foreach (char letter in value) if (letter < '0' || letter > '9') return false;
            return true;
        }

        /// <summary>
        /// While a world loop runs this does nothing; with a user it retries the connection,
        /// otherwise it reopens the login popup.
        /// </summary>
        private void OnHomeAction(object sender, EventArgs e) {
            if (busy || worldConnection != null) return;
            if (user != null) ConnectWorld();
            else OpenPopup();
        }

        private void OpenPopup() {
            homeAction.Hide();
            signOut.Hide();
            popup.Show();
            SetMode(false);
            Invalidate();
        }

        /// <summary>
        /// Also wired to the game's SignOutRequested. Local state is torn down before the server
        /// call, so the user is signed out here even if that call fails; the error then shows on
        /// the login popup.
        /// </summary>
        private async void OnSignOut(object sender, EventArgs e) {
            if (IsDisposed || busy || user == null) return;

            CancelWorld();
            CloseGame();
            user = null;
            homeAction.Hide();
            signOut.Hide();
            homeStatus.Show();
            Show();

            bool success = false;
            await RunRequest(async () => {
                await Accounts().SignOut(lifetime.Token);
                success = true;
            }, "正在退出登录…");

            if (!IsDisposed) ReturnToLogin(success ? "" : homeStatus.Text);
        }

        /// <summary>
        /// Each pass opens a link and runs it until it closes, then decides whether to return to
        /// login, stop with a message or retry.
        /// </summary>
        private async void ConnectWorld() {
            if (worldConnection != null || user == null) return;
            var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            worldConnection = cancellation;
            var token = cancellation.Token;
            // The id is copied so later changes to user do not affect a running link.
            var userId = user.id;

            bool reconnect = false;
            int retryDelay = 1000;
            try {
                while (!token.IsCancellationRequested) {
                    ShowWorldStatus(reconnect ? "正在重新连接大世界…" : "正在连接大世界…", false);
                    int closeCode = 0;
                    string failure = null;
                    using (var link = Accounts().OpenWorld()) {
                        // A welcome message joins or creates the game, marks later drops as
                        // reconnects and resets the backoff; other messages go to the game if it
                        // exists.
                        Action<WorldMessage> dispatch = message => {
                            if (token.IsCancellationRequested) return;
                            if (message.type == "world.welcome") {
                                ShowGame(link, message);
                                reconnect = true;
                                retryDelay = 1000;
                                return;
                            }
                            if (game != null) game.ReceiveWorld(message);
                        };
                        // Socket, HTTP and cancellation errors leave failure null, so the session
                        // is checked and a retry may follow; data and platform errors set failure,
                        // which ends the loop.
                        try { closeCode = await link.Run(userId, dispatch, token); }
                        catch (InvalidDataException error) { failure = error.Message; }
                        catch (WebSocketException) { }
                        catch (HttpRequestException) { }
                        catch (OperationCanceledException) { }
                        catch (PlatformNotSupportedException) { failure = "此 Windows 版本无法连接实时服务。"; }
                    }

                    if (token.IsCancellationRequested || IsDisposed) break;
                    if (game != null) game.LeaveWorld();
                    Show();
                    // Close code 4401 counts as an invalid session at once; 4409 and set failures
                    // skip the check; any other drop asks the server, and only a null session
                    // counts.
                    bool sessionInvalid = closeCode == 4401 || (closeCode != 4409 && failure == null && !await SessionAvailable(token));
                    if (token.IsCancellationRequested || IsDisposed) break;
                    if (sessionInvalid) {
                        if (closeCode == 4401) Accounts().ForgetSession();
                        ReturnToLogin("登录已失效，请重新登录。");
                        break;
                    }
                    // Without a welcome on this loop (reconnect false) the first failure is not
                    // retried automatically; the status shows the retry and sign-out buttons
                    // instead.
                    if (closeCode == 4409 || failure != null || !reconnect) {
                        ShowWorldStatus(failure ?? (closeCode == 4409 ? "账号已在另一端上线。" : "无法连接大世界，请重试。"), true);
                        break;
                    }
                    ShowWorldStatus("已断开，正在重新连接…", false);
                    // The delay doubles up to a cap: 1000, 2000, 4000, 8000, 8000 ms.
                    try { await Task.Delay(retryDelay, token); }
                    catch (OperationCanceledException) { break; }
                    retryDelay = Math.Min(8000, retryDelay * 2);
                }
            }
            catch (OperationCanceledException) { }
            finally {
                // The field is cleared only if it still holds this loop's source, since
                // CancelWorld may have cleared it and a newer loop may already own it.
                if (ReferenceEquals(worldConnection, cancellation)) worldConnection = null;
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// Clearing the field before cancelling lets a new ConnectWorld start right away; the old
        /// loop disposes its own source.
        /// </summary>
        private void CancelWorld() {
            var connection = worldConnection;
            worldConnection = null;
            connection?.Cancel();
        }

        /// <summary>
        /// Returns false only when the service answers with no session; network, service and
        /// cancellation errors count as available, so the loop keeps retrying.
        /// </summary>
        private async Task<bool> SessionAvailable(CancellationToken token) {
            try { return await Accounts().GetSession(token) != null; }
            catch (HttpRequestException) { }
            catch (AccountService.Failure) { }
            catch (OperationCanceledException) { }
            return true;
        }

        /// <summary>
        /// The game window is created at most once and reused by later welcomes on reconnect; each
        /// welcome rejoins it to the new link and hides this form.
        /// </summary>
        private void ShowGame(WorldLink link, WorldMessage message) {
            if (game == null) {
                WorldTerrain.SetConfig(null);
                game = new PetWindow(StateStore.ForWindow(), true);
                game.FormClosed += GameClosed;
                game.SignOutRequested += OnSignOut;
            }
            game.JoinWorld(link, message);
            Hide();
        }

        /// <summary>
        /// When the user closes the game window, this form closes too.
        /// </summary>
        private void GameClosed(object sender, FormClosedEventArgs e) {
            game = null;
            Close();
        }

        /// <summary>
        /// Handlers are removed before closing, so closing the game from code does not also close
        /// this form through GameClosed.
        /// </summary>
        private void CloseGame() {
            if (game == null) return;
            game.FormClosed -= GameClosed;
            game.SignOutRequested -= OnSignOut;
            game.Close();
            game.Dispose();
            game = null;
        }

        /// <summary>
        /// Drops the game and the user and shows the given message in the login popup, since
        /// OpenPopup makes the popup visible before ShowStatus runs.
        /// </summary>
        private void ReturnToLogin(string message) {
            CloseGame();
            user = null;
            homeAction.Text = "登录";
            homeStatus.Hide();
            OpenPopup();
            ShowStatus(message, true);
        }

        /// <summary>
        /// Needs user to be non-null for the nickname line; the buttons are shown only when
        /// canRetry is set.
        /// </summary>
        private void ShowWorldStatus(string message, bool canRetry) {
            homeStatus.Text = "已登录 · " + user.nickname + "\n" + message;
            homeStatus.ForeColor = TextColor;
            homeStatus.Show();
            homeAction.Text = "重试连接";
            homeAction.Visible = signOut.Visible = canRetry;
        }

        private AccountService Accounts() {
            if (accounts == null) accounts = new AccountService();
            return accounts;
        }

        /// <summary>
        /// ShowStatus writes to whichever label is visible, so errors show in homeStatus while the
        /// popup is hidden. The busy state is reset unless the form was disposed while waiting.
        /// </summary>
        private async Task RunRequest(Func<Task> request, string pending = "正在连接…") {
            SetBusy(true);
            ShowStatus(pending);
            try { await request(); }
            catch (AccountService.Failure error) { if (!IsDisposed) ShowStatus(error.Message, true); }
            catch (HttpRequestException) { if (!IsDisposed) ShowStatus("无法连接账号服务，请稍后重试。", true); }
            catch (OperationCanceledException) { if (!IsDisposed && !lifetime.IsCancellationRequested) ShowStatus("请求超时，请稍后重试。", true); }
            finally { if (!IsDisposed) SetBusy(false); }
        }

        private void ShowStatus(string text, bool error = false) {
            Label label = popup.Visible ? status : homeStatus;
            label.Text = text;
            label.ForeColor = error ? ErrorColor : Muted;
        }

        /// <summary>
        /// Fields become read-only rather than disabled, so their text stays readable while a
        /// request runs.
        /// </summary>
        private void SetBusy(bool value) {
            busy = value;
            dismiss.Enabled = logIn.Enabled = signUp.Enabled = submit.Enabled = homeAction.Enabled = signOut.Enabled = !busy;
            nickname.ReadOnly = email.ReadOnly = password.ReadOnly = code.ReadOnly = busy;
            RefreshCodeButton();
        }

        /// <summary>
        /// Time left is rounded up, e.g. 12.3 s shows 13; a past time clamps to 0, which enables
        /// the button unless busy and stops the timer.
        /// </summary>
        private void RefreshCodeButton() {
            int seconds = (int)Math.Max(0, Math.Ceiling((codeAvailableAt - DateTime.UtcNow).TotalSeconds));
            requestCode.Text = seconds == 0 ? "发送验证码" : seconds + " 秒后重发";
            requestCode.Enabled = !busy && seconds == 0;
            if (seconds == 0) countdown.Stop();
        }

        /// <summary>
        /// The frame is cloned because the scene that owns it is disposed when the using block
        /// ends.
        /// </summary>
        private static Bitmap CreateArtwork() {
            using (var world = new Grove(272)) {
                int target = Route.Station(1) + 365;
                Pet pet = new Pet();
                pet.SetOnTrail(target + 77);
                world.Render(target, pet, new Route(), true, 522);
                return (Bitmap)world.Frame.Clone();
            }
        }

        /// <summary>
        /// The artwork is drawn at three times its size with nearest-neighbour scaling, anchored to
        /// the bottom edge, and its top 78 pixels fade from solid Ink to transparent. While the
        /// popup is open it gets an offset shadow and a 49-pixel amber bar above it.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) {
            base.OnPaintBackground(e);
            Graphics g = e.Graphics;
            int artY = ClientSize.Height - artwork.Height * 3;
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            g.DrawImage(artwork, new Rectangle(0, artY, artwork.Width * 3, artwork.Height * 3), new Rectangle(0, 0, artwork.Width, artwork.Height), GraphicsUnit.Pixel);
            using (var fade = new LinearGradientBrush(new RectangleF(0, artY, ClientSize.Width, 78), Ink, Color.FromArgb(0, Ink), LinearGradientMode.Vertical))
                g.FillRectangle(fade, 0, artY, ClientSize.Width, 78);
            g.DrawIcon(appIcon, new Rectangle(43, 35, 30, 30));
            TextRenderer.DrawText(g, "Take A Walk", heading, new Point(43, 76), TextColor, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            using (var plate = new SolidBrush(Ink)) g.FillRectangle(plate, 43, ClientSize.Height - 48, 104, 25);
            TextRenderer.DrawText(g, "芦苇湖畔", body, new Rectangle(43, ClientSize.Height - 48, 104, 25), Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            if (popup != null && popup.Visible) {
                Rectangle shadow = popup.Bounds;
                shadow.Offset(6, 6);
                using (var shade = new SolidBrush(Color.FromArgb(155, Ink))) g.FillRectangle(shade, shadow);
                Rectangle accent = popup.Bounds;
                using (var accentBrush = new SolidBrush(Amber)) g.FillRectangle(accentBrush, accent.Left, accent.Top - 2, 49, 2);
            }
        }

        /// <summary>
        /// lifetime is cancelled first so pending requests and the world loop stop. The game is
        /// closed with its handlers removed, so it does not call Close on this form again.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && !IsDisposed) {
                lifetime.Cancel();
                CancelWorld();
                CloseGame();
                if (accounts != null) accounts.Dispose();
                lifetime.Dispose();
                countdown.Dispose();
                artwork.Dispose(); tray.Dispose(); appIcon.Dispose(); heading.Dispose(); body.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
