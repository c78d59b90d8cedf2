/*
 * Loads a component catalog from JSON, either from an assembly manifest resource or from a given
 * string, and answers lookups over it. LoadEmbedded picks the resource, reads it whole and passes
 * the text to Parse. Parse deserializes it into ComponentCatalogDocument and copies the version
 * and the component list into an init-only catalog. Find and ByCategory then search that list.
 */
using System.Reflection;
using System.Text.Json;
using Cylafen.Core.Model;
using Cylafen.Core.Serialization;

namespace Cylafen.Components;

/// <summary>Catálogo cerrado y versionado.</summary>
public sealed class ComponentCatalog
{
	public static ComponentCatalog LoadEmbedded()
	{
		var asm = typeof(ComponentCatalog).Assembly;
		// The suffix match ignores case, and if several resources end with it, the first name the
		// manifest lists is used.
		var name =
			asm.GetManifestResourceNames()
				.FirstOrDefault(n => n.EndsWith("components.json", StringComparison.OrdinalIgnoreCase)) ??
			throw new InvalidOperationException("No se encontró el catálogo components.json embebido.");
		using var stream = asm.GetManifestResourceStream(name)!;
		using var reader = new StreamReader(stream);
		return Parse(reader.ReadToEnd());
	}

	public static ComponentCatalog Parse(string json)
	{
		// Malformed JSON throws from the serializer itself, while a literal null document is
		// caught here.
		var doc = JsonSerializer.Deserialize<ComponentCatalogDocument>(json, CylafenJson.Options)
		          ?? throw new InvalidDataException("El catálogo de componentes no es válido.");
		return new ComponentCatalog { SchemaVersion = doc.SchemaVersion, Components = doc.Components };
	}

	public string SchemaVersion { get; init; } = "1.0";
	public IReadOnlyList<ComponentDefinition> Components { get; init; } = Array.Empty<ComponentDefinition>();
	/// <summary>
	/// Ids compare case-insensitively, so with ids such as "Crm" and "CRM" only the earlier entry
	/// is ever returned.
	/// </summary>
	public ComponentDefinition? Find(string id) =>
		Components.FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));

	public IEnumerable<ComponentDefinition> ByCategory(ComponentCategory category) =>
		Components.Where(c => c.Category == category);
}

public sealed class ComponentCatalogDocument
{
	public string SchemaVersion { get; set; } = "1.0";
	public List<ComponentDefinition> Components { get; set; } = new();
}
