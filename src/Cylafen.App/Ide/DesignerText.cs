/*
 * Maps each AttributeType to the Spanish label the designers show and to placeholder values for
 * preview rows, and wraps those labels into choice records for type pickers. AttributeTypeChoices
 * builds its list from every enum value through Type, so any member without its own case is
 * labelled "JSON". The other records only carry data for designer lists, grids and pickers.
 */
using Cylafen.Core.Model;

namespace Cylafen.App.Ide;

/// <summary>Textos de los diseñadores: nombre de cada tipo de campo y valores de ejemplo de la vista previa.</summary>
public static class DesignerText
{
    /// <summary>
    /// Members not matched by any arm, such as Json or one added later, fall to the discard and get
    /// "JSON".
    /// </summary>
    public static string Type(AttributeType type) => type switch
    {
        AttributeType.Text => "Texto",
        AttributeType.LongText => "Texto largo",
        AttributeType.Integer => "Entero",
        AttributeType.Decimal => "Decimal",
        AttributeType.Currency => "Moneda",
        AttributeType.Boolean => "Sí/No",
        AttributeType.Date => "Fecha",
        AttributeType.DateTime => "Fecha y hora",
        AttributeType.Time => "Hora",
        AttributeType.Email => "Correo",
        AttributeType.Phone => "Teléfono",
        AttributeType.Url => "Web",
        AttributeType.Enum => "Opciones",
        AttributeType.Reference => "Referencia",
        AttributeType.File => "Archivo",
        _ => "JSON"
    };

    /// <summary>Los mismos tipos que busca la aplicación generada (PhpGenerator.IsSearchable).</summary>
    public static bool IsSearchable(AttributeType type) =>
        type is AttributeType.Text or AttributeType.LongText or AttributeType.Integer
            or AttributeType.Email or AttributeType.Phone or AttributeType.Url
            or AttributeType.Enum;

    /// <summary>
    /// Returns the placeholder for one preview cell. When the field has fixed options they take
    /// precedence over the type and cycle with the row: with options [A, B, C], row 4 gives B,
    /// because 4 % 3 = 1.
    /// </summary>
    public static string Sample(AttributeDefinition attribute, int row)
    {
        if (attribute.Options.Count > 0) return attribute.Options[row % attribute.Options.Count];
        // Enum has no arm of its own, so an Enum field without options falls to the "{ }" pair
        // like any unlisted type.
        var (first, second) = attribute.Type switch
        {
            AttributeType.Text => ("Ana García", "Luis Pérez"),
            AttributeType.LongText => ("Primera nota…", "Otra nota…"),
            AttributeType.Integer => ("12", "48"),
            AttributeType.Decimal => ("3,75", "12,5"),
            AttributeType.Currency => ("1.250,00", "89,90"),
            AttributeType.Boolean => ("Sí", "No"),
            AttributeType.Date => ("15/01/2026", "20/02/2026"),
            AttributeType.DateTime => ("15/01/2026 09:30", "20/02/2026 17:45"),
            AttributeType.Time => ("09:30", "17:45"),
            AttributeType.Email => ("ana@ejemplo.com", "luis@ejemplo.com"),
            AttributeType.Phone => ("600 123 456", "611 654 321"),
            AttributeType.Url => ("https://ejemplo.com", "https://cylafen.dev"),
            AttributeType.Reference => ("#1", "#2"),
            AttributeType.File => ("contrato.pdf", "foto.png"),
            _ => ("{ }", "{ }")
        };
        // Even rows get the first value and odd rows the second, so a grid alternates between two
        // fixed samples.
        return row % 2 == 0 ? first : second;
    }
}

/// <summary>
/// ToString returns Label, so controls that render items through ToString show the Spanish name
/// instead of the record's generated text.
/// </summary>
public sealed record AttributeTypeChoice(AttributeType Value, string Label)
{
    public override string ToString() => Label;
}

public static class AttributeTypeChoices
{
    /// <summary>
    /// Created once, when the type is first used, in the order Enum.GetValues returns, with one
    /// entry per enum member.
    /// </summary>
    public static IReadOnlyList<AttributeTypeChoice> All { get; } =
        Enum.GetValues<AttributeType>().Select(type => new AttributeTypeChoice(type, DesignerText.Type(type))).ToList();
}

public sealed record IconOption(string Value, string Label, string Glyph);

public sealed record DisplayChoice(string Id, string Label);

public sealed record AttributeRow(string Name, string Label, string Type, string Required, string Unique, string Notes);

public sealed record OnDeleteOption(OnDeleteBehavior Value, string Label);
