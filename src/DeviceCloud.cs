/*
 * Registers this computer with a device server over HTTP and obtains its nine-digit number. Every
 * call goes through Request, which sends a bearer-authenticated GET or POST and turns 429, 404 and
 * 409 statuses into user-facing notices. It reads at most 4096 bytes of JSON within 15 seconds.
 * Both registration methods check a 64-character hex secret before sending and check the returned
 * number before building the identity.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace RemoteDesk.App;
public sealed record DeviceRoom(string RoomId, string HostTicket, string ViewerTicket);
public sealed record PresenceResponse(bool Requested);
/// <summary>
/// Deriving from IOException means a handler that catches IOException also catches these notices.
/// </summary>
public sealed class ConnectionNoticeException(string message):IOException(message);
public sealed record DeviceInvite(string RoomId, string Ticket, string Fingerprint, string Token);
public static class DeviceApi{
 public static async Task<DeviceIdentity>RegisterAutomatically(DeviceIdentity pending,CancellationToken token){
  if(!InternetInvitation.Hex(pending.Secret,64))throw new FormatException("Cihaz kimliği geçersiz.");
  var assigned=await Request<DeviceIdentity>(pending.Server,"devices/automatic",pending.Secret,null,token,true);
  // The normalized result is discarded: the call only rejects a bad number, and the raw server
  // string is kept as returned.
  NormalizeNumber(assigned.Number);
  return pending with{Number=assigned.Number};
 }
 public static string NormalizeNumber(string number){
  // Example: "123-456 789" becomes "123456789", which passes; "12345678" fails the nine-digit
  // length check.
  var digits=number.Replace(" ","").Replace("-","").Trim();
  if(digits.Length!=9||!digits.All(c=>c is>='0'and<='9'))throw new FormatException("9 haneli bilgisayar numarasını girin.");
  return digits;
 }
 public static async Task<T>Request<T>(string server,string path,string secret,object? body,CancellationToken token,bool post=false,int timeoutSeconds=20){
  // Redirects are not followed, so a 3xx reply reaches EnsureSuccessStatusCode and throws.
  using var handler=new HttpClientHandler{AllowAutoRedirect=false};
  using var client=new HttpClient(handler){Timeout=TimeSpan.FromSeconds(timeoutSeconds)};
  using var request=new HttpRequestMessage(post?HttpMethod.Post:HttpMethod.Get,new Uri(DeviceLibrary.ServerEndpoint(server),path));
  if(secret is not null)request.Headers.Authorization=new("Bearer",secret);
  if(body is not null)request.Content=new StringContent(JsonSerializer.Serialize(body),System.Text.Encoding.UTF8,"application/json");
  using var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,token);
  if(response.StatusCode==HttpStatusCode.TooManyRequests)throw new ConnectionNoticeException("Sunucu istek sınırına ulaşıldı. Bir dakika sonra tekrar deneyin.");
  if(response.StatusCode==HttpStatusCode.NotFound)throw new ConnectionNoticeException(path.Contains("presence")?"Çevrimiçi bekleme için sunucuyu v0.1.9 sürümüne güncelleyin.":"Karşı bilgisayar çevrimdışı, meşgul veya bağlantıyı henüz hazırlayamadı. Biraz sonra tekrar deneyin.");
  if(response.StatusCode==HttpStatusCode.Conflict)throw new ConnectionNoticeException("Çevrimiçi bekleme kaydı meşgul veya süresi doldu. Biraz sonra yeniden çevrimiçi olun.");
  response.EnsureSuccessStatusCode();
  // For bool the body is never read; reaching here means a 2xx status, which is reported as true.
  if(typeof(T)==typeof(bool))return(T)(object)true;
  // Body reading gets its own 15-second limit on top of the caller's token.
  using var limited=CancellationTokenSource.CreateLinkedTokenSource(token);limited.CancelAfter(TimeSpan.FromSeconds(15));
  // The buffer is one byte larger than the limit, so a 4097th byte marks the body as too large
  // instead of truncating it silently.
  using var stream=await response.Content.ReadAsStreamAsync(limited.Token);var bytes=new byte[4097];int total=0;
  while(total<bytes.Length){int read=await stream.ReadAsync(bytes.AsMemory(total),limited.Token);if(read==0)break;total+=read;}
  if(total>4096)throw new InvalidDataException("Sunucu yanıtı çok büyük.");
  var result=JsonSerializer.Deserialize<T>(bytes.AsSpan(0,total),new JsonSerializerOptions{PropertyNameCaseInsensitive=true});
  // A JSON literal null deserializes to null and is reported as an invalid response.
  return result??throw new InvalidDataException("Sunucu yanıtı geçersiz.");
 }
 public static async Task<DeviceIdentity>Register(string server,string accessKey,CancellationToken token){
  if(!InternetInvitation.Hex(accessKey,64))throw new FormatException("Kurulum anahtarı 64 karakter olmalı.");
  var registered=await Request<DeviceIdentity>(server,"devices",accessKey,null,token,true);
  NormalizeNumber(registered.Number);
  if(!InternetInvitation.Hex(registered.Secret,64))throw new InvalidDataException();
  // The stored server is the endpoint URI this call used, not any value from the response.
  return registered with{Server=DeviceLibrary.ServerEndpoint(server).AbsoluteUri};
 }
}
