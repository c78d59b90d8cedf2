using Cylafen.Core.History;
using Cylafen.Core.Model;
using Cylafen.Core.Serialization;
using Cylafen.Core.Validation;

namespace Cylafen.Core.Operations;

/// <summary>Outcome of running one or more operations.</summary>
public sealed class OperationOutcome
{
    public bool Success { get; init; }
    public ValidationReport Report { get; init; } = new();
    public List<string> Descriptions { get; init; } = new();
    public JournalEntry? Entry { get; init; }
    public ApplicationModel Model { get; init; } = new();
}

/// <summary>What applying a batch would do, without committing anything (used for preview).</summary>
public sealed class OperationPreview
{
    public ApplicationModel ProposedModel { get; init; } = new();
    public ValidationReport Report { get; init; } = new();
    public List<string> Descriptions { get; init; } = new();
    /// <summary>
    /// Only errors block applying. A report with warnings can still be applied.
    /// </summary>
    public bool CanApply => !Report.HasErrors;
}

/// <summary>Fired after the model changes through the operation engine (apply, undo, redo, load).</summary>
public sealed class ModelChangedEventArgs : EventArgs
{
    public bool IsUndo { get; init; }
    public bool IsRedo { get; init; }
    public bool IsLoad { get; init; }
    public string? Summary { get; init; }
}

/// <summary>
/// <para>
/// Owns the current <see cref="ApplicationModel"/> and the only path that is allowed to change it.
///
/// Application rule: no flow may mutate the model behind the engine's back. Every caller funnels
/// through <see cref="Execute"/> / <see cref="ExecuteBatch"/>. Because of that, there is exactly one
/// place where undo/redo, dirty flags and change events happen.
/// </para>
/// <para>
/// <b>Atomicity.</b> A batch is applied to a deep clone of the model. The clone is validated; only if
/// it is clean does it replace the current model and reach the journal. If any operation throws, or
/// the result would carry validation <i>errors</i>, the current model is untouched and the outcome
/// says why. There is no half-applied state and no manual rollback bookkeeping.
/// </para>
/// </summary>
public sealed class OperationEngine
{
    private readonly ModelValidator _validator;

    public OperationEngine(ApplicationModel? model = null, ModelValidator? validator = null, Journal? journal = null)
    {
        Model = model ?? new ApplicationModel();
        _validator = validator ?? new ModelValidator();
        Journal = journal ?? new Journal();
    }

    public ApplicationModel Model { get; private set; }
    public Journal Journal { get; }
    public ModelValidator Validator => _validator;

    public event EventHandler<ModelChangedEventArgs>? ModelChanged;

    /// <summary>Validation report for the current model.</summary>
    public ValidationReport Validate() => _validator.Validate(Model);

    /// <summary>
    /// Runs the batch against a clone and returns what would happen, without committing.
    /// </summary>
    public OperationPreview PreviewBatch(IEnumerable<ModelOperation> operations, ModelValidator? validator = null)
    {
        var proposed = CylafenJson.Clone(Model);
        var report = new ValidationReport();
        var descriptions = new List<string>();
        var applied = false;

        foreach (var operation in operations)
        {
            try
            {
                // Describe comes before Apply on the same clone, so names resolve before the
                // operation removes them.
                descriptions.Add(operation.Describe(proposed));
                operation.Apply(proposed);
                applied = true;
            }
            catch (DomainOperationException ex)
            {
                report.Error(ex.Code, ex.Message);
                break;
            }
            catch (Exception ex)
            {
                report.Error("OP-FAILED", $"La operación {operation.Kind} falló: {ex.Message}");
                break;
            }
        }

        // Validation runs only if at least one operation applied. When a later operation failed,
        // the model being validated holds the earlier operations' changes, and the operation error
        // stays in the report.
        if (applied)
            report.AddRange((validator ?? _validator).Validate(proposed).Issues);

        return new OperationPreview
        {
            ProposedModel = proposed,
            Report = report.Sort(),
            Descriptions = descriptions
        };
    }

    public OperationPreview Preview(ModelOperation operation, ModelValidator? validator = null) =>
        PreviewBatch(new[] { operation }, validator);

    public OperationOutcome Execute(ModelOperation operation, OperationSource source, string? note = null) =>
        ExecuteBatch(new[] { operation }, source, note);

