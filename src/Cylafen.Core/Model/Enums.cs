/*
 * Enumerations shared by the model: attribute data types, component categories, database engines,
 * relationship delete behaviour, operation origins and relationship kinds. The local assistant
 * maps Spanish keywords onto several of them.
 */
namespace Cylafen.Core.Model;

public enum AttributeType
{
    Text,
    LongText,
    Integer,
    Decimal,
    Currency,
    Boolean,
    Date,
    DateTime,
    Time,
    Email,
    Phone,
    Url,
    Enum,
    Reference,
    File,
    Json,
}

public enum ComponentCategory
{
    Atomic,
    Composite,
    Functional,
}

public enum DatabaseEngine
{
    Sqlite,
    MariaDb,
    MySql,
}

public enum OnDeleteBehavior
{
    Restrict,
    Cascade,
    SetNull,
}

public enum OperationSource
{
    User,
    Assistant,
    Import,
    System,
}

public enum RelationshipKind
{
    ManyToOne,
}
