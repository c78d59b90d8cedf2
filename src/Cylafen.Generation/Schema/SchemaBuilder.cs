/*
 * Turns an application model into the ordered SQL statements of an initial migration. The injected
 * dialect supplies every engine-specific detail: quoting, the key column, column types, table
 * options and where foreign keys go. Build emits the fixed users and activity_log tables, then one
 * CREATE TABLE per entity, then ALTER TABLE foreign keys when the dialect does not inline them,
 * and finally the indexes. Each table gets an id key column first, then its own columns, then
 * created_at and updated_at timestamps.
 */
using Cylafen.Core.Model;

namespace Cylafen.Persistence.Schema;

/// <summary>Sentencias SQL de la migración inicial, una por elemento.</summary>
public sealed class SchemaPlan
{
    public List<string> Statements { get; } = new();
}

/// <summary>
/// Crea las tablas que necesita el runtime generado (usuarios y registro de actividad) y una tabla
/// por entidad con sus columnas, claves foráneas e índices.
/// </summary>
public sealed class SchemaBuilder(ISqlDialect dialect)
{
    public SchemaPlan Build(ApplicationModel model)
    {
        var plan = new SchemaPlan();
        plan.Statements.Add(CreateTable("users",
        [
            Column("name", AttributeType.Text, 120, required: true),
            Column("email", AttributeType.Email, 190, required: true, unique: true),
            Column("password_hash", AttributeType.Text, 255, required: true),
            Column("role", AttributeType.Text, 40, required: true),
            Column("failed_attempts", AttributeType.Integer, null, required: true, defaultValue: "0"),
            Column("locked_until", AttributeType.DateTime)
        ]));
        plan.Statements.Add(CreateTable("activity_log",
        [
            Column("user_id", AttributeType.Integer),
            Column("action", AttributeType.Text, 40, required: true),
            Column("entity", AttributeType.Text, 120),
            Column("record_id", AttributeType.Integer),
            Column("summary", AttributeType.Text, 500)
        ]));

        // For dialects without inline keys, foreign keys are held back until every table exists.
        // This lets an entity reference a table that is created after it.
        var foreignKeys = new List<(EntityDefinition Entity, string Clause)>();
        foreach (var entity in model.Entities)
        {
            var columns = entity.Attributes.Select(a => Column(
                a.ColumnName, a.Type, a.Length, a.Precision, a.Scale, a.Required, a.Unique, DefaultFor(a))).ToList();
            // A reference whose target entity is not in the model still gets its column, but no
            // constraint.
            var keys = entity.Attributes
                .Where(a => a.Type == AttributeType.Reference && model.FindEntity(a.ReferenceEntityId) is not null)
                .Select(a => ForeignKey(model, entity, a)).ToList();
            if (!dialect.InlineForeignKeys) foreignKeys.AddRange(keys.Select(k => (entity, k)));
            plan.Statements.Add(CreateTable(entity.TableName, columns, dialect.InlineForeignKeys ? keys : []));
        }

        foreach (var (entity, clause) in foreignKeys)
            plan.Statements.Add($"ALTER TABLE {dialect.Quote(entity.TableName)} ADD {clause};");

        foreach (var entity in model.Entities)
        {
            foreach (var attribute in entity.Attributes.Where(a => a.Indexed))
            {
                // Index names follow the pattern idx_table_column, for example idx_clientes_email
                // for an indexed email column on table clientes.
                plan.Statements.Add($"CREATE INDEX {dialect.Quote("idx_" + entity.TableName + "_" + attribute.ColumnName)} " +
                                    $"ON {dialect.Quote(entity.TableName)} ({dialect.Quote(attribute.ColumnName)});");
            }
        }
        return plan;
    }

    private string CreateTable(string table, IEnumerable<string> columns, IEnumerable<string>? constraints = null)
    {
        var lines = new List<string> { $"{dialect.Quote("id")} {dialect.KeyColumn}" };
        lines.AddRange(columns);
        lines.Add($"{dialect.Quote("created_at")} {dialect.ColumnType(AttributeType.DateTime, null, null, null)} NOT NULL DEFAULT CURRENT_TIMESTAMP");
        lines.Add($"{dialect.Quote("updated_at")} {dialect.ColumnType(AttributeType.DateTime, null, null, null)} NOT NULL DEFAULT CURRENT_TIMESTAMP");
        // Table constraints go after all column definitions, so inline foreign keys never sit
        // between columns.
        lines.AddRange(constraints ?? []);
        return $"CREATE TABLE {dialect.Quote(table)} (\n    {string.Join(",\n    ", lines)}\n){dialect.TableOptions};";
    }

    private string Column(string name, AttributeType type, int? length = null, int? precision = null, int? scale = null,
        bool required = false, bool unique = false, string? defaultValue = null)
    {
        var sql = $"{dialect.Quote(name)} {dialect.ColumnType(type, length, precision, scale)}";
        if (required) sql += " NOT NULL";
        // Every default is written as a quoted string literal with single quotes doubled. The
        // value it's becomes DEFAULT 'it''s', and the users counter default becomes DEFAULT '0'.
        if (defaultValue is not null) sql += " DEFAULT '" + defaultValue.Replace("'", "''") + "'";
        if (unique) sql += " UNIQUE";
        return sql;
    }

    private string ForeignKey(ApplicationModel model, EntityDefinition entity, AttributeDefinition attribute)
    {
        var target = model.FindEntity(attribute.ReferenceEntityId)!;
        // An explicit relationship on this attribute decides the delete action. Without one, a
        // required reference restricts deletion and an optional one is set to null. Any behavior
        // other than cascade or set-null falls back to RESTRICT.
        var onDelete = model.Relationships.FirstOrDefault(r => r.SourceAttributeId == attribute.Id)?.OnDelete
                       ?? (attribute.Required ? OnDeleteBehavior.Restrict : OnDeleteBehavior.SetNull);
        var action = onDelete switch
        {
            OnDeleteBehavior.Cascade => "CASCADE",
            OnDeleteBehavior.SetNull => "SET NULL",
            _ => "RESTRICT"
        };
        return $"CONSTRAINT {dialect.Quote("fk_" + entity.TableName + "_" + attribute.ColumnName)} FOREIGN KEY ({dialect.Quote(attribute.ColumnName)}) " +
               $"REFERENCES {dialect.Quote(target.TableName)} ({dialect.Quote("id")}) ON DELETE {action}";
    }

    /// <summary>Los textos largos no admiten DEFAULT en MySQL; un booleano se guarda como 0 o 1.</summary>
    private static string? DefaultFor(AttributeDefinition attribute)
    {
        // Blank defaults get no default. Other values are trimmed. A boolean default becomes 1
        // only for 1 or true in any case, so yes and 0 both give 0.
        if (string.IsNullOrWhiteSpace(attribute.DefaultValue) || attribute.Type is AttributeType.LongText or AttributeType.Json)
            return null;
        var value = attribute.DefaultValue.Trim();
        if (attribute.Type != AttributeType.Boolean) return value;
        return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase) ? "1" : "0";
    }
}
