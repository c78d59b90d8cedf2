/*
 * Takes a read-only snapshot of an entity's screen settings when constructed: titles, page size as
 * text, counts of list, form and search attributes, and the enabled actions. The values do not
 * change later.
 */
using Cylafen.App.Infrastructure;
using Cylafen.Core.Model;

namespace Cylafen.App.Ide;

public sealed class ScreenInspectorViewModel
{
    public ScreenInspectorViewModel(IdeViewModel ide, EntityDefinition entity)
    {
        OpenDesignerCommand = new RelayCommand(() => ide.ShowDesigner());

        EntityName = entity.Name;
        Title = entity.Screen.Title;
        Subtitle = entity.Screen.Subtitle ?? "";
        // Stored as text for display, e.g. a page size of 25 becomes "25".
        PageSize = entity.Screen.PageSize.ToString();
        ListColumns = entity.Screen.ListColumnAttributeIds.Count;
        FormFields = entity.Screen.FormAttributeIds.Count;
        SearchFields = entity.Screen.SearchAttributeIds.Count;

        // Disabled actions become null and are filtered out, e.g. create and delete allowed gives
        // "crear · eliminar"; none allowed gives an empty string.
        Capabilities = string.Join(" · ", new[]
        {
            entity.Screen.AllowCreate ? "crear" : null,
            entity.Screen.AllowEdit ? "editar" : null,
            entity.Screen.AllowDelete ? "eliminar" : null,
        }.Where(s => s is not null));
    }

    public string EntityName { get; }
    public string Title { get; }
    public string Subtitle { get; }
    public string PageSize { get; }
    public int ListColumns { get; }
    public int FormFields { get; }
    public int SearchFields { get; }
    public string Capabilities { get; }

    public RelayCommand OpenDesignerCommand { get; }
}
