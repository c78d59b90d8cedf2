/*
 * Exercises the operation engine: atomic batches, previews, undo and redo, the JSON operation
 * format, validation, the rule-based assistant and the Names helpers. ClienteYPedido is the shared
 * sample batch: Cliente with a required nombre, Pedido with a fecha, and a required relationship
 * from Pedido to Cliente that gives Pedido a cliente field. Tests compare models through their
 * serialized JSON to prove that refused operations change nothing.
 */
using Cylafen.Core;
using Cylafen.Core.Ai;
using Cylafen.Core.Model;
using Cylafen.Core.Operations;
using Cylafen.Core.Serialization;
using Cylafen.Core.Validation;

namespace Cylafen.Tests;

public class CoreTests
{
    /// <summary>
    /// The fixed ids c, p and r let tests find the entities and relationship without searching by
    /// name.
    /// </summary>
    internal static List<ModelOperation> ClienteYPedido() =>
    [
        new AddEntityOperation { Id = "c", Name = "Cliente" },
        new AddAttributeOperation { EntityId = "c", Attribute = new AttributeDraft { Name = "nombre", Type = AttributeType.Text, Required = true } },
        new AddEntityOperation { Id = "p", Name = "Pedido" },
        new AddAttributeOperation { EntityId = "p", Attribute = new AttributeDraft { Name = "fecha", Type = AttributeType.Date } },
        new AddRelationshipOperation { Id = "r", SourceEntityId = "p", TargetEntityId = "c", Required = true, OnDelete = OnDeleteBehavior.Restrict }
    ];

    /// <summary>
    /// Applies the operations as one user batch and fails the test at once if the engine refuses
    /// it.
    /// </summary>
    private static OperationEngine EngineWith(IEnumerable<ModelOperation> operations)
    {
        var engine = new OperationEngine();
        Assert.True(engine.ExecuteBatch(operations, OperationSource.User).Success);
        return engine;
    }

    /// <summary>
    /// Returns the code of the first error issue. First throws when the outcome carries no error,
    /// so use this only on refused operations.
    /// </summary>
    private static string Code(OperationOutcome outcome) =>
        outcome.Report.Issues.First(i => i.Severity == ValidationSeverity.Error).Code;

    [Fact]
    public void ExecuteBatchAppliesAllAsOneEntryOrNothing()
    {
        var engine = new OperationEngine();
        var changes = 0;
        // Counting ModelChanged events shows that a batch raises one event and adds one journal
        // entry, however many operations it holds.
        engine.ModelChanged += (_, _) => changes++;

        var outcome = engine.ExecuteBatch(ClienteYPedido(), OperationSource.User);

        Assert.True(outcome.Success);
        Assert.Equal(1, changes);
        Assert.Single(engine.Journal.Entries);
        var pedido = engine.Model.FindEntityByName("Pedido")!;
        // The relationship appended a cliente reference field after fecha.
        Assert.Equal(["fecha", "cliente"], pedido.Attributes.Select(a => a.Name));
        Assert.Equal("c", engine.Model.FindRelationship("r")!.TargetEntityId);

        var before = CylafenJson.Serialize(engine.Model);
        // Producto alone would be valid, but cliente clashes with Cliente when case is ignored, so
        // the whole batch is refused. The model, journal and change count stay as they were.
        var refused = engine.ExecuteBatch(
        [
            new AddEntityOperation { Name = "Producto" },
            new AddEntityOperation { Name = "cliente" }
        ], OperationSource.User);
        Assert.False(refused.Success);
        Assert.Equal("OP-ENTITY-DUPLICATE", Code(refused));
        Assert.Equal(before, CylafenJson.Serialize(engine.Model));
        Assert.Single(engine.Journal.Entries);
        Assert.Equal(1, changes);
    }

