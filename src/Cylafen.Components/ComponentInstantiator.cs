/*
 * Turns a catalog component into model operations that are returned, not applied. Instantiate
 * first checks the component, then resolves its dependency tree depth-first so every dependency
 * comes before the component that needs it. It maps each blueprint entity name either to an
 * existing entity's id or to a fresh one. Operations come out in a fixed order: new entities, then
 * their attributes, with references resolved through the same name map, then a record for each
 * component the model does not yet list. Non-fatal problems go into Notes, and a failure carries
 * no operations.
 */
using Cylafen.Core.Model;
using Cylafen.Core.Operations;

namespace Cylafen.Components;

/// <summary>
/// Entidades propuestas por un componente. Son datos del catálogo, no modelo
/// definitivo: el Agente las revisa y la aplicación crea entidades y campos
/// reales mediante operaciones auditables.
/// </summary>
public sealed class BlueprintEntity
{
	public string Name { get; set; } = "";
	public string PluralName { get; set; } = "";
	public string Description { get; set; } = "";
	public string Icon { get; set; } = "table";
	public List<BlueprintAttribute> Attributes { get; set; } = new();
}

public sealed class ComponentInstantiationResult
{
	public bool Success { get; init; }
	public string Message { get; init; } = "";
	public List<ModelOperation> Operations { get; init; } = new();
	public List<string> Notes { get; init; } = new();
	public List<ComponentDefinition> Resolved { get; init; } = new();
}

/// <summary>
/// Convierte un componente del catálogo en operaciones de modelo. Resuelve
/// dependencias en orden seguro y reutiliza entidades ya existentes en lugar
/// de duplicarlas.
/// </summary>
public sealed class ComponentInstantiator
{
	private readonly ComponentCatalog _catalog;

	/// <summary>
	/// With no catalog passed, the constructor reads the embedded resource and throws if that
	/// resource is absent.
	/// </summary>
	public ComponentInstantiator(ComponentCatalog? catalog = null) =>
		_catalog = catalog ?? ComponentCatalog.LoadEmbedded();

	public ComponentCatalog Catalog => _catalog;

