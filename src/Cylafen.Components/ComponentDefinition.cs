/*
 * Data shapes read from the component catalog JSON: an entry with its metadata, dependencies, tags
 * and the entities it proposes, plus the fields those entities propose. A proposed field points at
 * its target entity by name, whereas AttributeDraft uses an entity id.
 */
using System.Text.Json.Serialization;
using Cylafen.Core.Model;

namespace Cylafen.Components;

/// <summary>Una entrada del catálogo de componentes (components.json).</summary>
public sealed class ComponentDefinition
{
	/// <summary>
	/// Property initializers are the values kept when the JSON omits a property.
	/// </summary>
	public string Id { get; set; } = "";
	public string Name { get; set; } = "";
	public ComponentCategory Category { get; set; }

	/// <summary>
	/// Derived display text, left out of the JSON. Any category other than Atomic or Composite
	/// shows as "Funcional".
	/// </summary>
	[JsonIgnore]
	public string CategoryLabel => Category switch
	{
		ComponentCategory.Atomic => "Atómico",
		ComponentCategory.Composite => "Compuesto",
		_ => "Funcional"
	};

	public string Version { get; set; } = "1.0.0";
	public string Summary { get; set; } = "";
	public string Description { get; set; } = "";
	public string Contract { get; set; } = "";
	public bool Instantiable { get; set; }
	public List<string> Dependencies { get; set; } = new();
	public List<string> Tags { get; set; } = new();
	public List<BlueprintEntity> Entities { get; set; } = new();
}

/// <summary>Un campo propuesto por una entidad del catálogo; <see cref="ReferenceEntity"/> es el nombre de la entidad destino.</summary>
public sealed class BlueprintAttribute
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
	public List<string> Options { get; set; } = new();
	public string? HelpText { get; set; }
	public string? ReferenceEntity { get; set; }
}
