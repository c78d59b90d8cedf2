/*
 * Immutable records for wizard input: a new project's name and database engine, entity drafts,
 * selectable entity options and relationship drafts.
 */
using Cylafen.Core.Model;

namespace Cylafen.App.Services;

public sealed record NewProjectRequest(string Name, DatabaseEngine Engine);

public sealed record EntityDraft(string Name, string PluralName, string Description, string Icon);

public sealed record EntityOption(string Id, string Label)
{
    /// <summary>
    /// Returns only Label instead of the record's generated text listing every member.
    /// </summary>
    public override string ToString() => Label;
}

public sealed record RelationshipDraft(string SourceEntityId, string TargetEntityId, string? Name, bool Required, OnDeleteBehavior OnDelete);
