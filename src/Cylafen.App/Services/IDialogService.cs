/*
 * Declares the user prompts the app needs: new project, entity and relationship drafts, open and
 * save paths, confirmation and error display. Every Ask method returns a nullable result.
 */
using Cylafen.Core.Model;
using Microsoft.Win32;

namespace Cylafen.App.Services;

public interface IDialogService
{
    NewProjectRequest? AskNewProject();
    EntityDraft? AskNewEntity(IReadOnlyCollection<string> entityNames);
    RelationshipDraft? AskNewRelationship(IReadOnlyList<EntityOption> entities, string? sourceEntityId);
    string? AskOpenProject(string? currentPath);
    string? AskSaveProject(string suggestedFileName);
    bool Confirm(string title, string message);
    void ShowError(string title, string message);
}
