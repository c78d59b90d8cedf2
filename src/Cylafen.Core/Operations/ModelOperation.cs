using System.Text.Json;
using System.Text.Json.Serialization;
using Cylafen.Core.Model;
using Cylafen.Core.Serialization;

namespace Cylafen.Core.Operations;

/// <summary>
/// <para>
/// A mutation to the application model, expressed as data.
///
/// Every change the tool can make is a <see cref="ModelOperation"/>. That is deliberate: operations
/// are what the undo/redo journal stores, what the preview diffs, and — since they round-trip through
/// JSON — what a future AI assistant will be able to emit instead of editing files by hand. Any tool
/// that can produce this JSON can drive Cylafen to change an application, which is the whole point of
/// the tool being tool-driven.
/// </para>
/// <para>
/// Operations are applied to a clone first (see <see cref="OperationEngine"/>), so <see cref="Describe"/>
/// and <see cref="Apply"/> are allowed to throw on inconsistent input: the clone is discarded.
/// </para>
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(SetProjectInfoOperation), "setProjectInfo")]
[JsonDerivedType(typeof(SetDatabaseOperation), "setDatabase")]
[JsonDerivedType(typeof(SetGenerationSettingsOperation), "setGenerationSettings")]
[JsonDerivedType(typeof(RecordComponentOperation), "recordComponent")]
[JsonDerivedType(typeof(AddEntityOperation), "addEntity")]
[JsonDerivedType(typeof(UpdateEntityOperation), "updateEntity")]
[JsonDerivedType(typeof(DeleteEntityOperation), "deleteEntity")]
[JsonDerivedType(typeof(AddAttributeOperation), "addAttribute")]
[JsonDerivedType(typeof(UpdateAttributeOperation), "updateAttribute")]
[JsonDerivedType(typeof(ReorderAttributeOperation), "reorderAttribute")]
[JsonDerivedType(typeof(DeleteAttributeOperation), "deleteAttribute")]
[JsonDerivedType(typeof(AddRelationshipOperation), "addRelationship")]
[JsonDerivedType(typeof(UpdateRelationshipOperation), "updateRelationship")]
[JsonDerivedType(typeof(DeleteRelationshipOperation), "deleteRelationship")]
[JsonDerivedType(typeof(UpdateScreenOperation), "updateScreen")]
public abstract class ModelOperation
{
    /// <summary>Stable identifier of the operation type. Mirrors the JSON <c>kind</c> discriminator.</summary>
    [JsonIgnore]
    public abstract string Kind { get; }

    /// <summary>
    /// Human-readable description of the change, in the user's language. Resolves ids against the
    /// model *before* this operation is applied, because afterwards the name may be gone.
    /// </summary>
    public abstract string Describe(ApplicationModel model);

    /// <summary>
    /// Mutates the model in place. Throws <see cref="DomainOperationException"/> for a predictable
    /// refusal (something a user did wrong) or any other exception for a bug — the engine treats
    /// both the same way: the change is rejected and the model is left untouched.
    /// </summary>
    public abstract void Apply(ApplicationModel model);
}

/// <summary>
/// A predictable refusal. The engine reports Code as the error code and Message as the user-facing
/// text instead of wrapping them in OP-FAILED.
/// </summary>
public sealed class DomainOperationException : Exception
{
    /// <summary>
    /// A stable, machine-readable code such as "OP-ENTITY-MISSING" that callers can match on.
    /// Message is the localized text.
    /// </summary>
    public string Code { get; }

    /// <summary>
    /// Callers provide both values. Neither is checked here, so an empty code passes straight into
    /// the validation report.
    /// </summary>
    public DomainOperationException(string code, string message) : base(message)
    {
        Code = code;
    }
}
