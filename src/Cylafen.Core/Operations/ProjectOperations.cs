/*
 * Three operations that edit project-level settings: identity and version, the database target,
 * and generation options. Optional properties left null mean "leave unchanged", and provided
 * strings are trimmed before they are stored. Out-of-range values throw DomainOperationException
 * with their own code, so the engine rejects the whole batch. Describe only summarizes the request
 * and reads nothing from the model.
 */
using Cylafen.Core.Model;

namespace Cylafen.Core.Operations;

/// <summary>Changes the project's identity/version. Only fields that are set are touched.</summary>
public sealed class SetProjectInfoOperation : ModelOperation
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? Version { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public override string Kind => "setProjectInfo";

    public override string Describe(ApplicationModel model)
    {
        var parts = new List<string>();
        // A blank name is skipped here but throws in Apply, so a rejected batch can still have
        // produced this text.
        if (!string.IsNullOrWhiteSpace(Name)) parts.Add($"nombre «{Name.Trim()}»");
        // Any non-null Description is listed, even an empty one, because Apply stores it to clear
        // the description.
        if (Description is not null) parts.Add("descripción");
        if (!string.IsNullOrWhiteSpace(Version)) parts.Add($"versión {Version.Trim()}");
        return parts.Count == 0 ? "Sin cambios de proyecto" : "Actualizar proyecto: " + string.Join(", ", parts);
    }

    public override void Apply(ApplicationModel model)
    {
        if (Name is not null)
        {
            var name = Name.Trim();
            // A name that trims to empty throws OP-PROJECT-NAME; null leaves the current name
            // alone.
            if (name.Length == 0)
                throw new DomainOperationException("OP-PROJECT-NAME", "El proyecto necesita un nombre.");
            model.Name = name;
        }

        if (Description is not null) model.Description = Description.Trim();

        if (Version is not null)
        {
            var version = Version.Trim();
            // A blank version is silently ignored, unlike a blank name, which throws.
            if (version.Length > 0) model.Version = version;
        }
    }
}

/// <summary>Changes the persistence target (SQLite / MySQL / MariaDB) and its connection parameters.</summary>
public sealed class SetDatabaseOperation : ModelOperation
{
    public DatabaseEngine Engine { get; set; }
    public string? Host { get; set; }
    public int? Port { get; set; }
    public string? DatabaseName { get; set; }
    public string? User { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public override string Kind => "setDatabase";

    public override string Describe(ApplicationModel model)
    {
        var engine = Engine switch
        {
            DatabaseEngine.Sqlite => "SQLite",
            DatabaseEngine.MariaDb => "MariaDB",
            _ => "MySQL"
        };
        return $"Cambiar persistencia a {engine}";
    }

    public override void Apply(ApplicationModel model)
    {
        // Engine is not nullable, so it is always written; a payload that omits it applies the
        // enum's default value.
        model.Database.Engine = Engine;
        if (Host is not null) model.Database.Host = Host.Trim();
        if (Port is { } port)
        {
            // e.g. 0 or 70000 throw OP-DB-PORT; the stored port only changes when the value is in
            // range.
            if (port is < 1 or > 65535)
                throw new DomainOperationException("OP-DB-PORT", "El puerto debe estar entre 1 y 65535.");
            model.Database.Port = port;
        }
        if (DatabaseName is not null) model.Database.DatabaseName = DatabaseName.Trim();
        if (User is not null) model.Database.User = User.Trim();

        // A SQLite file is local by definition — keep the defaults sane if someone switches on a whim.
        if (Engine == DatabaseEngine.Sqlite)
        {
            model.Database.Host = "127.0.0.1";
            model.Database.Port = 3306;
        }
    }
}

/// <summary>Updates the generation options. Only fields that are set are touched.</summary>
public sealed class SetGenerationSettingsOperation : ModelOperation
{
    public string? Namespace { get; set; }
    public bool? IncludeSampleData { get; set; }
    public int? DefaultPageSize { get; set; }
    public string? AdminEmail { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public override string Kind => "setGenerationSettings";

    /// <summary>
    /// A fixed text; it does not say which settings change.
    /// </summary>
    public override string Describe(ApplicationModel model) => "Actualizar opciones de generación";

    public override void Apply(ApplicationModel model)
    {
        if (Namespace is not null)
        {
            var ns = Namespace.Trim();
            if (ns.Length == 0)
                throw new DomainOperationException("OP-GEN-NAMESPACE", "El espacio de nombres no puede estar vacío.");
            model.Generation.Namespace = ns;
        }

        // Being nullable lets the JSON omit the flag, while an explicit false is applied as a real
        // value.
        if (IncludeSampleData is { } sample) model.Generation.IncludeSampleData = sample;

        if (DefaultPageSize is { } pageSize)
        {
            // e.g. 4 or 201 throw OP-GEN-PAGE, while both 5 and 200 are accepted.
            if (pageSize is < 5 or > 200)
                throw new DomainOperationException("OP-GEN-PAGE", "El tamaño de página debe estar entre 5 y 200.");
            model.Generation.DefaultPageSize = pageSize;
        }

        // Only trimmed; this operation does not check the address format.
        if (AdminEmail is not null) model.Generation.AdminEmail = AdminEmail.Trim();
    }
}
