/*
 * Holds the saved remote devices in memory, each identified by server key and normalized number.
 * Put inserts or replaces one entry, Connected makes room when needed and then records a time
 * through Put, Find builds the favorite or recent view, and ClearRecent rebuilds the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RemoteDesk.App;

/// <summary>Remote desktop sidebar model: Bağlandıklarım (recent), Favoriler and the Cihaz Kartı card grid.</summary>
public sealed class DeviceLibrary
{
    public List<SavedDevice> Devices { get; set; } = [];
    public bool Cards { get; set; } = true;

    // Old releases differed by a trailing slash or host casing, duplicating Favoriler.
    public static Uri ServerEndpoint(string server)
    {
        var uri = InternetInvitation.ServerUri(server);
        // Only a default-port root address on one of the three listed hosts is rewritten; any path
        // or explicit port leaves the parsed URI unchanged.
        if (uri.IsDefaultPort && uri.AbsolutePath == "/" &&
            (uri.Host == "remote.legacy-one.example" || uri.Host == "remote.legacy-two.example" || uri.Host == "remote.service.example"))
            uri = new("https://remote.service.example/");
        return uri;
    }

    public static string ServerKey(string server) => ServerEndpoint(server).AbsoluteUri;

    public void Put(string server, string number, string name, bool favorite, DateTimeOffset? connected = null, string? group = null)
    {
        server = ServerKey(server);
        number = DeviceApi.NormalizeNumber(number);
        name = name.Trim();
        if (name.Length > 60) throw new FormatException("Cihaz adı en fazla 60 karakter olabilir.");
        var old = Devices.FirstOrDefault(d => ServerKey(d.Server) == server && d.Number == number);
        // A null group keeps the stored group, while an explicit blank clears it; a blank name and
        // a null time also fall back to the stored entry.
        group = (group ?? old?.Group ?? "").Trim();
        if (group.Length > 60) throw new FormatException("Grup adı en fazla 60 karakter olabilir.");
        // The 200-entry cap only blocks new entries; replacing an existing one is remove then add,
        // which moves it to the list's end.
        if (old is null && Devices.Count >= 200) throw new InvalidOperationException("200 cihaz sınırına ulaşıldı. Eski kayıtları kaldırın.");
        if (old is not null) Devices.Remove(old);
        Devices.Add(new(server, number, name.Length > 0 ? name : old?.Name ?? "Bilgisayar", favorite, connected ?? old?.LastConnected, group));
    }

    public void Connected(string server, string number, DateTimeOffset time)
    {
        server = ServerKey(server);
        number = DeviceApi.NormalizeNumber(number);
        var old = Devices.FirstOrDefault(d => ServerKey(d.Server) == server && d.Number == number);
        // Entries with no connection time sort first, so never-connected non-favorites are evicted
        // before dated ones.
        if (old is null && Devices.Count >= 200)
        {
            // Evict the oldest non-favorite; if every slot is a favorite, do not
            // persist a transient device.
            var oldest = Devices.Where(d => !d.Favorite).OrderBy(d => d.LastConnected).FirstOrDefault();
            if (oldest is null) return;
            Devices.Remove(oldest);
        }
        Put(server, number, old?.Name ?? "Bilgisayar", old?.Favorite ?? false, time);
    }

    public IEnumerable<SavedDevice> Find(bool favorites, string query)
    {
        query = query.Trim();
        // The recent view keeps only timed entries, newest first, capped at 30. Spaces are
        // stripped from the query before matching numbers, so "12 34" matches "123456".
        var devices = Devices.Where(d => favorites ? d.Favorite : d.LastConnected is not null)
            .Where(d => query.Length == 0 || d.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || d.Group.Contains(query, StringComparison.CurrentCultureIgnoreCase) || d.Number.Contains(query.Replace(" ", "")));
        return favorites
            ? devices.OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
            : devices.OrderByDescending(d => d.LastConnected).Take(30);
    }

    /// <summary>
    /// Non-favorites are dropped and favorites lose their time, so the recent view becomes empty.
    /// </summary>
    public void ClearRecent() => Devices = Devices.Where(d => d.Favorite).Select(d => d with { LastConnected = null }).ToList();
}
