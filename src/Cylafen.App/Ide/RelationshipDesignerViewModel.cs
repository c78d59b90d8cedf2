/*
 * Shows one relationship between two entities and lets the user change its name, whether it is
 * required, and its delete behaviour. The constructor resolves the source entity, target entity
 * and source attribute from the model; when a lookup finds nothing, the matching labels show "—".
 * ListUsage and FormUsage report whether the source field appears on the source entity's screen,
 * where an empty id list means a default selection. Apply sends the edited values through the IDE
 * as a single UpdateRelationshipOperation batch and shows the first error if it fails.
 */
using Cylafen.App.Infrastructure;
using Cylafen.Core.Model;
using Cylafen.Core.Operations;
using Cylafen.Core.Validation;

namespace Cylafen.App.Ide;

/// <summary>Visor y editor de una relación entre entidades: sus propiedades y dónde aparece en la aplicación generada.</summary>
public sealed class RelationshipDesignerViewModel : ObservableObject
{
    private readonly IdeViewModel _ide;
    private readonly RelationshipDefinition _relationship;
    private readonly EntityDefinition? _source;
    private readonly AttributeDefinition? _attribute;

    private string _name;
    private bool _required;
    private OnDeleteOption _selectedOnDelete;
    private string _error = "";

    public RelationshipDesignerViewModel(IdeViewModel ide, RelationshipDefinition relationship)
    {
        _ide = ide;
        _relationship = relationship;

        _source = ide.Model.FindEntity(relationship.SourceEntityId);
        var target = ide.Model.FindEntity(relationship.TargetEntityId);
        _attribute = _source?.FindAttribute(relationship.SourceAttributeId);

        SourceName = _source?.Name ?? "—";
        TargetName = target?.Name ?? "—";
        FieldName = _attribute?.Name ?? "—";
        FieldLabel = _attribute?.Label ?? "—";

        _name = relationship.Name;
        _required = relationship.Required;
        // OnDeleteOptions is a property initializer, so it is filled before this body runs; First
        // throws if the relationship's OnDelete value is not one of its three options.
        _selectedOnDelete = OnDeleteOptions.First(o => o.Value == relationship.OnDelete);

        ApplyCommand = new RelayCommand(Apply);
        DeleteCommand = new RelayCommand(Delete);
        NewRelationshipCommand = new RelayCommand(() => ide.AddRelationshipFor(relationship.SourceEntityId));
    }

    /// <summary>
    /// Fixed list of the three delete behaviours offered, in display order.
    /// </summary>
    public IReadOnlyList<OnDeleteOption> OnDeleteOptions { get; } =
    [
        new(OnDeleteBehavior.Restrict, "Impedir si hay registros"),
        new(OnDeleteBehavior.Cascade, "Eliminar en cascada"),
        new(OnDeleteBehavior.SetNull, "Dejar el campo vacío")
    ];

    public string SourceName { get; }

    public string TargetName { get; }

    public string FieldName { get; }

    public string FieldLabel { get; }

    /// <summary>Resumen legible de la referencia que esta relación aporta en la entidad dependiente.</summary>
    public string FieldSummary => _attribute is null
        ? "La relación no tiene un campo asociado."
        : $"{FieldName} · referencia a {TargetName} · {(Required ? "obligatorio" : "opcional")}";

    /// <summary>Cómo aparece la relación en el listado de la entidad dependiente.</summary>
    public string ListUsage
    {
        get
        {
            if (_source is null || _attribute is null) return "—";
            return UsedInScreen(_source, _attribute)
                ? "Aparece en el listado de la pantalla."
                : "No aparece en el listado de la pantalla.";
        }
    }

    /// <summary>Cómo aparece la relación en el formulario de la entidad dependiente.</summary>
    public string FormUsage
    {
        get
        {
            if (_source is null || _attribute is null) return "—";
            // An empty form list counts as every field being included.
            return _source.Screen.FormAttributeIds.Count == 0 || _source.Screen.FormAttributeIds.Contains(_attribute.Id)
                ? "Se incluye en el formulario."
                : "No se incluye en el formulario.";
        }
    }

    public string Name
    {
        get => _name;
        set => Set(ref _name, value);
    }

    public bool Required
    {
        get => _required;
        // FieldSummary prints the required state, so it follows the edited, not yet applied,
        // value.
        set { if (Set(ref _required, value)) Raise(nameof(FieldSummary)); }
    }

    public OnDeleteOption SelectedOnDelete
    {
        get => _selectedOnDelete;
        set => Set(ref _selectedOnDelete, value);
    }

    public string Error
    {
        get => _error;
        private set { if (Set(ref _error, value)) Raise(nameof(HasError)); }
    }

    public bool HasError => _error.Length > 0;

    public RelayCommand ApplyCommand { get; }
    public RelayCommand DeleteCommand { get; }
    public RelayCommand NewRelationshipCommand { get; }

    /// <summary>
    /// With no explicit list columns, the first four attributes in definition order count as
    /// listed; a field in fifth place reports as not shown.
    /// </summary>
    private static bool UsedInScreen(EntityDefinition entity, AttributeDefinition attribute)
    {
        if (entity.Screen.ListColumnAttributeIds.Count == 0)
            return entity.Attributes.Take(4).Any(a => a.Id == attribute.Id);
        return entity.Screen.ListColumnAttributeIds.Contains(attribute.Id);
    }

    private void Apply()
    {
        Error = "";
        // Only name, required state and delete behaviour are sent; source, target and field are
        // not editable here.
        var operation = new UpdateRelationshipOperation
        {
            RelationshipId = _relationship.Id,
            Name = Name,
            Required = Required,
            OnDelete = SelectedOnDelete.Value
        };
        var outcome = _ide.ApplyBatch([operation], "Propiedades de la relación");
        // Warnings are ignored; only the first Error-severity message is shown, or a generic one.
        if (!outcome.Success)
            Error = outcome.Report.Issues.FirstOrDefault(i => i.Severity == ValidationSeverity.Error)?.Message
                    ?? "No se pudieron aplicar los cambios.";
    }

    private void Delete()
    {
        // Removal is delegated entirely to the IDE.
        _ide.DeleteRelationship(_relationship.Id);
    }
}
