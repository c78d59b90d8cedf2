/*
 * Defines serializable edit operations on an ApplicationModel for reordering and deleting
 * attributes, registering components, and creating and updating entities. Each operation holds its
 * target identifiers and values as settable properties. Describe builds a Spanish description that
 * falls back to raw ids when a target is not found. Apply changes the model in place, resolves
 * targets through OperationHelpers, and throws DomainOperationException with a code when a target
 * is missing or a value conflicts.
 */
using System;
using System.Linq;
using System.Text.Json.Serialization;
using Cylafen.Core.Model;

namespace Cylafen.Core.Operations;

// ---------------------------------------------------------------------------
// Atributos
// ---------------------------------------------------------------------------

/// <summary>Reordena un atributo dentro de su entidad.</summary>
public sealed class ReorderAttributeOperation : ModelOperation
{
    /// <summary>
    /// Kind is fixed per type and marked JsonIgnore, so System.Text.Json does not write it with the
    /// operation's data.
    /// </summary>
    [JsonIgnore]
    public override string Kind => "reorderAttribute";

    public string EntityId { get; set; } = "";
    public string AttributeId { get; set; } = "";
    public int TargetIndex { get; set; }

    /// <summary>
    /// Uses null-conditional lookups, so a missing entity or attribute still yields a description
    /// built from the stored ids.
    /// </summary>
    public override string Describe(ApplicationModel model)
    {
        var entity = model.FindEntity(EntityId);
        var attribute = entity?.FindAttribute(AttributeId);
        return $"Reordenar campo «{attribute?.Name ?? AttributeId}» de «{entity?.Name ?? EntityId}»";
    }

    public override void Apply(ApplicationModel model)
    {
        var entity = OperationHelpers.RequireEntity(model, EntityId);
        var attribute = entity.FindAttribute(AttributeId)
                        ?? throw new DomainOperationException("OP-ATTR-MISSING", "No se encontró el campo que se quiere reordenar.");

        var current = entity.Attributes.IndexOf(attribute);
        // Out-of-range indexes are clamped rather than rejected. With three attributes, a
        // TargetIndex of 10 becomes 2 and -1 becomes 0.
        var target = Math.Clamp(TargetIndex, 0, entity.Attributes.Count - 1);
        // When the attribute is already at the clamped position, the list is left untouched.
        if (current == target)
        {
            return;
        }

        // Removal happens before insertion, so the target refers to the shortened list. Moving A
        // from [A,B,C] to 2 gives [B,C] and then [B,C,A].
        entity.Attributes.RemoveAt(current);
        entity.Attributes.Insert(target, attribute);
    }
}

/// <summary>Elimina un atributo de una entidad.</summary>
public sealed class DeleteAttributeOperation : ModelOperation
{
    [JsonIgnore]
    public override string Kind => "deleteAttribute";

    public string EntityId { get; set; } = "";
    public string AttributeId { get; set; } = "";

    public override string Describe(ApplicationModel model)
    {
        var entity = model.FindEntity(EntityId);
        var attribute = entity?.FindAttribute(AttributeId);
        return $"Eliminar campo «{attribute?.Name ?? AttributeId}» de «{entity?.Name ?? EntityId}»";
    }

    public override void Apply(ApplicationModel model)
    {
        var entity = OperationHelpers.RequireEntity(model, EntityId);
        var attribute = entity.FindAttribute(AttributeId)
                        ?? throw new DomainOperationException("OP-ATTR-MISSING", "No se encontró el campo que se quiere eliminar.");

        // After removing the attribute, this clears relationships tied to its id and drops it from
        // the list, form and search selections, so no reference to it remains.
        entity.Attributes.Remove(attribute);
        OperationHelpers.RemoveRelationshipsFor(model, attribute.Id);

        entity.Screen.ListColumnAttributeIds.Remove(attribute.Id);
        entity.Screen.FormAttributeIds.Remove(attribute.Id);
        entity.Screen.SearchAttributeIds.Remove(attribute.Id);
        // If the deleted attribute was the display attribute, the reference is cleared first and
        // then passed to EnsureDisplayAttribute, so the entity does not keep pointing at a removed
        // attribute.
        if (entity.DisplayAttributeId == attribute.Id)
        {
            entity.DisplayAttributeId = null;
            OperationHelpers.EnsureDisplayAttribute(entity);
        }
    }
}

// ---------------------------------------------------------------------------
// Componentes y entidades
// ---------------------------------------------------------------------------

/// <summary>
/// Registra un componente reutilizable en el registro de componentes del proyecto.
/// </summary>
public sealed class RecordComponentOperation : ModelOperation
{
    [JsonIgnore]
    public override string Kind => "recordComponent";

    /// <summary>Identificador canónico del componente (p. ej. <c>Cylafen.Calendar</c>).</summary>
    public string ComponentId { get; set; } = "";

