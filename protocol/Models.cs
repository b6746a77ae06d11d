namespace RemoteDesk.Protocol.Models;

/// <summary>The relay's answer to <c>GET api/hosts/status?ids=…</c>.</summary>
public sealed class HostsPresenceStatusResponse
{
    public Dictionary<string, HostPresenceStatusItem>? Hosts { get; set; }
}

public sealed class HostPresenceStatusItem
{
    public bool Online { get; set; }
}
