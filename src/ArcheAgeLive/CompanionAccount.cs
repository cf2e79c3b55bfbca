/*
 * Keeps a bearer token for a companion web account, stored on disk encrypted for the current
 * Windows user, together with the display name fetched with that token. Connect hands a pairing
 * address to the caller's open action, then polls with a random state and secret until a token
 * arrives. It saves that token and then calls Refresh. Changed fires whenever Username or the
 * connection state changes.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
namespace ArcheAgeLive;
internal sealed class CompanionAccount : IDisposable
{
    /// <summary>
    /// The same bytes must be used to unprotect the file, or a saved token fails to decrypt and is
    /// ignored.
    /// </summary>
    private static readonly byte[] Entropy=System.Text.Encoding.UTF8.GetBytes("Obronex.ArcheAgeLive.Account.v1");
    private const string Origin="https://obronex.example";
    private readonly HttpClient http; private readonly string file; private string? token;
    internal string Username { get; private set; }="Non connecté";
    internal bool Connected=>token!=null;
    internal event Action? Changed;
    internal CompanionAccount()
    {
        http=new();file=Path.Combine(Store.Folder,"account.token");
        // A missing, unreadable or undecryptable file, or a token that fails Valid, leaves the
        // account disconnected.
        try{var saved=System.Text.Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file),Entropy,DataProtectionScope.CurrentUser));if(Valid(saved))token=saved;}
        catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or CryptographicException){}
    }
    /// <summary>
    /// The fixed prefix must be followed by exactly 73 lowercase hex digits or hyphens; null fails.
    /// </summary>
    internal static bool Valid(string? value)=>value!=null&&System.Text.RegularExpressions.Regex.IsMatch(value,"^olm_[a-f0-9-]{73}$");
    internal static (string State,string Secret,string Challenge) Pair()
    {
        var state=Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        var secret=Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        // The challenge is the lowercase hex SHA-256 of the secret's UTF-8 text, so the address
        // carries only the hash, while the secret itself is sent in each poll.
        return (state,secret,Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(secret))));
    }
    internal static Uri ConnectUri(string state,string challenge)=>new(Origin+"/archeage-chronicles/live?meter_connect="+Uri.EscapeDataString(state)+"&meter_challenge="+Uri.EscapeDataString(challenge)+"#companion");

    internal async Task Refresh(CancellationToken cancel=default)
    {
        if(token==null)return;
        try
        {
            using var request=new HttpRequestMessage(HttpMethod.Get,Origin+"/api/games/aion2/meter/profile");request.Headers.Authorization=new("Bearer",token);
            using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cancel);
            // A 401 clears the token and deletes the saved file; the caught failures only change
            // Username to a warning label.
            if(response.StatusCode==HttpStatusCode.Unauthorized){Disconnect();return;}
            response.EnsureSuccessStatusCode();using var json=await Read(response,cancel);
            // A JSON null username falls back to a fixed label.
            Username=json.RootElement.GetProperty("username").GetString()??"Compte Obronex";Changed?.Invoke();
        }catch(Exception ex)when(ex is HttpRequestException or TaskCanceledException or JsonException or IOException){Username="Connexion à vérifier";Changed?.Invoke();}
    }

    internal async Task Connect(Action<Uri> open,CancellationToken cancel)
    {
        using(var handshake=await http.SendAsync(new HttpRequestMessage(HttpMethod.Head,Origin+"/archeage-chronicles/live"),HttpCompletionOption.ResponseHeadersRead,cancel))
        if(!handshake.IsSuccessStatusCode)throw new InvalidDataException("La page de connexion ArcheAgeLive doit encore être publiée sur Obronex. Aucun renvoi vers AionLive ne sera effectué.");
        var(state,secret,challenge)=Pair();open(ConnectUri(state,challenge));
        // Polling ends after five minutes or on caller cancellation, either way surfacing as an
        // OperationCanceledException.
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancel);timeout.CancelAfter(TimeSpan.FromMinutes(5));
        while(true)
        {
            await Task.Delay(2000,timeout.Token);
            using var response=await http.PostAsJsonAsync(Origin+"/api/games/aion2/meter/pair-token",new{state,secret},timeout.Token);
            // A 202 keeps the pairing pending, so the loop waits two more seconds and polls again.
            if(response.StatusCode==HttpStatusCode.Accepted)continue;response.EnsureSuccessStatusCode();
            using var json=await Read(response,timeout.Token);var token=json.RootElement.GetProperty("token").GetString();
            if(!Valid(token))throw new InvalidDataException("Réponse de connexion invalide.");
            Directory.CreateDirectory(Store.Folder);
            var protectedToken=ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(token!),Entropy,DataProtectionScope.CurrentUser);
            // Writing a temporary file and then moving it over the old one replaces the saved
            // token in one step instead of leaving a half-written file.
            File.WriteAllBytes(file+".tmp",protectedToken);File.Move(file+".tmp",file,true);this.token=token;await Refresh(timeout.Token);return;
        }
    }
    private static async Task<JsonDocument> Read(HttpResponseMessage response,CancellationToken cancel)
    {
        var body=await response.Content.ReadAsByteArrayAsync(cancel);
        // Bodies over 64 KiB are refused once they have been fully read, before parsing.
        if(body.Length>65536)throw new InvalidDataException("Réponse de connexion trop volumineuse.");
        return JsonDocument.Parse(body);
    }
    /// <summary>
    /// Deleting the file also keeps the next start disconnected.
    /// </summary>
    internal void Disconnect(){token=null;Username="Non connecté";if(File.Exists(file))File.Delete(file);Changed?.Invoke();}
    public void Dispose()=>http.Dispose();
}
