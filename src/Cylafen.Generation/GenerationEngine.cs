using System.Security.Cryptography;
using System.Text;
using Cylafen.Core.Model;
using Cylafen.Core.Serialization;
using Cylafen.Core.Validation;

namespace Cylafen.Generation;

/// <summary>Especificación de un archivo producido por un generador.</summary>
public sealed class GeneratedFile
{
    /// <summary>Ruta relativa (POSIX) dentro de la carpeta generada.</summary>
    public required string Path { get; init; }
    /// <summary>Contenido final del archivo.</summary>
    public required string Content { get; init; }
    /// <summary>Si es true, el archivo es del usuario y jamás se sobrescribe.</summary>
    public bool UserOwned { get; init; }
}

/// <summary>
/// Un generador traduce un modelo validado en archivos de código. El motor es genérico:
/// cada generador (PHP hoy, otros mañana) es un plugin que implementa esta interfaz.
/// </summary>
public interface IGenerator
{
    /// <summary>Identificador estable del generador (p. ej. «php»).</summary>
    string Id { get; }
    /// <summary>Nombre para mostrar en la interfaz.</summary>
    string DisplayName { get; }
    /// <summary>Versión del generador; se guarda en el manifiesto.</summary>
    string Version { get; }
    /// <summary>Produce los archivos. Debe ser determinista: mismo modelo, misma salida.</summary>
    IEnumerable<GeneratedFile> Generate(GenerationContext context);
}

public sealed class GenerationContext
{
    public required ApplicationModel Model { get; init; }
    public required GenerationRequest Request { get; init; }
}

public sealed class GenerationRequest
{
    /// <summary>Carpeta donde se escribe el proyecto generado.</summary>
    public required string OutputDirectory { get; init; }
    /// <summary>Si es true, se genera una copia para la vista previa (el generador PHP la fuerza a SQLite).</summary>
    public bool Preview { get; init; }
}

/// <summary>Estado de un archivo tras una generación.</summary>
public enum GeneratedFileStatus
{
    Written,
    Unchanged,
    Preserved,
    /// <summary>
    /// Conflict: the local file was kept and the new version written beside it with ProposedSuffix.
    /// </summary>
    Conflict,
    OrphanRemoved,
    OrphanKept
}

public sealed record GeneratedFileResult(string Path, GeneratedFileStatus Status, string? Hash);

public sealed record GenerationConflict(string Path, string Reason, string? ProposedFile = null);

public sealed class GenerationReport
{
    public bool Success { get; set; }
    public ValidationReport? Validation { get; set; }
    public string OutputDirectory { get; set; } = "";
    public string ManifestPath { get; set; } = "";
    public string SourceHash { get; set; } = "";
    public List<GeneratedFileResult> Files { get; } = new();
    public List<GenerationConflict> Conflicts { get; } = new();
    public List<string> OrphansRemoved { get; } = new();
    public List<string> Errors { get; } = new();

    public int WrittenCount => Files.Count(f => f.Status == GeneratedFileStatus.Written);
    public int UnchangedCount => Files.Count(f => f.Status == GeneratedFileStatus.Unchanged);
    public int PreservedCount => Files.Count(f => f.Status == GeneratedFileStatus.Preserved);
    public bool HasConflicts => Conflicts.Count > 0;

    /// <summary>
    /// Errors take precedence over conflicts in the summary.
    /// </summary>
    public string Summary => Errors.Count > 0
        ? $"Generación fallida: {Errors.Count} error(es)."
        : HasConflicts
            ? $"{WrittenCount} archivo(s) escritos, {Conflicts.Count} conflicto(s) conservados."
            : $"{WrittenCount} archivo(s) escritos, {UnchangedCount} sin cambios.";
}

/// <summary>Manifiesto de la última generación: estado confirmado de cada archivo.</summary>
public sealed class GenerationManifest
{
    public const string CurrentFormat = "cylafen-generation-manifest";
    public const int CurrentFormatVersion = 1;

    public string Format { get; set; } = CurrentFormat;
    public int FormatVersion { get; set; } = CurrentFormatVersion;
    public string Generator { get; set; } = "";
    public string GeneratorVersion { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public string AppName { get; set; } = "";
    public string SourceHash { get; set; } = "";
    public string GeneratedAt { get; set; } = "";
    /// <summary>Ruta relativa (POSIX) → hash del contenido tal como quedó escrito.</summary>
    public SortedDictionary<string, string> Files { get; set; } = new(StringComparer.Ordinal);
    /// <summary>Rutas que siempre son del usuario, aunque en un momento fueron plantilla.</summary>
    public List<string> UserOwned { get; set; } = new();
}

/// <summary>
/// Genera y actualiza la aplicación. Jamás sobrescribe en silencio: lo que cambió por
/// fuera se conserva y la nueva versión se escribe al lado como *.cylafen-new.
/// </summary>
public sealed class GenerationEngine
{
    public const string ManifestDirectory = ".cylafen";
    public const string ManifestFileName = "manifest.json";
    public const string ProposedSuffix = ".cylafen-new";

