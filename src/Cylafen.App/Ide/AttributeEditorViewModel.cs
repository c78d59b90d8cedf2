/*
 * Backs a side-panel form that either adds a new field to an entity or edits an existing one. Each
 * input is held as text or a flag until the user applies. The constructor copies the attribute's
 * values into the form, or blank defaults when the attribute is null, and wires the Apply, Cancel
 * and Delete commands. Apply validates and converts the form through TryBuildDraft, wraps the
 * draft in an add or update operation, and hands it to the IDE as a one-operation batch. Changing
 * SelectedType re-raises the Show* flags, and TryBuildDraft reads an input only when its flag is
 * on.
 */
using Cylafen.App.Infrastructure;
using Cylafen.App.Services;
using Cylafen.Core;
using Cylafen.Core.Model;
using Cylafen.Core.Operations;
using Cylafen.Core.Validation;

namespace Cylafen.App.Ide;

/// <summary>Alta o edición de un campo, presentada como un panel lateral del diseñador de la entidad.</summary>
public sealed class AttributeEditorViewModel : ObservableObject
{
    private readonly IdeViewModel _ide;
    private readonly EntityDefinition _entity;
    /// <summary>
    /// Null when the panel is creating a new field; IsNew, the header texts and DeleteCommand's
    /// availability all derive from it.
    /// </summary>
    private readonly string? _attributeId;
    /// <summary>
    /// Id the new field will receive, generated up front so the same value goes to
    /// AddAttributeOperation and to RememberAttribute; for an existing field it equals
    /// _attributeId.
    /// </summary>
    private readonly string _pendingId;
    /// <summary>
    /// Host-supplied callback run by CancelCommand; the editor does not close itself.
    /// </summary>
    private readonly Action _cancel;

    private string _name;
    private string _label;
    private AttributeTypeChoice _selectedType;
    private bool _required;
    private bool _unique;
    private bool _indexed;
    private string _lengthText;
    private string _precisionText;
    private string _scaleText;
    private string _defaultValue;
    private string _optionsText;
    private string _helpText;
    private EntityOption? _selectedReference;
    private string _error = "";

    public AttributeEditorViewModel(IdeViewModel ide, EntityDefinition entity, AttributeDefinition? attribute, Action cancel)
    {
        _ide = ide;
        _entity = entity;
        _cancel = cancel;
        _attributeId = attribute?.Id;
        _pendingId = attribute?.Id ?? CylafenIds.New();
        // Every entity of the model is offered as a reference target, including the one being
        // edited.
        ReferenceOptions = ide.Model.Entities.Select(e => new EntityOption(e.Id, e.Name)).ToList();

        _name = attribute?.Name ?? "";
        _label = attribute?.Label ?? "";
        // A null attribute defaults to Text; First throws if AttributeTypeChoices.All has no
        // choice for the attribute's type.
        _selectedType = AttributeTypeChoices.All.First(c => c.Value == (attribute?.Type ?? AttributeType.Text));
        _required = attribute?.Required ?? false;
        _unique = attribute?.Unique ?? false;
        _indexed = attribute?.Indexed ?? false;
        _lengthText = attribute?.Length?.ToString() ?? "";
        _precisionText = attribute?.Precision?.ToString() ?? "";
        _scaleText = attribute?.Scale?.ToString() ?? "";
        _defaultValue = attribute?.DefaultValue ?? "";
        // Options are edited as one value per line and split back apart in TryBuildDraft.
        _optionsText = string.Join(Environment.NewLine, attribute?.Options ?? new List<string>());
        _helpText = attribute?.HelpText ?? "";
        // Falls back to the first entity when nothing matches, so switching a new field to
        // Reference already has a target; stays null only when the model has no entities.
        _selectedReference = ReferenceOptions.FirstOrDefault(o => o.Id == attribute?.ReferenceEntityId) ?? ReferenceOptions.FirstOrDefault();

        ApplyCommand = new RelayCommand(Apply);
        CancelCommand = new RelayCommand(_cancel);
        // Delete is offered only for a field that already exists.
        DeleteCommand = new RelayCommand(Delete, () => !IsNew);
    }

    public bool IsNew => _attributeId is null;

    public string Header => IsNew ? "Nuevo campo" : "Editar campo";

    public string Subtitle => IsNew
        ? $"Se añadirá al final de «{_entity.Name}»."
        : $"«{_name}» en «{_entity.Name}».";

    public string SubmitLabel => IsNew ? "Añadir campo" : "Guardar campo";

    public IReadOnlyList<AttributeTypeChoice> TypeChoices => AttributeTypeChoices.All;

