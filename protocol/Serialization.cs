using System.Diagnostics.CodeAnalysis;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using RemoteDesk.Protocol.Messages;

namespace RemoteDesk.Protocol.Serialization;

/// <summary>
/// JSON of the control channel: camelCase, enums as numbers, and a "type" discriminator naming
/// the message's class. Text is not escaped beyond what JSON requires, so a clipboard text keeps
/// its UTF-8 size on the wire (and 128 KiB of it stays under the 256 KiB text limit).
/// </summary>
public static class ControlPacketSerializer
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = new JsonRequiredEscapesOnly(),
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

    /// <summary>
    /// Escapes only what JSON requires (quote, backslash, control characters) and lone surrogates;
    /// every other character, emoji included, is written as its UTF-8 bytes.
    /// </summary>
    private sealed class JsonRequiredEscapesOnly : JavaScriptEncoder
    {
        public override int MaxOutputCharactersPerInputCharacter => UnsafeRelaxedJsonEscaping.MaxOutputCharactersPerInputCharacter;

        public override unsafe int FindFirstCharacterToEncode(char* text, int textLength)
        {
            for (var i = 0; i < textLength; i++)
            {
                var c = text[i];
                if (char.IsHighSurrogate(c) && i + 1 < textLength && char.IsLowSurrogate(text[i + 1]))
                {
                    i++;
                }
                else if (c < 0x20 || c is '"' or '\\' || char.IsSurrogate(c))
                {
                    return i;
                }
            }

            return -1;
        }

        public override unsafe bool TryEncodeUnicodeScalar(int unicodeScalar, char* buffer, int bufferLength, out int numberOfCharactersWritten) =>
            UnsafeRelaxedJsonEscaping.TryEncodeUnicodeScalar(unicodeScalar, buffer, bufferLength, out numberOfCharactersWritten);

        public override bool WillEncode(int unicodeScalar) => unicodeScalar < 0x20 || unicodeScalar is '"' or '\\' || (unicodeScalar is >= 0xD800 and <= 0xDFFF);
    }
}