    /// <summary>
    /// Carpetas que pertenecen al usuario: sus archivos jamás se borran como obsoletos.
    /// </summary>
    private static readonly string[] UserOwnedRoots = ["app/custom/", "storage/"];

    /// <summary>
    /// No BOM is written, so the bytes on disk hash the same as Hash() over the same normalized
    /// string; a BOM would make every later comparison differ.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(false);

    private readonly ModelValidator _validator;

    public GenerationEngine(ModelValidator? validator = null)
    {
        _validator = validator ?? new ModelValidator();
    }

    public GenerationReport Generate(ApplicationModel model, IGenerator generator, GenerationRequest request)
    {
        // Filled in early so even a report that fails validation carries a folder; SafeFullPath
        // falls back to the raw string if it cannot resolve.
        var report = new GenerationReport { OutputDirectory = SafeFullPath(request.OutputDirectory) };

        // 1. Validar. Un modelo con errores no produce código: un proyecto a medio generar es peor
        //    que ninguno.
        var validation = _validator.Validate(model, true);
        report.Validation = validation;
        if (validation.HasErrors)
        {
            report.Errors.Add("El modelo tiene errores de validación; no se generó nada.");
            report.Success = false;
            return report;
        }

        string output;
        try
        {
            // Resolved again here, inside the try, so a malformed path becomes a report error
            // instead of an exception.
            output = Path.GetFullPath(request.OutputDirectory);
            Directory.CreateDirectory(output);
        }
        catch (Exception ex)
        {
            report.Errors.Add("No se pudo preparar la carpeta de salida: " + ex.Message);
            report.Success = false;
            return report;
        }
        report.OutputDirectory = output;
        report.SourceHash = CylafenJson.Hash(model);

        // 2. Producción de archivos.
        List<GeneratedFile> generated;
        try
        {
            // ToList runs lazy generators inside the try, so an exception thrown mid-enumeration
            // is reported here rather than escaping later.
            generated = generator.Generate(new GenerationContext { Model = model, Request = request }).ToList();
        }
        catch (Exception ex)
        {
            report.Errors.Add($"El generador «{generator.DisplayName}» falló: {ex.Message}");
            report.Success = false;
            return report;
        }
        // An empty result is an error, so an empty run never reaches orphan cleanup, which would
        // delete every unmodified file from the last run.
        if (generated.Count == 0)
        {
            report.Errors.Add("El generador no produjo ningún archivo.");
            report.Success = false;
            return report;
        }

        var files = Normalize(generated, report);
        if (files is null)
        {
            report.Success = false;
            return report;
        }

        // 3. Estado confirmado anterior.
        string manifestPath = Path.Combine(output, ManifestDirectory, ManifestFileName);
        var previous = LoadManifest(manifestPath);

        // 4. Escritura respetando propiedad, cambios de usuario y hashes.
        var newHashes = new SortedDictionary<string, string>(StringComparer.Ordinal);
        var newUserOwned = new SortedSet<string>(StringComparer.Ordinal);
        // Ordinal order keeps the report order independent of the generator's output order.
        foreach (var file in files.Values.OrderBy(f => f.Path, StringComparer.Ordinal))
        {
            // The hash is taken over normalized content because WriteText writes exactly that, so
            // HashFile on an untouched file returns this same value on the next run.
            string hash = Hash(NormalizeContent(file.Content));
            if (file.UserOwned) newUserOwned.Add(file.Path);

            try
            {
                string target = CombineSafe(output, file.Path);
                string proposed = target + ProposedSuffix;
                var status = Resolve(file, target, proposed, hash, previous, report);
                // The recorded hash is that of the generated content, whatever status Resolve
                // returned.
                newHashes[file.Path] = hash;
                report.Files.Add(new GeneratedFileResult(file.Path, status, hash));
            }
            catch (Exception ex)
            {
                report.Errors.Add($"{file.Path}: {ex.Message}");
                // No se escribió: el estado confirmado sigue siendo el anterior.
                if (previous is not null && previous.Files.TryGetValue(file.Path, out var confirmed)) newHashes[file.Path] = confirmed;
            }
        }

        // 5. Limpieza: lo que el manifiesto anterior definía y la nueva generación ya no produce.
        //    Solo se borra si NO fue modificado; si cambió, no se borra ni como *.cylafen-new.
        if (previous is not null)
            RemoveOrphans(output, files, previous, report);

        // 6. Manifiesto.
        try
        {
            // The manifest is written even after per-file errors; paths that failed keep their
            // previous hash.
            WriteManifest(manifestPath, generator, model, newHashes, newUserOwned);
            report.ManifestPath = manifestPath;
        }
        catch (Exception ex)
        {
            report.Errors.Add("No se pudo escribir el manifiesto de generación: " + ex.Message);
        }

        // Manifest and orphan errors also make the run unsuccessful.
        report.Success = report.Errors.Count == 0;
        return report;
    }

