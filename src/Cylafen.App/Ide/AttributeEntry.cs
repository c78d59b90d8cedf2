/*
 * Builds one read-only inspector row from an attribute, its entity and the model, computing every
 * shown value once in the constructor.
 */
using System.Linq;
using Cylafen.Core;
using Cylafen.Core.Model;

namespace Cylafen.App.Ide;

/// <summary>One row of the inspector's field list.</summary>
public sealed class AttributeEntry
{
    public AttributeEntry(AttributeDefinition attribute, EntityDefinition entity, ApplicationModel model)
    {
        Id = attribute.Id;
        Name = attribute.Name;
        // A blank or whitespace label falls back to the humanized name.
        Label = string.IsNullOrWhiteSpace(attribute.Label) ? Names.Humanize(attribute.Name) : attribute.Label;
        TypeLabel = DesignerText.Type(attribute.Type);
        IsDisplay = entity.DisplayAttributeId == attribute.Id;
        // Unset flags are dropped before joining, so required plus indexed gives "obligatorio ·
        // indexado" and none gives an empty string.
        Flags = string.Join(" · ", new[]
        {
            attribute.Required ? "obligatorio" : null,
            attribute.Unique ? "único" : null,
            attribute.Indexed ? "indexado" : null,
        }.Where(flag => flag is not null));
        Note = NoteFor(attribute, model);
    }

    public string Id { get; }
    public string Name { get; }
    public string Label { get; }
    public string TypeLabel { get; }
    public string Flags { get; }
    public string Note { get; }
    public bool IsDisplay { get; }

    /// <summary>
    /// Arms are tried in order: a reference names its target, or a fallback if that entity is not
    /// found; otherwise options outrank a default value.
    /// </summary>
    private static string NoteFor(AttributeDefinition attribute, ApplicationModel model) => attribute.Type switch
    {
        AttributeType.Reference => "→ " + (model.FindEntity(attribute.ReferenceEntityId)?.Name ?? "destino desconocido"),
        _ when attribute.Options.Count > 0 => $"{attribute.Options.Count} opciones",
        _ when attribute.DefaultValue is { Length: > 0 } => "por defecto " + attribute.DefaultValue,
        _ => "",
    };
}
