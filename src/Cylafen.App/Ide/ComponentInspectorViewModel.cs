/*
 * Builds read-only display text for one component by looking its id up in the catalog. When the
 * lookup returns null, every field falls back to the raw id, a generic category label, a
 * not-installed message or an empty string, so the inspector can still show a component the
 * project lists but the catalog lacks.
 */
using Cylafen.Components;

namespace Cylafen.App.Ide;

public sealed class ComponentInspectorViewModel
{
    public ComponentInspectorViewModel(ComponentCatalog catalog, string componentId)
    {
        var definition = catalog.Find(componentId);
        Id = componentId;
        Name = definition?.Name ?? componentId;
        Category = definition?.CategoryLabel ?? "Componente";
        Version = definition?.Version ?? "";
        Summary = definition?.Summary ?? "El proyecto registra este componente pero el catálogo instalado no lo contiene.";
        Description = definition?.Description ?? "";
        Contract = definition?.Contract ?? "";
        // An unknown component and an empty dependency list both show a dash; otherwise names are
        // joined with commas, e.g. dependencies a and b give "a, b".
        Dependencies = definition is null || definition.Dependencies.Count == 0 ? "—" : string.Join(", ", definition.Dependencies);
        Tags = definition is null || definition.Tags.Count == 0 ? "—" : string.Join(" · ", definition.Tags);
    }

    public string Id { get; }
    public string Name { get; }
    public string Category { get; }
    public string Version { get; }
    public string Summary { get; }
    public string Description { get; }
    public string Contract { get; }
    public string Dependencies { get; }
    public string Tags { get; }
}
