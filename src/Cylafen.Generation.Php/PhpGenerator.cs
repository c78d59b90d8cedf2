/*
 * Turns an application model into the complete file set of a PHP web application. Generate first
 * validates the model, then picks the database engine and builds a schema plan from that engine's
 * SQL dialect. It then emits the config file, the initial migration (as a PHP array and as plain
 * SQL), the README, and every static resource embedded in the assembly. BuildConfig assembles the
 * config through the nested PhpArray, PhpRaw and RenderPhp helpers, which render ordered PHP array
 * literals. The Resolve* methods choose which attributes appear in lists, forms, search and
 * filters, each with its own fallback and cap.
 */
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Cylafen.Core;
using Cylafen.Core.Model;
using Cylafen.Core.Serialization;
using Cylafen.Persistence.Schema;

namespace Cylafen.Generation.Php;

/// <summary>
/// Genera una aplicación PHP 8 autocontenida: API REST, interfaz web,
/// autenticación real y migraciones para SQLite o MySQL/MariaDB.
/// </summary>
public sealed class PhpGenerator : IGenerator
{
    /// <summary>
    /// Manifest resource names are this prefix plus the relative path with '/' turned into '.', so
    /// "views/login.php" is looked up as the prefix followed by "views.login.php".
    /// </summary>
    private const string ResourcePrefix = "Cylafen.Generation.Php.Resources.app.";

    /// <summary>
    /// Entity routes must not match any of these, ignoring case, because ValidateForGeneration
    /// rejects them; "Login" is refused just as "login" is.
    /// </summary>
    private static readonly HashSet<string> ReservedRoutes = new(StringComparer.OrdinalIgnoreCase)
    {
        "dashboard", "login", "logout", "account", "users", "activity", "api",
        "assets", "index.php", "create", "export", "files"
    };

    /// <summary>
    /// An entity icon outside this set is replaced by "table" in BuildEntityMetadata, so the config
    /// only ever names icons from this list.
    /// </summary>
    private static readonly HashSet<string> KnownIcons = new(StringComparer.OrdinalIgnoreCase)
    {
        "dashboard", "table", "users", "user", "box", "cart", "invoice", "wallet",
        "hr", "wrench", "folder", "shield", "activity", "calendar", "currency",
        "badge", "bag", "building", "cash", "clipboard", "layers", "list",
        "swap", "truck", "file"
    };

    /// <summary>Runtime estático: nombre del recurso y ruta relativa de salida.</summary>
    private static readonly (string Resource, string Target, bool UserOwned)[] StaticResources =
    {
        ("Ui.php", "app/Ui.php", false),
        ("Repository.php", "app/Repository.php", false),
        ("Controller.php", "app/Controller.php", false),
        ("Validator.php", "app/Validator.php", false),
        ("Auth.php", "app/Auth.php", false),
        ("Activity.php", "app/Activity.php", false),
        ("Database.php", "app/Database.php", false),
        ("Csrf.php", "app/Csrf.php", false),
        ("Storage.php", "app/Storage.php", false),
        ("ErrorHandler.php", "app/ErrorHandler.php", false),
        ("NotFoundException.php", "app/NotFoundException.php", false),
        ("bootstrap.php", "app/bootstrap.php", false),
        ("views/login.php", "app/views/login.php", false),
        ("views/dashboard.php", "app/views/dashboard.php", false),
        ("views/activity.php", "app/views/activity.php", false),
        ("views/account/password.php", "app/views/account/password.php", false),
        ("views/entity/list.php", "app/views/entity/list.php", false),
        ("views/entity/form.php", "app/views/entity/form.php", false),
        ("views/entity/show.php", "app/views/entity/show.php", false),
        ("views/users/list.php", "app/views/users/list.php", false),
        ("views/users/form.php", "app/views/users/form.php", false),
        ("public/index.php", "public/index.php", false),
        ("public/htaccess.txt", "public/.htaccess", false),
        ("public/assets/app.css", "public/assets/app.css", false),
        ("public/assets/app.js", "public/assets/app.js", false),
        ("bin/migrate.php", "bin/migrate.php", false),
        ("custom/hooks.php", "app/custom/hooks.php", true)
    };

    public string Id => "php";

    public string DisplayName => "Aplicación web PHP 8";

    public string Version => "1.0.0";

