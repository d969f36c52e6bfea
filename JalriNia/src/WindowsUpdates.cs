/*
 * Checks for a Windows release by fetching latest.json relative to a base URI and reading at most
 * 16 KiB of it. The release is accepted only when an RSA SHA-256 signature, checked with a key
 * embedded in the assembly, matches the Base64 payload. Latest chains Fetch, ReadManifest with
 * CopyBounded, and ReadRelease, which verifies before it parses and range-checks the payload.
 * CheckFailed classifies the exceptions this chain raises. IsLauncher and InstalledLauncher find a
 * setup assembly beside a versioned game folder.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace JalriNia
{
  // Verifies a signed Windows release from an HTTP server against the
  // embedded public key.
  internal sealed class WindowsUpdates:IDisposable
  {
    /// <summary>
    /// The environment variable wins when it is non-blank. Its value must be an absolute URI, or
    /// the Uri constructor throws when the type initializes.
    /// </summary>
    internal static readonly Uri Endpoint=
      new Uri(Environment.GetEnvironmentVariable("JALRINIA_UPDATES_URL") is string value&&
        !string.IsNullOrWhiteSpace(value)?value:"https://downloads.example/jalrinia/windows/");
    internal const string LauncherName="Take A Walk Launcher.exe";
    internal const string LegacyLauncherName="JalriNiaLauncher.exe";
    /// <summary>
    /// One limit serves three purposes: it caps the bytes read, the JSON length the serializer
    /// accepts and the copy buffer.
    /// </summary>
    internal const int MaxManifestSize=16*1024;
    private const int MaxGameSize=64*1024*1024;

    private sealed class Envelope
    {
      public string payload{get;set;}
      public string signature{get;set;}
    }

    private sealed class Payload
    {
      public int schema{get;set;}
      public string version{get;set;}
      public int size{get;set;}
      public string sha256{get;set;}
    }

    private readonly Uri updates;
    private readonly HttpClient http=new HttpClient(new HttpClientHandler
    {AllowAutoRedirect=false,
    UseCookies=false});
    private readonly JavaScriptSerializer serializer=
      new JavaScriptSerializer{MaxJsonLength=MaxManifestSize};
    private readonly RSACryptoServiceProvider publisher=
      new RSACryptoServiceProvider();
    internal WindowsUpdates(Uri updates)
    {
      this.updates=updates;
      // The public key is read as XML from the embedded resource and is used here only to verify.
      using(StreamReader reader=new StreamReader(
        Assembly.GetExecutingAssembly().GetManifestResourceStream(
        "JalriNia.Update.PublicKey")))
      publisher.FromXmlString(reader.ReadToEnd());
      http.DefaultRequestHeaders.CacheControl=
        new CacheControlHeaderValue{NoCache=true};
    }

    internal async Task<WindowsRelease> Latest(CancellationToken cancellation)
    {
      // Disposing the response aborts a body read that ignores the token.
      using(HttpResponseMessage response=
        await Fetch("latest.json",cancellation))
      using(cancellation.Register(response.Dispose))
      using(Stream source=await response.Content.ReadAsStreamAsync())
      return await ReadManifest(source,cancellation);
    }

    internal async Task<HttpResponseMessage> Fetch(string file,
      CancellationToken cancellation)
    {
      // Names resolve against the base URI, so the base needs a trailing slash to keep its last
      // segment. Redirects are not followed, so a 3xx counts as failure. Each non-success response
      // is disposed and reported as HttpRequestException.
      HttpResponseMessage response=await http.GetAsync(new Uri(updates,file),
        HttpCompletionOption.ResponseHeadersRead,cancellation);
      if(response.IsSuccessStatusCode) return response;
      response.Dispose();
      throw new HttpRequestException("Update file unavailable.");
    }

    internal async Task<WindowsRelease> ReadManifest(Stream source,
      CancellationToken cancellation)
    {
      using(MemoryStream manifest=new MemoryStream())
      {
        await CopyBounded(source,manifest,MaxManifestSize,cancellation);
        // GetBuffer may be longer than the data, so only Length bytes are decoded.
        return ReadRelease(Encoding.UTF8.GetString(
          manifest.GetBuffer(),0,(int)manifest.Length));
      }
    }

    internal WindowsRelease ReadRelease(string receipt)
    {
      try
      {
        Envelope envelope=serializer.Deserialize<Envelope>(receipt);
        if(envelope==null||envelope.payload==null||envelope.signature==null)
          throw new InvalidDataException();
        byte[] encoded=Convert.FromBase64String(envelope.payload);
        byte[] signature=Convert.FromBase64String(envelope.signature);
        // The signature covers the exact payload bytes and is checked before they are parsed.
        if(!publisher.VerifyData(encoded,CryptoConfig.MapNameToOID("SHA256"),
          signature)) throw new InvalidDataException(
          "Invalid update signature.");
        Payload release=serializer.Deserialize<Payload>(
          Encoding.UTF8.GetString(encoded));
        Version version;
        if(release==null||release.schema!=1||
          !Version.TryParse(release.version,out version)||
          version.Revision<0||version.ToString()!=release.version||
          release.size<=0||release.size>MaxGameSize||
          release.sha256==null||!Regex.IsMatch(release.sha256,
          @"\A[0-9a-f]{64}\z"))
          throw new InvalidDataException("Invalid update release.");
        // Receipt keeps the whole manifest text as received.
        return new WindowsRelease{Version=version,Size=release.size,
          Hash=release.sha256,Receipt=receipt};
      }
      catch(Exception error)
      {
        // Base64 and serializer failures of these types become InvalidDataException carrying the
        // cause. The InvalidDataExceptions thrown above and all other types are rethrown
        // unchanged.
        if(error is ArgumentException||error is FormatException||
          error is InvalidOperationException)
          throw new InvalidDataException("Invalid update manifest.",error);
        throw;
      }
    }

    internal static async Task CopyBounded(Stream input,Stream output,
      int limit,CancellationToken cancellation)
    {
      byte[] buffer=new byte[MaxManifestSize];
      int copied=0,count;
      while((count=await input.ReadAsync(buffer,0,buffer.Length,
        cancellation))>0)
      {
        // The total is checked before writing, so exactly limit bytes succeed. The read that
        // passes the limit writes nothing: with a limit of 16384, a running total of 16385 throws.
        copied+=count;
        if(copied>limit)
          throw new InvalidDataException("Update file exceeds its size limit.");
        await output.WriteAsync(buffer,0,count,cancellation);
      }
    }

    internal static bool CheckFailed(Exception error)
    {
      // These are the failures an update check expects to meet; any other exception type yields
      // false.
      return error is HttpRequestException||error is OperationCanceledException||
        error is IOException||error is InvalidDataException||
        error is CryptographicException||error is ObjectDisposedException;
    }

    internal static bool IsLauncher(string path)
    {
      // A reparse point can masquerade as a launcher, so reject it before
      // reading assembly metadata.
      if(!File.Exists(path)||(File.GetAttributes(path)&
        FileAttributes.ReparsePoint)!=0) return false;
      try
      {
        // Files that are not .NET assemblies throw BadImageFormatException and are rejected. The
        // name match ignores case.
        return string.Equals(AssemblyName.GetAssemblyName(path).Name,
          "JalriNiaSetup",StringComparison.OrdinalIgnoreCase);
      }
      catch(BadImageFormatException)
      {
        return false;
      }
    }

    /// <summary>
    /// Expects &lt;root&gt;\versions\&lt;current&gt;\JalriNia.exe, where the folder name matches
    /// current exactly. It returns the launcher in &lt;root&gt;, preferring the current name over
    /// the legacy one, and null otherwise.
    /// </summary>
    internal static string InstalledLauncher(string game,Version current)
    {
      DirectoryInfo version=new DirectoryInfo(Path.GetDirectoryName(game));
      DirectoryInfo versions=version.Parent;
      // The game name and the versions folder match without regard to case. The version folder
      // must equal current.ToString() exactly, for example 1.2.0.0.
      if(!string.Equals(Path.GetFileName(game),"JalriNia.exe",
        StringComparison.OrdinalIgnoreCase) ||
        version.Name!=current.ToString()||versions==null||
        versions.Parent==null||
        !string.Equals(versions.Name,"versions",
          StringComparison.OrdinalIgnoreCase)) return null;

      string launcher=Path.Combine(versions.Parent.FullName,LauncherName);
      if(IsLauncher(launcher)) return launcher;
      string legacy=Path.Combine(versions.Parent.FullName,
        LegacyLauncherName);
      return IsLauncher(legacy)?legacy:null;
    }

    public void Dispose()
    {
      publisher.Dispose();
      http.Dispose();
    }
  }
}
