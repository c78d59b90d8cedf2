// Stand-in for the IDE's WPF implementation of IDialogService (file dialogs and wizard windows), which
// is not part of this repository. It opens no window: each question is answered with the next value
// that its caller queued in Answers (none queued: cancelled, or "no" for Confirm), and every error
// shown is kept in Errors.
using Cylafen.App.Services;

namespace Cylafen.Stubs;

public sealed class QueuedDialogService : IDialogService
{
    public Queue<object?> Answers { get; } = new();
    public List<string> Errors { get; } = new();

    private T? Next<T>() => Answers.Count == 0 ? default : (T?)Answers.Dequeue();

    public NewProjectRequest? AskNewProject() => Next<NewProjectRequest>();
    public EntityDraft? AskNewEntity(IReadOnlyCollection<string> entityNames) => Next<EntityDraft>();
    public RelationshipDraft? AskNewRelationship(IReadOnlyList<EntityOption> entities, string? sourceEntityId) => Next<RelationshipDraft>();
    public string? AskOpenProject(string? currentPath) => Next<string>();
    public string? AskSaveProject(string suggestedFileName) => Next<string>();
    public bool Confirm(string title, string message) => Next<bool>();
    public void ShowError(string title, string message) => Errors.Add(message);
}
