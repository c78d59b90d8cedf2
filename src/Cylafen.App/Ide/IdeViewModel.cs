/*
 * Holds the editor's state around one OperationEngine. Every model change goes through ApplyBatch
 * or the private Apply. The engine's ModelChanged event then runs Refresh, which rebuilds the
 * Explorer tree, restores expansion and selection by node key, and marks the preview stale.
 * Setting SelectedNode resolves the node's id to an entity or relationship and creates the
 * matching inspector and designer, giving an entity designer the attribute last remembered for it.
 * Project commands load a new or deserialized model into the engine or write the current one to
 * disk. Prompts, confirmations and errors go through the dialog service, and a cancelled prompt
 * ends the action without touching the model.
 */
using System.Collections.ObjectModel;
using Cylafen.App.Infrastructure;
using Cylafen.App.Services;
using Cylafen.Components;
using Cylafen.Core;
using Cylafen.Core.Model;
using Cylafen.Core.Operations;
using Cylafen.Core.Serialization;
using Cylafen.Core.Validation;

namespace Cylafen.App.Ide;

/// <summary>
/// Raíz del IDE: el motor de operaciones, el catálogo de componentes, el Explorador, el inspector y el
/// diseñador del nodo seleccionado y la vista previa. Cada cambio del modelo pasa por el motor y
/// reconstruye lo que se ve.
/// </summary>
public sealed class IdeViewModel : ObservableObject
{
    private readonly IDialogService _dialogs;
    private readonly OperationEngine _engine = new();
    /// <summary>
    /// Last attribute id per entity id, read when an entity designer is created so it can start on
    /// the same field after a rebuild; a null id is stored like any other value.
    /// </summary>
    private readonly Dictionary<string, string?> _rememberedAttributes = new();
    private ExplorerNode? _selectedNode;
    private object? _inspector;
    private object? _designer;
    private string? _projectPath;

    /// <summary>
    /// Preview must exist before the first Refresh, because Refresh calls Preview.MarkStale; the
    /// explicit Refresh builds the tree for the engine's starting model.
    /// </summary>
    public IdeViewModel(IDialogService dialogs)
    {
        _dialogs = dialogs;
        Catalog = ComponentCatalog.LoadEmbedded();
        Preview = new PreviewViewModel(this);
        NewProjectCommand = new RelayCommand(NewProject);
        OpenProjectCommand = new RelayCommand(OpenProject);
        SaveProjectCommand = new RelayCommand(SaveProject);
        NewEntityCommand = new RelayCommand(NewEntity);
        _engine.ModelChanged += (_, _) => Refresh();
        Refresh();
    }

    public ApplicationModel Model => _engine.Model;
    public ComponentCatalog Catalog { get; }
    public PreviewViewModel Preview { get; }
    public ObservableCollection<ExplorerNode> Explorer { get; } = new();

    public RelayCommand NewProjectCommand { get; }
    public RelayCommand OpenProjectCommand { get; }
    public RelayCommand SaveProjectCommand { get; }
    public RelayCommand NewEntityCommand { get; }

    public string? ProjectPath
    {
        get => _projectPath;
        private set => Set(ref _projectPath, value);
    }

    /// <summary>La vista trae el diseñador al frente cuando un inspector lo pide.</summary>
    public event EventHandler? DesignerRequested;

    public object? Inspector
    {
        get => _inspector;
        private set => Set(ref _inspector, value);
    }

    public object? Designer
    {
        get => _designer;
        private set => Set(ref _designer, value);
    }

    /// <summary>Nodo seleccionado en el Explorador: crea su inspector y su diseñador.</summary>
    public ExplorerNode? SelectedNode
    {
        get => _selectedNode;
        set
        {
            // The field is assigned without an equality check, so reselecting the same node, as
            // Refresh does after every change, still rebuilds the inspector and designer against
            // the current model objects.
            _selectedNode = value;
            Raise(nameof(SelectedNode));
            // Both lookups use the node id whatever the kind. A Screen node carries its entity's
            // id, so it resolves through FindEntity. A null node, or one whose lookup fails,
            // clears both panes, and Component nodes get no designer.
            var entity = Model.FindEntity(value?.Id);
            var relationship = Model.FindRelationship(value?.Id);
            (Inspector, Designer) = value?.Kind switch
            {
                ExplorerNodeKind.Entity when entity is not null => ((object?)new EntityInspectorViewModel(this, entity),
                    (object?)new EntityDesignerViewModel(this, entity, _rememberedAttributes.GetValueOrDefault(entity.Id))),
                ExplorerNodeKind.Screen when entity is not null => (new ScreenInspectorViewModel(this, entity), new ScreenDesignerViewModel(this, entity)),
                ExplorerNodeKind.Relationship when relationship is not null => (new RelationshipInspectorViewModel(this, relationship), new RelationshipDesignerViewModel(this, relationship)),
                ExplorerNodeKind.Component => (new ComponentInspectorViewModel(Catalog, value!.Id!), null),
                _ => (null, null)
            };
        }
    }