    public IReadOnlyList<EntityOption> ReferenceOptions { get; }

    public RelayCommand ApplyCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand DeleteCommand { get; }

    public string Name
    {
        get => _name;
        // For an existing field, Subtitle quotes the current name, so it is refreshed on each name
        // change.
        set { if (Set(ref _name, value)) Raise(nameof(Subtitle)); }
    }

    public string Label
    {
        get => _label;
        set => Set(ref _label, value);
    }

    public AttributeTypeChoice SelectedType
    {
        get => _selectedType;
        set
        {
            if (!Set(ref _selectedType, value)) return;
            Raise(nameof(ShowLength));
            Raise(nameof(ShowNumeric));
            Raise(nameof(ShowReference));
            Raise(nameof(ShowOptions));
            Raise(nameof(ShowDefault));
            Raise(nameof(ShowUnique));
            Raise(nameof(ShowIndexed));
            // Leaving a type that allows Unique clears the flag so it does not linger hidden;
            // Indexed is not cleared here, but TryBuildDraft drops it through ShowIndexed.
            if (!ShowUnique) Unique = false;
        }
    }

    public bool Required
    {
        get => _required;
        set => Set(ref _required, value);
    }

    public bool Unique
    {
        get => _unique;
        set => Set(ref _unique, value);
    }

    public bool Indexed
    {
        get => _indexed;
        set => Set(ref _indexed, value);
    }

    public string LengthText
    {
        get => _lengthText;
        set => Set(ref _lengthText, value);
    }

    public string PrecisionText
    {
        get => _precisionText;
        set => Set(ref _precisionText, value);
    }

    public string ScaleText
    {
        get => _scaleText;
        set => Set(ref _scaleText, value);
    }

    public string DefaultValue
    {
        get => _defaultValue;
        set => Set(ref _defaultValue, value);
    }

    public string OptionsText
    {
        get => _optionsText;
        set => Set(ref _optionsText, value);
    }

    public string HelpText
    {
        get => _helpText;
        set => Set(ref _helpText, value);
    }

    public EntityOption? SelectedReference
    {
        get => _selectedReference;
        set => Set(ref _selectedReference, value);
    }

    public bool ShowLength => SelectedType.Value is AttributeType.Text or AttributeType.Email
        or AttributeType.LongText;

    public bool ShowNumeric => SelectedType.Value is AttributeType.Integer or AttributeType.Decimal;

    public bool ShowReference => SelectedType.Value is AttributeType.Reference;

    public bool ShowOptions => SelectedType.Value is AttributeType.Enum;

    /// <summary>
    /// Default values are not offered for File or Reference fields.
    /// </summary>
    public bool ShowDefault => SelectedType.Value is not (AttributeType.File or AttributeType.Reference);

    public bool ShowUnique => SelectedType.Value is not AttributeType.File;

    public bool ShowIndexed => SelectedType.Value is not AttributeType.File;

    public string Error
    {
        get => _error;
        private set { if (Set(ref _error, value)) Raise(nameof(HasError)); }
    }

    public bool HasError => _error.Length > 0;

    private void Apply()
    {
        // Cleared first so a successful apply leaves no old message on screen.
        Error = "";
        if (!TryBuildDraft(out var draft, out var message))
        {
            Error = message;
            return;
        }

        ModelOperation operation;

        if (IsNew)
        {
            operation = new AddAttributeOperation
            {
                Id = _pendingId,
                EntityId = _entity.Id,
                Attribute = draft
            };
        }
        else
        {
            operation = new UpdateAttributeOperation
            {
                EntityId = _entity.Id,
                AttributeId = _attributeId!,
                Attribute = draft
            };
        }

        // Records the pending id with the IDE before the batch runs; updates record nothing here.
        if (IsNew)
            _ide.RememberAttribute(_entity.Id, _pendingId);

        // The second argument labels the batch and differs between adding and updating.
        var outcome = _ide.ApplyBatch([operation], IsNew ? "Nuevo campo" : "Campo actualizado");

        // Only the first Error-severity issue is shown; on success the form keeps its values.
        if (!outcome.Success)
            Error = FirstError(outcome);
    }

    /// <summary>
    /// Same condition as DeleteCommand's CanExecute; the removal itself is done by the IDE.
    /// </summary>
    private void Delete()
    {
        if (_attributeId is not null)
            _ide.DeleteAttribute(_entity.Id, _attributeId);
    }

