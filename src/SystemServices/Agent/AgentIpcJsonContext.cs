using System.Text.Json.Serialization;
using RemoteDesk.Protocol.Enums;
using RemoteDesk.Protocol.Messages;

namespace RemoteDesk.App.SystemServices.Agent;

/// <summary>High-performance JSON source generator context for Agent IPC control channel.</summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultBufferSize = 512)]
[JsonSerializable(typeof(AgentControlEnvelope))]
internal partial class AgentIpcJsonContext : JsonSerializerContext
{
}