    // ------------------------------------------------------------------
    //  Decisión por archivo
    // ------------------------------------------------------------------

    private static GeneratedFileStatus Resolve(
        GeneratedFile file, string target, string proposed, string hash, GenerationManifest? previous, GenerationReport report)
    {
        // A missing target is written even when the file is user-owned: ownership only protects a
        // file that already exists.
        if (!File.Exists(target))
        {
            WriteText(target, file.Content);
            return GeneratedFileStatus.Written;
        }

        string currentHash = HashFile(target);

        // Ya está al día con la nueva generación.
        if (string.Equals(currentHash, hash, StringComparison.OrdinalIgnoreCase))
        {
            // A proposal left by an earlier conflict is stale once the target matches, so it is
            // removed.
            if (File.Exists(proposed)) File.Delete(proposed);
            return GeneratedFileStatus.Unchanged;
        }

        // El usuario lo posee: nunca se toca, y no se genera propuesta.
        if (file.UserOwned)
            return GeneratedFileStatus.Preserved;

        // Plantilla sin cambios locales: si coincide exactamente con lo confirmado en la generación
        // anterior, el usuario no la modificó, así que se adopta la versión actual sin ruido.
        if (previous is not null
            && previous.Files.TryGetValue(file.Path, out var previousHash)
            && string.Equals(previousHash, currentHash, StringComparison.OrdinalIgnoreCase))
        {
            WriteText(target, file.Content);
            if (File.Exists(proposed)) File.Delete(proposed);
            return GeneratedFileStatus.Written;
        }

        // Local: se conserva intacto y la nueva versión se escribe al lado.
        WriteText(proposed, file.Content);
        report.Conflicts.Add(new GenerationConflict(
            file.Path,
            "El archivo cambió desde la última generación; se conservó tu versión.",
            file.Path + ProposedSuffix));
        return GeneratedFileStatus.Conflict;
    }

    // ------------------------------------------------------------------
    //  Limpieza de huérfanos
    // ------------------------------------------------------------------

    private static void RemoveOrphans(
        string output, IReadOnlyDictionary<string, GeneratedFile> current, GenerationManifest previous, GenerationReport report)
    {
        // Ordered traversal keeps the report order stable between runs.
        foreach (var (path, recordedHash) in previous.Files.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            if (current.ContainsKey(path)) continue;     // Sigue siendo generado: ya se procesó.
            if (IsUserOwnedPath(path) || previous.UserOwned.Contains(path)) continue; // Pertenece al usuario, jamás se borra.

            string absolute;
            // A recorded path that no longer combines inside the output folder is skipped, not
            // deleted.
            try { absolute = CombineSafe(output, path); }
            catch { continue; }

            if (!File.Exists(absolute)) continue;

            // An orphan is deleted only when its bytes still match what the last generation wrote.
            if (string.Equals(HashFile(absolute), recordedHash, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    File.Delete(absolute);
                    report.OrphansRemoved.Add(path);
                }
                catch (Exception ex)
                {
                    report.Errors.Add($"{path}: no se pudo eliminar el archivo obsoleto ({ex.Message}).");
                }
            }
            else
            {
                // Fue modificado: se conserva y se anota. No se genera *.cylafen-new: un huérfano
                // ya no forma parte de la aplicación, así que no hay versión nueva que proponer.
                report.Files.Add(new GeneratedFileResult(path, GeneratedFileStatus.OrphanKept, recordedHash));
                report.Conflicts.Add(new GenerationConflict(
                    path, "El archivo ya no forma parte de la aplicación, pero fue modificado; se conserva."));
            }
        }
    }

    // ------------------------------------------------------------------
    //  Normalización y seguridad de rutas
    // ------------------------------------------------------------------

    private static Dictionary<string, GeneratedFile>? Normalize(
        IEnumerable<GeneratedFile> generated, GenerationReport report)
    {
        // Keys ignore case, so "App/X.php" and "app/x.php" count as the same path and are reported
        // as a duplicate.
        var dict = new Dictionary<string, GeneratedFile>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in generated)
        {
            string? path = NormalizePath(file.Path);
            if (path is null)
            {
                report.Errors.Add($"Ruta de archivo no válida: «{file.Path}».");
                continue;
            }
            var entry = new GeneratedFile { Path = path, Content = file.Content, UserOwned = file.UserOwned };
            if (!dict.TryAdd(path, entry))
                report.Errors.Add($"El generador produjo dos veces la ruta «{path}».");
        }
        // Every invalid or duplicate path is collected before failing, so one run reports them
        // all; any error discards the whole set.
        return report.Errors.Count > 0 ? null : dict;
    }

