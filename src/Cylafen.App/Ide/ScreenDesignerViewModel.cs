using System.Collections.ObjectModel;
using Cylafen.App.Infrastructure;
using Cylafen.Core.Model;
using Cylafen.Core.Operations;

namespace Cylafen.App.Ide;

/// <summary>
/// Un campo de la entidad en el editor de la pantalla: si aparece en el listado, en el formulario y
/// en la búsqueda.
/// </summary>
public sealed class ScreenFieldViewModel : ObservableObject
{
    private bool _inList, _inForm, _inSearch;

    public ScreenFieldViewModel(AttributeDefinition attribute, EntityDefinition entity)
    {
        Id = attribute.Id;
        Name = attribute.Name;
        // A blank label falls back to the humanized name. RefreshPreview applies the same rule to
        // column titles.
        Label = string.IsNullOrWhiteSpace(attribute.Label) ? Core.Names.Humanize(attribute.Name) : attribute.Label;
        TypeLabel = DesignerText.Type(attribute.Type);
        Searchable = DesignerText.IsSearchable(attribute.Type);
        IsDisplay = entity.DisplayAttributeId == attribute.Id;
    }

    /// <summary>Notifica a la pantalla que la vista previa cambió (columna activada o desactivada).</summary>
    public event EventHandler? Changed;

    /// <summary>Id del atributo (estable).</summary>
    public string Id { get; }
    /// <summary>Nombre semántico del atributo.</summary>
    public string Name { get; }
    /// <summary>Etiqueta visible (humanizada como respaldo).</summary>
    public string Label { get; }
    /// <summary>Tipo de dato, legible.</summary>
    public string TypeLabel { get; }
    /// <summary>Puede participar en la búsqueda de texto.</summary>
    public bool Searchable { get; }
    /// <summary>Es el <c>DisplayAttributeId</c>: la metadata lo añade siempre al listado.</summary>
    public bool IsDisplay { get; }

    public bool InList
    {
        get => _inList;
        // Changed fires only on a real change. The constructor sets these flags before
        // subscribing, so building the fields does not trigger a refresh.
        set { if (Set(ref _inList, value)) Changed?.Invoke(this, EventArgs.Empty); }
    }

    public bool InForm
    {
        get => _inForm;
        set { if (Set(ref _inForm, value)) Changed?.Invoke(this, EventArgs.Empty); }
    }

    public bool InSearch
    {
        get => _inSearch;
        set { if (Set(ref _inSearch, value)) Changed?.Invoke(this, EventArgs.Empty); }
    }
}

/// <summary>Una columna de la estructura de la vista previa del listado.</summary>
public sealed record PreviewColumn(string Title, string Subtitle);

/// <summary>Una fila de ejemplo de la estructura de la vista previa del listado.</summary>
public sealed class PreviewRow
{
    public PreviewRow(IEnumerable<string> cells)
    {
        Cells = cells.ToList();
    }

    /// <summary>Celdas en orden de columna.</summary>
    public IReadOnlyList<string> Cells { get; }
}

/// <summary>
/// Presenta las decisiones de la pantalla y su vista previa estructural con datos de ejemplo. Las
/// columnas del listado se reflejan antes de aplicar los cambios para validar la decisión sin salir
/// del diseñador.
/// </summary>
public sealed class ScreenDesignerViewModel : ObservableObject
{
    private readonly IdeViewModel _ide;
    private readonly EntityDefinition _entity;
    private string _title, _subtitle, _pageSizeText;
    private bool _allowCreate, _allowEdit, _allowDelete;
    private string _error = "";

