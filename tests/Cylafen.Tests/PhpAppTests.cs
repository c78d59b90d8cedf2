/*
 * Generates the PHP application from a two-entity shop model and runs the result with real
 * programs: php for linting, migrations and its built-in web server, plus a throwaway MariaDB
 * server. Every test writes under a private temporary root. Start records long-running processes
 * so that Dispose can kill their process trees before deleting that root. Run executes a command
 * to completion and fails the test on a non-zero exit code, and the MariaDB test also uses this to
 * detect a rejected SQL statement.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using Cylafen.Core.Model;
using Cylafen.Core.Operations;
using Cylafen.Generation;
using Cylafen.Generation.Php;

namespace Cylafen.Tests;

/// <summary>Genera la aplicación PHP y la usa de verdad: php -S, SQLite y un servidor MariaDB desechable.</summary>
public class PhpAppTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("cylafen-php-").FullName;
    private readonly List<Process> _processes = new();

    public void Dispose()
    {
        foreach (var process in _processes)
        {
            process.Kill(true);
            process.WaitForExit();
        }
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// Covers what the tests probe: a required text field, a self-reference that nulls on delete, a
    /// unique required integer, an enum, a date, a file field and a required Pedido-to-Cliente link
    /// that restricts deletes. That unnamed link appears as field cliente in forms and JSON and as
    /// column cliente_id in MariaDB.
    /// </summary>
    internal static ApplicationModel ShopModel(DatabaseEngine engine = DatabaseEngine.Sqlite, int port = 3306)
    {
        var operations = new OperationEngine();
        var outcome = operations.ExecuteBatch(
        [
            new AddEntityOperation { Id = "c", Name = "Cliente" },
            new AddAttributeOperation { EntityId = "c", Attribute = new AttributeDraft { Name = "nombre", Type = AttributeType.Text, Required = true } },
            new AddAttributeOperation { EntityId = "c", Attribute = new AttributeDraft { Name = "activo", Type = AttributeType.Boolean } },
            new AddRelationshipOperation { SourceEntityId = "c", TargetEntityId = "c", Name = "referido", OnDelete = OnDeleteBehavior.SetNull },
            new AddEntityOperation { Id = "p", Name = "Pedido" },
            new AddAttributeOperation { EntityId = "p", Attribute = new AttributeDraft { Name = "numero", Type = AttributeType.Integer, Required = true, Unique = true } },
            new AddAttributeOperation { EntityId = "p", Attribute = new AttributeDraft { Name = "estado", Type = AttributeType.Enum, Options = ["Nuevo", "Enviado"] } },
            new AddAttributeOperation { EntityId = "p", Attribute = new AttributeDraft { Name = "fecha", Type = AttributeType.Date } },
            new AddAttributeOperation { EntityId = "p", Attribute = new AttributeDraft { Name = "adjunto", Type = AttributeType.File } },
            new AddRelationshipOperation { SourceEntityId = "p", TargetEntityId = "c", Required = true, OnDelete = OnDeleteBehavior.Restrict },
            new SetDatabaseOperation { Engine = engine, Port = port, DatabaseName = "tienda", User = "tienda" }
        ], OperationSource.User);
        Assert.True(outcome.Success);
        return operations.Model;
    }

    private GenerationReport Generate(ApplicationModel model, string folder = "app") =>
        new GenerationEngine().Generate(model, new PhpGenerator(), new GenerationRequest { OutputDirectory = Path.Combine(_root, folder) });

    /// <summary>
    /// Binding to port 0 makes the operating system pick an unused loopback port, which is read
    /// back and released for a server to bind.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string Run(string file, string arguments, string directory, params (string, string)[] environment)
    {
        var info = new ProcessStartInfo(file, arguments) { WorkingDirectory = directory, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var (name, value) in environment) info.Environment[name] = value;
        using var process = Process.Start(info)!;
        // Standard output is drained asynchronously while standard error is read synchronously, so
        // a child that fills one pipe cannot stall waiting on the other.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"{file} {arguments}: {error}{output.Result}");
        return output.Result;
    }

    private Process Start(string file, string arguments, string directory)
    {
        var process = Process.Start(new ProcessStartInfo(file, arguments) { WorkingDirectory = directory, RedirectStandardOutput = true, RedirectStandardError = true })!;
        // The handlers discard the text, but asynchronous reading keeps both pipes emptied so a
        // chatty server never blocks on a full buffer.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _processes.Add(process);
        return process;
    }

    /// <summary>
    /// When nothing matches, the group value is an empty string.
    /// </summary>
    internal static string Csrf(string html) => Regex.Match(html, "name=\"_csrf\" value=\"([a-f0-9]+)\"").Groups[1].Value;

    [Fact]
    public async Task SqliteAppInstallsServesAndSavesThroughItsForms()
    {
        var report = Generate(ShopModel());
        Assert.True(report.Success, string.Join("; ", report.Errors));
        var app = report.OutputDirectory;
        foreach (var file in Directory.GetFiles(app, "*.php", SearchOption.AllDirectories))
            Run("php", $"-l \"{file}\"", app);
        // Migration builds the schema and, given the admin password in the environment, creates an
        // administrator, which the printed message confirms.
        Assert.Contains("Administrador creado", Run("php", "bin/migrate.php", app, ("CYLAFEN_ADMIN_PASSWORD", "clave-de-prueba")));

        var port = FreePort();
        Start("php", $"-S 127.0.0.1:{port} -t public", app);
        // The cookie container carries the PHP session across requests, and disabling redirects
        // lets the test read Location headers directly.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() })
            { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
        var login = "";
        // Polls up to 50 times with 100 ms pauses, about five seconds, while the server starts;
        // login stays empty until a request succeeds.
        for (var i = 0; i < 50 && login.Length == 0; i++)
        {
            try { login = await http.GetStringAsync("index.php?r=login"); }
            catch (HttpRequestException) { await Task.Delay(100); }
        }
        var token = Csrf(login);
        // The local function reads token at call time, so reassigning it after login makes later
        // posts send the token from the create form.
        Task<HttpResponseMessage> Post(string route, params (string, string)[] fields) =>
            http.PostAsync("index.php?r=" + route, new FormUrlEncodedContent([new("_csrf", token), .. fields.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2))]));

        var refused = await Post("login", ("email", "admin@example.com"), ("password", "otra"));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.Contains("Correo o contraseña incorrectos.", await refused.Content.ReadAsStringAsync());
        var accepted = await Post("login", ("email", "admin@example.com"), ("password", "clave-de-prueba"));
        Assert.Equal("index.php?r=dashboard", accepted.Headers.Location!.OriginalString);
        token = Csrf(await http.GetStringAsync("index.php?r=clientes/create"));

        var cliente = await Post("clientes/create", ("nombre", "Ana Pérez"), ("activo", "1"), ("referido", ""));
        // The database is new, so the first cliente and the first pedido both get id 1, and the
        // pedido links to that cliente through the cliente field.
        Assert.Equal("index.php?r=clientes/1", cliente.Headers.Location!.OriginalString);
        var pedido = await Post("pedidos/create", ("numero", "7"), ("estado", "Nuevo"), ("fecha", "2026-12-01"), ("cliente", "1"));
        Assert.Equal("index.php?r=pedidos/1", pedido.Headers.Location!.OriginalString);

        Assert.Contains("<td>Ana Pérez</td>", await http.GetStringAsync("index.php?r=clientes"));
        Assert.Contains("<td>Ana Pérez</td>", await http.GetStringAsync("index.php?r=clientes&q=Ana"));
        Assert.DoesNotContain("<td>Ana Pérez</td>", await http.GetStringAsync("index.php?r=clientes&q=Luis"));
        Assert.Contains("<td>7</td>", await http.GetStringAsync("index.php?r=pedidos&q=7"));
        var json = JsonDocument.Parse(await http.GetStringAsync("index.php?r=api/pedidos/1")).RootElement.GetProperty("data");
        Assert.Equal((7, 1, "2026-12-01"), (json.GetProperty("numero").GetInt32(), json.GetProperty("cliente").GetInt32(), json.GetProperty("fecha").GetString()));
        Assert.Equal("Ana Pérez", JsonDocument.Parse(await http.GetStringAsync("index.php?r=api/clientes/1")).RootElement.GetProperty("data").GetProperty("nombre").GetString());

        // An empty required nombre gives status 422 with the message beside the field, and the API
        // total staying at 1 shows that nothing was saved.
        var invalid = await Post("clientes/create", ("nombre", ""), ("activo", "0"));
        Assert.Equal((HttpStatusCode)422, invalid.StatusCode);
        Assert.Contains("data-field=\"nombre\">Este campo es obligatorio.", await invalid.Content.ReadAsStringAsync());
        var list = JsonDocument.Parse(await http.GetStringAsync("index.php?r=api/clientes")).RootElement;
        Assert.Equal(1, list.GetProperty("meta").GetProperty("total").GetInt32());
    }

    [Fact]
    public void MariaDbSchemaAppliesAndRestrictsDeletes()
    {
        var data = Path.Combine(_root, "mariadb");
        var socket = Path.Combine(data, "mysqld.sock");
        var user = Environment.UserName;
        // Creates a data directory under the test root, then runs the server as the current user
        // on a free loopback port, with its socket file in that directory.
        Run("mariadb-install-db", $"--no-defaults --datadir={data} --user={user} --auth-root-authentication-method=normal --skip-test-db", _root);
        var port = FreePort();
        Start("/usr/sbin/mariadbd", $"--no-defaults --datadir={data} --socket={socket} --port={port} --bind-address=127.0.0.1 --user={user}", _root);
        string Sql(string sql, string database = "")
        {
            // Before each query, waits up to about ten seconds (100 checks, 100 ms apart) for the
            // server's socket file.
            for (var i = 0; !File.Exists(socket) && i < 100; i++) Thread.Sleep(100);
            return Run("mariadb", $"--no-defaults -uroot --socket={socket} -N -e \"{sql}\" {database}", _root);
        }
        // The database name and user match ShopModel's database settings, and the password reaches
        // migrate.php through CYLAFEN_DB_PASSWORD.
        Sql("CREATE DATABASE tienda; CREATE USER 'tienda'@'127.0.0.1' IDENTIFIED BY 'clave'; GRANT ALL ON tienda.* TO 'tienda'@'127.0.0.1';");

        var report = Generate(ShopModel(DatabaseEngine.MariaDb, port));
        Assert.True(report.Success, string.Join("; ", report.Errors));
        Run("php", "bin/migrate.php", report.OutputDirectory, ("CYLAFEN_DB_PASSWORD", "clave"));

        // -N drops column headers, so the output is one table name per line, compared in this
        // exact order.
        Assert.Equal(["activity_log", "clientes", "cylafen_migrations", "pedidos", "users"], Sql("SHOW TABLES", "tienda").Split('\n', StringSplitOptions.RemoveEmptyEntries));
        Sql("INSERT INTO clientes (nombre) VALUES ('Ana'); INSERT INTO pedidos (numero, cliente_id) VALUES (1, 1);", "tienda");
        // Pedido 1 references cliente 1 under Restrict, so the DELETE fails and Run's exit-code
        // assertion throws TrueException; the count then confirms the row survived.
        Assert.Throws<Xunit.Sdk.TrueException>(() => Sql("DELETE FROM clientes WHERE id = 1", "tienda"));
        Assert.Equal("1", Sql("SELECT COUNT(*) FROM clientes", "tienda").Trim());
    }

    [Fact]
    public void ReservedRoutesAndInvalidModelsGenerateNothing()
    {
        var model = ShopModel();
        // The plural Users maps to the route users, which is reserved, so generation fails with
        // exactly one error and writes no app/config.php.
        model.Entities[0].PluralName = "Users";
        var reserved = Generate(model);
        Assert.False(reserved.Success);
        Assert.Contains("La ruta «users» está reservada", Assert.Single(reserved.Errors));
        Assert.False(File.Exists(Path.Combine(reserved.OutputDirectory, "app", "config.php")));

        // An empty model fails validation before anything is written, so its output folder is
        // never created.
        var invalid = Generate(new ApplicationModel(), "empty");
        Assert.Equal(["El modelo tiene errores de validación; no se generó nada."], invalid.Errors);
        Assert.False(Directory.Exists(invalid.OutputDirectory));
    }
}
