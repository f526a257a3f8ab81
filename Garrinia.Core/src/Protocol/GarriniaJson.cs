using System.Text.Json;
using System.Text.Json.Serialization;

namespace Garrinia.Core.Protocol;

/// <summary>The wire's JSON: camelCase names, nulls left out, names read case-insensitively.</summary>
public static class GarriniaJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static byte[] SerializeToUtf8<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, Options);

    /// <exception cref="JsonException">The bytes aren't JSON of that shape.</exception>
    public static T? Deserialize<T>(ReadOnlySpan<byte> utf8) => JsonSerializer.Deserialize<T>(utf8, Options);
}
