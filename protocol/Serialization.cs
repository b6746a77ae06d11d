using System.Diagnostics.CodeAnalysis;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using RemoteDesk.Protocol.Messages;

namespace RemoteDesk.Protocol.Serialization;

/// <summary>
/// JSON of the control channel: camelCase, enums as numbers, and a "type" discriminator naming
/// the message's class. Text is not escaped beyond what JSON requires, so a clipboard text keeps
/// its UTF-8 size on the wire.
/// </summary>
public static class ControlPacketSerializer
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { AddMessageTypes } },
    };

    public static byte[] SerializeToUtf8Bytes(ControlMessage message) => JsonSerializer.SerializeToUtf8Bytes(message, Options);

    public static bool TryDeserialize(ReadOnlySpan<byte> utf8, [NotNullWhen(true)] out ControlMessage? message)
    {
        try
        {
            message = JsonSerializer.Deserialize<ControlMessage>(utf8, Options);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException or ArgumentException)
        {
            message = null;
        }

        return message is not null;
    }

    private static void AddMessageTypes(JsonTypeInfo typeInfo)
    {
        if (typeInfo.Type != typeof(ControlMessage))
        {
            return;
        }

        typeInfo.PolymorphismOptions = new JsonPolymorphismOptions { TypeDiscriminatorPropertyName = "type" };
        foreach (var type in typeof(ControlMessage).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(ControlMessage)) && !t.IsAbstract))
        {
            typeInfo.PolymorphismOptions.DerivedTypes.Add(new JsonDerivedType(type, type.Name));
        }
    }
}
