/*
 * Fetches a signed release manifest from an update server, checks it, and finds the launcher that
 * sits beside an installed game version. Latest requests "latest.json" relative to the base URI
 * and reads at most MaxManifestSize bytes. ReadRelease then parses a JSON envelope, verifies the
 * base64 payload against an RSA SHA-256 signature using the public key embedded as a resource, and
 * only then checks the payload fields. Parse and format errors are rewrapped as
 * InvalidDataException, and CheckFailed names the exception types a failed check can raise.
 * Dispose releases both the key and the HTTP client.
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

namespace JalriNia {
internal sealed class WindowsUpdates:IDisposable{ internal const string LauncherName="Take A Walk Launcher.exe";
internal const string LegacyLauncherName="JalriNiaLauncher.exe";
/// <summary>
/// A non-blank JALRINIA_UPDATES_URL overrides the built-in address; an empty or whitespace value
/// falls back to it.
/// </summary>
internal static readonly Uri Endpoint=new Uri(Environment.GetEnvironmentVariable("JALRINIA_UPDATES_URL") is string value&&!string.IsNullOrWhiteSpace(value)?value:"https://updates.example/jalrinia/windows/");
internal const int MaxManifestSize=16384;
private const int MaxGameSize=67108864;
readonly Uri updates;
/// <summary>
/// With redirects off, a 3xx reply is not a success status, so Fetch rejects it instead of
/// following it.
/// </summary>
readonly HttpClient http=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false});
readonly JavaScriptSerializer serializer=new JavaScriptSerializer{MaxJsonLength=MaxManifestSize};
readonly RSACryptoServiceProvider publisher=new RSACryptoServiceProvider();
internal WindowsUpdates(Uri updates){
this.updates=updates;
using(StreamReader reader=new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("JalriNia.Update.PublicKey")))publisher.FromXmlString(reader.ReadToEnd());
http.DefaultRequestHeaders.CacheControl=new CacheControlHeaderValue{NoCache=true};
}
sealed class Envelope{ public string payload{get;set;}
public string signature{get;set;}
}
sealed class Payload{ public int schema{get;set;}
public string version{get;set;}
public int size{get;set;}
public string sha256{get;set;}
}
/// <summary>
/// The registration disposes the response when cancellation fires, so a stalled body read is
/// aborted too.
/// </summary>
internal async Task<WindowsRelease> Latest(CancellationToken cancellation){ using(HttpResponseMessage response=await Fetch("latest.json",cancellation)){using(CancellationTokenRegistration registration=cancellation.Register(response.Dispose)){using(Stream stream=await response.Content.ReadAsStreamAsync())return await ReadManifest(stream,cancellation);
}
}
}
/// <summary>
/// The file name is resolved against the base URI, so the base needs a trailing slash; otherwise
/// its last segment is replaced.
/// </summary>
internal async Task<HttpResponseMessage> Fetch(string file,CancellationToken cancellation){ HttpResponseMessage response=await http.GetAsync(new Uri(updates,file),HttpCompletionOption.ResponseHeadersRead,cancellation);
if(response.IsSuccessStatusCode)return response;
response.Dispose();
throw new HttpRequestException("Update file unavailable.");
}
internal async Task<WindowsRelease> ReadManifest(Stream source,CancellationToken cancellation){ using(MemoryStream buffer=new MemoryStream()){await CopyBounded(source,buffer,MaxManifestSize,cancellation);
// GetBuffer can be longer than the written data, so decoding stops at Length.
return ReadRelease(Encoding.UTF8.GetString(buffer.GetBuffer(),0,(int)buffer.Length));
}
}
internal WindowsRelease ReadRelease(string receipt){ try{Envelope envelope=serializer.Deserialize<Envelope>(receipt);
if(envelope==null||envelope.payload==null||envelope.signature==null)throw new InvalidDataException();
byte[] payloadBytes=Convert.FromBase64String(envelope.payload);
byte[] signatureBytes=Convert.FromBase64String(envelope.signature);
// The signature covers the raw payload bytes, and it is checked before those bytes are
// deserialized.
if(!publisher.VerifyData(payloadBytes,CryptoConfig.MapNameToOID("SHA256"),signatureBytes))throw new InvalidDataException("Invalid update signature.");
Payload payload=serializer.Deserialize<Payload>(Encoding.UTF8.GetString(payloadBytes));
Version version;
if(payload==null||payload.schema!=1||!Version.TryParse(payload.version,out version)||version.Revision<0||version.ToString()!=payload.version||payload.size<=0||payload.size>MaxGameSize||payload.sha256==null||!Regex.IsMatch(payload.sha256,"\\A[0-9a-f]{64}\\z"))throw new InvalidDataException("Invalid update release.");
return new WindowsRelease{Version=version,Size=payload.size,Hash=payload.sha256,Receipt=receipt}
;
}
catch(Exception error){ if(!(error is ArgumentException)&&!(error is FormatException)&&!(error is InvalidOperationException))throw;
throw new InvalidDataException("Invalid update manifest.",error);
}
}
/// <summary>
/// The check runs before each write, so exactly limit bytes is accepted, and a chunk that crosses
/// the limit is never written.
/// </summary>
internal static async Task CopyBounded(Stream input,Stream output,int limit,CancellationToken cancellation){ byte[] buffer=new byte[MaxManifestSize];
int total=0;
int read;
while((read=await input.ReadAsync(buffer,0,buffer.Length,cancellation))>0){total+=read;
if(total>limit)throw new InvalidDataException("Update file exceeds its size limit.");
await output.WriteAsync(buffer,0,read,cancellation);
}
}
/// <summary>
/// Lists the exception types that count as an ordinary failed update check.
/// </summary>
internal static bool CheckFailed(Exception error){ return error is HttpRequestException||error is OperationCanceledException||error is IOException||error is InvalidDataException||error is CryptographicException||error is ObjectDisposedException;
}
/// <summary>
/// Missing files and reparse points are rejected; a file that is not a .NET assembly raises
/// BadImageFormatException and returns false.
/// </summary>
internal static bool IsLauncher(string path){ if(!File.Exists(path)||(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)return false;
try{return string.Equals(AssemblyName.GetAssemblyName(path).Name,"JalriNiaSetup",StringComparison.OrdinalIgnoreCase);
}
catch(BadImageFormatException){ return false;
}
}
internal static string InstalledLauncher(string game,Version current){ DirectoryInfo versionDirectory=new DirectoryInfo(Path.GetDirectoryName(game));
DirectoryInfo versionsDirectory=versionDirectory.Parent;
// Accepts only <root>\versions\<current version>\JalriNia.exe; any other layout yields null.
if(!string.Equals(Path.GetFileName(game),"JalriNia.exe",StringComparison.OrdinalIgnoreCase)||versionDirectory.Name!=current.ToString()||versionsDirectory==null||versionsDirectory.Parent==null||!string.Equals(versionsDirectory.Name,"versions",StringComparison.OrdinalIgnoreCase))return null;
string launcher=Path.Combine(versionsDirectory.Parent.FullName,LauncherName);
if(IsLauncher(launcher))return launcher;
string legacy=Path.Combine(versionsDirectory.Parent.FullName,LegacyLauncherName);
if(!IsLauncher(legacy))return null;
return legacy;
}
/// <summary>
/// Releases both disposable fields.
/// </summary>
public void Dispose(){ publisher.Dispose();
http.Dispose();
}
}
}
