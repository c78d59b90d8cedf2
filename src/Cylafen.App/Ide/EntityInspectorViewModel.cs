/*
 * Builds the inspector for one entity. It copies the entity's name, plural name, description, icon
 * and display attribute into settable properties, and derives a read-only summary of the table,
 * route, attribute rows and screen settings. Apply sends the edited values as one
 * UpdateEntityOperation through the IDE's ApplyBatch. If that fails, it shows the first
 * error-severity message. The static icon gallery backs both the instance and static icon lists.
 */
using System.Collections.Generic;
using System.Linq;
using Cylafen.App.Infrastructure;
using Cylafen.Core;
using Cylafen.Core.Model;
using Cylafen.Core.Operations;
using Cylafen.Core.Validation;

namespace Cylafen.App.Ide;

/// <summary>Propiedades de una entidad y vistazo de lo que genera.</summary>
public sealed class EntityInspectorViewModel : ObservableObject
{
    private readonly IdeViewModel _ide;
    /// <summary>
    /// Only the id is kept; Apply addresses the entity by this id, not by the definition passed to
    /// the constructor.
    /// </summary>
    private readonly string _entityId;

    public EntityInspectorViewModel(IdeViewModel ide, EntityDefinition entity)
    {
        _ide = ide;
        _entityId = entity.Id;
        Name = entity.Name;
        PluralName = entity.PluralName;
        Description = entity.Description;
        // An icon key that is null or missing from the gallery falls back to the first entry
        // ("table"), so SelectedIcon is never null.
        SelectedIcon = AvailableIcons.FirstOrDefault(i => i.Value == entity.Icon) ?? AvailableIcons[0];

        // The entry with an empty id stands for automatic choice of the display attribute and
        // always sits at index 0.
        var displayOptions = new List<DisplayChoice> { new("", "Automático (primer texto)") };
        // A blank label falls back to the humanized attribute name.
        displayOptions.AddRange(entity.Attributes.Select(a => new DisplayChoice(
            a.Id,
            string.IsNullOrWhiteSpace(a.Label) ? Names.Humanize(a.Name) : a.Label)));
        DisplayChoices = [.. displayOptions];
        // A null DisplayAttributeId is mapped to "" so it matches the automatic entry. An id with
        // no matching attribute also lands on automatic.
        SelectedDisplay = DisplayChoices.FirstOrDefault(c => c.Id == (entity.DisplayAttributeId ?? "")) ?? DisplayChoices[0];

        TableName = entity.TableName;
        Route = entity.Route;
        // Required and Unique become "Sí" or a dash, and the notes column comes from Notes.
        Attributes = entity.Attributes.Select(a => new AttributeRow(
                a.Name, a.Label, DesignerText.Type(a.Type), a.Required ? "Sí" : "—", a.Unique ? "Sí" : "—",
                Notes(a, entity, ide)))
            .ToList();
        ScreenTitle = entity.Screen.Title;
        // The page size is kept as text for display only.
        ScreenPageSize = entity.Screen.PageSize.ToString();
        ListColumns = entity.Screen.ListColumnAttributeIds.Count;
        FormFields = entity.Screen.FormAttributeIds.Count;
        // Only enabled actions are joined. For example, create and delete enabled gives "crear ·
        // eliminar", and none enabled gives an empty string.
        Capabilities = string.Join(" · ", new[]
        {
            entity.Screen.AllowCreate ? "crear" : null,
            entity.Screen.AllowEdit ? "editar" : null,
            entity.Screen.AllowDelete ? "eliminar" : null
        }.Where(s => s != null));

        ApplyCommand = new RelayCommand(Apply);
        OpenDesignerCommand = new RelayCommand(() => ide.ShowDesigner());
    }

    /// <summary>Íconos disponibles.</summary>
    public IReadOnlyList<IconOption> Icons => AvailableIcons;

    /// <summary>Opciones para el atributo visible en las tarjetas.</summary>
    public IReadOnlyList<DisplayChoice> DisplayChoices { get; }
    public DisplayChoice SelectedDisplay { get; set; }

    public string Name { get; set; }
    public string PluralName { get; set; }
    public string Description { get; set; }

    /// <summary>Lista de íconos disponibles.</summary>
    public static IReadOnlyList<IconOption> IconChoices => AvailableIcons;

    /// <summary>Ícono elegido (editable).</summary>
    public IconOption SelectedIcon { get; set; }