    /// <summary>
    /// Because this is an iterator, nothing runs until the caller starts enumerating, and
    /// validation errors surface on the first MoveNext rather than at the call. The files come out
    /// in a fixed order: config, the two migration files, the README, then the static resources.
    /// </summary>
    public IEnumerable<GeneratedFile> Generate(GenerationContext context)
    {
        var model = context.Model;
        // Validation must come before schema building and metadata rendering, which assume unique
        // routes and tables and existing reference targets.
        ValidateForGeneration(model);

        // La vista previa fuerza SQLite sin tocar el modelo que ve el usuario.
        var engine = context.Request.Preview ? DatabaseEngine.Sqlite : model.Database.Engine;
        // The same dialect feeds the schema plan and the SQL file header, so the PHP and SQL
        // migrations always describe the same statements for the chosen engine.
        ISqlDialect dialect = DialectFactory.Create(engine);
        SchemaPlan schema = new SchemaBuilder(dialect).Build(model);
        // The model hash appears only in the header of the SQL migration file.
        string sourceHash = CylafenJson.Hash(model);

        yield return new GeneratedFile
        {
            Path = "app/config.php",
            Content = BuildConfig(model, engine, context.Request.Preview)
        };

        yield return new GeneratedFile
        {
            Path = "migrations/0001_initial.php",
            Content = BuildMigrationPhp(schema)
        };
        yield return new GeneratedFile
        {
            Path = "migrations/0001_initial.sql",
            Content = BuildMigrationSql(model, dialect, schema, sourceHash)
        };

        yield return new GeneratedFile
        {
            Path = "README.md",
            Content = BuildReadme(model, engine, context.Request.Preview)
        };

        // UserOwned is passed through unchanged; among these resources only the hooks file is
        // marked as owned by the user.
        foreach (var (resource, target, userOwned) in StaticResources)
        {
            yield return new GeneratedFile
            {
                Path = target,
                Content = ReadResource(resource),
                UserOwned = userOwned
            };
        }
    }