	public ComponentInstantiationResult Instantiate(ApplicationModel model, string componentId)
	{
		var component = _catalog.Find(componentId);
		if (component == null)
		{
			return Failure($"No existe el componente «{componentId}» en la biblioteca.");
		}

		if (!component.Instantiable)
		{
			return Failure($"«{component.Name}» es una definición de catálogo; se usa desde los diseñadores, no se instancia directamente.");
		}

		if (component.Entities.Count == 0)
		{
			return Failure($"El componente «{component.Name}» no declara entidades.");
		}

		var resolved = new List<ComponentDefinition>();
		// visiting marks ids on the current recursion path, and resolved fills in post-order.
		var visiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		var notes = new List<string>();

		// A cycle or a missing dependency returns false, which fails the whole call. For A→B→A, A
		// is marked, B recurses into A, and A's second Add fails.
		bool Resolve(ComponentDefinition current)
		{
			// Shared dependencies, as in a diamond, are resolved and listed once.
			if (resolved.Any(r => r.Id.Equals(current.Id, StringComparison.OrdinalIgnoreCase)))
			{
				return true;
			}

			if (!visiting.Add(current.Id))
			{
				notes.Add($"Se detectó un ciclo de dependencias en «{current.Name}»; se continúa sin repetirlo.");
				return false;
			}

			foreach (var depId in current.Dependencies)
			{
				var dep = _catalog.Find(depId);
				if (dep == null)
				{
					notes.Add($"Falta el componente dependiente «{depId}».");
					// Every exit path unmarks the current id so that only the active path stays in
					// visiting.
					visiting.Remove(current.Id);
					return false;
				}

				if (!Resolve(dep))
				{
					visiting.Remove(current.Id);
					return false;
				}
			}

			visiting.Remove(current.Id);
			resolved.Add(current);
			return true;
		}

		if (!Resolve(component))
		{
			return Failure("No se pudieron resolver las dependencias del componente.");
		}

		// Mapa nombre de entidad del componente → id en el modelo (reutiliza
		// entidades existentes en lugar de duplicarlas).
		var nameToId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		var blueprints = new List<BlueprintEntity>();
		var reused = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		// Going in resolved order means that when a dependency and the component declare the same
		// entity name, the dependency's blueprint wins and later duplicates are skipped.
		foreach (var c in resolved)
		{
			foreach (var bp in c.Entities)
			{
				if (nameToId.ContainsKey(bp.Name))
				{
					continue;
				}

				// A reused entity only gets its id mapped, and none of the blueprint's attributes
				// are added to it.
				var existing = model.FindEntityByName(bp.Name);
				if (existing != null)
				{
					nameToId[bp.Name] = existing.Id;
					reused.Add(bp.Name);
					continue;
				}

				nameToId[bp.Name] = CylafenIds.New();
				blueprints.Add(bp);
			}
		}

		foreach (var reusedName in reused)
		{
			notes.Add($"«{reusedName}» ya existe en el proyecto; se reutiliza sin duplicar sus campos.");
		}

		// In this path no RecordComponent operations are produced, even for components the model
		// does not list.
		if (blueprints.Count == 0)
		{
			return new ComponentInstantiationResult
			{
				Success = true,
				Message = $"«{component.Name}» ya está presente en el proyecto.",
				Notes = notes,
				Resolved = resolved
			};
		}

		var operations = new List<ModelOperation>();
		// All entities are added before any attribute, so a reference may point at an entity
		// created later in the same batch.
		foreach (var bp in blueprints)
		{
			operations.Add(new AddEntityOperation
			{
				Id = nameToId[bp.Name],
				Name = bp.Name,
				PluralName = bp.PluralName,
				Description = bp.Description,
				Icon = bp.Icon
			});
		}

		foreach (var bp in blueprints)
		{
			var entityId = nameToId[bp.Name];
			foreach (var attr in bp.Attributes)
			{
				// The ToList call gives the draft its own copy of the options.
				var draft = new AttributeDraft
				{
					Name = attr.Name,
					Label = attr.Label,
					Type = attr.Type,
					Length = attr.Length,
					Precision = attr.Precision,
					Scale = attr.Scale,
					Required = attr.Required,
					Unique = attr.Unique,
					Indexed = attr.Indexed,
					DefaultValue = attr.DefaultValue,
					Options = attr.Options.ToList(),
					HelpText = attr.HelpText
				};

				// A reference resolves only to an entity named by some resolved component, whether
				// new or reused. Otherwise the attribute is dropped with a note.
				if (attr.Type == AttributeType.Reference)
				{
					if (string.IsNullOrWhiteSpace(attr.ReferenceEntity) ||
					    !nameToId.TryGetValue(attr.ReferenceEntity, out var refId))
					{
						notes.Add($"Se omitió «{bp.Name}.{attr.Name}»: la entidad destino no está disponible.");
						continue;
					}

					draft.ReferenceEntityId = refId;
				}

				operations.Add(new AddAttributeOperation { EntityId = entityId, Attribute = draft });
			}
		}

		foreach (var c in resolved)
		{
			if (!model.Components.Contains(c.Id, StringComparer.OrdinalIgnoreCase))
			{
				operations.Add(new RecordComponentOperation { ComponentId = c.Id });
			}
		}

		return new ComponentInstantiationResult
		{
			Success = true,
			Message = $"«{component.Name}» crea {blueprints.Count} entidad(es) y {operations.Count - blueprints.Count} operación(es) adicionales.",
			Operations = operations,
			Notes = notes,
			Resolved = resolved
		};
	}

	/// <summary>
	/// Failures carry empty Notes and Resolved lists, so notes gathered before the failure are not
	/// returned.
	/// </summary>
	private static ComponentInstantiationResult Failure(string message) => new() { Success = false, Message = message };
}