    /// <summary>
    /// Convierte a ruta relativa POSIX segura: sin raíz absoluta, sin letras de unidad, sin
    /// segmentos vacíos, «.», «..» ni referencias al manifiesto oculto de Cylafen.
    /// </summary>
    private static string? NormalizePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // Backslashes become '/' before the checks, so "app\\x.php" yields "app/x.php".
        string normalized = path.Replace('\\', '/').Trim();
        // Any ':' is rejected, which covers drive letters such as "C:x" as well as colons
        // elsewhere in the name.
        if (normalized.StartsWith("/", StringComparison.Ordinal) || normalized.Contains(':'))
            return null;

        var parts = normalized.Split('/');
        // Empty segments reject "a//b", a trailing "/" and a lone "/".
        if (parts.Any(p => p is "" or "." or ".."))
            return null;
        // A generator can never target the manifest folder, in any letter case.
        if (parts[0].Equals(ManifestDirectory, StringComparison.OrdinalIgnoreCase))
            return null;

        return string.Join('/', parts);
    }

    /// <summary>Normaliza saltos de línea y termina en un único «\n».</summary>
    private static string NormalizeContent(string content)
    {
        // "a\r\nb\rc" becomes "a\nb\nc\n". An empty string stays empty, and content already ending
        // in "\n" gets nothing added.
        string unified = content.Replace("\r\n", "\n").Replace('\r', '\n');
        return unified.Length > 0 && !unified.EndsWith('\n') ? unified + "\n" : unified;
    }

    private static string CombineSafe(string output, string relativePath)
    {
        // Resolving "..", symlink-free, happens in GetFullPath before the prefix check, so
        // "a/../../x" is caught even though NormalizePath already rejects "..".
        string full = Path.GetFullPath(Path.Combine(output, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator stops a sibling such as "/out2" from passing as inside "/out".
        // The check ignores case.
        string root = output.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("La ruta queda fuera de la carpeta de salida.");
        return full;
    }

    /// <summary>
    /// Prefixes end in '/', so "storagex/a" does not match "storage/".
    /// </summary>
    private static bool IsUserOwnedPath(string path) =>
        UserOwnedRoots.Any(root => path.StartsWith(root, StringComparison.OrdinalIgnoreCase));

    // ------------------------------------------------------------------
    //  Disco y hashes
    // ------------------------------------------------------------------

    private static void WriteText(string path, string content)
    {
        string? dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // Writing to a temp file and moving it over the target means the target is never left
        // half-written if the write fails.
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, NormalizeContent(content), Utf8NoBom);
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Hash del contenido ya normalizado.</summary>
    private static string Hash(string content) =>
        Convert.ToHexString(SHA256.HashData(Utf8NoBom.GetBytes(content))).ToLowerInvariant();

    private static string HashFile(string path)
    {
        // Hashes the raw bytes on disk, lower-case hex like Hash(); comparisons still ignore case.
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    private static string SafeFullPath(string path)
    {
        // Blank input yields "" instead of the exception GetFullPath would throw.
        try { return string.IsNullOrWhiteSpace(path) ? "" : Path.GetFullPath(path); }
        catch { return path; }
    }

    private static GenerationManifest? LoadManifest(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            var manifest = CylafenJson.Deserialize<GenerationManifest>(File.ReadAllText(path));
            // Only Format is checked; a wrong format is treated like a missing manifest.
            return manifest?.Format == GenerationManifest.CurrentFormat ? manifest : null;
        }
        catch
        {
            // Un manifiesto ilegible degrada a «primera generación»: ningún archivo local se
            // sobrescribe y las plantillas se proponen como *.cylafen-new.
            return null;
        }
    }

    private static void WriteManifest(
        string path, IGenerator generator, ApplicationModel model,
        SortedDictionary<string, string> files, SortedSet<string> userOwned)
    {
        var manifest = new GenerationManifest
        {
            Format = GenerationManifest.CurrentFormat,
            FormatVersion = GenerationManifest.CurrentFormatVersion,
            Generator = generator.Id,
            GeneratorVersion = generator.Version,
            ProjectId = model.Id,
            AppName = model.Name,
            SourceHash = CylafenJson.Hash(model),
            GeneratedAt = DateTimeOffset.UtcNow.ToString("O"),
            Files = files,
            UserOwned = userOwned.ToList()
        };
        string? dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        WriteText(path, CylafenJson.Serialize(manifest));
    }
}
