/*
 * Deletes one entity and cascades the removal through the model. Every Reference attribute on
 * another entity that points at it is removed, along with its relationship, its screen slots and
 * any display role it held. Then every relationship with the entity at either end is removed.
 * Describe counts those relationships before Apply runs, so the summary can still show the entity
 * name.
 */
using System.Linq;
using Cylafen.Core.Model;

namespace Cylafen.Core.Operations;

public sealed class DeleteEntityOperation : ModelOperation
{
    public string EntityId { get; set; } = "";

    [System.Text.Json.Serialization.JsonIgnore]
    public override string Kind => "deleteEntity";

    public override string Describe(ApplicationModel model)
    {
        var entity = model.FindEntity(EntityId);
        // Counts relationships with the entity at either end; e.g. two inbound and one outbound
        // give 3, shown as "y 3 relación(es)".
        var cascade = model.Relationships.Count(r => r.SourceEntityId == EntityId || r.TargetEntityId == EntityId);
        if (cascade > 0)
            return $"Eliminar entidad «{entity?.Name ?? EntityId}» y {cascade} relación(es)";
        return $"Eliminar entidad «{entity?.Name ?? EntityId}»";
    }

    public override void Apply(ApplicationModel model)
    {
        // An unknown id throws OP-ENTITY-MISSING, and the engine rejects the batch.
        var entity = OperationHelpers.RequireEntity(model, EntityId);

        // Remove references pointing to this entity from other entities (cascade the attributes away).
        foreach (var other in model.Entities.Where(e => e.Id != entity.Id))
        {
            // Copied to a list first because the loop below removes from other.Attributes while
            // going through these matches.
            var refAttributes = other.Attributes.Where(a => a.Type == AttributeType.Reference && a.ReferenceEntityId == entity.Id).ToList();
            foreach (var attr in refAttributes)
            {
                other.Attributes.Remove(attr);
                model.Relationships.RemoveAll(r => r.SourceAttributeId == attr.Id);
                other.Screen.ListColumnAttributeIds.Remove(attr.Id);
                other.Screen.FormAttributeIds.Remove(attr.Id);
                other.Screen.SearchAttributeIds.Remove(attr.Id);
                // Clearing the id first lets EnsureDisplayAttribute pick a replacement from the
                // attributes that remain.
                if (other.DisplayAttributeId == attr.Id)
                {
                    other.DisplayAttributeId = null;
                    OperationHelpers.EnsureDisplayAttribute(other);
                }
            }
        }

        // Runs after the loop, so this also clears the entity's own outbound and inbound
        // relationships.
        model.Relationships.RemoveAll(r => r.SourceEntityId == entity.Id || r.TargetEntityId == entity.Id);
        model.Entities.Remove(entity);
    }
}
