/*
 * Shared lookups and normalization used by the operations. Failed lookups throw
 * DomainOperationException with a code instead of returning null, and the engine turns that into a
 * report error carrying the code. The name and table uniqueness checks skip the item being edited
 * through excludedId. ApplyDraft writes an attribute and keeps its ManyToOne relationship in step
 * with the attribute's type.
 */
using Cylafen.Core.Model;

namespace Cylafen.Core.Operations;

/// <summary>Shared lookups and normalization so individual operations stay small and consistent.</summary>
internal static class OperationHelpers
{
    /// <summary>
    /// role only changes the message text; ApplyDraft passes "destino" when it resolves a reference
    /// target.
    /// </summary>
    public static EntityDefinition RequireEntity(ApplicationModel model, string entityId, string role = "origen")
    {
        var entity = model.FindEntity(entityId);
        if (entity is null)
            throw new DomainOperationException("OP-ENTITY-MISSING", $"No se encontró la entidad {role} indicada.");
        return entity;
    }

    public static string NormalizeNewEntityName(ApplicationModel model, string rawName, string? excludedId = null)
    {
        var name = Names.Pascal(rawName);
        if (name.Length == 0)
            throw new DomainOperationException("OP-ENTITY-NAME", "La entidad necesita un nombre.");
        // The comparison ignores case, and an update passes its own id as excludedId so the entity
        // does not clash with itself.
        if (model.Entities.Any(e => e.Id != excludedId && string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)))
            throw new DomainOperationException("OP-ENTITY-DUPLICATE", $"Ya existe una entidad llamada '{name}'.");
        return name;
    }

    public static string NormalizePlural(string? rawPlural, string singular)
    {
        var plural = Names.Pascal(rawPlural);
        // Falls back to Names.Pluralize(singular) whenever the normalized plural comes out empty.
        return plural.Length > 0 ? plural : Names.Pluralize(singular);
    }

    public static void EnsureUniqueTable(ApplicationModel model, string plural, string? excludedId = null)
    {
        // The clash test compares each entity's TableName, ignoring case, against the snake-cased
        // plural, and skips excludedId.
        var table = Names.Snake(plural);
        var clash = model.Entities.FirstOrDefault(e => e.Id != excludedId && string.Equals(e.TableName, table, StringComparison.OrdinalIgnoreCase));
        if (clash is not null)
            throw new DomainOperationException("OP-ENTITY-TABLE", $"La tabla '{table}' ya la usa la entidad '{clash.Name}'.");
    }

    public static string NormalizeAttributeName(EntityDefinition entity, string rawName, string? excludedId = null)
    {
        var name = Names.Camel(rawName);
        if (name.Length == 0)
            throw new DomainOperationException("OP-ATTR-NAME", "El campo necesita un nombre.");
        if (entity.Attributes.Any(a => a.Id != excludedId && string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)))
            throw new DomainOperationException("OP-ATTR-DUPLICATE", $"La entidad '{entity.Name}' ya tiene un campo llamado '{name}'.");
        return name;
    }

    /// <summary>
    /// Applies a draft to an attribute, normalizing names/labels/length and keeping the reference
    /// relationship in sync with the attribute's type.
    /// </summary>
    public static void ApplyDraft(ApplicationModel model, EntityDefinition entity, AttributeDefinition attribute, AttributeDraft draft)
    {
        // Built as a separate draft so that name and reference checks can throw before anything is
        // written; a failure leaves the attribute untouched.
        var normalized = new AttributeDraft
        {
            Name = NormalizeAttributeName(entity, draft.Name, attribute.Id),
            Label = string.IsNullOrWhiteSpace(draft.Label) ? Names.Humanize(draft.Name) : draft.Label.Trim(),
            Type = draft.Type,
            Length = draft.Length,
            Precision = draft.Precision,
            Scale = draft.Scale,
            Required = draft.Required,
            Unique = draft.Unique,
            Indexed = draft.Indexed,
            DefaultValue = draft.DefaultValue,
            ReferenceEntityId = draft.ReferenceEntityId,
            Options = draft.Options,
            HelpText = draft.HelpText
        };

        if (normalized.Type == AttributeType.Reference)
        {
            // A missing target throws OP-ENTITY-MISSING with the role "destino".
            var target = RequireEntity(model, normalized.ReferenceEntityId!, "destino");
            normalized.ReferenceEntityId = target.Id;
        }
        else
        {
            // Non-reference types never keep a leftover ReferenceEntityId.
            normalized.ReferenceEntityId = null;
        }

        normalized.ToDefinition(attribute);

        // Only the first relationship sourced from this attribute is looked up; below it is
        // created, updated or removed to match the new type.
        var relationship = model.Relationships.FirstOrDefault(r => r.SourceAttributeId == attribute.Id);
        if (attribute.Type == AttributeType.Reference)
        {
            if (relationship is null)
            {
                // New relationships take Restrict when the attribute is required and SetNull when
                // it is optional, so they always pass the rule ValidateOnDelete enforces.
                model.Relationships.Add(new RelationshipDefinition
                {
                    Name = attribute.Label,
                    Kind = RelationshipKind.ManyToOne,
                    SourceEntityId = entity.Id,
                    TargetEntityId = attribute.ReferenceEntityId!,
                    SourceAttributeId = attribute.Id,
                    Required = attribute.Required,
                    OnDelete = attribute.Required ? OnDeleteBehavior.Restrict : OnDeleteBehavior.SetNull
                });
            }
            else
            {
                relationship.TargetEntityId = attribute.ReferenceEntityId!;
                relationship.Required = attribute.Required;
                relationship.Name = attribute.Label;
                // An existing OnDelete is kept unless the attribute became required while on
                // SetNull; that case is raised to Restrict instead of being rejected.
                if (attribute.Required && relationship.OnDelete == OnDeleteBehavior.SetNull)
                    relationship.OnDelete = OnDeleteBehavior.Restrict;
            }
        }
        else if (relationship is not null)
        {
            // Switching an attribute away from Reference drops its relationship.
            model.Relationships.Remove(relationship);
        }
    }

    public static void EnsureDisplayAttribute(EntityDefinition entity, bool onlyIfMissing = true)
    {
        // With onlyIfMissing, a display id that still resolves is kept; otherwise the id becomes
        // that of entity.DisplayAttribute, or null when that is null.
        if (onlyIfMissing && entity.FindAttribute(entity.DisplayAttributeId) is not null) return;
        entity.DisplayAttributeId = entity.DisplayAttribute?.Id;
    }

    /// <summary>
    /// Removes every relationship sourced from the attribute, not just the first.
    /// </summary>
    public static void RemoveRelationshipsFor(ApplicationModel model, string attributeId)
    {
        model.Relationships.RemoveAll(r => r.SourceAttributeId == attributeId);
    }

    public static void ValidateOnDelete(bool required, OnDeleteBehavior behavior)
    {
        // Only the combination of required and SetNull throws OP-REL-SETNULL; every other
        // combination passes.
        if (required && behavior == OnDeleteBehavior.SetNull)
            throw new DomainOperationException("OP-REL-SETNULL", "Una relación obligatoria no puede usar SET NULL al eliminar.");
    }
}
