/*
 * Two operations on an entity's fields: adding a new field, and rewriting an existing one from an
 * AttributeDraft. Both fetch the entity through OperationHelpers.RequireEntity, hand normalization
 * and writing to OperationHelpers.ApplyDraft, then run EnsureDisplayAttribute. A missing target or
 * a clashing id is raised as a DomainOperationException with its own code.
 */
using System.Text.Json.Serialization;
using Cylafen.Core.Model;

namespace Cylafen.Core.Operations;

/// <summary>Añade un campo a una entidad.</summary>
public sealed class AddAttributeOperation : ModelOperation
{
    [JsonIgnore]
    public override string Kind => "addAttribute";

    public string EntityId { get; set; } = "";
    public string? Id { get; set; }
    public AttributeDraft Attribute { get; set; } = new();

    /// <summary>
    /// A missing entity shows as its raw id, and the requested name is shown in camelCase: "Fecha
    /// alta" appears as "fechaAlta".
    /// </summary>
    public override string Describe(ApplicationModel model)
    {
        var entity = model.FindEntity(EntityId);
        return $"Añadir campo «{Names.Camel(Attribute.Name)}» a «{entity?.Name ?? EntityId}»";
    }

    public override void Apply(ApplicationModel model)
    {
        var entity = OperationHelpers.RequireEntity(model, EntityId);
        // A blank Id gets a fresh one. A supplied Id is trimmed and must not match a field already
        // in the same entity.
        var id = string.IsNullOrWhiteSpace(Id) ? CylafenIds.New() : Id.Trim();
        if (entity.FindAttribute(id) is not null)
            throw new DomainOperationException("OP-ATTR-ID", "El identificador del nuevo campo ya está en uso.");

        var attribute = new AttributeDefinition { Id = id };
        // The definition, holding only its id, is already in the entity's list when ApplyDraft
        // runs.
        entity.Attributes.Add(attribute);
        OperationHelpers.ApplyDraft(model, entity, attribute, Attribute);
        OperationHelpers.EnsureDisplayAttribute(entity);
    }
}

/// <summary>Cambia un campo existente.</summary>
public sealed class UpdateAttributeOperation : ModelOperation
{
    [JsonIgnore]
    public override string Kind => "updateAttribute";

    public string EntityId { get; set; } = "";
    public string AttributeId { get; set; } = "";
    public AttributeDraft Attribute { get; set; } = new();

    public override string Describe(ApplicationModel model)
    {
        var entity = model.FindEntity(EntityId);
        var attribute = entity?.FindAttribute(AttributeId);
        return $"Actualizar campo «{attribute?.Name ?? AttributeId}» de «{entity?.Name ?? EntityId}»";
    }

    /// <summary>
    /// Requires both the entity and the field; the draft replaces the field's values through the
    /// same helpers as the add.
    /// </summary>
    public override void Apply(ApplicationModel model)
    {
        var entity = OperationHelpers.RequireEntity(model, EntityId);
        var attribute = entity.FindAttribute(AttributeId)
                        ?? throw new DomainOperationException("OP-ATTR-MISSING", "No se encontró el campo que se quiere actualizar.");
        OperationHelpers.ApplyDraft(model, entity, attribute, Attribute);
        OperationHelpers.EnsureDisplayAttribute(entity);
    }
}
