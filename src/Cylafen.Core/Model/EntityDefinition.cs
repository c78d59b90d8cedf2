/*
 * Describes an entity of the application model and its attributes. Attributes are found by id or
 * by case-insensitive name. The JSON-ignored properties derive the display attribute and the
 * table, route and column names from stored fields on each read, so they are never persisted.
 */
using System.Text.Json.Serialization;

namespace Cylafen.Core.Model;

public sealed class EntityDefinition
{
    public string Id { get; set; } = CylafenIds.New();
    public string Name { get; set; } = "";
    public string PluralName { get; set; } = "";
    public string Description { get; set; } = "";
    public string Icon { get; set; } = "table";
    public List<AttributeDefinition> Attributes { get; set; } = new();
    public ScreenDefinition Screen { get; set; } = new();
    public string? DisplayAttributeId { get; set; }

    public AttributeDefinition? FindAttribute(string? id) =>
        string.IsNullOrEmpty(id) ? null : Attributes.FirstOrDefault(a => a.Id == id);

    public AttributeDefinition? FindAttributeByName(string? name) =>
        Attributes.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// An explicit DisplayAttributeId that does not resolve falls back to the first Text, Email,
    /// Phone or Url attribute. LongText is excluded, and the result is null when no such attribute
    /// exists.
    /// </summary>
    [JsonIgnore]
    public AttributeDefinition? DisplayAttribute =>
        FindAttribute(DisplayAttributeId)
        ?? Attributes.FirstOrDefault(a => a.Type is AttributeType.Text
                                        or AttributeType.Email
                                        or AttributeType.Phone
                                        or AttributeType.Url);

    [JsonIgnore]
    public string TableName => Names.Snake(string.IsNullOrEmpty(PluralName) ? Name : PluralName);

    /// <summary>
    /// Without a plural name, an entity named Cliente gets its route from Names.Slug of Clientes.
    /// </summary>
    [JsonIgnore]
    public string Route => Names.Slug(string.IsNullOrEmpty(PluralName) ? Name + "s" : PluralName);
}

public sealed class AttributeDefinition
{
    public string Id { get; set; } = CylafenIds.New();
    public string Name { get; set; } = "";
    public string Label { get; set; } = "";
    public AttributeType Type { get; set; }
    public int? Length { get; set; }
    public int? Precision { get; set; }
    public int? Scale { get; set; }
    public bool Required { get; set; }
    public bool Unique { get; set; }
    public bool Indexed { get; set; }
    public string? DefaultValue { get; set; }
    public List<string> Options { get; set; } = new();
    public string? ReferenceEntityId { get; set; }
    public string? HelpText { get; set; }

    /// <summary>
    /// Reference attributes get an _id suffix after the snake-cased name; other types use the
    /// snake-cased name alone.
    /// </summary>
    [JsonIgnore]
    public string ColumnName => Type == AttributeType.Reference
        ? Names.Snake(Name) + "_id"
        : Names.Snake(Name);

    /// <summary>
    /// Unlike the DisplayAttribute fallback, this set includes LongText.
    /// </summary>
    [JsonIgnore]
    public bool IsTextual => Type is AttributeType.Text
        or AttributeType.LongText
        or AttributeType.Email
        or AttributeType.Phone
        or AttributeType.Url;
}
