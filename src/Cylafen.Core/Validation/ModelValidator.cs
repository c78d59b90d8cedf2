/*
 * Checks a whole model and collects every problem into one report rather than stopping at the
 * first. Entity names, tables and routes must be unique regardless of case. Fields need valid
 * unique names and columns that do not clash with id, created_at or updated_at. Screens may list
 * only existing fields, and relationships must reach existing entities and their own source field.
 * Validate returns the report sorted, and forGeneration only turns the empty-model warning into an
 * error.
 */
using Cylafen.Core.Model;

namespace Cylafen.Core.Validation;

/// <summary>
/// Reglas que las operaciones no rechazan por sí solas y que romperían el esquema o la aplicación
/// generada. Un modelo vacío es un aviso mientras se edita y un error antes de generar.
/// </summary>
public sealed class ModelValidator
{
    public ValidationReport Validate(ApplicationModel model, bool forGeneration = false)
    {
        var report = new ValidationReport();
        if (model.Entities.Count == 0)
        {
            const string message = "El modelo no tiene entidades.";
            if (forGeneration) report.Error("VAL-MODEL-EMPTY", message);
            else report.Warning("VAL-MODEL-EMPTY", message);
        }

        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var tables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var routes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entity in model.Entities)
        {
            // An invalid name never enters the set, so it is reported once as invalid and never as
            // a duplicate; "Cliente" and "cliente" count as duplicates.
            if (!Names.IsValidIdentifier(entity.Name))
                report.Error("VAL-ENTITY-NAME", $"La entidad «{entity.Name}» no tiene un nombre válido.");
            else if (!names.Add(entity.Name))
                report.Error("VAL-ENTITY-DUPLICATE", $"Hay dos entidades llamadas «{entity.Name}».");
            // One message covers both an invalid and a repeated table name; because ||
            // short-circuits, Add runs only for valid names.
            if (!Names.IsValidIdentifier(entity.TableName) || !tables.Add(entity.TableName))
                report.Error("VAL-ENTITY-TABLE", $"La tabla «{entity.TableName}» de «{entity.Name}» no es válida o está repetida.");
            // Routes are checked only for emptiness and repetition, not for their characters, and
            // compare regardless of case.
            if (entity.Route.Length == 0 || !routes.Add(entity.Route))
                report.Error("VAL-ENTITY-ROUTE", $"La ruta «{entity.Route}» de «{entity.Name}» no es válida o está repetida.");
            ValidateAttributes(model, entity, report);
            // The column, form and search lists are checked together with one error per missing
            // id, so an id missing from two lists gives two errors.
            foreach (var id in entity.Screen.ListColumnAttributeIds.Concat(entity.Screen.FormAttributeIds).Concat(entity.Screen.SearchAttributeIds))
            {
                if (entity.FindAttribute(id) is null)
                    report.Error("VAL-SCREEN-FIELD", $"La pantalla de «{entity.Name}» nombra un campo que no existe.");
            }
        }

        foreach (var relationship in model.Relationships)
        {
            var source = model.FindEntity(relationship.SourceEntityId);
            // When either entity is missing, the source field check is skipped, but the SET NULL
            // check below still runs.
            if (source is null || model.FindEntity(relationship.TargetEntityId) is null)
                report.Error("VAL-REL-ENTITY", $"La relación «{relationship.Name}» apunta a una entidad que no existe.");
            else if (source.FindAttribute(relationship.SourceAttributeId) is null)
                report.Error("VAL-REL-ATTRIBUTE", $"La relación «{relationship.Name}» no tiene su campo en «{source.Name}».");
            // A required relationship cannot use SetNull, because deleting the target would leave
            // a mandatory field empty.
            if (relationship.Required && relationship.OnDelete == OnDeleteBehavior.SetNull)
                report.Error("VAL-REL-SETNULL", $"La relación obligatoria «{relationship.Name}» no puede usar SET NULL al eliminar.");
        }

        return report.Sort();
    }

    private static void ValidateAttributes(ApplicationModel model, EntityDefinition entity, ValidationReport report)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Seeded with the three columns every table already has, so a field whose ColumnName is
        // id, created_at or updated_at fails just like a column repeated within the entity.
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "id", "created_at", "updated_at" };
        foreach (var attribute in entity.Attributes)
        {
            var where = $"«{entity.Name}.{attribute.Name}»";
            if (!Names.IsValidIdentifier(attribute.Name))
                report.Error("VAL-ATTR-NAME", $"El campo {where} no tiene un nombre válido.");
            else if (!names.Add(attribute.Name))
                report.Error("VAL-ATTR-DUPLICATE", $"La entidad «{entity.Name}» tiene dos campos llamados «{attribute.Name}».");
            if (!columns.Add(attribute.ColumnName))
                report.Error("VAL-ATTR-COLUMN", $"El campo {where} produce una columna «{attribute.ColumnName}» repetida o reservada.");
            // A reference whose target id finds no entity is reported.
            if (attribute.Type == AttributeType.Reference && model.FindEntity(attribute.ReferenceEntityId) is null)
                report.Error("VAL-ATTR-REFERENCE", $"La referencia {where} no tiene entidad de destino.");
            if (attribute.Type == AttributeType.Enum && attribute.Options.Count == 0)
                report.Error("VAL-ATTR-OPTIONS", $"El campo de opciones {where} no tiene opciones.");
            // A comparison of nullable ints is false when either side is null, so this applies
            // only when both are set: scale 3 with precision 2 fails.
            if (attribute.Scale > attribute.Precision)
                report.Error("VAL-ATTR-SCALE", $"La escala de {where} supera su precisión.");
        }
    }
}
