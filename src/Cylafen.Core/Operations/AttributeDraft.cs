/*
 * Carries the requested values for one field, and ToDefinition copies them onto an existing
 * AttributeDefinition. Every listed property of the target is overwritten, so a null in the draft
 * clears what the definition held, apart from Label, which becomes an empty string.
 */
using Cylafen.Core.Model;

namespace Cylafen.Core.Operations;

/// <summary>Lo que se pide para un campo: las operaciones lo normalizan antes de escribirlo en el modelo.</summary>
public sealed class AttributeDraft
{
    public string Name { get; set; } = "";
    public string? Label { get; set; }
    public AttributeType Type { get; set; }
    public int? Length { get; set; }
    public int? Precision { get; set; }
    public int? Scale { get; set; }
    public bool Required { get; set; }
    public bool Unique { get; set; }
    public bool Indexed { get; set; }
    public string? DefaultValue { get; set; }
    public string? ReferenceEntityId { get; set; }
    public List<string> Options { get; set; } = new();
    public string? HelpText { get; set; }

    /// <summary>
    /// Writes in place and leaves the definition's Id alone. Options is copied into a new list, so
    /// later edits to the draft's list do not reach the model.
    /// </summary>
    public void ToDefinition(AttributeDefinition attribute)
    {
        attribute.Name = Name;
        attribute.Label = Label ?? "";
        attribute.Type = Type;
        attribute.Length = Length;
        attribute.Precision = Precision;
        attribute.Scale = Scale;
        attribute.Required = Required;
        attribute.Unique = Unique;
        attribute.Indexed = Indexed;
        attribute.DefaultValue = DefaultValue;
        attribute.ReferenceEntityId = ReferenceEntityId;
        attribute.Options = Options.ToList();
        attribute.HelpText = HelpText;
    }
}
