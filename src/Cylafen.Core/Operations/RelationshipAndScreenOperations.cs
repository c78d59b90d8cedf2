/*
 * Defines model operations that add, update and delete relationships and that update an entity's
 * screen. Each operation has a Kind tag and a Describe method that builds a readable label,
 * falling back to the raw id when the target is missing. Its Apply method mutates the given model
 * in place or throws DomainOperationException with a code. Each relationship is paired with a
 * Reference attribute on its source entity, so adding, updating or deleting a relationship also
 * adds, syncs or removes that attribute and its screen references.
 */
using Cylafen.Core.Model;
using System.Text.Json.Serialization;

namespace Cylafen.Core.Operations;

public sealed class AddRelationshipOperation : ModelOperation
{
    [JsonIgnore]
    public override string Kind => "addRelationship";

    public string SourceEntityId { get; set; } = "";
    public string TargetEntityId { get; set; } = "";
    public string? Id { get; set; }
    public string? AttributeId { get; set; }
    public string? Name { get; set; }
    public bool Required { get; set; }
    public OnDeleteBehavior OnDelete { get; set; }

    public override string Describe(ApplicationModel model)
    {
        var source = model.FindEntity(SourceEntityId);
        var target = model.FindEntity(TargetEntityId);
        return $"Relacionar «{source?.Name ?? SourceEntityId}» con «{target?.Name ?? TargetEntityId}»";
    }

    public override void Apply(ApplicationModel model)
    {
        // Both entities must exist and the Required/OnDelete combination must pass validation
        // before anything changes.
        var source = OperationHelpers.RequireEntity(model, SourceEntityId, "origen");
        var target = OperationHelpers.RequireEntity(model, TargetEntityId, "destino");
        OperationHelpers.ValidateOnDelete(Required, OnDelete);

        // A self-reference without a name would take its field name from the target, which is the
        // source itself, so a name is required.
        if (source.Id == target.Id && string.IsNullOrWhiteSpace(Name))
        {
            throw new DomainOperationException(
                "OP-REL-SELF-NAME",
                "Una relación autorreferente necesita un nombre de campo.");
        }

        // The field name comes from Name when given and from the target entity's name otherwise,
        // and is normalized in the context of the source entity.
        var attributeName = OperationHelpers.NormalizeAttributeName(
            source, Name ?? target.Name);
        // A caller-supplied id is trimmed and kept, and a blank id is replaced by a freshly
        // generated one. An attribute id already used on the source entity is rejected.
        var attributeId = string.IsNullOrWhiteSpace(AttributeId)
            ? CylafenIds.New() : AttributeId.Trim();
        if (source.Attributes.Any(a => a.Id == attributeId))
        {
            throw new DomainOperationException(
                "OP-REL-ATTRIBUTE-ID", "El identificador del campo de relación ya está en uso.");
        }

        // The same rule applies to the relationship id, checked across all relationships in the
        // model. These checks all run before any mutation below.
        var relationId = string.IsNullOrWhiteSpace(Id) ? CylafenIds.New() : Id.Trim();
        if (model.Relationships.Any(r => r.Id == relationId))
        {
            throw new DomainOperationException(
                "OP-REL-ID", "El identificador de la relación ya está en uso.");
        }

        // The label is the target's name when Name is blank and the humanized Name otherwise. The
        // relationship reuses this label as its own name and is always stored as many-to-one from
        // source to target.
        var attribute = new AttributeDefinition
        {
            Id = attributeId,
            Name = attributeName,
            Label = string.IsNullOrWhiteSpace(Name) ? target.Name : Names.Humanize(Name),
            Type = AttributeType.Reference,
            ReferenceEntityId = target.Id,
            Required = Required
        };
        source.Attributes.Add(attribute);
        model.Relationships.Add(new RelationshipDefinition
        {
            Id = relationId,
            Name = attribute.Label,
            Kind = RelationshipKind.ManyToOne,
            SourceEntityId = source.Id,
            TargetEntityId = target.Id,
            SourceAttributeId = attribute.Id,
            Required = Required,
            OnDelete = OnDelete
        });
        OperationHelpers.EnsureDisplayAttribute(source, onlyIfMissing: false);
    }
}

public sealed class UpdateRelationshipOperation : ModelOperation
{
    [JsonIgnore]
    public override string Kind => "updateRelationship";

    public string RelationshipId { get; set; } = "";
    public string? Name { get; set; }
    public bool? Required { get; set; }
    public OnDeleteBehavior? OnDelete { get; set; }

    public override string Describe(ApplicationModel model)
    {
        var relation = model.FindRelationship(RelationshipId);
        return $"Actualizar relación «{relation?.Name ?? RelationshipId}»";
    }

    /// <summary>
    /// Null properties mean "unchanged". Required and OnDelete are merged with the current values
    /// before validation, so the pair that is checked is the one that gets stored. Example:
    /// Required null with OnDelete set validates the relation's current Required together with the
    /// new OnDelete.
    /// </summary>
    public override void Apply(ApplicationModel model)
    {
        var relation = model.FindRelationship(RelationshipId)
            ?? throw new DomainOperationException("OP-REL-MISSING",
                "No se encontró la relación que se quiere actualizar.");
        var source = OperationHelpers.RequireEntity(model, relation.SourceEntityId, "origen");
        var attribute = source.FindAttribute(relation.SourceAttributeId)
            ?? throw new DomainOperationException(
                "OP-REL-ATTRIBUTE", "La relación no tiene un campo asociado.");

        var required = Required ?? relation.Required;
        var onDelete = OnDelete ?? relation.OnDelete;
        OperationHelpers.ValidateOnDelete(required, onDelete);

        // A blank or whitespace Name leaves both the relation name and the attribute label as they
        // are.
        if (!string.IsNullOrWhiteSpace(Name))
        {
            relation.Name = Name.Trim();
        }
        relation.Required = required;
        relation.OnDelete = onDelete;
        // The attribute's Required is kept equal to the relation's Required.
        attribute.Required = required;
        if (!string.IsNullOrWhiteSpace(Name))
        {
            attribute.Label = Name.Trim();
        }
    }
}

