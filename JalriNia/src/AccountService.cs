/*
 * Signs in to or registers with an account service through JSON calls under /api/auth/, confirms
 * the session with a follow-up "me" call, signs out, and opens a world socket that carries the
 * same cookies. Every request goes through Call, which turns error statuses, unreadable bodies and
 * error fields into Failure exceptions. The session cookie lives in one shared CookieContainer.
 * After a confirmed sign-in, RememberedSession writes it to disk, protected for the current
 * Windows user, and TryRestoreSession loads it back on a later start. The file name and the
 * protection entropy both come from the service origin, so each origin keeps its own saved
 * session.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace JalriNia {
    internal sealed class AccountService : IDisposable {
        private sealed class Reply {
            public bool ok { get; set; }
            public User user { get; set; }
            public string error { get; set; }
            public int retryAfter { get; set; }
        }

        internal sealed class User {
            public string id { get; set; }
            public string nickname { get; set; }
        }

        internal sealed class Failure : Exception { public Failure(string message) : base(message) { } }

        private const string SessionCookie = "northgard_session";
        private readonly HttpClient http;
        private readonly CookieContainer cookies = new CookieContainer();
        private readonly RememberedSession remembered;

        public AccountService() {
            string value = Environment.GetEnvironmentVariable("JALRINIA_SERVICE_URL");
            if (string.IsNullOrWhiteSpace(value)) value = "https://accounts.example/";
            Uri origin;
            if (!Uri.TryCreate(value, UriKind.Absolute, out origin) || origin.AbsolutePath != "/" || origin.UserInfo.Length != 0 ||
                    origin.Query.Length != 0 || origin.Fragment.Length != 0 || origin.Scheme != Uri.UriSchemeHttps &&
                    (origin.Scheme != Uri.UriSchemeHttp || !origin.IsLoopback))
                throw new Failure("账号服务地址需使用 HTTPS，本机联调可用 HTTP。");
            // This setting is process-wide, so it also limits every other ServicePointManager
            // connection in the process to TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            remembered = new RememberedSession(origin);
            // Redirects are not followed, so a 3xx answer reaches Call as a non-success status and
            // becomes a Failure. Loopback traffic skips the proxy.
            http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = !origin.IsLoopback, CookieContainer = cookies }) {
                BaseAddress = origin, Timeout = TimeSpan.FromSeconds(27), MaxResponseContentBufferSize = 32768 };
        }

        /// <summary>
        /// Sends a GET when payload is null and a JSON POST otherwise. The ok flag is not checked
        /// here, so each caller decides what a false ok means.
        /// </summary>
        private async Task<Reply> Call(string action, object payload, CancellationToken cancellation) {
            var serializer = new JavaScriptSerializer { MaxJsonLength = 32768, RecursionLimit = 16 };
            using (var request = new HttpRequestMessage(payload == null ? HttpMethod.Get : HttpMethod.Post, "/api/auth/" + action)) {
                if (payload != null) request.Content = new StringContent(serializer.Serialize(payload), Encoding.UTF8, "application/json");
                using (var response = await http.SendAsync(request, cancellation).ConfigureAwait(false)) {
                    string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // The body is parsed before the status check so that a 4xx reply can surface
                    // the server's error text. Malformed JSON is treated as no reply at all.
                    Reply reply; try { reply = serializer.Deserialize<Reply>(body); } catch (ArgumentException) { reply = null; } catch (InvalidOperationException) { reply = null; }
                    if (!response.IsSuccessStatusCode) {
                        // A 5xx status, or a 4xx without usable error text, gets the generic
                        // unavailable message.
                        if ((int)response.StatusCode < 500 && reply != null && !string.IsNullOrWhiteSpace(reply.error)) throw new Failure(reply.error);
                        throw new Failure("账号服务暂时不可用，请稍后重试。");
                    }
                    if (reply == null || !string.IsNullOrWhiteSpace(reply.error)) throw new Failure("账号服务返回了无法识别的结果。");
                    return reply;
                }
            }
        }

        /// <summary>
        /// Returns the number of seconds to wait before asking again: the server's retryAfter, or
        /// 60 when it is zero, negative or absent.
        /// </summary>
        public async Task<int> SendCode(string email, CancellationToken cancellation) {
            var reply = await Call("email-code", new { purpose = "register", email }, cancellation).ConfigureAwait(false);
            if (!reply.ok) throw new Failure("验证码发送失败，请稍后重试。");
            return reply.retryAfter > 0 ? reply.retryAfter : 60;
        }

        public async Task<User> SignIn(string email, string password, string nickname, string code, CancellationToken cancellation) {
            // A non-null nickname selects registration, which also sends the code. A null nickname
            // selects a plain login, and code is ignored.
            bool register = nickname != null;
            object payload = register ? (object)new { nickname, email, password, code } : (object)new { email, password };
            var auth = await Call(register ? "register" : "login", payload, cancellation).ConfigureAwait(false);
            // The second call proves the new cookie works, and the id check ties it to the account
            // just authenticated. Only after both succeed is the cookie written to disk.
            var me = await Call("me", null, cancellation).ConfigureAwait(false);
            if (auth.user == null || me.user == null || string.IsNullOrWhiteSpace(me.user.id) || me.user.id != auth.user.id)
                throw new Failure("无法确认账号会话，请重新登录。");
            // If the server set no such cookie, the indexer yields null and Save deletes any
            // stored session.
            remembered.Save(cookies.GetCookies(http.BaseAddress)[SessionCookie]);
            return me.user;
        }

        public async Task SignOut(CancellationToken cancellation) {
            // The local file is cleared before the network call, so signing out on this machine
            // does not wait on the server. The result picks which message a later Failure carries.
            bool persisted = remembered.Clear();
            string message = persisted ? "已退出本机。暂时无法通知服务器。" : "未能清除自动登录会话，请恢复连接后重试。";
            using (var logoutWait = CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
                // Logout gets at most 5 seconds on top of any cancellation from the caller.
                logoutWait.CancelAfter(TimeSpan.FromSeconds(5));
                try {
                    var reply = await Call("logout", new { }, logoutWait.Token).ConfigureAwait(false);
                    if (!reply.ok) throw new Failure(message);
                } catch (HttpRequestException) { throw new Failure(message); }
                catch (OperationCanceledException) {
                    // Separates the caller's own cancellation, which is rethrown, from the
                    // 5-second timeout, which becomes a Failure.
                    cancellation.ThrowIfCancellationRequested();
                    throw new Failure(message);
                }
                finally { ExpireCookie(); }
            }
        }

        /// <summary>
        /// True only means a stored cookie was loaded into the container; GetSession still has to
        /// confirm it with the server.
        /// </summary>
        public bool TryRestoreSession() {
            var cookie = remembered.Read(SessionCookie);
            if (cookie == null) return false;
            try { cookies.Add(http.BaseAddress, cookie); } catch (CookieException) { remembered.Clear(); return false; }
            return true;
        }

        public async Task<User> GetSession(CancellationToken cancellation) {
            var reply = await Call("me", null, cancellation).ConfigureAwait(false);
            User user = reply.user;
            // A cancellation that arrives after the reply still wins, before any stored state is
            // changed.
            cancellation.ThrowIfCancellationRequested();
            // An ok reply with no user id drops both the file and the cookie and returns null. A
            // Failure thrown by Call propagates instead.
            if (user == null || string.IsNullOrWhiteSpace(user.id)) { ForgetSession(); return null; }
            return user;
        }

        public void ForgetSession() { remembered.Clear(); ExpireCookie(); }

        /// <summary>
        /// Adding an expired cookie with the same name and path removes the current one from the
        /// container.
        /// </summary>
        private void ExpireCookie() { cookies.Add(http.BaseAddress, new Cookie(SessionCookie, "", "/") { Expired = true }); }
        /// <summary>
        /// Keeps the host and port but switches https to wss and anything else to ws.
        /// </summary>
        public WorldLink OpenWorld() {
            var builder = new UriBuilder(http.BaseAddress) {
                Scheme = http.BaseAddress.Scheme == Uri.UriSchemeHttps ? "wss" : "ws",
                Path = "/api/jalrinia/v1/world", Query = "sprites=2" };
            return new WorldLink(builder.Uri, cookies);
        }

        public void Dispose() { http.Dispose(); }
    }

    internal sealed class RememberedSession {
        private readonly string file;
        private readonly byte[] scope;

        public RememberedSession(Uri origin) {
            // Scheme, host and port, behind a purpose prefix. This serves as the hash input for
            // the file name and as the DPAPI entropy, so a file cannot be unprotected with another
            // origin's scope.
            scope = Encoding.UTF8.GetBytes("JalriNia/session/v1\n" + origin.GetLeftPart(UriPartial.Authority));
            using (var sha256 = SHA256.Create()) {
                string safe = BitConverter.ToString(sha256.ComputeHash(scope)).Replace("-", "");
                file = Path.Combine(StateStore.UserDirectory, "session-" + safe + ".bin");
            }
        }

        /// <summary>
        /// Oversized, undecryptable, malformed or expired contents delete the file. IO and access
        /// errors leave it in place and only return null.
        /// </summary>
        public Cookie Read(string cookieName) {
            try {
                var info = new FileInfo(file);
                if (!info.Exists) return null;
                if (info.Length <= 4096) {
                    byte[] value = ProtectedData.Unprotect(File.ReadAllBytes(file), scope, DataProtectionScope.CurrentUser);
                    Cookie cookie = ReadCookie(cookieName, value);
                    if (cookie != null) return cookie;
                }
            } catch (IOException) { return null; } catch (UnauthorizedAccessException) { return null; }
              catch (CryptographicException) { } catch (CookieException) { }
            Clear(); return null;
        }

        /// <summary>
        /// Expects "ticks, tab, secure flag, tab, value", for example "638000000000000000\t1\tabc".
        /// NumberStyles.None rejects signs and spaces. A value containing a tab yields more than
        /// three fields and is rejected.
        /// </summary>
        private static Cookie ReadCookie(string name, byte[] value) {
            string[] fields = Encoding.UTF8.GetString(value).Split('\t');
            long expires;
            if (fields.Length != 3 || !long.TryParse(fields[0], NumberStyles.None, CultureInfo.InvariantCulture, out expires) ||
                    expires <= DateTime.UtcNow.Ticks || expires > DateTime.MaxValue.Ticks || fields[2].Length == 0)
                return null;
            return new Cookie(name, fields[2], "/") {
                Expires = new DateTime(expires, DateTimeKind.Utc), Secure = fields[1] == "1", HttpOnly = true };
        }

        public void Save(Cookie cookie) {
            // A cookie without an expiry has Expires at DateTime.MinValue, which is always in the
            // past, so only persistent cookies are ever saved.
            if (cookie == null || cookie.Expires.ToUniversalTime() <= DateTime.UtcNow || string.IsNullOrEmpty(cookie.Value)) { Clear(); return; }
            string payload = cookie.Expires.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture) + "\t" + (cookie.Secure ? "1" : "0") + "\t" + cookie.Value;
            string temporary = file + ".tmp";
            try {
                var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(payload), scope, DataProtectionScope.CurrentUser);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // Writing to a temporary file and then replacing or moving it means the real file
                // holds either the old payload or the new one, never a partial write.
                File.WriteAllBytes(temporary, bytes);
                if (File.Exists(file)) File.Replace(temporary, file, null); else File.Move(temporary, file);
                return;
            } catch (IOException) { Clear(); } catch (UnauthorizedAccessException) { Clear(); }
              catch (CryptographicException) { Clear(); }
            finally { Delete(temporary); }
        }

        public bool Clear() { return Delete(file); }

        /// <summary>
        /// Returns true when the file is gone afterwards, including when it or its directory never
        /// existed. Returns false when IO or access errors keep it in place.
        /// </summary>
        private static bool Delete(string path) {
            try { File.Delete(path); return true; }
            catch (DirectoryNotFoundException) { return true; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
    }
}