    /// <summary>
    /// Runs the operations as one user batch under the note; any ModelChanged the engine raises
    /// drives Refresh, so callers do not refresh themselves.
    /// </summary>
    public OperationOutcome ApplyBatch(IEnumerable<ModelOperation> operations, string note) =>
        _engine.ExecuteBatch(operations, OperationSource.User, note);

    public void ShowDesigner() => DesignerRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Overwrites any earlier entry for that entity.
    /// </summary>
    public void RememberAttribute(string entityId, string? attributeId) => _rememberedAttributes[entityId] = attributeId;

    /// <summary>
    /// Offers every entity as a choice and passes entityId to the dialog; a cancelled dialog
    /// returns null and nothing is applied.
    /// </summary>
    public void AddRelationshipFor(string entityId)
    {
        var options = Model.Entities.Select(e => new EntityOption(e.Id, e.Name)).ToList();
        if (_dialogs.AskNewRelationship(options, entityId) is not { } draft) return;
        Apply("Nueva relación", new AddRelationshipOperation
        {
            SourceEntityId = draft.SourceEntityId,
            TargetEntityId = draft.TargetEntityId,
            Name = draft.Name,
            Required = draft.Required,
            OnDelete = draft.OnDelete
        });
    }

    /// <summary>
    /// Goes through Select, so if no screen node has that id the current selection stays.
    /// </summary>
    public void GoToEntityScreen(string entityId) => Select(ExplorerNodeKind.Screen, entityId);

    public void DeleteAttribute(string entityId, string attributeId)
    {
        var attribute = Model.FindEntity(entityId)?.FindAttribute(attributeId);
        // An id that no longer resolves ends here silently, and so does a declined confirmation.
        if (attribute is null || !_dialogs.Confirm("Eliminar campo", $"¿Eliminar el campo «{attribute.Name}»? Se quitará también de las pantallas.")) return;
        Apply("Campo eliminado", new DeleteAttributeOperation { EntityId = entityId, AttributeId = attributeId });
    }

    public void ReorderAttribute(string entityId, string attributeId, int targetIndex) =>
        Apply("Campo reordenado", new ReorderAttributeOperation { EntityId = entityId, AttributeId = attributeId, TargetIndex = targetIndex });

    public void DeleteRelationship(string relationshipId)
    {
        var relationship = Model.FindRelationship(relationshipId);
        if (relationship is null || !_dialogs.Confirm("Eliminar relación", $"¿Eliminar la relación «{relationship.Name}» y su campo?")) return;
        Apply("Relación eliminada", new DeleteRelationshipOperation { RelationshipId = relationshipId });
    }

    /// <summary>
    /// Wraps one operation in a batch. On failure it shows the first Error-severity issue, so a
    /// failed outcome must carry at least one such issue or First throws.
    /// </summary>
    private void Apply(string note, ModelOperation operation)
    {
        var outcome = ApplyBatch([operation], note);
        if (!outcome.Success)
            _dialogs.ShowError(note, outcome.Report.Issues.First(i => i.Severity == ValidationSeverity.Error).Message);
    }

    private void NewProject()
    {
        if (_dialogs.AskNewProject() is not { } request) return;
        // A blank name becomes "Nueva aplicación"; any other name is trimmed.
        var model = new ApplicationModel { Name = string.IsNullOrWhiteSpace(request.Name) ? "Nueva aplicación" : request.Name.Trim() };
        model.Database.Engine = request.Engine;
        // The path is cleared before loading, so the next save asks for a file instead of writing
        // over the previous project.
        ProjectPath = null;
        _engine.LoadModel(model);
    }

    private void OpenProject()
    {
        // The current path is passed to the dialog; a cancelled dialog returns null and nothing is
        // loaded.
        if (_dialogs.AskOpenProject(ProjectPath) is not { } path) return;
        try
        {
            // A JSON document that deserializes to null is turned into InvalidDataException, so it
            // gets the same message as any other unreadable file.
            var model = CylafenJson.Deserialize<ApplicationModel>(File.ReadAllText(path))
                        ?? throw new InvalidDataException("El archivo está vacío.");
            // Set only after deserialization succeeds, so a bad file leaves both the loaded model
            // and the path unchanged. Exception types outside the filter propagate.
            ProjectPath = path;
            _engine.LoadModel(model);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException)
        {
            _dialogs.ShowError("Abrir proyecto", $"«{Path.GetFileName(path)}» no es un proyecto de Cylafen válido: {error.Message}");
        }
    }

