/*
 * Turns free text into identifier forms. Accents are removed, anything other than an ASCII letter
 * or digit becomes a space, and the text is split into words at spaces, underscores, hyphens and
 * lower-to-upper case changes. Pascal, Camel, Snake and Slug join those words in different ways.
 * Humanize and Pluralize work on display text and keep accents.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Cylafen.Core;

/// <summary>Convenciones de nombres: identificadores ASCII, tablas, rutas, etiquetas y plurales en español.</summary>
public static class Names
{
    /// <summary>
    /// Only the first letter of each word is uppercased and the rest keep their case: "fecha de
    /// nacimiento" gives "FechaDeNacimiento", and "año_fiscal" gives "AnoFiscal".
    /// </summary>
    public static string Pascal(string? value) =>
        string.Concat(IdentifierWords(value).Select(w => char.ToUpperInvariant(w[0]) + w[1..]));

    public static string Camel(string? value)
    {
        var pascal = Pascal(value);
        return pascal.Length == 0 ? "" : char.ToLowerInvariant(pascal[0]) + pascal[1..];
    }

    /// <summary>
    /// "fechaNacimiento" gives "fecha_nacimiento"; Slug gives "fecha-nacimiento" the same way.
    /// </summary>
    public static string Snake(string? value) => string.Join('_', IdentifierWords(value).Select(w => w.ToLowerInvariant()));

    public static string Slug(string? value) => string.Join('-', IdentifierWords(value).Select(w => w.ToLowerInvariant()));

    /// <summary>«fechaNacimiento» → «Fecha nacimiento».</summary>
    public static string Humanize(string? value)
    {
        var text = string.Join(' ', Words(value ?? "").Select(w => w.ToLowerInvariant()));
        return text.Length == 0 ? "" : char.ToUpperInvariant(text[0]) + text[1..];
    }

    /// <summary>Plural español: Cliente → Clientes, Proveedor → Proveedores, Luz → Luces.</summary>
    public static string Pluralize(string? value)
    {
        var word = (value ?? "").Trim();
        if (word.Length == 0) return "";
        var last = char.ToLowerInvariant(word[^1]);
        // A final vowel, accented or not, takes "s". Words ending in s or x stay as they are, so
        // "Análisis" is unchanged.
        if ("aeiouáéíóú".Contains(last)) return word + "s";
        if (last == 'z') return word[..^1] + "ces";
        return last is 's' or 'x' ? word : word + "es";
    }

    public static string StripDiacritics(string? value)
    {
        var builder = new StringBuilder();
        // FormD splits an accented letter into its base letter plus a combining mark. Dropping the
        // marks and recomposing turns "Pérez" into "Perez" and "ñ" into "n".
        foreach (var c in (value ?? "").Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) builder.Append(c);
        }
        return builder.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// The value must start with an ASCII letter; an empty string or one with accents or spaces
    /// fails.
    /// </summary>
    public static bool IsValidIdentifier(string? value) =>
        value is not null && Regex.IsMatch(value, "^[A-Za-z][A-Za-z0-9_]*$");

    private static IEnumerable<string> IdentifierWords(string? value) =>
        Words(Regex.Replace(StripDiacritics(value), "[^A-Za-z0-9]", " "));

    /// <summary>Separa en espacios, «_», «-» y en el paso de minúscula a mayúscula.</summary>
    private static IEnumerable<string> Words(string value) =>
        Regex.Replace(value, @"(\p{Ll})(\p{Lu})", "$1 $2")
            .Split([' ', '_', '-'], StringSplitOptions.RemoveEmptyEntries);
}