public sealed class DeleteRelationshipOperation : ModelOperation
{
    [JsonIgnore]
    public override string Kind => "deleteRelationship";

    public string RelationshipId { get; set; } = "";

    /// <summary>
    /// Looks the attribute up through the relation's source entity. Null-conditional calls let a
    /// missing relation or entity fall back to the shorter text.
    /// </summary>
    public override string Describe(ApplicationModel model)
    {
        var relation = model.FindRelationship(RelationshipId);
        var attribute = model.FindEntity(relation?.SourceEntityId)
            ?.FindAttribute(relation?.SourceAttributeId);
        return attribute is null
            ? $"Eliminar relación «{relation?.Name ?? RelationshipId}»"
            : $"Eliminar relación «{relation?.Name ?? RelationshipId}» y su campo «{attribute.Name}»";
    }

    public override void Apply(ApplicationModel model)
    {
        var relation = model.FindRelationship(RelationshipId)
            ?? throw new DomainOperationException("OP-REL-MISSING",
                "No se encontró la relación que se quiere eliminar.");
        var source = OperationHelpers.RequireEntity(model, relation.SourceEntityId, "origen");
        var attribute = source.FindAttribute(relation.SourceAttributeId);

        // The relationship is removed even when its attribute is already gone from the source
        // entity.
        model.Relationships.Remove(relation);
        // When present, the attribute is removed along with its id in each screen list. A display
        // attribute that pointed at it is cleared, and EnsureDisplayAttribute is then called on
        // the entity.
        if (attribute is not null)
        {
            source.Attributes.Remove(attribute);
            source.Screen.ListColumnAttributeIds.Remove(attribute.Id);
            source.Screen.FormAttributeIds.Remove(attribute.Id);
            source.Screen.SearchAttributeIds.Remove(attribute.Id);
            if (source.DisplayAttributeId == attribute.Id)
            {
                source.DisplayAttributeId = null;
                OperationHelpers.EnsureDisplayAttribute(source, onlyIfMissing: false);
            }
        }
    }
}

public sealed class UpdateScreenOperation : ModelOperation
{
    [JsonIgnore]
    public override string Kind => "updateScreen";

    public string EntityId { get; set; } = "";
    public string? Title { get; set; }
    public string? Subtitle { get; set; }
    public List<string>? ListColumnAttributeIds { get; set; }
    public List<string>? FormAttributeIds { get; set; }
    public List<string>? SearchAttributeIds { get; set; }
    public int? PageSize { get; set; }
    public bool? AllowCreate { get; set; }
    public bool? AllowEdit { get; set; }
    public bool? AllowDelete { get; set; }

    public override string Describe(ApplicationModel model)
    {
        var entity = model.FindEntity(EntityId);
        return $"Actualizar pantalla de «{entity?.Name ?? EntityId}»";
    }

    /// <summary>
    /// Each null property leaves the matching screen setting unchanged. Given strings are trimmed,
    /// so an empty Title or Subtitle clears the value rather than being ignored.
    /// </summary>
    public override void Apply(ApplicationModel model)
    {
        var entity = OperationHelpers.RequireEntity(model, EntityId, "origen");
        var screen = entity.Screen;

        if (Title is not null)
        {
            screen.Title = Title.Trim();
        }
        if (Subtitle is not null)
        {
            screen.Subtitle = Subtitle.Trim();
        }
        // Page size is checked inclusively: 5 and 200 are accepted, while 4 and 201 throw.
        if (PageSize.HasValue)
        {
            if (PageSize < 5 || PageSize > 200)
            {
                throw new DomainOperationException(
                    "OP-SCREEN-PAGE", "El tamaño de página debe estar entre 5 y 200.");
            }
            screen.PageSize = PageSize.Value;
        }
        if (AllowCreate.HasValue)
        {
            screen.AllowCreate = AllowCreate.Value;
        }
        if (AllowEdit.HasValue)
        {
            screen.AllowEdit = AllowEdit.Value;
        }
        if (AllowDelete.HasValue)
        {
            screen.AllowDelete = AllowDelete.Value;
        }
        // A supplied list replaces the screen list entirely, so an empty list clears it.
        if (ListColumnAttributeIds is not null)
        {
            screen.ListColumnAttributeIds = ValidateIds(entity, ListColumnAttributeIds, "columna");
        }
        if (FormAttributeIds is not null)
        {
            screen.FormAttributeIds = ValidateIds(entity, FormAttributeIds, "campo de formulario");
        }
        if (SearchAttributeIds is not null)
        {
            screen.SearchAttributeIds = ValidateIds(entity, SearchAttributeIds, "campo de búsqueda");
        }
    }

    /// <summary>
    /// Every id must belong to the entity, otherwise the whole call throws. Duplicates are dropped
    /// while keeping first-occurrence order, so [a, b, a] becomes [a, b].
    /// </summary>
    private static List<string> ValidateIds(EntityDefinition entity, IEnumerable<string> ids, string role)
    {
        var result = new List<string>();
        foreach (var id in ids)
        {
            if (entity.FindAttribute(id) is null)
            {
                throw new DomainOperationException(
                    "OP-SCREEN-FIELD", $"Un {role} de la pantalla no pertenece a la entidad.");
            }
            if (!result.Contains(id))
            {
                result.Add(id);
            }
        }
        return result;
    }
}
