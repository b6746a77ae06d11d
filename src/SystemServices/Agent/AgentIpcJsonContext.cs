using System.Text.Json.Serialization;
using RemoteDesk.Protocol.Enums;
using RemoteDesk.Protocol.Messages;

namespace RemoteDesk.App.SystemServices.Agent;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(AgentControlEnvelope))]
internal partial class AgentIpcJsonContext : JsonSerializerContext
{
}
