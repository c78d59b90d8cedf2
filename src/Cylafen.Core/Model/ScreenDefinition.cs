/*
 * Configures how an entity's screen lists, edits and searches records: the attribute ids for each
 * role, the page size, and which create, edit and delete actions are allowed.
 */
namespace Cylafen.Core.Model;

public sealed class ScreenDefinition
{
    public string Title { get; set; } = "";
    public string? Subtitle { get; set; }
    public List<string> ListColumnAttributeIds { get; set; } = new();
    public List<string> FormAttributeIds { get; set; } = new();
    public List<string> SearchAttributeIds { get; set; } = new();
    public int PageSize { get; set; } = 25;
    public bool AllowCreate { get; set; } = true;
    public bool AllowEdit { get; set; } = true;
    public bool AllowDelete { get; set; } = true;
}
