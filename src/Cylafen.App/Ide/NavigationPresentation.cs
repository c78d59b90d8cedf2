using System.Collections.ObjectModel;
using Cylafen.App.Infrastructure;

namespace Cylafen.App.Ide;

/// <summary>Un nodo del Explorador del IDE; los hijos dan forma al árbol con expansión.</summary>
public sealed class ExplorerNode : ObservableObject
{
    /// <summary>
    /// Nodes start expanded, so a new tree shows every level until a saved state collapses it.
    /// </summary>
    private bool _isExpanded = true;

    /// <summary>
    /// When Id is null, Key falls back to Title. Two nodes of the same Kind with the same Title
    /// then share one expansion state.
    /// </summary>
    public string Title { get; init; } = "";
    public string Glyph { get; init; } = IconGlyphs.Project;
    public ObservableCollection<ExplorerNode> Children { get; } = new();
    public ExplorerNodeKind Kind { get; init; }
    public string? Subtitle { get; init; }
    /// <summary>Valor interno del nodo (nombre de la entidad, tipo de componente); no se muestra.</summary>
    public string? Id { get; init; }
    public string? Badge { get; init; }

    public bool IsExpanded
    {
        get => _isExpanded;
        set => Set(ref _isExpanded, value);
    }

    /// <summary>Identificador estable (tipo e identidad) para conservar el estado de expansión entre recargas del árbol.</summary>
    public string Key => Kind + "|" + (Id ?? Title);
}

/// <summary>
/// Códigos Segoe Fluent/MDL2 de los iconos del IDE. Se dibujan con la fuente del sistema, así que
/// escalan limpios y no dependen de ningún recurso de imagen.
/// </summary>
public static class IconGlyphs
{
    public const string Project = "\uE8B7";
    /// <summary>
    /// Folder uses the same glyph as Project, so the icon alone does not tell them apart.
    /// </summary>
    public const string Folder = "\uE8B7";
    public const string Entity = "\uE8EF";
    public const string Relationship = "\uE71B";
    public const string Screen = "\uE7F4";
    public const string Component = "\uE74C";
    public const string Assistant = "\uE8BD";
    public const string Person = "\uE77B";
    public const string System = "\uE713";

    /// <summary>Icono de una entidad según el nombre de su icono; por defecto, una tabla.</summary>
    public static string ForEntity(string? icon) =>
        icon is not null && Entities.TryGetValue(icon, out var glyph) ? glyph : Entity;

    /// <summary>
    /// Names are matched ignoring case, so "Table" finds "table". Unknown names and null fall back
    /// to Entity in ForEntity. Several names share a glyph, such as wallet, cash and cash-note.
    /// </summary>
    private static readonly Dictionary<string, string> Entities = new(StringComparer.OrdinalIgnoreCase)
    {
        ["table"] = "\uE8EF",
        ["list"] = "\uE8FD",
        ["users"] = "\uE716",
        ["user"] = "\uE77B",
        ["box"] = "\uE7B8",
        ["cart"] = "\uE7BF",
        ["invoice"] = "\uE9F9",
        ["wallet"] = "\uE8C7",
        ["cash"] = "\uE8C7",
        ["hr"] = "\uE716",
        ["wrench"] = "\uE90F",
        ["folder"] = "\uE8B7",
        ["shield"] = "\uE83D",
        ["activity"] = "\uE9D9",
        ["file"] = "\uE8A5",
        ["key"] = "\uE192",
        ["building"] = "\uE80F",
        ["cash-note"] = "\uE8C7",
        ["badge"] = "\uE77B",
        ["bag"] = "\uE7BF",
        ["clipboard"] = "\uE8BD",
        ["layers"] = "\uE81E",
        ["swap"] = "\uE8AB",
        ["truck"] = "\uE7B8"
    };
}