    public string TableName { get; }
    public string Route { get; }
    public IReadOnlyList<AttributeRow> Attributes { get; }
    /// <summary>
    /// Error starts empty, so HasError is false until an apply fails.
    /// </summary>
    public string Error { get; private set; } = "";
    public bool HasError => Error.Length > 0;
    public bool HasAttributes => Attributes.Count > 0;
    public string ScreenTitle { get; }
    public string ScreenPageSize { get; }
    public int ListColumns { get; }
    public int FormFields { get; }
    public string Capabilities { get; }

    public RelayCommand ApplyCommand { get; }
    public RelayCommand OpenDesignerCommand { get; }

    private void Apply()
    {
        // The previous message is cleared and both properties are raised before applying, so a
        // stale error does not stay visible during a retry.
        Error = "";
        Raise(nameof(Error));
        Raise(nameof(HasError));
        // The batch holds a single operation, and "Propiedades de la entidad" is passed as its
        // label. With the automatic display choice, DisplayAttributeId is sent as "" rather than
        // null.
        OperationOutcome outcome = _ide.ApplyBatch(new[]
        {
            new UpdateEntityOperation
            {
                EntityId = _entityId,
                Name = Name,
                PluralName = PluralName,
                Description = Description,
                Icon = SelectedIcon.Value,
                DisplayAttributeId = SelectedDisplay.Id
            }
        }, "Propiedades de la entidad");
        if (!outcome.Success)
        {
            // The first issue with Error severity is shown. If the report holds none, for example
            // only warnings, the generic message is used.
            Error = outcome.Report.Issues.FirstOrDefault(i => i.Severity == ValidationSeverity.Error)?.Message
                ?? "No se pudieron aplicar los cambios.";
            Raise(nameof(Error));
            Raise(nameof(HasError));
        }
    }

    /// <summary>Notas informativas de un atributo: referencias y convenciones.</summary>
    private static string Notes(AttributeDefinition attribute, EntityDefinition entity, IdeViewModel ide)
    {
        // Checks run in priority order: reference, option count, enum without options, default
        // value, display attribute, then empty. An enum with 3 options yields "3 opciones". A
        // display attribute with a default value shows the default note, not "atributo visible".
        if (attribute.Type == AttributeType.Reference)
        {
            // The target is looked up in the IDE's current model. If it is not found, the note is
            // the generic "referencia".
            EntityDefinition? target = ide.Model.FindEntity(attribute.ReferenceEntityId);
            return target == null ? "referencia" : "→ " + target.Name;
        }

        // Option counts are reported for any type that has options, not only enums.
        if (attribute.Options.Count > 0)
        {
            return $"{attribute.Options.Count} opciones";
        }

        if (attribute.Type == AttributeType.Enum)
        {
            return "sin opciones";
        }

        // A null default makes the comparison false, so it is skipped like an empty one.
        if (attribute.DefaultValue?.Length > 0)
        {
            return "por defecto " + attribute.DefaultValue;
        }

        return entity.DisplayAttributeId == attribute.Id ? "atributo visible" : "";
    }

    /// <summary>Galería de íconos: clave estable, nombre y glifo.</summary>
    private static readonly IReadOnlyList<IconOption> AvailableIcons = new[]
    {
        new IconOption("table", "Tabla", IconGlyphs.ForEntity("table")),
        new IconOption("list", "Lista", IconGlyphs.ForEntity("list")),
        new IconOption("users", "Personas", IconGlyphs.ForEntity("users")),
        new IconOption("bag", "Bolsa", IconGlyphs.ForEntity("bag")),
        new IconOption("cart", "Carrito", IconGlyphs.ForEntity("cart")),
        new IconOption("invoice", "Factura", IconGlyphs.ForEntity("invoice")),
        new IconOption("wallet", "Cartera", IconGlyphs.ForEntity("wallet")),
        new IconOption("building", "Edificio", IconGlyphs.ForEntity("building")),
        new IconOption("truck", "Envío", IconGlyphs.ForEntity("truck")),
        new IconOption("clipboard", "Registro", IconGlyphs.ForEntity("clipboard")),
        new IconOption("layers", "Capas", IconGlyphs.ForEntity("layers")),
        new IconOption("shield", "Seguridad", IconGlyphs.ForEntity("shield")),
        new IconOption("folder", "Carpeta", IconGlyphs.ForEntity("folder")),
        new IconOption("file", "Archivo", IconGlyphs.ForEntity("file")),
        new IconOption("activity", "Actividad", IconGlyphs.ForEntity("activity")),
        new IconOption("key", "Llave", IconGlyphs.ForEntity("key")),
        new IconOption("swap", "Intercambio", IconGlyphs.ForEntity("swap")),
        new IconOption("hr", "Equipo", IconGlyphs.ForEntity("hr"))
    };
}
