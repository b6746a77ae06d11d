/*
 * Stores up to 200 saved passwords keyed by server key and normalized device number. Remember
 * normalizes both keys, removes any older entry for the same pair and evicts the oldest entry when
 * full, so the list stays in save order.
 */
using System.IO;
using System.Text.Json;

namespace RemoteDesk.App;
public sealed record RememberedPassword(string Server,string Number,string Password);
public sealed class RememberedPasswords
{
 public List<RememberedPassword> Entries{get;set;}=[];
 public void Validate()
 {
  // Each entry's server and number go through ServerKey and NormalizeNumber, whose results are
  // discarded.
  if(Entries==null||Entries.Count>200||Entries.Any(e=>e==null||e.Password==null||e.Password.Length is <1 or >128))throw new InvalidDataException();
  foreach(var entry in Entries){DeviceLibrary.ServerKey(entry.Server);DeviceApi.NormalizeNumber(entry.Number);}
 }
 /// <summary>
 /// The stored Number is compared as stored, which matches entries saved by Remember since it
 /// stores normalized numbers; LastOrDefault returns the newest match.
 /// </summary>
 public string? Find(string server,string number)=>Entries.LastOrDefault(e=>DeviceLibrary.ServerKey(e.Server)==DeviceLibrary.ServerKey(server)&&e.Number==DeviceApi.NormalizeNumber(number))?.Password;
 public void Forget(string server,string number)=>Entries.RemoveAll(e=>DeviceLibrary.ServerKey(e.Server)==DeviceLibrary.ServerKey(server)&&e.Number==DeviceApi.NormalizeNumber(number));
 public void Remember(string server,string number,string password)
 {
  if(password.Length is <1 or >128)throw new InvalidDataException();
  server=DeviceLibrary.ServerKey(server);number=DeviceApi.NormalizeNumber(number);Forget(server,number);
  // With 200 entries, saving a new pair drops index 0, the earliest saved, before appending.
  if(Entries.Count>=200)Entries.RemoveAt(0);Entries.Add(new RememberedPassword(server,number,password));
 }
}