    [Fact]
    public void PreviewBatchShowsTheProposalWithoutCommitting()
    {
        var engine = new OperationEngine();
        // PreviewBatch describes all five operations and reports whether they can apply on a
        // proposed model, while the engine model stays empty and nothing enters the undo history.
        var preview = engine.PreviewBatch(ClienteYPedido());

        Assert.True(preview.CanApply);
        Assert.Equal(2, preview.ProposedModel.Entities.Count);
        Assert.Equal("Crear entidad «Cliente»", preview.Descriptions[0]);
        Assert.Equal(5, preview.Descriptions.Count);
        Assert.Empty(engine.Model.Entities);
        Assert.False(engine.CanUndo);
    }

    [Fact]
    public void UndoAndRedoRestoreTheModelBeforeAndAfter()
    {
        var engine = EngineWith(ClienteYPedido());
        var first = CylafenJson.Serialize(engine.Model);
        Assert.True(engine.Execute(new DeleteEntityOperation { EntityId = "p" }, OperationSource.User).Success);
        var second = CylafenJson.Serialize(engine.Model);

        // Undo restores the snapshot taken before the delete, and Redo restores the one after. A
        // second Redo has nothing left and returns false.
        Assert.True(engine.Undo());
        Assert.Equal(first, CylafenJson.Serialize(engine.Model));
        Assert.True(engine.Redo());
        Assert.Equal(second, CylafenJson.Serialize(engine.Model));
        Assert.False(engine.Redo());
    }

    [Fact]
    public void OperationJsonReadsEveryShapeAndRefusesUnknownInput()
    {
        // ParseMany accepts a single operation object, an array of them, or an object wrapping
        // them in operations.
        const string one = """{"kind":"addEntity","name":"Cliente"}""";
        Assert.IsType<AddEntityOperation>(Assert.Single(OperationJson.ParseMany(one)));
        Assert.Equal(2, OperationJson.ParseMany($"[{one},{{\"kind\":\"deleteEntity\",\"entityId\":\"x\"}}]").Count);
        var wrapped = OperationJson.ParseMany($$"""{"operations":[{{one}}]}""");
        Assert.Equal("Cliente", Assert.IsType<AddEntityOperation>(Assert.Single(wrapped)).Name);

        // An unknown kind and malformed JSON both throw OperationJsonException.
        Assert.Throws<OperationJsonException>(() => OperationJson.ParseMany("""{"kind":"dropTable"}"""));
        Assert.Throws<OperationJsonException>(() => OperationJson.ParseMany("[{"));

        var operations = ClienteYPedido();
        var json = OperationJson.Serialize(operations);
        // Serializing, parsing and serializing again gives identical text, so the format
        // round-trips the sample batch.
        Assert.Equal(json, OperationJson.Serialize(OperationJson.ParseMany(json)));
    }

    [Fact]
    public void ValidatorRejectsBrokenModelsAndEmptyOnlyBeforeGenerating()
    {
        var engine = EngineWith(ClienteYPedido());
        var outcome = engine.Execute(new AddAttributeOperation
        {
            EntityId = "c",
            Attribute = new AttributeDraft { Name = "estado", Type = AttributeType.Enum }
        }, OperationSource.User);

        // An Enum field without options fails validation with VAL-ATTR-OPTIONS and is not added,
        // so Cliente keeps only nombre.
        Assert.False(outcome.Success);
        Assert.Equal("VAL-ATTR-OPTIONS", Code(outcome));
        Assert.Single(engine.Model.FindEntity("c")!.Attributes);

        var empty = new ApplicationModel();
        // An empty model is valid for editing. Passing true, as before generating, yields the
        // single VAL-MODEL-EMPTY issue.
        Assert.False(engine.Validator.Validate(empty).HasErrors);
        Assert.Equal("VAL-MODEL-EMPTY", Assert.Single(engine.Validator.Validate(empty, true).Issues).Code);
    }

    [Fact]
    public void AssistantCreatesAnEntityThatTheEngineApplies()
    {
        var engine = new OperationEngine();
        // One sentence creates an entity with two typed fields: obligatorio marks nombre as
        // required and único marks email as unique.
        var proposal = new LocalRuleAssistant().Propose("crea entidad Cliente con nombre texto obligatorio, email correo único", engine.Model);

        Assert.True(engine.ExecuteBatch(proposal.Operations, OperationSource.Assistant).Success);
        var cliente = Assert.Single(engine.Model.Entities);
        Assert.Equal("Cliente", cliente.Name);
        var nombre = cliente.FindAttributeByName("nombre")!;
        Assert.Equal((AttributeType.Text, true), (nombre.Type, nombre.Required));
        var email = cliente.FindAttributeByName("email")!;
        Assert.Equal((AttributeType.Email, true), (email.Type, email.Unique));
    }

