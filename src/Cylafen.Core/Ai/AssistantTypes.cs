/*
 * Carries a user message and an optional application model to the assistant, and holds its reply:
 * text, proposed model operations and notes. A reply with at least one operation counts as a
 * command.
 */
using Cylafen.Core.Model;
using Cylafen.Core.Operations;

namespace Cylafen.Core.Ai;

public sealed class AssistantRequest
{
    public string Message { get; set; } = "";
    public ApplicationModel? Model { get; set; }
}

public sealed class AssistantProposal
{
    public string Message { get; set; } = "";
    public List<ModelOperation> Operations { get; set; } = new();
    public List<string> Notes { get; set; } = new();

    public bool IsCommand => Operations.Count > 0;
}
