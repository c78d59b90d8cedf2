/*
 * Defines the root of an application description: identity and schema version, database connection
 * settings, entities, the relationships between them, component names and code-generation
 * defaults. Entities and relationships are looked up by string id, and relationships point at
 * entities through their source and target ids.
 */
using System.Text.Json.Serialization;

namespace Cylafen.Core.Model;

public sealed class ApplicationModel
{
    public const string CurrentSchemaVersion = "1.0";

    public string SchemaVersion { get; set; } = CurrentSchemaVersion;
    public string Id { get; set; } = CylafenIds.New();
    public string Name { get; set; } = "Nueva aplicación";
    public string Description { get; set; } = "";
    public string Version { get; set; } = "0.1.0";
    public DatabaseSettings Database { get; set; } = new();
    public List<EntityDefinition> Entities { get; set; } = new();
    public List<RelationshipDefinition> Relationships { get; set; } = new();
    public List<string> Components { get; set; } = new();
    public GenerationSettings Generation { get; set; } = new();

    /// <summary>
    /// Null or empty ids return null without scanning; otherwise the first entity with an exactly
    /// equal id wins.
    /// </summary>
    public EntityDefinition? FindEntity(string? id) =>
        string.IsNullOrEmpty(id) ? null : Entities.FirstOrDefault(e => e.Id == id);

    public EntityDefinition? FindEntityByName(string? name) =>
        Entities.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));

    public RelationshipDefinition? FindRelationship(string? id) =>
        string.IsNullOrEmpty(id) ? null : Relationships.FirstOrDefault(r => r.Id == id);

    /// <summary>
    /// Outgoing lists the relationships whose source is the entity, and Incoming those whose target
    /// is it. A self-referencing relationship appears in both.
    /// </summary>
    public IEnumerable<RelationshipDefinition> Outgoing(string entityId) =>
        Relationships.Where(r => r.SourceEntityId == entityId);

    public IEnumerable<RelationshipDefinition> Incoming(string entityId) =>
        Relationships.Where(r => r.TargetEntityId == entityId);
}

public sealed class DatabaseSettings
{
    public DatabaseEngine Engine { get; set; }
    public string Host { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 3306;
    public string DatabaseName { get; set; } = "";
    public string User { get; set; } = "";

    /// <summary>
    /// Returns the configured name when it is not blank. Otherwise it derives a name from the
    /// application name through Names.Snake, and uses a fixed fallback when that result is blank
    /// too.
    /// </summary>
    public string DefaultDatabaseName(string appName)
    {
        if (!string.IsNullOrWhiteSpace(DatabaseName))
        {
            return DatabaseName;
        }
        var fromName = Names.Snake(appName);
        return string.IsNullOrWhiteSpace(fromName) ? "cylafen_app" : fromName;
    }
}

public sealed class GenerationSettings
{
    public string Namespace { get; set; } = "App";
    public int DefaultPageSize { get; set; } = 25;
    public bool IncludeSampleData { get; set; }
    public string AdminEmail { get; set; } = "admin@example.com";
}