    [Fact]
    public void AssistantAppliesEachOrderOfItsHelp()
    {
        var engine = new OperationEngine();
        var assistant = new LocalRuleAssistant();
        // Run requires the assistant to recognise each message as a command and the engine to
        // accept its operations, naming the message on failure.
        void Run(string message)
        {
            var proposal = assistant.Propose(message, engine.Model);
            Assert.True(proposal.IsCommand, proposal.Message);
            Assert.True(engine.ExecuteBatch(proposal.Operations, OperationSource.Assistant).Success, message);
        }

        Run("crea entidad Cliente con nombre texto");
        Run("crea entidad Empleado con nombre texto");
        Run("añade campo fechaNacimiento fecha a Cliente");
        Assert.Equal(AttributeType.Date, engine.Model.FindEntityByName("Cliente")!.FindAttributeByName("fechaNacimiento")!.Type);
        Run("crea entidad Pedido con numero entero");
        Run("relaciona Pedido con Cliente");
        Assert.Single(engine.Model.Relationships);
        // A relationship of Empleado to itself takes the field name given after llamado.
        Run("relaciona Empleado con Empleado llamado jefe");
        Assert.NotNull(engine.Model.FindEntityByName("Empleado")!.FindAttributeByName("jefe"));
        Run("renombra entidad Cliente a ClienteFinal");
        // Renaming re-derives the plural: ClienteFinal plus es gives ClienteFinales.
        Assert.Equal("ClienteFinales", engine.Model.FindEntityByName("ClienteFinal")!.PluralName);
        Run("elimina entidad ClienteFinal");
        // Deleting the renamed entity also removes Pedido's reference to it.
        Assert.DoesNotContain(engine.Model.FindEntityByName("Pedido")!.Attributes, a => a.Type == AttributeType.Reference);
        Run("crea entidad Curso con titulo texto, modalidad opciones (Presencial, Online)");
        Run("añade campo nivel opciones (Inicial, Avanzado) a Curso");
        var curso = engine.Model.FindEntityByName("Curso")!;
        Assert.Equal(["titulo", "modalidad", "nivel"], curso.Attributes.Select(a => a.Name));
        Assert.Equal([AttributeType.Text, AttributeType.Enum, AttributeType.Enum], curso.Attributes.Select(a => a.Type));
        // Options listed in parentheses become the Enum values, in order, both for fields created
        // with the entity and for fields added later.
        Assert.Equal(["Presencial", "Online", "Inicial", "Avanzado"], curso.Attributes.SelectMany(a => a.Options));
        Run("añade campo curso referencia a Curso obligatorio en Pedido");
        Run("añade campo estado texto por defecto abierto único a Pedido");
        var pedido = engine.Model.FindEntityByName("Pedido")!;
        Assert.Equal((curso.Id, true), (pedido.FindAttributeByName("curso")!.ReferenceEntityId, pedido.FindAttributeByName("curso")!.Required));
        Assert.Equal(("abierto", true), (pedido.FindAttributeByName("estado")!.DefaultValue, pedido.FindAttributeByName("estado")!.Unique));
        Run("cambia la base de datos a mariadb");
        Assert.Equal(DatabaseEngine.MariaDb, engine.Model.Database.Engine);

        // An empty or unrecognised message gets help text instead of a command, and that help
        // contains a sample order.
        foreach (var message in new[] { "", "haz algo bonito" })
        {
            var help = assistant.Propose(message, engine.Model);
            Assert.False(help.IsCommand);
            Assert.Contains("relaciona Pedido con Cliente", help.Message);
        }
    }