    private void SaveProject()
    {
        // A known path is reused without asking. Only an unsaved project prompts, with a slug of
        // the model name as the suggestion: "Mi Tienda" suggests "mi-tienda.cylafen".
        var path = ProjectPath ?? _dialogs.AskSaveProject(Names.Slug(Model.Name) + ".cylafen");
        if (path is null) return;
        try
        {
            File.WriteAllText(path, CylafenJson.Serialize(Model));
            // Set only after the write succeeds, so a failed first save leaves the project without
            // a path.
            ProjectPath = path;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            _dialogs.ShowError("Guardar proyecto", error.Message);
        }
    }

    private void NewEntity()
    {
        if (_dialogs.AskNewEntity(Model.Entities.Select(e => e.Name).ToList()) is not { } draft) return;
        // The id is created here so the new node can be selected once Apply has run. If the
        // operation fails, Select finds no node and keeps the current selection.
        var id = CylafenIds.New();
        Apply("Nueva entidad", new AddEntityOperation { Id = id, Name = draft.Name, PluralName = draft.PluralName, Description = draft.Description, Icon = draft.Icon });
        Select(ExplorerNodeKind.Entity, id);
    }

    /// <summary>
    /// Searches the whole tree. When nothing matches, the current node is reassigned, which still
    /// rebuilds its panes.
    /// </summary>
    private void Select(ExplorerNodeKind kind, string id) =>
        SelectedNode = Nodes(Explorer).FirstOrDefault(n => n.Kind == kind && n.Id == id) ?? SelectedNode;

    /// <summary>
    /// Flattens the tree in pre-order: each node comes before its descendants.
    /// </summary>
    private static IEnumerable<ExplorerNode> Nodes(IEnumerable<ExplorerNode> nodes) =>
        nodes.SelectMany(n => Nodes(n.Children).Prepend(n));

    /// <summary>Reconstruye el árbol conservando expansión y selección, y marca la vista previa como desfasada.</summary>
    private void Refresh()
    {
        // Expansion is captured by Key before clearing, because every node is recreated.
        // ToDictionary throws on a repeated key, so keys must be unique across the tree.
        var expanded = Nodes(Explorer).ToDictionary(n => n.Key, n => n.IsExpanded);
        var selected = SelectedNode?.Key;
        Explorer.Clear();
        Explorer.Add(BuildTree());
        foreach (var node in Nodes(Explorer))
            node.IsExpanded = expanded.GetValueOrDefault(node.Key, true);
        // Reassigning rebuilds the inspector and designer; if the selected item is gone, the
        // selection becomes null and both panes clear.
        SelectedNode = Nodes(Explorer).FirstOrDefault(n => n.Key == selected);
        Raise(nameof(Model));
        Preview.MarkStale();
    }

    private ExplorerNode BuildTree()
    {
        // The single root that every folder is added to.
        var project = new ExplorerNode { Title = Model.Name, Kind = ExplorerNodeKind.Project, Glyph = IconGlyphs.Project, Id = Model.Id };
        // Each folder adds itself to the project as it is built, so the folders appear in call
        // order, with the child count as the badge.
        ExplorerNode Folder(string title, IEnumerable<ExplorerNode> children)
        {
            var folder = new ExplorerNode { Title = title, Kind = ExplorerNodeKind.Folder, Glyph = IconGlyphs.Folder, Badge = children.Count().ToString() };
            foreach (var child in children) folder.Children.Add(child);
            project.Children.Add(folder);
            return folder;
        }

        Folder("Entidades", Model.Entities.Select(e => new ExplorerNode
        {
            Title = e.Name, Subtitle = e.TableName, Kind = ExplorerNodeKind.Entity, Glyph = IconGlyphs.ForEntity(e.Icon), Id = e.Id, Badge = e.Attributes.Count.ToString()
        }).ToList());
        Folder("Relaciones", Model.Relationships.Select(r => new ExplorerNode
        {
            Title = r.Name, Subtitle = $"{Model.FindEntity(r.SourceEntityId)?.Name} → {Model.FindEntity(r.TargetEntityId)?.Name}",
            Kind = ExplorerNodeKind.Relationship, Glyph = IconGlyphs.Relationship, Id = r.Id
        }).ToList());
        // One screen node per entity, using the entity's id; a blank screen title falls back to
        // the plural name.
        Folder("Pantallas", Model.Entities.Select(e => new ExplorerNode
        {
            Title = string.IsNullOrWhiteSpace(e.Screen.Title) ? e.PluralName : e.Screen.Title, Subtitle = e.Route, Kind = ExplorerNodeKind.Screen, Glyph = IconGlyphs.Screen, Id = e.Id
        }).ToList());
        // Components use their catalog id as both Id and Subtitle, and the catalog name as title
        // when the catalog knows the id.
        Folder("Componentes", Model.Components.Select(c => new ExplorerNode
        {
            Title = Catalog.Find(c)?.Name ?? c, Subtitle = c, Kind = ExplorerNodeKind.Component, Glyph = IconGlyphs.Component, Id = c
        }).ToList());
        return project;
    }
}
