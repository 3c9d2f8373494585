/*
 * Keeps a signed, time-limited licence lease for this device and decides whether production
 * printing or export may proceed. A lease from the service is checked against the configured RSA
 * public key, then saved with the refresh token in a per-user DPAPI-encrypted file. Current reads
 * that file back and checks it again on every call. Refresh exchanges the refresh token for a new
 * lease online. RequireProduction tries the cached lease first and falls back to a refresh.
 * CacheGate serialises every read and write of the file.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Net.Http;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using DesktopInterchange;
namespace LabelStudio;
/// <summary>
/// Time fields are Unix seconds. VerifyLease accepts a null LicenceExpiresAt only when Kind is
/// "paid".
/// </summary>
public sealed record LicenceLease(int Version,string Product,string LicenceId,string ActivationId,string Device,string Kind,long IssuedAt,long LeaseExpiresAt,long?LicenceExpiresAt,string Customer);
public sealed class LicenceCache
{
    /// <summary>
    /// The signed envelope exactly as received, so it can be checked again on every later read.
    /// </summary>
    public SignedMessage? Lease{get;set;}
    public string RefreshToken{get;set;}="";
    /// <summary>
    /// Highest Unix time seen so far, used to notice the clock being set back.
    /// </summary>
    public long LastSeen{get;set;}
}
public sealed class LicenceApiException:Exception
{
    /// <summary>
    /// Authoritative is true when the service itself refused the request (400, 401 or 403).
    /// RefreshCore then drops the cached lease; network or parse failures leave it in place.
    /// </summary>
    public LicenceApiException(string message,bool authoritative):base(message)=>Authoritative=authoritative;
    public bool Authoritative{get;}
}
public static class LicensingClient
{
    public static readonly JsonSerializerOptions Json=new(){PropertyNamingPolicy=JsonNamingPolicy.CamelCase,PropertyNameCaseInsensitive=true,WriteIndented=true};
    /// <summary>
    /// refreshTask is shared so that callers arriving during a refresh wait on one request instead
    /// of starting another.
    /// </summary>
    static readonly object CacheGate=new(),RefreshGate=new();static Task<LicenceLease>?refreshTask;
    public static ClientConfiguration Configuration{get;}=Read();
    /// <summary>
    /// Configuration is read once, from a resource embedded in the assembly, when the class is
    /// first used.
    /// </summary>
    static ClientConfiguration Read(){using var stream=typeof(LicensingClient).Assembly.GetManifestResourceStream("PrintLabelStudio.Licensing") ?? throw new InvalidOperationException("Activation service configuration is missing.");return JsonSerializer.Deserialize<ClientConfiguration>(stream,Json)!;}
    /// <summary>
    /// The device ID is the hex SHA-256 of the Windows MachineGuid, trimmed, upper-cased and
    /// prefixed, so it is always 64 characters. It reads the 64-bit registry view so 32-bit
    /// processes get the same value.
    /// </summary>
    public static string Device{get{using var k=Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,Microsoft.Win32.RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");var uuid=k?.GetValue("MachineGuid") as string ?? throw new ArgumentException("Windows computer identity is unavailable.");return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("QualaNix.Device.v1:"+uuid.Trim().ToUpperInvariant())));}}
    static string CachePath=>Path.Combine(Persistence.Root,"Licensing","activation.dat");
    public static LicenceCache ReadCache(){lock(CacheGate)return ReadCacheCore();}
    /// <summary>
    /// Any failure, including a file over 100,000 bytes, a decryption error or bad JSON, is
    /// rethrown as ArgumentException with a user-facing message. A missing file gives an empty
    /// cache.
    /// </summary>
    static LicenceCache ReadCacheCore(){if(!File.Exists(CachePath))return new();try{if(new FileInfo(CachePath).Length>100_000)throw new ArgumentException();return JsonSerializer.Deserialize<LicenceCache>(ProtectedData.Unprotect(File.ReadAllBytes(CachePath),null,DataProtectionScope.CurrentUser),Json)!;}catch(Exception ex){throw new ArgumentException("The saved activation cannot be read. Verify email and activate again; existing label jobs remain available.",ex);}}
    /// <summary>
    /// Writing to a .tmp file and then moving it over the target keeps a partial write from
    /// replacing the previous cache.
    /// </summary>
    static void SaveCache(LicenceCache cache){Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);var encrypted=ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(cache,Json),null,DataProtectionScope.CurrentUser);var temp=CachePath+".tmp";File.WriteAllBytes(temp,encrypted);File.Move(temp,CachePath,true);}
    public static byte[] VerifySignature(SignedMessage envelope,string key)
    {
        // Both limits apply to the base64 text, before any decoding.
        if(envelope.Payload.Length>32_768||envelope.Signature.Length>2048)throw new ArgumentException("Signed response exceeds its limit.");
        var payload=Convert.FromBase64String(envelope.Payload);using var rsa=RSA.Create();rsa.ImportFromPem(key);
        if(rsa.KeySize<2048||!rsa.VerifyData(payload,Convert.FromBase64String(envelope.Signature),HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))throw new ArgumentException("The service signature is invalid.");return payload;
    }
    public static LicenceLease VerifyLease(SignedMessage envelope,string key,string device,long now)
    {
        var lease=JsonSerializer.Deserialize<LicenceLease>(VerifySignature(envelope,key),Json)??throw new ArgumentException("Empty registration.");
        // A lease is bound to one product and one device, and Kind must be one of the three known
        // values.
        if(lease.Version!=1||lease.Product!="print-label-studio"||lease.Device!=device||string.IsNullOrWhiteSpace(lease.LicenceId)||string.IsNullOrWhiteSpace(lease.Customer)||lease.Kind is not("paid"or"trial7"or"trial30"))throw new ArgumentException("This registration does not belong to this product and computer.");
        // A lease may be issued up to 300 s in the future, to allow for clock skew, and may last
        // at most 259,200 s (3 days). It must also end before the licence does. A null
        // LicenceExpiresAt makes the lifted comparison false, so it passes here. For example,
        // IssuedAt 1000 with LeaseExpiresAt 300,000 fails, since the span is 299,000.
        if(lease.IssuedAt>now+300||lease.LeaseExpiresAt<=now||lease.LicenceExpiresAt<=now||lease.LeaseExpiresAt<=lease.IssuedAt||(lease.LicenceExpiresAt==null&&lease.Kind!="paid")||lease.LeaseExpiresAt-lease.IssuedAt>259_200||lease.LicenceExpiresAt is long expires&&lease.LeaseExpiresAt>expires)throw new ArgumentException("Registration needs an online check, or its trial has expired. Check the computer clock and open Registration & trials.");
        return lease;
    }
    public static LicenceLease? Current(){lock(CacheGate)return CurrentCore();}
    static LicenceLease? CurrentCore()
    {
        var cache=ReadCache();if(cache.Lease==null)return null;
        // With 300 s of tolerance: if LastSeen is 1000 and now is 600, then 900 < 1000 and the
        // call throws.
        var now=DateTimeOffset.UtcNow.ToUnixTimeSeconds();if(now+300<cache.LastSeen)throw new ArgumentException("The computer clock moved backwards. Correct it and check registration online.");
        // LastSeen only ever increases. The cache is written again on every successful check.
        var lease=VerifyLease(cache.Lease,Configuration.PublicKeyPem,Device,now);cache.LastSeen=Math.Max(cache.LastSeen,now);SaveCache(cache);return lease;
    }
    public static async Task<JsonElement> Call(string action,Dictionary<string,object?>? fields=null)
    {
        fields??=[];fields["action"]=action;fields["product"]="print-label-studio";
        using var handler=new HttpClientHandler{AllowAutoRedirect=false};using var http=new HttpClient(handler){Timeout=TimeSpan.FromSeconds(25)};using var content=new StringContent(JsonSerializer.Serialize(fields,Json),Encoding.UTF8,"application/json");
        // Content-Length is checked first, but the header can be missing, so the streamed body is
        // also capped at 65,536 bytes.
        using var response=await http.PostAsync(Configuration.Endpoint,content).ConfigureAwait(false);if(response.Content.Headers.ContentLength>65_536)throw new ArgumentException("Service response exceeds its limit.");using var stream=await response.Content.ReadAsStreamAsync().ConfigureAwait(false);using var data=new MemoryStream();byte[] chunk=new byte[4096];int read;while((read=await stream.ReadAsync(chunk).ConfigureAwait(false))>0){if(data.Length+read>65_536)throw new ArgumentException("Service response exceeds its limit.");data.Write(chunk,0,read);}
        // A body that is not JSON (an HTML error page, for example) becomes a non-authoritative
        // failure.
        JsonElement result;try{result=JsonSerializer.Deserialize<JsonElement>(data.ToArray(),Json);}catch{throw new LicenceApiException("The registration service did not return a valid response. Please try later.",false);}
        if(!response.IsSuccessStatusCode){var message=result.TryGetProperty("error",out var value)?value.GetString() ?? "Service rejected the request.":"Service unavailable.";throw new LicenceApiException(message,response.StatusCode is System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden);}        return result;
    }
    public static LicenceLease Store(JsonElement result){lock(CacheGate)return StoreCore(result);}
    static LicenceLease StoreCore(JsonElement result)
    {
        // The lease is verified before anything is written. If the response has no refreshToken,
        // the existing one is kept.
        var envelope=JsonSerializer.Deserialize<SignedMessage>(result.GetProperty("lease"),Json)!;var lease=VerifyLease(envelope,Configuration.PublicKeyPem,Device,DateTimeOffset.UtcNow.ToUnixTimeSeconds());var cache=EnumerateExisting();cache.Lease=envelope;cache.LastSeen=DateTimeOffset.UtcNow.ToUnixTimeSeconds();if(result.TryGetProperty("refreshToken",out var token))cache.RefreshToken=token.GetString()!;SaveCache(cache);return lease;
    }
    /// <summary>
    /// An unreadable cache is treated as empty, so a new activation can overwrite it.
    /// </summary>
    static LicenceCache EnumerateExisting(){try{return ReadCache();}catch{return new();}}
    public static Task<LicenceLease> Refresh(){lock(RefreshGate){if(refreshTask is{IsCompleted:false})return refreshTask;return refreshTask=RefreshCore();}}
    static async Task<LicenceLease> RefreshCore()
    {
        var cache=ReadCache();if(cache.RefreshToken.Length==0)throw new ArgumentException("This copy has not been activated. Start a trial or enter a registration key.");
        JsonElement result;
        // The lock is taken again after the network call. If another thread changed the token or
        // lease in the meantime, the newer cached state wins over this response.
        try{result=await Call("refresh",new(){["device"]=Device,["refreshToken"]=cache.RefreshToken}).ConfigureAwait(false);lock(CacheGate){var latest=ReadCache();if(latest.RefreshToken!=cache.RefreshToken||latest.Lease!=cache.Lease)return Current()??throw new ArgumentException("Registration changed during the check. Try again.");return Store(result);}}
        catch(LicenceApiException ex)when(ex.Authoritative){lock(CacheGate){var latest=ReadCache();if(latest.RefreshToken==cache.RefreshToken&&latest.Lease==cache.Lease){latest.Lease=null;SaveCache(latest);}}throw;}
    }
    public static bool OfflineBypassAvailable=>false;
    public static bool OfflineBypassActive{get;private set;}
    /// <summary>
    /// Throws while OfflineBypassAvailable is false, so OfflineBypassActive stays false.
    /// </summary>
    public static void EnableOfflineBypass(){if(!OfflineBypassAvailable)throw new InvalidOperationException("Offline bypass is not available in this release.");OfflineBypassActive=true;}
    internal static void ClearOfflineBypass()=>OfflineBypassActive=false;
    public static async Task RequireProduction()
    {
        if(OfflineBypassAvailable&&OfflineBypassActive)return;
        // Any cache or verification error falls through to an online refresh instead of failing
        // straight away.
        try{if(Current()!=null)return;}
        catch(ArgumentException){}
        try{await Refresh().ConfigureAwait(false);return;}
        catch(Exception ex){throw new ArgumentException("Start a trial or check your registration before printing or exporting production PDFs. Your work can still be opened and saved.\n\n"+ex.Message);}
    }
    public static async Task<string> CheckUpdates()
    {
        // The update answer is signed like a lease and verified with the same public key.
        var envelope=JsonSerializer.Deserialize<SignedMessage>(await Call("updates"),Json)!;var payload=JsonSerializer.Deserialize<JsonElement>(VerifySignature(envelope,Configuration.PublicKeyPem),Json);
        // checkedAt must be within 600 s of now, in either direction, so an old signed answer
        // cannot be replayed.
        if(payload.GetProperty("product").GetString()!="print-label-studio"||Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds()-payload.GetProperty("checkedAt").GetInt64())>600)throw new ArgumentException("Update information is invalid or out of date.");
        if(!Version.TryParse(payload.GetProperty("version").GetString(),out var latest))throw new ArgumentException("Invalid update version.");
        const string current="0.5.1";return latest>Version.Parse(current)?$"Version {latest} is available. Visit {"https://qualanix.com/"}print-label-studio/ for the release.":$"You have the current release ({current}). Checked with QUALANIX.";
    }
    /// <summary>
    /// Days remaining are rounded up. For example, 90,000 s left gives 1.04, shown as 2 days. For
    /// trials, LicenceExpiresAt is non-null, as VerifyLease guarantees.
    /// </summary>
    public static string Describe(LicenceLease lease)=>lease.Kind=="paid"?$"Registered copy · {lease.Customer}\nRegistration {lease.LicenceId}\nOnline check valid until {DateTimeOffset.FromUnixTimeSeconds(lease.LeaseExpiresAt).ToLocalTime():f}":$"{(lease.Kind=="trial7"?"7-day email":"30-day full")} trial · {lease.Customer}\nExpires {DateTimeOffset.FromUnixTimeSeconds(lease.LicenceExpiresAt!.Value).ToLocalTime():f}\n{Math.Max(0,Math.Ceiling((lease.LicenceExpiresAt.Value-DateTimeOffset.UtcNow.ToUnixTimeSeconds())/86400d))} days remaining";
}