    [Fact]
    public void AnUntouchedScreenTitleFollowsThePreviousPlural()
    {
        var engine = EngineWith([new AddEntityOperation { Id = "s", Name = "Sucursal" }, new AddEntityOperation { Id = "a", Name = "Autor" }]);
        Assert.True(engine.ExecuteBatch(
        [
            new UpdateEntityOperation { EntityId = "s", PluralName = "Sedes" },
            new UpdateScreenOperation { EntityId = "a", Title = "Plumas" },
            new UpdateEntityOperation { EntityId = "a", Name = "Escritor", PluralName = "Escritores" }
        ], OperationSource.User).Success);

        // Sucursal's untouched screen title follows its new plural, while Autor's explicitly set
        // title survives a rename in the same batch.
        Assert.Equal("Sedes", engine.Model.FindEntity("s")!.Screen.Title);
        Assert.Equal("Plumas", engine.Model.FindEntity("a")!.Screen.Title);
    }

    [Fact]
    public void NamesGiveAsciiIdentifiersAndSpanishPlurals()
    {
        Assert.Equal(("FechaNacimiento", "fechaNacimiento", "fecha_nacimiento"), (Names.Pascal("fecha nacimiento"), Names.Camel("Fecha_nacimiento"), Names.Snake("FechaNacimiento")));
        // Accents are folded to ASCII, so compañía gives Compania, and a null input gives an empty
        // snake name.
        Assert.Equal(("Compania", "ordenes-compra", ""), (Names.Pascal("compañía"), Names.Slug("OrdenesCompra"), Names.Snake(null)));
        // Cliente, Proveedor and Luz show the three plural forms checked: adding s, adding es, and
        // z becoming ces.
        Assert.Equal(["Clientes", "Proveedores", "Luces"], new[] { "Cliente", "Proveedor", "Luz" }.Select(Names.Pluralize));
        Assert.Equal("Fecha nacimiento", Names.Humanize("fechaNacimiento"));
        Assert.False(Names.IsValidIdentifier("1campo"));
    }

    [Fact]
    public void OperationsRefuseWhatWouldBreakTheModel()
    {
        var engine = EngineWith(ClienteYPedido());
        // Each refusal is identified by its error code: a name differing only in case, a plural
        // that would reuse the clientes table when adding or updating, SET NULL on the required
        // relationship, and port 70000.
        Assert.Equal("OP-ENTITY-DUPLICATE", Code(engine.Execute(new AddEntityOperation { Name = "CLIENTE" }, OperationSource.User)));
        Assert.Equal("OP-ENTITY-TABLE", Code(engine.Execute(new AddEntityOperation { Name = "Comprador", PluralName = "Clientes" }, OperationSource.User)));
        Assert.Equal("OP-ENTITY-TABLE", Code(engine.Execute(new UpdateEntityOperation { EntityId = "p", PluralName = "Clientes" }, OperationSource.User)));
        Assert.Equal("OP-REL-SETNULL", Code(engine.Execute(new UpdateRelationshipOperation { RelationshipId = "r", OnDelete = OnDeleteBehavior.SetNull }, OperationSource.User)));
        Assert.Equal("OP-DB-PORT", Code(engine.Execute(new SetDatabaseOperation { Engine = DatabaseEngine.MySql, Port = 70000 }, OperationSource.User)));

        var fecha = engine.Model.FindEntity("p")!.Attributes[0].Id;
        // A target index beyond the list moves fecha to the last place instead of failing.
        Assert.True(engine.Execute(new ReorderAttributeOperation { EntityId = "p", AttributeId = fecha, TargetIndex = 99 }, OperationSource.User).Success);
        Assert.Equal(fecha, engine.Model.FindEntity("p")!.Attributes[^1].Id);

        // Deleting Cliente also drops Pedido's cliente reference and the relationship, leaving
        // only fecha.
        Assert.True(engine.Execute(new DeleteEntityOperation { EntityId = "c" }, OperationSource.User).Success);
        Assert.Equal(["fecha"], engine.Model.FindEntity("p")!.Attributes.Select(a => a.Name));
        Assert.Empty(engine.Model.Relationships);
    }
}
