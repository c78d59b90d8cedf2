using Cylafen.Core.Model;

namespace Cylafen.Persistence.Schema;

/// <summary>Lo que cambia de un motor SQL a otro al crear el esquema.</summary>
public interface ISqlDialect
{
    /// <summary>Nombre del motor tal como lo muestran el README y la cabecera SQL generados.</summary>
    string Name { get; }
    /// <summary>
    /// Wraps the name in the engine's quote characters; callers pass bare names.
    /// </summary>
    string Quote(string identifier);
    /// <summary>
    /// Full definition of the id column, written right after the quoted name.
    /// </summary>
    string KeyColumn { get; }
    string ColumnType(AttributeType type, int? length, int? precision, int? scale);
    /// <summary>SQLite no admite ALTER TABLE … ADD CONSTRAINT: sus claves foráneas van dentro de CREATE TABLE.</summary>
    bool InlineForeignKeys { get; }
    /// <summary>
    /// Appended directly after the closing parenthesis of CREATE TABLE, so it must start with a
    /// space or be empty.
    /// </summary>
    string TableOptions { get; }
}

public static class DialectFactory
{
    /// <summary>
    /// Any engine other than SQLite and MariaDB gets the MySQL dialect.
    /// </summary>
    public static ISqlDialect Create(DatabaseEngine engine) => engine switch
    {
        DatabaseEngine.Sqlite => new SqliteDialect(),
        DatabaseEngine.MariaDb => new MySqlDialect("MariaDB"),
        _ => new MySqlDialect("MySQL")
    };
}

public sealed class SqliteDialect : ISqlDialect
{
    public string Name => "SQLite";
    public string Quote(string identifier) => "\"" + identifier + "\"";
    public string KeyColumn => "INTEGER PRIMARY KEY AUTOINCREMENT";
    public bool InlineForeignKeys => true;
    public string TableOptions => "";

    /// <summary>
    /// Length, precision and scale are ignored here; dates, times and every text-like type are
    /// stored as TEXT.
    /// </summary>
    public string ColumnType(AttributeType type, int? length, int? precision, int? scale) => type switch
    {
        AttributeType.Integer or AttributeType.Boolean or AttributeType.Reference => "INTEGER",
        AttributeType.Decimal or AttributeType.Currency => "NUMERIC",
        _ => "TEXT"
    };
}

/// <summary>MySQL y MariaDB comparten el SQL que usa el esquema generado.</summary>
public sealed class MySqlDialect(string name) : ISqlDialect
{
    public string Name => name;
    public string Quote(string identifier) => "`" + identifier + "`";
    public string KeyColumn => "BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY";
    public bool InlineForeignKeys => false;
    /// <summary>
    /// The leading space separates these options from the closing parenthesis.
    /// </summary>
    public string TableOptions => " ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci";

    /// <summary>
    /// With no length given, each text type has its own size (Text 255, Phone 40, Url 500, Enum
    /// 120). File always uses 255 and ignores the length. Decimal defaults to DECIMAL(18,2). Every
    /// type not listed falls to TIME.
    /// </summary>
    public string ColumnType(AttributeType type, int? length, int? precision, int? scale) => type switch
    {
        AttributeType.Text => $"VARCHAR({length ?? 255})",
        AttributeType.Email => $"VARCHAR({length ?? 255})",
        AttributeType.Phone => $"VARCHAR({length ?? 40})",
        AttributeType.Url => $"VARCHAR({length ?? 500})",
        AttributeType.Enum => $"VARCHAR({length ?? 120})",
        AttributeType.File => "VARCHAR(255)",
        AttributeType.LongText or AttributeType.Json => "LONGTEXT",
        AttributeType.Integer or AttributeType.Reference => "BIGINT",
        AttributeType.Decimal or AttributeType.Currency => $"DECIMAL({precision ?? 18},{scale ?? 2})",
        AttributeType.Boolean => "TINYINT(1)",
        AttributeType.Date => "DATE",
        AttributeType.DateTime => "DATETIME",
        _ => "TIME"
    };
}
