/*
 * Collects validation issues in the order they are added. Callers add errors and warnings, then
 * check HasErrors, which becomes true once any issue has Error severity.
 */
namespace Cylafen.Core.Validation;

public sealed record ValidationIssue(ValidationSeverity Severity, string Code, string Message);

public sealed class ValidationReport
{
    public List<ValidationIssue> Issues { get; } = new();

    public bool HasErrors => Issues.Any(i => i.Severity == ValidationSeverity.Error);

    public void Error(string code, string message) => Issues.Add(new ValidationIssue(ValidationSeverity.Error, code, message));

    public void Warning(string code, string message) => Issues.Add(new ValidationIssue(ValidationSeverity.Warning, code, message));

    public void AddRange(IEnumerable<ValidationIssue> issues) => Issues.AddRange(issues);

    /// <summary>Ordena los avisos por gravedad, primero los errores, y devuelve el mismo informe.</summary>
    public ValidationReport Sort()
    {
        // OrderByDescending is a stable sort, so issues of equal severity keep the order they were
        // added in. Clearing and refilling the list keeps the same Issues instance.
        var sorted = Issues.OrderByDescending(i => i.Severity).ToList();
        Issues.Clear();
        Issues.AddRange(sorted);
        return this;
    }
}
