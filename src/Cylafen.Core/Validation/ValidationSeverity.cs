/*
 * Three validation severity levels, declared from informational up to error.
 */
namespace Cylafen.Core.Validation;

public enum ValidationSeverity
{
    Info,
    Warning,
    Error,
}
