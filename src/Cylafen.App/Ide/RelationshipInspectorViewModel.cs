/*
 * Edits the name, required flag and delete behaviour of one relationship. Display names are read
 * from the model once at construction, with dashes when lookups fail. Apply sends a single update
 * operation through the IDE's batch method and shows the first error-severity message on failure.
 */
using System.Linq;
using Cylafen.App.Infrastructure;
using Cylafen.Core.Model;
using Cylafen.Core.Operations;

namespace Cylafen.App.Ide;

public sealed class RelationshipInspectorViewModel : ObservableObject
{
    private readonly IdeViewModel _ide;
    /// <summary>
    /// Only the id is kept, so Apply targets the relationship by id rather than holding the object.
    /// </summary>
    private readonly string _relationshipId;

    public IReadOnlyList<OnDeleteOption> OnDeleteOptions { get; } =
    [
        new OnDeleteOption(OnDeleteBehavior.Restrict, "Impedir si hay registros"),
        new OnDeleteOption(OnDeleteBehavior.Cascade, "Eliminar en cascada"),
        new OnDeleteOption(OnDeleteBehavior.SetNull, "Dejar el campo vacío"),
    ];

    public RelationshipInspectorViewModel(IdeViewModel ide, RelationshipDefinition relationship)
    {
        _ide = ide;
        _relationshipId = relationship.Id;

        var source = ide.Model.FindEntity(relationship.SourceEntityId);
        var target = ide.Model.FindEntity(relationship.TargetEntityId);
        SourceName = source?.Name ?? "—";
        TargetName = target?.Name ?? "—";
        FieldName = source?.FindAttribute(relationship.SourceAttributeId)?.Name ?? "—";
        Name = relationship.Name;
        Required = relationship.Required;
        // First throws if the relationship's OnDelete matches none of the three options.
        SelectedOnDelete = OnDeleteOptions.First(o => o.Value == relationship.OnDelete);

        ApplyCommand = new RelayCommand(Apply);
        OpenDesignerCommand = new RelayCommand(() => ide.ShowDesigner());
    }

    public string SourceName { get; }
    public string TargetName { get; }
    public string FieldName { get; }

    /// <summary>
    /// Plain properties without change notification; Apply reads whatever they hold at that moment.
    /// </summary>
    public string Name { get; set; }
    public bool Required { get; set; }
    public OnDeleteOption SelectedOnDelete { get; set; }

    public string Error { get; private set; } = "";
    public bool HasError => Error.Length > 0;

    public RelayCommand ApplyCommand { get; }
    public RelayCommand OpenDesignerCommand { get; }

    private void Apply()
    {
        // Cleared before applying, so a previous error disappears when this attempt succeeds.
        Error = "";
        Raise(nameof(Error));
        Raise(nameof(HasError));

        var result = _ide.ApplyBatch([new UpdateRelationshipOperation
        {
            RelationshipId = _relationshipId,
            Name = Name,
            Required = Required,
            OnDelete = SelectedOnDelete.Value,
        }], "Propiedades de la relación");

        if (!result.Success)
        {
            // Only the first error-severity issue is shown; if none exists the generic message is
            // used.
            Error = result.Report.Issues
                .FirstOrDefault(i => i.Severity == Cylafen.Core.Validation.ValidationSeverity.Error)?.Message
                ?? "No se pudieron aplicar los cambios.";
            Raise(nameof(Error));
            Raise(nameof(HasError));
        }
    }
}
