/*
 * Shows one entity's read-only properties and its list of fields, with an attribute editor kept
 * open beside the list for the selected field or for a new one. The properties are captured once
 * in the constructor. Deleting, reordering and adding relationships are sent to the IDE rather
 * than applied to Fields here. Selecting a field records it with the IDE and replaces Editor with
 * a fresh AttributeEditorViewModel. Starting a new field saves the previous selection so
 * CancelEditor can return to it. Delete and move availability depend on the selection, so
 * RefreshCommands runs after every selection change.
 */
using System.Collections.ObjectModel;
using Cylafen.App.Infrastructure;
using Cylafen.Core.Model;
using Cylafen.Core.Operations;

namespace Cylafen.App.Ide;

/// <summary>
/// Visor de una entidad del modelo: reúne sus propiedades y sus campos (lista y panel lateral en
/// la misma página).
/// </summary>
public sealed class EntityDesignerViewModel : ObservableObject
{
    private readonly IdeViewModel _ide;
    private readonly EntityDefinition _entity;

    private AttributeEntry? _selectedField;
    /// <summary>
    /// Selection in place when StartNewAttribute ran; read and cleared only by CancelEditor.
    /// </summary>
    private AttributeEntry? _previousSelection;
    private AttributeEditorViewModel? _editor;

    public EntityDesignerViewModel(IdeViewModel ide, EntityDefinition entity, string? preferredAttributeId)
    {
        _ide = ide;
        _entity = entity;

        Name = entity.Name;
        PluralName = entity.PluralName;
        Description = string.IsNullOrWhiteSpace(entity.Description) ? "Sin descripción." : entity.Description;
        TableName = entity.TableName;
        Route = entity.Route;

        Fields = new ObservableCollection<AttributeEntry>(
            entity.Attributes.Select(attribute => new AttributeEntry(attribute, entity, ide.Model)));

        var display = entity.DisplayAttribute;
        // First throws if the display attribute is not among the entity's attributes, since Fields
        // is built from them.
        DisplaySummary = display is null
            ? "Visible en listados: automático"
            : "Visible en listados: " + Fields.First(f => f.Id == display.Id).Label;

        NewAttributeCommand = new RelayCommand(StartNewAttribute);
        DeleteAttributeCommand = new RelayCommand(DeleteSelected, () => _selectedField is not null);
        MoveUpCommand = new RelayCommand(() => Move(-1), () => CanMove(-1));
        MoveDownCommand = new RelayCommand(() => Move(1), () => CanMove(1));
        NewRelationshipCommand = new RelayCommand(() => _ide.AddRelationshipFor(entity.Id));
        OpenScreenCommand = new RelayCommand(() => _ide.GoToEntityScreen(entity.Id));

        // An unknown or absent preferred id falls back to the first field; with no fields the
        // selection stays null and so does Editor.
        var preferred = preferredAttributeId is null ? null : Fields.FirstOrDefault(f => f.Id == preferredAttributeId);
        SelectedField = preferred ?? Fields.FirstOrDefault();
    }

    public string Name { get; }

    public string PluralName { get; }

    public string Description { get; }

    public string TableName { get; }

    public string Route { get; }

    public string DisplaySummary { get; }

    public ObservableCollection<AttributeEntry> Fields { get; }

    public bool HasFields => Fields.Count > 0;

    public bool HasNoFields => Fields.Count == 0;

    public RelayCommand NewAttributeCommand { get; }
    public RelayCommand DeleteAttributeCommand { get; }
    public RelayCommand MoveUpCommand { get; }
    public RelayCommand MoveDownCommand { get; }
    public RelayCommand NewRelationshipCommand { get; }
    public RelayCommand OpenScreenCommand { get; }

    /// <summary>Campo seleccionado en la lista; deja visible su editor en el bloque lateral.</summary>
    public AttributeEntry? SelectedField
    {
        get => _selectedField;
        set
        {
            if (!Set(ref _selectedField, value)) return;
            // A null selection clears the remembered field in the IDE.
            _ide.RememberAttribute(_entity.Id, value?.Id);
            // A new editor is built on every change, so unsaved input for the previous field is
            // discarded.
            Editor = value is null ? null : new AttributeEditorViewModel(_ide, _entity, _entity.FindAttribute(value.Id), CancelEditor);
            RefreshCommands();
        }
    }

    /// <summary>Editor rápido del campo seleccionado, alojado en el bloque lateral de esta misma página.</summary>
    public AttributeEditorViewModel? Editor
    {
        get => _editor;
        private set { if (Set(ref _editor, value)) Raise(nameof(HasEditor)); }
    }

    public bool HasEditor => _editor is not null;

    private void StartNewAttribute()
    {
        _previousSelection = _selectedField;
        // Writes the field directly so the setter does not build an editor; the notification still
        // clears the list's highlight, and only the blank editor below is created.
        _selectedField = null;
        Raise(nameof(SelectedField));
        _ide.RememberAttribute(_entity.Id, null);
        Editor = new AttributeEditorViewModel(_ide, _entity, null, CancelEditor);
        RefreshCommands();
    }

    private void CancelEditor()
    {
        // Cancelling a new field returns to the previously selected field if it is still in the
        // list.
        if (_previousSelection is not null)
        {
            var restored = Fields.FirstOrDefault(f => f.Id == _previousSelection.Id);
            if (restored is not null)
            {
                _previousSelection = null;
                SelectedField = restored;
                return;
            }
        }

        // Cancelling on an existing field rebuilds its editor from the stored attribute, which
        // throws away unsaved input.
        if (_selectedField is not null)
        {
            var attribute = _entity.FindAttribute(_selectedField.Id);
            if (attribute is not null)
            {
                _previousSelection = null;
                Editor = new AttributeEditorViewModel(_ide, _entity, attribute, CancelEditor);
                return;
            }
        }

        // Nothing to return to, so the side panel is emptied.
        _previousSelection = null;
        Editor = null;
    }

    private void DeleteSelected()
    {
        if (_selectedField is null) return;
        _ide.DeleteAttribute(_entity.Id, _selectedField.Id);
    }

    private void Move(int delta)
    {
        if (_selectedField is null) return;
        // Target position passed to ReorderAttribute: with the selection at index 2, Move(-1) asks
        // for index 1.
        var index = Fields.IndexOf(_selectedField) + delta;
        if (index < 0 || index >= Fields.Count) return;
        _ide.ReorderAttribute(_entity.Id, _selectedField.Id, index);
    }

    /// <summary>
    /// Same bounds as Move: with three fields, MoveDown is disabled at index 2 because 3 is not
    /// below 3.
    /// </summary>
    private bool CanMove(int delta)
    {
        if (_selectedField is null) return false;
        var index = Fields.IndexOf(_selectedField);
        return index + delta >= 0 && index + delta < Fields.Count;
    }

    private void RefreshCommands()
    {
        DeleteAttributeCommand.NotifyCanExecuteChanged();
        MoveUpCommand.NotifyCanExecuteChanged();
        MoveDownCommand.NotifyCanExecuteChanged();
    }
}
