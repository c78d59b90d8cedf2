using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Cylafen.Core.Model;

namespace Cylafen.Core.Serialization;

/// <summary>JSON del modelo, del diario y de las operaciones: camelCase, lectura sin distinguir mayúsculas y enums como texto.</summary>
public static class CylafenJson
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading.
    /// AllowOutOfOrderMetadataProperties accepts metadata properties that appear after ordinary
    /// ones.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        AllowOutOfOrderMetadataProperties = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

    public static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);

    /// <summary>
    /// A deep copy by round trip: members the serializer skips are not carried into the clone.
    /// </summary>
    public static T Clone<T>(T value) => Deserialize<T>(Serialize(value))!;

    /// <summary>SHA-256 en hexadecimal del modelo serializado: el mismo modelo da siempre la misma huella.</summary>
    public static string Hash(ApplicationModel model) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Serialize(model)))).ToLowerInvariant();
}
