/*
 * Describes a relationship between two entities by id, including the source attribute that holds
 * the reference, whether it is required, and its delete behavior.
 */
namespace Cylafen.Core.Model;

public sealed class RelationshipDefinition
{
    public string Id { get; set; } = CylafenIds.New();
    public string Name { get; set; } = "";
    public RelationshipKind Kind { get; set; }
    public string SourceEntityId { get; set; } = "";
    public string TargetEntityId { get; set; } = "";
    public string SourceAttributeId { get; set; } = "";
    public bool Required { get; set; }
    public OnDeleteBehavior OnDelete { get; set; }
}
