using Cylafen.Core.Model;
using Cylafen.Core.Operations;

namespace Cylafen.Core.Ai;

/// <summary>
/// Adaptador hacia un proveedor de IA.
/// </summary>
public interface IAssistantProvider
{
    /// <summary>
    /// Read-only descriptors; the interface offers no way to apply changes, only to return a
    /// proposal.
    /// </summary>
    string Name { get; }
    string Description { get; }
    bool IsLocalRuleEngine { get; }

    /// <summary>
    /// Interpreta una orden en lenguaje natural y devuelve una propuesta de cambios.
    /// No debe modificar ni guardar nada por sí solo.
    /// </summary>
    Task<AssistantProposal> ProposeAsync(AssistantRequest request, CancellationToken cancellationToken = default);
}
