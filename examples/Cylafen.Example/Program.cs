// Ejemplo de Cylafen: el asistente local y un componente del catálogo cambian el modelo mediante
// operaciones, se genera la aplicación PHP en la carpeta indicada y la vista previa la sirve.
using Cylafen.App.Services;
using Cylafen.Components;
using Cylafen.Core.Ai;
using Cylafen.Core.Model;
using Cylafen.Core.Operations;
using Cylafen.Generation;
using Cylafen.Generation.Php;

// Exits with code 1 unless exactly one argument, the output folder, is given.
if (args.Length != 1)
{
    Console.Error.WriteLine("Uso: dotnet run --project examples/Cylafen.Example -- <carpeta>");
    return 1;
}

var engine = new OperationEngine();
var assistant = new LocalRuleAssistant();
string[] orders =
[
    "crea entidad Cliente con nombre texto obligatorio, email correo único",
    "crea entidad Pedido con numero entero obligatorio, fecha fecha, pagado booleano",
    "relaciona Pedido con Cliente"
];
foreach (var order in orders)
{
    // Each proposal is built against the current engine.Model, so the third order can relate the
    // entities the first two created; a rejected batch is only reported and the loop goes on.
    var outcome = engine.ExecuteBatch(assistant.Propose(order, engine.Model).Operations, OperationSource.Assistant, order);
    Console.WriteLine($"{(outcome.Success ? "Aplicado" : "Rechazado")}: {order}");
}

// The component's operations are computed from the model as it stands after all orders, then
// applied as a user batch.
var component = new ComponentInstantiator().Instantiate(engine.Model, "Cylafen.Calendar");
var applied = engine.ExecuteBatch(component.Operations, OperationSource.User, component.Message);
Console.WriteLine($"{(applied.Success ? "Aplicado" : "Rechazado")}: {component.Message}");

var report = new GenerationEngine().Generate(engine.Model, new PhpGenerator(), new GenerationRequest { OutputDirectory = args[0] });
Console.WriteLine($"{report.OutputDirectory}: {report.Summary}");
report.Errors.ForEach(error => Console.WriteLine("  " + error));
// A failed generation ends with exit code 1 before any preview starts; its errors were already
// printed above.
if (!report.Success) return 1;

using var server = await PhpPreviewServer.StartAsync(engine.Model);
Console.WriteLine($"Vista previa en {server.Url}");
Console.WriteLine($"Usuario: {server.AdminEmail} · Contraseña: {server.AdminPassword}");
Console.WriteLine("Pulsa Intro para detenerla.");
// Blocks until Enter; the using declaration then disposes the server as the program returns.
Console.ReadLine();
return 0;
