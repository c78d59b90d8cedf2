/*
 * Turns the model into a local PHP site. StartAsync generates the preview output into a per-model
 * temp folder, deletes any earlier SQLite file, and runs the migration script with a fresh random
 * admin password. It then picks a free loopback port, starts PHP's built-in server there and polls
 * the URL until it answers. A server is returned only once it has responded; if polling fails, the
 * server process is disposed before the exception propagates. Each instance owns its server
 * process, and Dispose ends the whole process tree.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Cylafen.Core.Model;
using Cylafen.Core.Validation;
using Cylafen.Generation;
using Cylafen.Generation.Php;

namespace Cylafen.App.Services;

/// <summary>
/// Vista previa: genera la aplicación PHP con SQLite en una carpeta temporal, recrea la base, aplica la
/// migración con una contraseña de administrador nueva y la sirve con «php -S» en un puerto libre de 127.0.0.1.
/// </summary>
public sealed class PhpPreviewServer : IDisposable
{
    private readonly Process _process;

    private PhpPreviewServer(Process process, int port, string directory, string adminEmail, string adminPassword, string summary)
    {
        _process = process;
        Port = port;
        Directory = directory;
        AdminEmail = adminEmail;
        AdminPassword = adminPassword;
        GenerationSummary = summary;
    }

    public int Port { get; }
    public string Directory { get; }
    public string AdminEmail { get; }
    public string AdminPassword { get; }
    public string GenerationSummary { get; }
    public Uri Url => new($"http://127.0.0.1:{Port}/");
    public bool IsRunning => !_process.HasExited;

    /// <summary>
    /// A given model id always maps to the same folder, so repeated previews of one model reuse it.
    /// </summary>
    public static string DirectoryFor(ApplicationModel model) =>
        Path.Combine(Path.GetTempPath(), "cylafen-preview", model.Id);

    public static async Task<PhpPreviewServer> StartAsync(ApplicationModel model, CancellationToken cancellationToken = default)
    {
        var directory = DirectoryFor(model);
        // Generation runs on the thread pool so the caller is not blocked; the token can stop the
        // task from starting but does not interrupt a Generate already running.
        var report = await Task.Run(() => new GenerationEngine().Generate(model, new PhpGenerator(),
            new GenerationRequest { OutputDirectory = directory, Preview = true }), cancellationToken);
        if (!report.Success)
        {
            // Validation may be null; generation errors and validation error messages are joined
            // into one exception message.
            var issues = report.Validation?.Issues.Where(i => i.Severity == ValidationSeverity.Error).Select(i => i.Message) ?? [];
            throw new InvalidOperationException(string.Join(" ", report.Errors.Concat(issues)));
        }

        var database = Path.Combine(directory, "storage", "preview.sqlite");
        if (File.Exists(database)) File.Delete(database);
        // Eight random bytes as lowercase hex give a 16-character password, new on every start.
        var password = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
        using var migrate = Php(directory, "bin/migrate.php");
        // The password reaches the script through the child process environment.
        migrate.StartInfo.Environment["CYLAFEN_ADMIN_PASSWORD"] = password;
        migrate.Start();
        // Cancellation kills the migration and its child processes; the registration is released
        // when the method returns.
        using var killOnCancel = cancellationToken.Register(() => migrate.Kill(true));
        // Standard error is read at the same time as standard output so neither redirected pipe
        // fills and stalls the script; its text is awaited only for the failure message.
        var errors = migrate.StandardError.ReadToEndAsync(cancellationToken);
        await migrate.StandardOutput.ReadToEndAsync(cancellationToken);
        await migrate.WaitForExitAsync(cancellationToken);
        if (migrate.ExitCode != 0)
            throw new InvalidOperationException("La migración de la vista previa falló: " + await errors);

        // Port 0 makes the OS pick a free port, and the listener is stopped at once so PHP can
        // bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var server = Php(directory, $"-S 127.0.0.1:{port} -t public");
        server.Start();
        // Asynchronous reads with the empty handlers from Php keep the server's output pipes
        // drained while it runs.
        server.BeginOutputReadLine();
        server.BeginErrorReadLine();
        var preview = new PhpPreviewServer(server, port, directory,
            PhpGenerator.AdminEmail(model), password, report.Summary);
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        try
        {
            // Up to 100 attempts, 100 ms apart, each request limited to 2 s. Any response counts
            // as ready, whatever its status code.
            for (var attempt = 0; attempt < 100; attempt++)
            {
                if (server.HasExited)
                    throw new InvalidOperationException("El servidor PHP terminó al arrancar.");
                try
                {
                    await http.GetAsync(preview.Url, cancellationToken);
                    return preview;
                }
                catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
                {
                    await Task.Delay(100, cancellationToken);
                }
            }
            throw new TimeoutException("El servidor PHP de la vista previa no respondió.");
        }
        catch
        {
            preview.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Builds a php process, not yet started, that runs in the output folder with both streams
    /// redirected. The empty handlers let callers use BeginOutputReadLine and BeginErrorReadLine.
    /// </summary>
    private static Process Php(string directory, string arguments)
    {
        var process = new Process
        {
            StartInfo = new ProcessStartInfo("php", arguments)
            {
                WorkingDirectory = directory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            }
        };
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        return process;
    }

    /// <summary>
    /// Kill(true) ends the whole process tree, and the wait makes sure it has exited before the
    /// handle is released.
    /// </summary>
    public void Dispose()
    {
        if (!_process.HasExited)
        {
            _process.Kill(true);
            _process.WaitForExit();
        }
        _process.Dispose();
    }
}