    /// <summary>Título de la pantalla: cabecera del listado y de las vistas de detalle.</summary>
    public string Title { get => _title; set => Set(ref _title, value); }
    /// <summary>Subtítulo descriptivo bajo el título; vacío = ninguno.</summary>
    public string Subtitle { get => _subtitle; set => Set(ref _subtitle, value); }
    /// <summary>Filas por página del listado, como texto editable (valida Apply).</summary>
    public string PageSizeText { get => _pageSizeText; set => Set(ref _pageSizeText, value); }
    public bool AllowCreate { get => _allowCreate; set => Set(ref _allowCreate, value); }
    public bool AllowEdit { get => _allowEdit; set => Set(ref _allowEdit, value); }
    public bool AllowDelete { get => _allowDelete; set => Set(ref _allowDelete, value); }
    /// <summary>Nombre de la entidad, en gris como contexto de lo que se está diseñando.</summary>
    public string EntityName { get; }
    /// <summary>Texto introductorio de la pantalla.</summary>
    public string Intro => $"Pantalla de administración de «{EntityName}». Define qué se ve en el listado, en el formulario y en la búsqueda.";
    /// <summary>Los campos con sus tres átomos, uno por fila.</summary>
    public ObservableCollection<ScreenFieldViewModel> Fields { get; }
    public RelayCommand ApplyCommand { get; }

    public string Error
    {
        get => _error;
        private set { if (Set(ref _error, value)) Raise(nameof(HasError)); }
    }
    public bool HasError => _error.Length > 0;

    public ObservableCollection<PreviewColumn> PreviewColumns { get; } = new();
    public ObservableCollection<PreviewRow> PreviewRows { get; } = new();
    public bool HasFields => Fields.Count > 0;
    public bool HasNoFields => Fields.Count == 0;
    public bool HasPreview => PreviewColumns.Count > 0;
    public string PreviewSummary => PreviewColumns.Count switch
    {
        0 => "Sin columnas para mostrar.",
        1 => "1 columna en el listado.",
        _ => $"{PreviewColumns.Count} columnas en el listado.",
    };

    /// <summary>Texto de apoyo: la vista previa prioriza el campo visible, como la metadata y el generador.</summary>
    public string PreviewHint =>
        "Vista previa de estructura con datos de ejemplo. El generador muestra el atributo visible primero y como máximo seis columnas.";

    public ScreenDesignerViewModel(IdeViewModel ide, EntityDefinition entity)
    {
        _ide = ide;
        _entity = entity;
        EntityName = entity.Name;
        _title = entity.Screen.Title;
        _subtitle = entity.Screen.Subtitle ?? "";
        _pageSizeText = entity.Screen.PageSize.ToString();
        _allowCreate = entity.Screen.AllowCreate;
        _allowEdit = entity.Screen.AllowEdit;
        _allowDelete = entity.Screen.AllowDelete;

        var current = entity.Screen;
        // Empty stored lists mean defaults: the first four attributes are listed, all attributes
        // are in the form, and the first five searchable ones are searched. With 7 attributes, 3
        // of them searchable, that gives 4 listed, 7 in the form and 3 searched.
        var listed = current.ListColumnAttributeIds.Count == 0
            ? entity.Attributes.Take(4).Select(a => a.Id).ToHashSet()
            : current.ListColumnAttributeIds.ToHashSet();
        var formed = current.FormAttributeIds.Count == 0
            ? entity.Attributes.Select(a => a.Id).ToHashSet()
            : current.FormAttributeIds.ToHashSet();
        var searched = current.SearchAttributeIds.Count == 0
            ? entity.Attributes.Where(a => DesignerText.IsSearchable(a.Type)).Take(5).Select(a => a.Id).ToHashSet()
            : current.SearchAttributeIds.ToHashSet();

        Fields = new ObservableCollection<ScreenFieldViewModel>();
        foreach (var attribute in entity.Attributes)
        {
            var field = new ScreenFieldViewModel(attribute, entity)
            {
                InList = listed.Contains(attribute.Id),
                InForm = formed.Contains(attribute.Id),
                InSearch = searched.Contains(attribute.Id) && DesignerText.IsSearchable(attribute.Type),
            };
            // Subscribed after the initializer, so there is a single RefreshPreview at the end of
            // construction instead of one per field.
            field.Changed += (_, _) => RefreshPreview();
            Fields.Add(field);
        }

        ApplyCommand = new RelayCommand(Apply);
        RefreshPreview();
    }