    public OperationOutcome ExecuteBatch(IEnumerable<ModelOperation> operations, OperationSource source, string? note = null)
    {
        // The batch is materialized once. The loop and the journal entry then see the same
        // operations, and a lazy sequence is never enumerated twice.
        var batch = operations.ToList();
        // An empty batch is rejected with OP-REJECTED and leaves no journal entry.
        if (batch.Count == 0)
            return Failure("No hay operaciones para aplicar.", new List<string>());

        // Snapshot of the committed model, taken before any operation touches the clone. It
        // becomes the entry's BeforeJson.
        var beforeJson = CylafenJson.Serialize(Model);
        var proposed = CylafenJson.Clone(Model);
        var report = new ValidationReport();
        var descriptions = new List<string>();

        foreach (var operation in batch)
        {
            try
            {
                descriptions.Add(operation.Describe(proposed));
                operation.Apply(proposed);
            }
            catch (DomainOperationException ex)
            {
                report.Error(ex.Code, ex.Message);
                break;
            }
            catch (Exception ex)
            {
                report.Error("OP-FAILED", $"La operación {operation.Kind} falló: {ex.Message}");
                break;
            }
        }

        // A failed operation stops the batch here, before validation. Operations later in the
        // batch were never applied.
        if (report.HasErrors)
            return Failure("La operación fue rechazada.", descriptions, report);

        // Only validation errors reject the batch. Warnings are kept in the report of a successful
        // outcome.
        var validation = _validator.Validate(proposed);
        report.AddRange(validation.Issues);
        if (validation.HasErrors)
            return Failure("La operación dejaría un modelo inválido.", descriptions, report);

        var summary = BuildSummary(descriptions, note);
        var entry = new JournalEntry
        {
            Source = source,
            Summary = summary,
            Descriptions = descriptions.ToList(),
            Operations = batch.ToList(),
            BeforeJson = beforeJson,
            AfterJson = CylafenJson.Serialize(proposed),
            IsApplied = true
        };

        // The model is swapped before the journal append and the event, so ModelChanged handlers
        // read the new model.
        Model = proposed;
        Journal.Append(entry);
        ModelChanged?.Invoke(this, new ModelChangedEventArgs { Summary = summary });

        return new OperationOutcome
        {
            Success = true,
            Report = report,
            Descriptions = descriptions,
            Entry = entry,
            Model = Model
        };
    }

    private static OperationOutcome Failure(string message, List<string> descriptions, ValidationReport? report = null)
    {
        report ??= new ValidationReport();
        // OP-REJECTED is added only when no error is present yet, so a specific operation or
        // validation code is not buried under the generic one.
        if (!report.HasErrors)
            report.Error("OP-REJECTED", message);
        return new OperationOutcome { Success = false, Report = report.Sort(), Descriptions = descriptions };
    }

    private static string BuildSummary(List<string> descriptions, string? note)
    {
        // Three descriptions ["A", "B", "C"] give "A (+2 más)".
        var core = descriptions.Count switch
        {
            0 => "Cambio sin descripción",
            1 => descriptions[0],
            _ => $"{descriptions[0]} (+{descriptions.Count - 1} más)"
        };
        // The trimmed note is appended, e.g. "A (+2 más) — nota". A blank note leaves the summary
        // unchanged.
        return string.IsNullOrWhiteSpace(note) ? core : $"{core} — {note.Trim()}";
    }

    public bool CanUndo => Journal.CanUndo;
    public bool CanRedo => Journal.CanRedo;

    public bool Undo()
    {
        // A null result means there is nothing to undo. The model and events stay untouched.
        var restored = Journal.Undo();
        if (restored is null) return false;
        Model = restored;
        ModelChanged?.Invoke(this, new ModelChangedEventArgs { IsUndo = true, Summary = "Deshacer cambio" });
        return true;
    }

    public bool Redo()
    {
        var restored = Journal.Redo();
        if (restored is null) return false;
        Model = restored;
        ModelChanged?.Invoke(this, new ModelChangedEventArgs { IsRedo = true, Summary = "Rehacer cambio" });
        return true;
    }

    /// <summary>Replaces the model and history wholesale (project open / new project).</summary>
    public void LoadModel(ApplicationModel model, Journal? journal = null, bool notify = true)
    {
        // The existing Journal instance is reused. It is cleared first, then refilled with the
        // supplied entries, so references held by callers stay valid.
        Model = model;
        Journal.Clear();
        if (journal is not null) Journal.Load(journal.Entries);
        // With notify false, the model is replaced silently and no handler is told.
        if (notify) ModelChanged?.Invoke(this, new ModelChangedEventArgs { IsLoad = true, Summary = "Proyecto cargado" });
    }
}
