// Stand-in update server, replacing the publisher's. Under /jalrinia/windows/ it serves latest.json,
// signed with stubs/Update.PrivateKey.xml, for the --game file (its assembly version, size and
// sha256), that file at versions/<version>/JalriNia.exe, and the --setup file as
// "Take A Walk Setup.exe". For the tests, /jalrinia/bad-hash/ and /jalrinia/bad-signature/ offer the
// next version with a wrong sha256 or a signature of other bytes. Not part of the shipped game.
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

static class Updates {
  public static void Map(WebApplication app, IConfiguration settings) {
    string game = Path.GetFullPath(settings["game"]), setup = Path.GetFullPath(settings["setup"]);
    Version version = AssemblyName.GetAssemblyName(game).Version;
    Version next = new(version.Major, version.Minor, version.Build, version.Revision + 1);
    byte[] bytes = File.ReadAllBytes(game);
    string hash = Convert.ToHexStringLower(SHA256.HashData(bytes));
    using RSA key = RSA.Create();
    key.FromXmlString(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "../../../../Update.PrivateKey.xml")));
    byte[] Payload(Version v, string sha256) => JsonSerializer.SerializeToUtf8Bytes(new { schema = 1, version = v.ToString(), size = bytes.Length, sha256 });
    object Manifest(byte[] payload, byte[] signed) => new { payload = Convert.ToBase64String(payload),
      signature = Convert.ToBase64String(key.SignData(signed, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) };
    byte[] current = Payload(version, hash), wrongHash = Payload(next, new string('0', 64));
    object latest = Manifest(current, current), badHash = Manifest(wrongHash, wrongHash), badSignature = Manifest(Payload(next, hash), current);
    app.MapGet("/jalrinia/windows/latest.json", () => latest);
    app.MapGet($"/jalrinia/windows/versions/{version}/JalriNia.exe", () => Results.Bytes(bytes, "application/octet-stream"));
    app.MapGet("/jalrinia/windows/Take A Walk Setup.exe", () => Results.File(setup, "application/octet-stream"));
    app.MapGet("/jalrinia/bad-hash/latest.json", () => badHash);
    app.MapGet($"/jalrinia/bad-hash/versions/{next}/JalriNia.exe", () => Results.Bytes(bytes, "application/octet-stream"));
    app.MapGet("/jalrinia/bad-signature/latest.json", () => badSignature);
  }
}
