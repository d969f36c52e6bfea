// Stand-in account service (in memory), written from the game's AccountService.cs and StartWindow.cs.
// No mail is sent: each email code is printed to this program's console. Not part of the shipped game.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

static class Accounts {
  public sealed record Account(string Id, string Nickname, string Email, byte[] Salt, byte[] Hash);
  const string Cookie = "northgard_session";
  static readonly ConcurrentDictionary<string, Account> byEmail = new();
  static readonly ConcurrentDictionary<string, string> codes = new();      // email -> code
  static readonly ConcurrentDictionary<string, (string Id, DateTimeOffset Expires)> sessions = new();

  public static void Map(WebApplication app) {
    app.MapPost("/api/auth/email-code", async (HttpContext http) => {
      var body = await Read(http);
      string email = Email(body), code = RandomNumberGenerator.GetInt32(1000000).ToString("D6");
      codes[email] = code;
      Console.WriteLine($"Email code for {email}: {code}");
      return Results.Json(new { ok = true, retryAfter = 60 });
    });
    app.MapPost("/api/auth/register", async (HttpContext http) => {
      var body = await Read(http);
      string email = Email(body);
      if (!codes.TryGetValue(email, out var code) || code != Text(body, "code")) return Refuse(400, "验证码错误或已失效。");
      byte[] salt = RandomNumberGenerator.GetBytes(16);
      var account = new Account(Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant(),
        Text(body, "nickname").Trim(), email, salt, Hash(Text(body, "password"), salt));
      if (!byEmail.TryAdd(email, account)) return Refuse(409, "该邮箱已注册，请直接登录。");
      codes.TryRemove(email, out _);
      return SignedIn(http, account);
    });
    app.MapPost("/api/auth/login", async (HttpContext http) => {
      var body = await Read(http);
      if (!byEmail.TryGetValue(Email(body), out var account) ||
          !CryptographicOperations.FixedTimeEquals(account.Hash, Hash(Text(body, "password"), account.Salt)))
        return Refuse(401, "邮箱或密码错误。");
      return SignedIn(http, account);
    });
    // Without a valid session /me still answers 200, with user null.
    app.MapGet("/api/auth/me", (HttpContext http) => Results.Json(new { ok = true, user = User(Find(http)) }));
    app.MapPost("/api/auth/logout", (HttpContext http) => {
      if (http.Request.Cookies.TryGetValue(Cookie, out var token)) sessions.TryRemove(token, out _);
      http.Response.Cookies.Delete(Cookie, new CookieOptions { Path = "/" });
      return Results.Json(new { ok = true });
    });
  }

  /// <summary>The account whose session cookie came with the request, or null.</summary>
  public static Account Find(HttpContext http) {
    if (!http.Request.Cookies.TryGetValue(Cookie, out var token) || !sessions.TryGetValue(token, out var session) ||
        session.Expires < DateTimeOffset.UtcNow) return null;
    return byEmail.Values.FirstOrDefault(a => a.Id == session.Id);
  }

  static IResult SignedIn(HttpContext http, Account account) {
    string token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    var expires = DateTimeOffset.UtcNow.AddDays(30);
    sessions[token] = (account.Id, expires);
    http.Response.Cookies.Append(Cookie, token, new CookieOptions {
      Expires = expires, Path = "/", HttpOnly = true, Secure = http.Request.IsHttps, SameSite = SameSiteMode.Lax });
    return Results.Json(new { ok = true, user = User(account) });
  }

  static object User(Account account) => account == null ? null : new { id = account.Id, nickname = account.Nickname };
  static IResult Refuse(int status, string error) => Results.Json(new { ok = false, error }, statusCode: status);
  static byte[] Hash(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(password, salt, 100000, HashAlgorithmName.SHA256, 32);
  static async Task<JsonElement> Read(HttpContext http) => (await JsonDocument.ParseAsync(http.Request.Body)).RootElement;
  static string Text(JsonElement body, string name) =>
    body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : "";
  static string Email(JsonElement body) => Text(body, "email").Trim().ToLowerInvariant();
}