    public override string Describe(ApplicationModel model)
        => "Registrar componente «" + ComponentId + "» en el proyecto";

    public override void Apply(ApplicationModel model)
    {
        // A null id becomes empty and surrounding whitespace is trimmed, so a blank or
        // whitespace-only id is rejected.
        var id = (ComponentId ?? "").Trim();
        if (id.Length == 0)
        {
            throw new DomainOperationException("OP-COMPONENT-ID", "El componente necesita un identificador.");
        }

        // The duplicate check ignores case, so registering "cylafen.calendar" after
        // "Cylafen.Calendar" adds nothing and the first spelling is kept.
        if (!model.Components.Contains(id, StringComparer.OrdinalIgnoreCase))
        {
            model.Components.Add(id);
        }
    }
}

public sealed class AddEntityOperation : ModelOperation
{
    [JsonIgnore]
    public override string Kind => "addEntity";

    public string Name { get; set; } = "";
    public string? Id { get; set; }
    public string? PluralName { get; set; }
    public string? Description { get; set; }
    public string? Icon { get; set; }

    public override string Describe(ApplicationModel model)
        => $"Crear entidad «{Names.Pascal(Name)}»";

    public override void Apply(ApplicationModel model)
    {
        // The name is normalized and the plural derived before the id is checked, and the table
        // name, taken from the plural, must be unique.
        var name = OperationHelpers.NormalizeNewEntityName(model, Name);
        var plural = OperationHelpers.NormalizePlural(PluralName, name);
        OperationHelpers.EnsureUniqueTable(model, plural);

        // An explicit Id is trimmed and used as given, otherwise a new one is generated. Either
        // way, a clash with an existing entity throws.
        var id = string.IsNullOrWhiteSpace(Id) ? CylafenIds.New() : Id.Trim();
        if (model.Entities.Any(e => e.Id == id))
        {
            throw new DomainOperationException("OP-ENTITY-ID", "El identificador de la nueva entidad ya está en uso.");
        }

        // Defaults: the icon falls back to "table", the screen title is the plural, and the page
        // size comes from the model's generation settings.
        var entity = new EntityDefinition
        {
            Id = id,
            Name = name,
            PluralName = plural,
            Description = Description?.Trim() ?? "",
            Icon = string.IsNullOrWhiteSpace(Icon) ? "table" : Icon.Trim(),
            Screen = new ScreenDefinition { Title = plural, PageSize = model.Generation.DefaultPageSize }
        };
        // The entity is added only after every check above has passed.
        model.Entities.Add(entity);
    }
}

public sealed class UpdateEntityOperation : ModelOperation
{
    [JsonIgnore]
    public override string Kind => "updateEntity";

    public string EntityId { get; set; } = "";
    public string? Name { get; set; }
    public string? PluralName { get; set; }
    public string? Description { get; set; }
    public string? Icon { get; set; }
    public string? DisplayAttributeId { get; set; }

    public override string Describe(ApplicationModel model)
    {
        var entity = model.FindEntity(EntityId);
        return $"Actualizar entidad «{entity?.Name ?? EntityId}»";
    }

    public override void Apply(ApplicationModel model)
    {
        var entity = OperationHelpers.RequireEntity(model, EntityId);

        // A null property means "leave unchanged". The excludedId argument keeps the entity from
        // conflicting with its own current name.
        if (Name != null)
        {
            entity.Name = OperationHelpers.NormalizeNewEntityName(model, Name, excludedId: entity.Id);
        }

        // The plural is derived from entity.Name, which may already hold the new name set above.
        var plural = PluralName != null ? OperationHelpers.NormalizePlural(PluralName, entity.Name) : entity.PluralName;
        if (PluralName != null)
        {
            OperationHelpers.EnsureUniqueTable(model, plural, excludedId: entity.Id);
            // The title follows the new plural only if it is blank or still equal to the old
            // plural, so a custom title survives. This check must run before PluralName is
            // overwritten.
            if (string.IsNullOrWhiteSpace(entity.Screen.Title) || entity.Screen.Title == entity.PluralName)
            {
                entity.Screen.Title = plural;
            }
            entity.PluralName = plural;
        }

        if (Description != null)
        {
            entity.Description = Description.Trim();
        }

        if (Icon != null)
        {
            entity.Icon = string.IsNullOrWhiteSpace(Icon) ? "table" : Icon.Trim();
        }

        if (DisplayAttributeId != null)
        {
            // An empty string clears the display attribute. Any other value must name an attribute
            // of this entity.
            if (DisplayAttributeId.Length == 0)
            {
                entity.DisplayAttributeId = null;
            }
            else if (entity.FindAttribute(DisplayAttributeId) == null)
            {
                throw new DomainOperationException("OP-ENTITY-DISPLAY", "El atributo de visualización no pertenece a la entidad.");
            }
            else
            {
                entity.DisplayAttributeId = DisplayAttributeId;
            }
        }
    }
}