    /// <summary>Valida y traduce el formulario a un borrador del campo.</summary>
    private bool TryBuildDraft(out AttributeDraft draft, out string message)
    {
        draft = new AttributeDraft();
        message = "";

        // The typed name is normalised by Names.Camel, and the normalised form is what gets
        // validated and stored, so the saved name can differ from the input.
        var name = Names.Camel(Name);
        if (name.Length == 0 || !Names.IsValidIdentifier(name))
        {
            message = "El campo necesita un nombre válido: letras, números o guion bajo, empezando por una letra.";
            return false;
        }

        int? length = null;
        // An empty box means no length; otherwise the value must parse and lie in 1..4000
        // inclusive, so "0", "4001" or "abc" all fail.
        if (ShowLength && !string.IsNullOrWhiteSpace(LengthText))
        {
            if (!int.TryParse(LengthText, out var parsedLength) || parsedLength is < 1 or > 4000)
            {
                message = "La longitud debe ser un número entre 1 y 4000.";
                return false;
            }

            length = parsedLength;
        }

        int? precision = null;
        int? scale = null;
        // Precision must lie in 1..65; scale has no upper bound of its own, only the comparison
        // below.
        if (ShowNumeric)
        {
            if (!string.IsNullOrWhiteSpace(PrecisionText))
            {
                if (!int.TryParse(PrecisionText, out var parsedPrecision) || parsedPrecision is < 1 or > 65)
                {
                    message = "La precisión debe ser un número entre 1 y 65.";
                    return false;
                }

                precision = parsedPrecision;
            }

            if (!string.IsNullOrWhiteSpace(ScaleText))
            {
                if (!int.TryParse(ScaleText, out var parsedScale) || parsedScale < 0)
                {
                    message = "La escala debe ser un número igual o mayor que cero.";
                    return false;
                }

                scale = parsedScale;
            }

            // For this check only, a missing precision counts as 18 and a missing scale as 2:
            // scale 20 with no precision fails since 18 < 20, and precision 1 with no scale fails
            // since 1 < 2. The draft keeps the nulls.
            if ((precision ?? 18) < (scale ?? 2))
            {
                message = "La escala no puede superar la precisión.";
                return false;
            }
        }

        // The constructor preselects an entity, so this catches an empty model or a selection
        // cleared from the view.
        if (ShowReference && SelectedReference is null)
        {
            message = "Selecciona la entidad destino de la referencia.";
            return false;
        }

        var options = new List<string>();
        if (ShowOptions)
        {
            // Splitting on both CR and LF with RemoveEmptyEntries handles either line ending;
            // lines of only spaces become empty after Trim and are dropped by Where.
            options = OptionsText
                .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                .Select(o => o.Trim())
                .Where(o => o.Length > 0)
                .ToList();

            if (options.Count == 0)
            {
                message = "La lista de opciones necesita al menos un valor, uno por línea.";
                return false;
            }

            // Duplicates are compared ignoring case, so "Rojo" and "rojo" count as repeated.
            if (options.Distinct(StringComparer.OrdinalIgnoreCase).Count() != options.Count)
            {
                message = "Las opciones de la lista no pueden repetirse.";
                return false;
            }
        }

        if (Unique && SelectedType.Value == AttributeType.File)
        {
            message = "Un archivo adjunto no puede ser único.";
            return false;
        }

        // A blank label becomes Names.Humanize of the normalised name, and blank default and help
        // text become null. Unique and Indexed are forced false when the type hides them,
        // ReferenceEntityId is set only for Reference, and options stay empty unless the type is
        // Enum.
        draft = new AttributeDraft
        {
            Name = name,
            Label = string.IsNullOrWhiteSpace(Label) ? Names.Humanize(name) : Label.Trim(),
            Type = SelectedType.Value,
            Length = length,
            Precision = precision,
            Scale = scale,
            Required = Required,
            Unique = ShowUnique && Unique,
            Indexed = ShowIndexed && Indexed,
            DefaultValue = string.IsNullOrWhiteSpace(DefaultValue) ? null : DefaultValue.Trim(),
            ReferenceEntityId = ShowReference ? SelectedReference!.Id : null,
            Options = options,
            HelpText = string.IsNullOrWhiteSpace(HelpText) ? null : HelpText.Trim()
        };
        return true;
    }

    /// <summary>
    /// Warnings are skipped; without any Error-severity issue, a generic message is returned.
    /// </summary>
    private static string FirstError(OperationOutcome outcome)
    {
        var issue = outcome.Report.Issues.FirstOrDefault(i => i.Severity == ValidationSeverity.Error);
        return issue?.Message ?? "No se pudo guardar el campo.";
    }
}