    /// <summary>
    /// Throws InvalidOperationException at the first problem found and otherwise returns without
    /// changes. Routes and table names must be unique across all entities, ignoring case, so
    /// entities routed "Clientes" and "clientes" clash. Attribute names and column names only need
    /// to be unique within one entity.
    /// </summary>
    private static void ValidateForGeneration(ApplicationModel model)
    {
        var routes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var tables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entity in model.Entities)
        {
            string route = entity.Route;
            // A null, empty or whitespace-only route is rejected before the reserved and duplicate
            // checks.
            if (string.IsNullOrWhiteSpace(route))
                throw new InvalidOperationException($"La entidad «{entity.Name}» no tiene una ruta válida.");
            if (ReservedRoutes.Contains(route))
                throw new InvalidOperationException($"La ruta «{route}» está reservada por el sistema; cambia el nombre en plural de la entidad «{entity.Name}».");
            if (!routes.Add(route))
                throw new InvalidOperationException($"Dos entidades comparten la ruta «{route}».");
            if (!tables.Add(entity.TableName))
                throw new InvalidOperationException($"Dos entidades comparten la tabla «{entity.TableName}».");

            // These sets are rebuilt for each entity, so two different entities may each have an
            // attribute called "name".
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var attribute in entity.Attributes)
            {
                if (!names.Add(attribute.Name))
                    throw new InvalidOperationException($"La entidad «{entity.Name}» tiene dos atributos llamados «{attribute.Name}».");
                if (!columns.Add(attribute.ColumnName))
                    throw new InvalidOperationException($"La entidad «{entity.Name}» produce dos columnas «{attribute.ColumnName}».");
                // Only Reference attributes are checked; the target must resolve through
                // FindEntity, which BuildAttributeMetadata relies on later.
                if (attribute.Type == AttributeType.Reference && model.FindEntity(attribute.ReferenceEntityId) is null)
                    throw new InvalidOperationException($"El campo «{entity.Name}.{attribute.Name}» es una referencia sin entidad de destino válida.");
            }
        }
    }

    /// <summary>Correo del administrador inicial, con el mismo respaldo que escribe config.php.</summary>
    public static string AdminEmail(ApplicationModel model) =>
        string.IsNullOrWhiteSpace(model.Generation.AdminEmail) ? "admin@example.com" : model.Generation.AdminEmail;

    /// <summary>
    /// Shared by config and README so both show the same host when none is set in the model.
    /// </summary>
    private static string DatabaseHost(ApplicationModel model) =>
        string.IsNullOrWhiteSpace(model.Database.Host) ? "127.0.0.1" : model.Database.Host;

    /// <summary>
    /// Builds the PHP source of the config file, which returns one nested array. Preview mode
    /// switches on the debug and preview flags and selects a separate SQLite file. No database
    /// password is written; the file's own header points to environment variables for that.
    /// </summary>
    private static string BuildConfig(ApplicationModel model, DatabaseEngine engine, bool preview)
    {
        // The enum name is lowercased to form the engine key, for example Sqlite becomes "sqlite".
        string engineString = engine.ToString().ToLowerInvariant();
        // SHA-1 of the UTF-8 string "Id|Name" is hex-encoded, cut to its first 10 characters and
        // lowercased. The session name therefore stays stable across regenerations, differs
        // between projects, and changes whenever the model Id or Name changes.
        string projectTag = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(model.Id + "|" + model.Name)))[..10].ToLowerInvariant();

        var dbOptions = new PhpArray().Add("engine", engineString);
        if (engine == DatabaseEngine.Sqlite)
        {
            // PhpRaw keeps this as a PHP expression, so the path is resolved at runtime relative
            // to the config file's parent directory. Preview and regular builds use different
            // SQLite files.
            dbOptions.Add("sqlite_path", new PhpRaw(preview
                ? "dirname(__DIR__) . '/storage/preview.sqlite'"
                : "dirname(__DIR__) . '/storage/app.sqlite'"));
        }
        else
        {
            // Server engines get host, port, database and user; the password is deliberately
            // absent from this array.
            dbOptions
                .Add("host", DatabaseHost(model))
                .Add("port", model.Database.Port)
                .Add("database", model.Database.DefaultDatabaseName(model.Name))
                .Add("user", model.Database.User);
        }

        // PhpRaw("'*'") renders as the PHP string '*' for the administrator role, while the other
        // roles get explicit lists of capability names.
        var roleCapabilities = new PhpArray()
            .Add("Administrador", new PhpRaw("'*'"))
            .Add("Operador", new List<string> { "view", "create", "edit", "export" })
            .Add("Consulta", new List<string> { "view" });

        // Entities are keyed by route, and validation has already made routes unique, so no key
        // overwrites another in the PHP array.
        var entities = new PhpArray();
        foreach (var entity in model.Entities)
        {
            entities.Add(entity.Route, BuildEntityMetadata(model, entity));
        }

        // Keys render in insertion order; debug and preview both follow the same preview flag.
        var root = new PhpArray()
            .Add("app_name", model.Name)
            .Add("app_version", model.Version)
            .Add("project_id", model.Id)
            .Add("generated_by", "GalrerenStudio")
            .Add("timezone", "UTC")
            .Add("debug", preview)
            .Add("preview", preview)
            .Add("session_name", "cylafen_" + projectTag)
            .Add("db", dbOptions)
            .Add("admin", new PhpArray()
                .Add("name", "Administrador")
                .Add("email", AdminEmail(model)))
            .Add("role_capabilities", roleCapabilities)
            .Add("entities", entities);

        var sb = new StringBuilder();
        sb.AppendLine("<?php");
        sb.AppendLine("declare(strict_types=1);");
        sb.AppendLine();
        sb.AppendLine("// Archivo generado por GalrerenStudio. Se reescribe al regenerar la aplicación.");
        sb.AppendLine("// No guardes secretos aquí: usa las variables de entorno CYLAFEN_DB_PASSWORD y CYLAFEN_ADMIN_PASSWORD.");
        sb.AppendLine();
        sb.Append("return ").Append(root.Render()).AppendLine(";");
        return sb.ToString();
    }

    /// <summary>
    /// Collects the per-entity metadata the PHP runtime reads from config, under the entity's route
    /// key. List, form, search and filter selections are reduced to attribute names, while full
    /// attribute metadata is keyed by attribute name.
    /// </summary>
    private static PhpArray BuildEntityMetadata(ApplicationModel model, EntityDefinition entity)
    {
        // Without an explicit display attribute the first attribute is used; an entity with no
        // attributes gets null here and an empty display_attribute below.
        var display = entity.DisplayAttribute ?? entity.Attributes.FirstOrDefault();
        var listAttributes = ResolveListAttributes(entity, display);
        var formAttributes = ResolveFormAttributes(entity);
        var searchAttributes = ResolveSearchAttributes(entity);
        var filterAttributes = ResolveFilterAttributes(entity);

        var attributes = new PhpArray();
        foreach (var attribute in entity.Attributes)
        {
            attributes.Add(attribute.Name, BuildAttributeMetadata(model, attribute));
        }

        // A blank plural becomes Name plus "s". The page size is the screen value if it is
        // positive, otherwise the model default, clamped to 5..200: a screen value of 3 becomes 5,
        // and 0 with a default of 500 becomes 200.
        return new PhpArray()
            .Add("route", entity.Route)
            .Add("table", entity.TableName)
            .Add("name", entity.Name)
            .Add("plural", string.IsNullOrWhiteSpace(entity.PluralName) ? entity.Name + "s" : entity.PluralName)
            .Add("description", entity.Description)
            .Add("icon", KnownIcons.Contains(entity.Icon) ? entity.Icon : "table")
            .Add("display_attribute", display?.Name ?? "")
            .Add("list_columns", listAttributes.Select(a => a.Name).ToList())
            .Add("form_attributes", formAttributes.Select(a => a.Name).ToList())
            .Add("search", searchAttributes.Select(a => a.Name).ToList())
            .Add("filters", filterAttributes.Select(a => a.Name).ToList())
            .Add("page_size", Math.Clamp(entity.Screen.PageSize > 0 ? entity.Screen.PageSize : model.Generation.DefaultPageSize, 5, 200))
            .Add("allow_create", entity.Screen.AllowCreate)
            .Add("allow_edit", entity.Screen.AllowEdit)
            .Add("allow_delete", entity.Screen.AllowDelete)
            .Add("attributes", attributes);
    }

    /// <summary>
    /// Renders one attribute's metadata. For references it adds the target's table, route and
    /// display column, so the PHP side can show a readable label instead of an id.
    /// </summary>
    private static PhpArray BuildAttributeMetadata(ApplicationModel model, AttributeDefinition attribute)
    {
        PhpArray? reference = null;
        if (attribute.Type == AttributeType.Reference)
        {
            // This repeats the validation check, so calling it without prior validation still
            // fails loudly on a dangling reference.
            var target = model.FindEntity(attribute.ReferenceEntityId)
                ?? throw new InvalidOperationException($"Referencia sin destino en «{attribute.Name}».");
            var display = target.DisplayAttribute ?? target.Attributes.FirstOrDefault();
            // If the target has no attributes, the display column falls back to "id" and the label
            // falls back to the target entity's name.
            reference = new PhpArray()
                .Add("table", target.TableName)
                .Add("route", target.Route)
                .Add("display_column", display?.ColumnName ?? "id")
                .Add("display_label", display?.Label ?? target.Name);
        }

        // A blank label is derived from the name through Names.Humanize. A non-reference attribute
        // keeps reference null, which renders as PHP null.
        return new PhpArray()
            .Add("name", attribute.Name)
            .Add("column", attribute.ColumnName)
            .Add("label", string.IsNullOrWhiteSpace(attribute.Label) ? Names.Humanize(attribute.Name) : attribute.Label)
            .Add("type", PhpType(attribute.Type))
            .Add("required", attribute.Required)
            .Add("unique", attribute.Unique)
            .Add("length", EffectiveLength(attribute))
            .Add("default", NormalizeDefault(attribute))
            .Add("options", attribute.Options)
            .Add("help", attribute.HelpText)
            .Add("reference", reference);
    }

    /// <summary>
    /// Maps the configured column ids to attributes and silently drops ids that no longer exist. If
    /// nothing remains, it uses the first four attributes. It puts the display attribute first when
    /// it is missing, removes duplicate ids keeping the first, and keeps at most six. Example:
    /// seven configured columns without the display attribute become eight, and the result is the
    /// display attribute followed by the first five configured ones.
    /// </summary>
    private static List<AttributeDefinition> ResolveListAttributes(EntityDefinition entity, AttributeDefinition? display)
    {
        List<AttributeDefinition> selected = entity.Screen.ListColumnAttributeIds
            .Select(entity.FindAttribute)
            .Where(a => a is not null)
            .Cast<AttributeDefinition>()
            .ToList();
        if (selected.Count == 0)
            selected = entity.Attributes.Take(4).ToList();
        if (display is not null && selected.All(a => a.Id != display.Id))
            selected.Insert(0, display);
        // GroupBy keeps groups in order of first appearance, so deduplication preserves the chosen
        // column order.
        return selected.GroupBy(a => a.Id).Select(g => g.First()).Take(6).ToList();
    }

    /// <summary>
    /// Configured form attributes are deduplicated but not capped. If none are configured, or none
    /// of the ids resolve, every attribute is used in declaration order.
    /// </summary>
    private static List<AttributeDefinition> ResolveFormAttributes(EntityDefinition entity)
    {
        List<AttributeDefinition> selected = entity.Screen.FormAttributeIds
            .Select(entity.FindAttribute)
            .Where(a => a is not null)
            .Cast<AttributeDefinition>()
            .ToList();
        return selected.Count > 0
            ? selected.GroupBy(a => a.Id).Select(g => g.First()).ToList()
            : entity.Attributes.ToList();
    }

    /// <summary>
    /// Keeps only searchable types from the configured ids. If none qualify, it uses the first five
    /// searchable attributes in declaration order; the result can still be empty when the entity
    /// has no searchable type. It removes duplicates and keeps at most eight.
    /// </summary>
    private static List<AttributeDefinition> ResolveSearchAttributes(EntityDefinition entity)
    {
        List<AttributeDefinition> selected = entity.Screen.SearchAttributeIds
            .Select(entity.FindAttribute)
            .Where(a => a is not null && IsSearchable(a.Type))
            .Cast<AttributeDefinition>()
            .ToList();
        if (selected.Count == 0)
            selected = entity.Attributes.Where(a => IsSearchable(a.Type)).Take(5).ToList();
        return selected.GroupBy(a => a.Id).Select(g => g.First()).Take(8).ToList();
    }

    /// <summary>
    /// Filters are not taken from the screen settings: the first eight Enum, Boolean or Reference
    /// attributes in declaration order are used.
    /// </summary>
    private static List<AttributeDefinition> ResolveFilterAttributes(EntityDefinition entity) =>
        entity.Attributes
            .Where(a => a.Type is AttributeType.Enum or AttributeType.Boolean or AttributeType.Reference)
            .Take(8)
            .ToList();

    /// <summary>
    /// Decimal, currency, date and time, boolean, reference, file and JSON attributes are never
    /// offered for text search.
    /// </summary>
    private static bool IsSearchable(AttributeType type) =>
        type is AttributeType.Text or AttributeType.LongText or AttributeType.Integer
            or AttributeType.Email or AttributeType.Phone or AttributeType.Url
            or AttributeType.Enum;

    /// <summary>
    /// An explicit length always wins, even 0 because only null is tested. Otherwise text and email
    /// get 255, phone 40, URL 500 and enum 120. All other types get null, which renders as PHP
    /// null.
    /// </summary>
    private static int? EffectiveLength(AttributeDefinition attribute)
    {
        if (attribute.Length is not null)
            return attribute.Length;
        return attribute.Type switch
        {
            AttributeType.Text => 255,
            AttributeType.Email => 255,
            AttributeType.Phone => 40,
            AttributeType.Url => 500,
            AttributeType.Enum => 120,
            _ => null
        };
    }

    /// <summary>
    /// A blank default becomes null. A Boolean default is trimmed and maps to "1" only for "true"
    /// (any case) or "1"; anything else, such as "yes", becomes "0". Defaults of other types are
    /// returned as written, untrimmed.
    /// </summary>
    private static string? NormalizeDefault(AttributeDefinition attribute)
    {
        string? value = attribute.DefaultValue;
        if (string.IsNullOrWhiteSpace(value))
            return null;
        if (attribute.Type == AttributeType.Boolean)
        {
            string normalized = value.Trim();
            return normalized.Equals("true", StringComparison.OrdinalIgnoreCase) || normalized == "1" ? "1" : "0";
        }
        return value;
    }

    /// <summary>
    /// Maps each attribute type to the type name the PHP runtime expects; any unlisted value falls
    /// back to "text".
    /// </summary>
    private static string PhpType(AttributeType type) => type switch
    {
        AttributeType.Text => "text",
        AttributeType.LongText => "longText",
        AttributeType.Integer => "integer",
        AttributeType.Decimal => "decimal",
        AttributeType.Currency => "currency",
        AttributeType.Boolean => "boolean",
        AttributeType.Date => "date",
        AttributeType.DateTime => "dateTime",
        AttributeType.Time => "time",
        AttributeType.Email => "email",
        AttributeType.Phone => "phone",
        AttributeType.Url => "url",
        AttributeType.Enum => "enum",
        AttributeType.Reference => "reference",
        AttributeType.File => "file",
        AttributeType.Json => "json",
        _ => "text"
    };

    /// <summary>
    /// Each schema statement becomes one single-quoted PHP string inside the statements list, in
    /// plan order, under the fixed migration name.
    /// </summary>
    private static string BuildMigrationPhp(SchemaPlan schema)
    {
        var sb = new StringBuilder();
        sb.AppendLine("<?php");
        sb.AppendLine("declare(strict_types=1);");
        sb.AppendLine();
        sb.AppendLine("// Migración inicial generada por GalrerenStudio.");
        sb.AppendLine();
        sb.AppendLine("return [");
        sb.AppendLine("    'name' => '0001_initial',");
        sb.AppendLine("    'statements' => [");
        foreach (string statement in schema.Statements)
        {
            sb.Append("        ").Append(PhpString(statement)).AppendLine(",");
        }

        sb.AppendLine("    ],");
        sb.AppendLine("];");
        return sb.ToString();
    }

    /// <summary>
    /// Writes the same statements as the PHP migration, unescaped and separated by blank lines. The
    /// header comments record the model name and version, the dialect name and the model hash.
    /// </summary>
    private static string BuildMigrationSql(
        ApplicationModel model,
        ISqlDialect dialect,
        SchemaPlan schema,
        string sourceHash)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"-- GalrerenStudio · {model.Name} {model.Version}");
        sb.AppendLine($"-- Motor: {dialect.Name}");
        sb.AppendLine($"-- Huella del modelo: {sourceHash}");
        sb.AppendLine("-- Migración inicial. Aplícala con: php bin/migrate.php");
        sb.AppendLine();
        foreach (string statement in schema.Statements)
        {
            sb.AppendLine(statement);
            sb.AppendLine();
        }

        return sb.ToString();
    }

    private static string BuildReadme(ApplicationModel model, DatabaseEngine engine, bool preview)
    {
        // Creates its own dialect from the same engine; here it is used only for the engine name
        // in the requirements line.
        var dialect = DialectFactory.Create(engine);
        string dbName = model.Database.DefaultDatabaseName(model.Name);
        var sb = new StringBuilder();

        sb.AppendLine($"# {model.Name}");
        sb.AppendLine();
        if (!string.IsNullOrWhiteSpace(model.Description))
        {
            sb.AppendLine(model.Description.Trim());
            sb.AppendLine();
        }

        sb.AppendLine("Aplicación administrativa generada con **GalrerenStudio**.");
        sb.AppendLine();
        if (preview)
        {
            sb.AppendLine("> Esta copia se generó para **vista previa** con SQLite en `storage/preview.sqlite`.");
            sb.AppendLine("> La aplicación definitiva usará el motor configurado en el proyecto.");
            sb.AppendLine();
        }

        sb.AppendLine("## Requisitos");
        sb.AppendLine();
        sb.AppendLine("- PHP 8.1 o superior con las extensiones `pdo`, `mbstring`, `fileinfo` y `json`.");
        sb.AppendLine(engine == DatabaseEngine.Sqlite
            ? "- SQLite (incluido en PHP mediante PDO)."
            : $"- {dialect.Name} 10.5+ / 8.0+ con el controlador `pdo_mysql`.");
        sb.AppendLine("- Un servidor web con la carpeta `public/` como raíz del sitio.");
        sb.AppendLine();

        sb.AppendLine("## Puesta en marcha");
        sb.AppendLine();
        sb.AppendLine("1. Crea la base de datos y aplica el esquema:");
        sb.AppendLine();
        sb.AppendLine("   ```bash");
        sb.AppendLine("   php bin/migrate.php");
        sb.AppendLine("   ```");
        sb.AppendLine();
        // The SQLite path mentioned here matches the non-preview sqlite_path written by
        // BuildConfig.
        if (engine == DatabaseEngine.Sqlite)
        {
            sb.AppendLine("   El archivo SQLite se crea automáticamente en `storage/app.sqlite`.");
        }
        else
        {
            sb.AppendLine($"   Configura antes las credenciales con `CYLAFEN_DB_PASSWORD` (usuario `{model.Database.User}` en `{dbName}`).");
            sb.AppendLine("   La base de datos debe existir; el usuario de conexión necesita permisos de creación de tablas.");
        }

        sb.AppendLine();
        sb.AppendLine("2. Define la contraseña del administrador inicial:");
        sb.AppendLine();
        sb.AppendLine("   ```bash");
        sb.AppendLine("   export CYLAFEN_ADMIN_PASSWORD=\"una-clave-larga-y-unica\"");
        sb.AppendLine("   ```");
        sb.AppendLine();
        sb.AppendLine($"   Si no se define, se usa `admin123` (cámbiala al entrar). Correo inicial: `{AdminEmail(model)}`.");
        sb.AppendLine();
        sb.AppendLine("3. Arranca la aplicación:");
        sb.AppendLine();
        sb.AppendLine("   ```bash");
        sb.AppendLine("   php -S 127.0.0.1:8080 -t public");
        sb.AppendLine("   ```");
        sb.AppendLine();
        sb.AppendLine("   Abre `http://127.0.0.1:8080/index.php`. En Apache o Nginx, apunta el *document root* a `public/`.");
        sb.AppendLine();
        // The connection summary reuses DatabaseHost and DefaultDatabaseName, so it matches what
        // BuildConfig wrote.
        if (engine != DatabaseEngine.Sqlite)
        {
            sb.AppendLine($"   Conexión configurada en `app/config.php`: `{dbName}` en `{DatabaseHost(model)}:{model.Database.Port}`. La contraseña **no** se guarda en el archivo.");
            sb.AppendLine();
        }

        sb.AppendLine("## Estructura");
        sb.AppendLine();
        sb.AppendLine("```");
        sb.AppendLine("app/            Núcleo de la aplicación (config, controladores, vistas).");
        sb.AppendLine("app/custom/     Código propio. GalrerenStudio nunca lo sobrescribe.");
        sb.AppendLine("bin/migrate.php Aplicador de migraciones.");
        sb.AppendLine("migrations/     Esquema versionado en PHP y SQL.");
        sb.AppendLine("public/         Único directorio expuesto por el servidor web.");
        sb.AppendLine("storage/        Base de datos SQLite, subidas y registros. Fuera de public/.");
        sb.AppendLine(".cylafen/         Manifiesto de generación (hashes de archivos).");
        sb.AppendLine("```");
        sb.AppendLine();

        sb.AppendLine("## Módulos incluidos");
        sb.AppendLine();
        sb.AppendLine("- Autenticación con sesiones endurecidas, *hash* de contraseñas y bloqueo temporal por intentos fallidos.");
        sb.AppendLine("- Roles: Administrador, Operador y Consulta, con permisos comprobados en el servidor.");
        sb.AppendLine("- CRUD completo, búsqueda, filtros, ordenación, paginación y exportación CSV.");
        sb.AppendLine("- Relaciones con integridad referencial y navegación entre fichas.");
        sb.AppendLine("- Subida de archivos validada por tamaño, extensión y tipo MIME, fuera de `public/`.");
        sb.AppendLine("- API JSON de solo lectura/escritura con CSRF y control de permisos.");
        sb.AppendLine("- Registro de actividad y panel de inicio con indicadores.");
        sb.AppendLine();

        sb.AppendLine("## Entidades");
        sb.AppendLine();
        sb.AppendLine("| Entidad | Ruta | Tabla | Campos |");
        sb.AppendLine("| --- | --- | --- | --- |");
        foreach (var entity in model.Entities)
        {
            // Uses the plural only when it is non-null and non-empty, with no "s" added. Names are
            // passed through EscapeTable so a '|' cannot break the Markdown table.
            sb.AppendLine($"| {EscapeTable(entity.PluralName is { Length: > 0 } ? entity.PluralName : entity.Name)} | `{entity.Route}` | `{entity.TableName}` | {entity.Attributes.Count} |");
        }

        sb.AppendLine();
        sb.AppendLine("## API REST");
        sb.AppendLine();
        // With no entities, the API examples fall back to a sample route name.
        string firstRoute = model.Entities.FirstOrDefault()?.Route ?? "clientes";
        sb.AppendLine("Todas las rutas usan el front controller y la sesión web:");
        sb.AppendLine();
        sb.AppendLine("```");
        sb.AppendLine($"GET    index.php?r=api/{firstRoute}          Lista paginada (q, page, sort, dir, filter, value)");
        sb.AppendLine($"GET    index.php?r=api/{firstRoute}/1        Obtiene un registro");
        sb.AppendLine($"POST   index.php?r=api/{firstRoute}          Crea (JSON o formulario)");
        sb.AppendLine($"PUT    index.php?r=api/{firstRoute}/1        Actualiza");
        sb.AppendLine($"DELETE index.php?r=api/{firstRoute}/1        Elimina");
        sb.AppendLine("```");
        sb.AppendLine();
        sb.AppendLine("Las escrituras requieren la cabecera `X-CSRF-Token` con el valor de `<meta name=\"csrf-token\">` y la cookie de sesión. Las respuestas usan `{ data, meta }` o `{ errors }`.");
        sb.AppendLine();

        sb.AppendLine("## Regeneración y código propio");
        sb.AppendLine();
        sb.AppendLine("- GalrerenStudio reescribe los archivos generados solo si no los has modificado.");
        sb.AppendLine("- Si un archivo generado cambia, tu versión se conserva y la propuesta aparece como `<archivo>.cylafen-new`.");
        sb.AppendLine("- Todo lo que esté en `app/custom/` y `storage/` es tuyo y nunca se sobrescribe.");
        sb.AppendLine("- El manifiesto `.cylafen/manifest.json` guarda los hashes de la última generación.");
        sb.AppendLine("- Amplía la aplicación desde `app/custom/hooks.php` o con tus propias clases y vistas.");
        sb.AppendLine();

        sb.AppendLine("## Seguridad");
        sb.AppendLine();
        sb.AppendLine("- Consultas preparadas y identificadores citados según el motor.");
        sb.AppendLine("- Escape HTML en todas las vistas y cabeceras CSP, `nosniff` y `X-Frame-Options`.");
        sb.AppendLine("- Token CSRF en formularios y API; sesiones con `HttpOnly`, `SameSite=Lax` y renovación de identificador al entrar.");
        sb.AppendLine("- Permisos por rol en el backend, no solo en la interfaz.");
        sb.AppendLine("- Cambia la contraseña inicial y sirve siempre la aplicación por HTTPS en producción.");

        return sb.ToString();
    }

    /// <summary>
    /// Backslash-escapes pipes for Markdown table cells, so "A|B" becomes "A\|B".
    /// </summary>
    private static string EscapeTable(string value) => value.Replace("|", "\\|");

    /// <summary>
    /// Reads an embedded resource as UTF-8 text and throws InvalidOperationException naming the
    /// resource when it is missing. The stream and reader are disposed after reading.
    /// </summary>
    private static string ReadResource(string relativePath)
    {
        var assembly = typeof(PhpGenerator).Assembly;
        string name = ResourcePrefix + relativePath.Replace('/', '.');
        using var stream = assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException($"Falta el recurso embebido «{name}».");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped; in the reverse order the backslash added
    /// before each quote would itself be doubled. Example: O'Brien\x becomes 'O\'Brien\\x'.
    /// </summary>
    private static string PhpString(string value) =>
        "'" + value.Replace("\\", "\\\\").Replace("'", "\\'") + "'";

    /// <summary>
    /// Converts a single value to PHP literal source. Numbers use the invariant culture so doubles
    /// always use '.' as the decimal point. A string list is rendered inline on one line, and any
    /// other type throws. A boxed nullable with no value arrives as null and renders as null.
    /// </summary>
    private static string RenderPhp(object? value, int indent)
    {
        return value switch
        {
            null => "null",
            bool b => b ? "true" : "false",
            int i => i.ToString(CultureInfo.InvariantCulture),
            long l => l.ToString(CultureInfo.InvariantCulture),
            double d => d.ToString(CultureInfo.InvariantCulture),
            string s => PhpString(s),
            PhpRaw raw => raw.Code,
            PhpArray arr => arr.Render(indent),
            IEnumerable<string> list => "[" + string.Join(", ", list.Select(PhpString)) + "]",
            _ => throw new InvalidOperationException($"Valor PHP no soportado: {value.GetType().Name}.")
        };
    }

    /// <summary>
    /// Ordered builder for a PHP array literal. It keeps insertion order and does not merge
    /// repeated keys; a repeated key would render twice, and PHP keeps the last one.
    /// </summary>
    private sealed class PhpArray
    {
        /// <summary>
        /// A null key renders the value as a positional element; Add always supplies a key.
        /// </summary>
        private readonly List<(string? Key, object? Value)> _items = new();

        public PhpArray Add(string key, object? value)
        {
            _items.Add((key, value));
            return this;
        }

        /// <summary>
        /// Returns "[]" when empty. Otherwise it indents items by four spaces per level below the
        /// current one, puts a trailing comma after every item, and places the closing bracket at
        /// the current level. Lines end with "\n".
        /// </summary>
        public string Render(int indent = 0)
        {
            if (_items.Count == 0)
                return "[]";
            // Example: at indent 1, items get 8 spaces and the closing bracket gets 4.
            string ind = new(' ', (indent + 1) * 4);
            string end = new(' ', indent * 4);
            var sb = new StringBuilder("[\n");
            foreach (var (key, value) in _items)
            {
                sb.Append(ind);
                if (key is not null)
                    sb.Append(PhpString(key)).Append(" => ");
                // Nested arrays are rendered one level deeper through RenderPhp, which calls back
                // into Render.
                sb.Append(RenderPhp(value, indent + 1)).Append(",\n");
            }

            sb.Append(end).Append(']');
            return sb.ToString();
        }
    }

    /// <summary>Fragmento PHP ya listo para insertar tal cual.</summary>
    private sealed record PhpRaw(string Code);
}
