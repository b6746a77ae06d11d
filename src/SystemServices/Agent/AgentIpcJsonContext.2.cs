using System.Text.Json;
using System.Text.Json.Serialization;
using RemoteDesk.App.UI;
using RemoteDesk.App.Utilities;

namespace RemoteDesk.App.SystemServices.Agent;

/// <summary>High-performance JSON source generator context for Agent IPC control channel.</summary>
[JsonSerializable(typeof(AgentControlEnvelope))]
[JsonSerializable(typeof(SessionStatusPayload))]
[JsonSerializable(typeof(ChatMessagePayload))]
[JsonSerializable(typeof(AgentPipeErrorPayload))]
[JsonSerializable(typeof(ShowRequestDialogPayload))]
[JsonSerializable(typeof(int[]))]
[JsonSerializable(typeof(string[]))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultBufferSize = 512)]
internal partial class AgentIpcJsonContext : JsonSerializerContext;
