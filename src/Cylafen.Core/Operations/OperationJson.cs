/*
 * Turns submitted JSON text into ModelOperation instances, using CylafenJson.Options and the kind
 * discriminator declared on ModelOperation to pick each concrete type, and serializes them back
 * the same way. ParseMany chooses by shape. Text starting with '[' is read as a list, an object
 * with an operations or Operations property has that property read as a list, and any other object
 * is read as one operation. Serializer exceptions are rewrapped as OperationJsonException, so
 * callers handle a single exception type.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Cylafen.Core.Model;
using Cylafen.Core.Serialization;

namespace Cylafen.Core.Operations;

/// <summary>
/// Parses the operation payloads an AI assistant (or a script) submits. The accepted shapes are a
/// single operation object, or a list — either bare or wrapped in <c>{"operations": [...]}</c>.
/// Unknown operation kinds are a hard failure rather than a silent no-op.
/// </summary>
public static class OperationJson
{
    public static IReadOnlyList<ModelOperation> ParseMany(string json)
    {
        // A null argument is treated like empty text and rejected with the "vacío" message.
        var trimmed = (json ?? "").Trim();
        if (trimmed.Length == 0)
            throw new OperationJsonException("El JSON está vacío.");

        try
        {
            // The check runs on the trimmed text, so leading whitespace does not hide an array.
            if (trimmed.StartsWith('['))
            {
                var list = JsonSerializer.Deserialize<List<ModelOperation>>(trimmed, CylafenJson.Options);
                return list ?? throw new OperationJsonException("El JSON no contiene operaciones.");
            }

            using var document = JsonDocument.Parse(trimmed);
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                // Only these two spellings are tried; any other casing falls through, and the
                // whole object is parsed as a single operation.
                if (root.TryGetProperty("operations", out var opsElement) || root.TryGetProperty("Operations", out opsElement))
                {
                    var list = JsonSerializer.Deserialize<List<ModelOperation>>(opsElement.GetRawText(), CylafenJson.Options);
                    return list ?? throw new OperationJsonException("La lista «operations» está vacía.");
                }

                var single = JsonSerializer.Deserialize<ModelOperation>(trimmed, CylafenJson.Options);
                // A single operation still comes back as a one-element list, so callers always
                // handle a list.
                return single is null ? Array.Empty<ModelOperation>() : new[] { single };
            }

            // Roots such as a string, a number or null end up here; this exception is not caught
            // by the handlers below.
            throw new OperationJsonException("El JSON debe ser un objeto de operación o un arreglo de operaciones.");
        }
        catch (JsonException ex)
        {
            throw new OperationJsonException("JSON inválido: " + ex.Message, ex);
        }
        catch (NotSupportedException ex)
        {
            // A NotSupportedException raised by the serializer is reported with the
            // unknown-operation-type message.
            throw new OperationJsonException("Tipo de operación desconocido: " + ex.Message, ex);
        }
    }

    public static string Serialize(IEnumerable<ModelOperation> operations) =>
        JsonSerializer.Serialize(operations, CylafenJson.Options);

    public static string Serialize(ModelOperation operation) =>
        JsonSerializer.Serialize(operation, CylafenJson.Options);
}

public sealed class OperationJsonException : Exception
{
    public OperationJsonException(string message) : base(message) { }
    public OperationJsonException(string message, Exception inner) : base(message, inner) { }
}