    private void RefreshPreview()
    {
        PreviewColumns.Clear();
        PreviewRows.Clear();
        // Columns follow the entity's attribute order, not the order in which boxes were checked.
        var visible = _entity.Attributes
            .Where(attribute => Fields.FirstOrDefault(f => f.Id == attribute.Id)?.InList == true)
            .ToList();
        // The display attribute is always shown. If it is unchecked it goes first; if it is
        // checked it keeps its place in attribute order.
        if (_entity.DisplayAttribute is { } display && visible.All(a => a.Id != display.Id))
        {
            visible.Insert(0, display);
        }
        // Keeps the first attribute for each Id, then caps at six. With the display attribute
        // unchecked and 7 others checked, the preview shows the display attribute plus the first
        // five checked.
        visible = visible.GroupBy(a => a.Id).Select(g => g.First()).Take(6).ToList();
        foreach (var attribute in visible)
        {
            PreviewColumns.Add(new PreviewColumn(
                string.IsNullOrWhiteSpace(attribute.Label) ? Core.Names.Humanize(attribute.Name) : attribute.Label,
                DesignerText.Type(attribute.Type)));
        }
        if (visible.Count > 0)
        {
            // Two sample rows, built with sample indices 0 and 1.
            PreviewRows.Add(new PreviewRow(visible.Select(attribute => DesignerText.Sample(attribute, 0))));
            PreviewRows.Add(new PreviewRow(visible.Select(attribute => DesignerText.Sample(attribute, 1))));
        }
        // Both properties are computed from PreviewColumns, so they are raised after the
        // collection is rebuilt.
        Raise(nameof(PreviewSummary));
        Raise(nameof(HasPreview));
    }

    private void Apply()
    {
        Error = "";
        if (string.IsNullOrWhiteSpace(Title))
        {
            Error = "La pantalla necesita un título.";
            return;
        }
        // The page size must parse and lie between 5 and 200 inclusive. "abc", "4" and "201" are
        // all rejected.
        if (!int.TryParse(PageSizeText, out var pageSize) || pageSize < 5 || pageSize > 200)
        {
            Error = "Las filas por página deben ser un número entre 5 y 200.";
            return;
        }

        // The saved lists follow the entity's attribute order, whatever order the boxes were
        // toggled in.
        var listColumns = _entity.Attributes
            .Where(a => Fields.First(f => f.Id == a.Id).InList).Select(a => a.Id).ToList();
        var formColumns = _entity.Attributes
            .Where(a => Fields.First(f => f.Id == a.Id).InForm).Select(a => a.Id).ToList();
        var searchFields = _entity.Attributes
            .Where(a => Fields.First(f => f.Id == a.Id).InSearch).Select(a => a.Id).ToList();

        // With no attributes all three lists are empty. This check comes before the empty-list
        // checks so the more specific message wins.
        if (_entity.Attributes.Count == 0)
        {
            Error = "La entidad todavía no tiene campos. Añádelos en el diseñador de la entidad.";
            return;
        }
        if (listColumns.Count == 0)
        {
            Error = "El listado necesita al menos una columna.";
            return;
        }
        if (formColumns.Count == 0)
        {
            Error = "El formulario necesita al menos un campo.";
            return;
        }

        // The list and form ids are never empty here, so they are stored explicitly and their
        // defaults stop applying. An empty search list reloads as the default first five
        // searchable fields.
        var result = _ide.ApplyBatch([new UpdateScreenOperation
        {
            EntityId = _entity.Id,
            Title = Title,
            Subtitle = Subtitle,
            PageSize = pageSize,
            AllowCreate = AllowCreate,
            AllowEdit = AllowEdit,
            AllowDelete = AllowDelete,
            ListColumnAttributeIds = listColumns,
            FormAttributeIds = formColumns,
            SearchAttributeIds = searchFields,
        }], "Pantalla actualizada");
        if (!result.Success)
        {
            Error = result.Report.Issues.FirstOrDefault(i => i.Severity == Cylafen.Core.Validation.ValidationSeverity.Error)?.Message
                    ?? "No se pudo actualizar la pantalla.";
        }
    }
}
