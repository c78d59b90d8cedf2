/*
 * Drives the IDE view model the way the user interface would, by executing its commands and
 * setting its bound properties, and checks the resulting model, explorer tree, inspectors and
 * designers. Dialog questions are answered from the QueuedDialogService queue, so each test
 * enqueues an answer just before the command that asks for it, and reads reported errors back from
 * its Errors list. Most tests start from the CoreTests sample model, whose ids c, p and r are used
 * to find explorer nodes. The last test starts a live preview server and talks to it over HTTP.
 */
using System.Text.RegularExpressions;
using Cylafen.App.Ide;
using Cylafen.App.Services;
using Cylafen.Core.Model;
using Cylafen.Core.Operations;
using Cylafen.Core.Serialization;
using Cylafen.Stubs;

namespace Cylafen.Tests;

public class AppTests
{
    /// <summary>
    /// Builds an IDE holding the two-entity sample model, applied as one batch named Tienda. It
    /// also returns the dialog queue so tests can answer later confirmations.
    /// </summary>
    private static (IdeViewModel Ide, QueuedDialogService Dialogs) Shop()
    {
        var dialogs = new QueuedDialogService();
        var ide = new IdeViewModel(dialogs);
        Assert.True(ide.ApplyBatch(CoreTests.ClienteYPedido(), "Tienda").Success);
        return (ide, dialogs);
    }

    /// <summary>
    /// Looks through the items of every folder under the single project node. Single fails the test
    /// unless exactly one node has that kind and id.
    /// </summary>
    private static ExplorerNode Node(IdeViewModel ide, ExplorerNodeKind kind, string id) =>
        ide.Explorer[0].Children.SelectMany(folder => folder.Children).Single(n => n.Kind == kind && n.Id == id);

    /// <summary>
    /// Fails the test when the current designer is not the entity designer; otherwise returns it
    /// typed.
    /// </summary>
    private static EntityDesignerViewModel Designer(IdeViewModel ide) => Assert.IsType<EntityDesignerViewModel>(ide.Designer);

    private static AttributeTypeChoice Type(AttributeType type) => AttributeTypeChoices.All.Single(c => c.Value == type);

    [Fact]
    public void ProjectIsCreatedSavedAndOpenedThroughTheDialogs()
    {
        var dialogs = new QueuedDialogService();
        var ide = new IdeViewModel(dialogs);
        // Each answer is queued before its command, because the command takes the next queued
        // value when it asks.
        dialogs.Answers.Enqueue(new NewProjectRequest("Tienda", DatabaseEngine.MariaDb));
        ide.NewProjectCommand.Execute(null);
        dialogs.Answers.Enqueue(new EntityDraft("cliente", "", "Compradores", "users"));
        ide.NewEntityCommand.Execute(null);

        Assert.Equal(("Tienda", DatabaseEngine.MariaDb), (ide.Model.Name, ide.Model.Database.Engine));
        var cliente = Assert.Single(ide.Model.Entities);
        // The lower-case name comes back as Cliente with plural Clientes, and creating the entity
        // also opens it in the designer.
        Assert.Equal(("Cliente", "Clientes", "users"), (cliente.Name, cliente.PluralName, cliente.Icon));
        Assert.Equal("Cliente", Designer(ide).Name);

        // GetTempFileName creates an empty file. Its path is given first as the save answer, then
        // as the open answer to a second IDE that shares the same dialogs.
        var file = Path.GetTempFileName();
        dialogs.Answers.Enqueue(file);
        ide.SaveProjectCommand.Execute(null);
        var opened = new IdeViewModel(dialogs);
        dialogs.Answers.Enqueue(file);
        opened.OpenProjectCommand.Execute(null);
        // Comparing serialized JSON checks that the reopened model matches the saved one field for
        // field.
        Assert.Equal(CylafenJson.Serialize(ide.Model), CylafenJson.Serialize(opened.Model));

        // Overwriting the file with plain text makes the next open fail. Single also proves no
        // earlier step reported an error, and the opened model keeps its previous name.
        File.WriteAllText(file, "esto no es un proyecto");
        dialogs.Answers.Enqueue(file);
        opened.OpenProjectCommand.Execute(null);
        Assert.Contains("no es un proyecto de Cylafen válido", Assert.Single(dialogs.Errors));
        Assert.Equal("Tienda", opened.Model.Name);
        File.Delete(file);
    }

    [Fact]
    public void ExplorerShowsTheModelAndEachNodeItsInspectorAndDesigner()
    {
        var (ide, _) = Shop();
        // Recording a component gives the Componentes folder a node to select later.
        ide.ApplyBatch([new RecordComponentOperation { ComponentId = "Cylafen.Calendar" }], "Componente");
        var project = Assert.Single(ide.Explorer);
        Assert.Equal(["Entidades", "Relaciones", "Pantallas", "Componentes"], project.Children.Select(n => n.Title));
        Assert.Equal(["Cliente", "Pedido"], project.Children[0].Children.Select(n => n.Title));

        // Each selection sets a matching inspector and designer. The entity, relationship and
        // screen nodes are found by the ids c, r and p, with the screen sharing its entity's id.
        ide.SelectedNode = Node(ide, ExplorerNodeKind.Entity, "c");
        Assert.IsType<EntityInspectorViewModel>(ide.Inspector);
        Assert.Equal("Cliente", Designer(ide).Name);
        ide.SelectedNode = Node(ide, ExplorerNodeKind.Relationship, "r");
        Assert.Equal("Pedido", Assert.IsType<RelationshipInspectorViewModel>(ide.Inspector).SourceName);
        Assert.Equal("Cliente", Assert.IsType<RelationshipDesignerViewModel>(ide.Designer).TargetName);
        ide.SelectedNode = Node(ide, ExplorerNodeKind.Screen, "p");
        Assert.Equal("Pedido", Assert.IsType<ScreenInspectorViewModel>(ide.Inspector).EntityName);
        Assert.Equal("Pedido", Assert.IsType<ScreenDesignerViewModel>(ide.Designer).EntityName);
        ide.SelectedNode = Node(ide, ExplorerNodeKind.Component, "Cylafen.Calendar");
        var component = Assert.IsType<ComponentInspectorViewModel>(ide.Inspector);
        Assert.Equal(("Calendario", "Funcional", "Cylafen.Contacts"), (component.Name, component.Category, component.Dependencies));
        // A component node has an inspector but no designer.
        Assert.Null(ide.Designer);

        // Collapsing the Relaciones folder and then changing the model checks that rebuilding the
        // tree keeps each folder's expansion state and the current inspector, while the new entity
        // still appears.
        ide.Explorer[0].Children[1].IsExpanded = false;
        ide.ApplyBatch([new AddEntityOperation { Name = "Producto" }], "Otra entidad");
        Assert.False(ide.Explorer[0].Children[1].IsExpanded);
        Assert.True(ide.Explorer[0].Children[0].IsExpanded);
        Assert.Equal(3, ide.Explorer[0].Children[0].Children.Count);
        Assert.IsType<ComponentInspectorViewModel>(ide.Inspector);
    }

    [Fact]
    public void FieldsAreAddedEditedMovedAndDeletedInTheEntityDesigner()
    {
        var (ide, dialogs) = Shop();
        var cliente = ide.Model.FindEntity("c")!;
        ide.SelectedNode = Node(ide, ExplorerNodeKind.Entity, "c");
        // NewAttributeCommand opens an empty editor; applying it adds the field and selects it in
        // the designer.
        Designer(ide).NewAttributeCommand.Execute(null);
        var editor = Designer(ide).Editor!;
        editor.Name = "email";
        editor.SelectedType = Type(AttributeType.Email);
        editor.ApplyCommand.Execute(null);
        Assert.Equal("email", Designer(ide).SelectedField!.Name);

        Designer(ide).NewAttributeCommand.Execute(null);
        editor = Designer(ide).Editor!;
        editor.Name = "referido";
        editor.SelectedType = Type(AttributeType.Reference);
        // A reference from Cliente to Cliente itself adds a relationship alongside the sample's
        // one, for two in all.
        editor.SelectedReference = editor.ReferenceOptions.Single(o => o.Id == "c");
        editor.ApplyCommand.Execute(null);
        Assert.Equal("referido", Designer(ide).SelectedField!.Name);
        Assert.Equal(2, ide.Model.Relationships.Count);

        Designer(ide).SelectedField = Designer(ide).Fields.Single(f => f.Name == "email");
        Designer(ide).Editor!.Label = "Correo";
        Designer(ide).Editor!.ApplyCommand.Execute(null);
        Assert.Equal("Correo", ide.Model.FindEntity("c")!.FindAttributeByName("email")!.Label);

        // Fields[0] is nombre, so moving it down swaps it with email.
        Designer(ide).SelectedField = Designer(ide).Fields[0];
        Designer(ide).MoveDownCommand.Execute(null);
        Assert.Equal(["email", "nombre", "referido"], ide.Model.FindEntity("c")!.Attributes.Select(a => a.Name));

        Designer(ide).SelectedField = Designer(ide).Fields.Single(f => f.Name == "referido");
        // A false answer to the confirmation leaves the field in place. A true one removes it,
        // along with the relationship it created.
        dialogs.Answers.Enqueue(false);
        Designer(ide).DeleteAttributeCommand.Execute(null);
        Assert.Equal(3, ide.Model.FindEntity("c")!.Attributes.Count);
        dialogs.Answers.Enqueue(true);
        Designer(ide).DeleteAttributeCommand.Execute(null);
        Assert.Equal(2, ide.Model.FindEntity("c")!.Attributes.Count);
        Assert.Single(ide.Model.Relationships);

        // Both failed applies must leave the serialized model exactly as before: a name starting
        // with a digit is refused, and so is an Enum field with no options.
        var before = CylafenJson.Serialize(ide.Model);
        Designer(ide).NewAttributeCommand.Execute(null);
        editor = Designer(ide).Editor!;
        editor.Name = "1 estado";
        editor.ApplyCommand.Execute(null);
        Assert.StartsWith("El campo necesita un nombre válido", editor.Error);
        editor.Name = "estado";
        editor.SelectedType = Type(AttributeType.Enum);
        editor.ApplyCommand.Execute(null);
        Assert.Equal("La lista de opciones necesita al menos un valor, uno por línea.", editor.Error);
        Assert.Equal(before, CylafenJson.Serialize(ide.Model));
    }

    [Fact]
    public void EntityInspectorRenamesAndRefusesATakenName()
    {
        var (ide, _) = Shop();
        ide.SelectedNode = Node(ide, ExplorerNodeKind.Entity, "c");
        var inspector = Assert.IsType<EntityInspectorViewModel>(ide.Inspector);
        inspector.Name = "Comprador";
        inspector.PluralName = "Compradores";
        inspector.SelectedIcon = inspector.Icons.Single(i => i.Value == "users");
        // The second display choice maps to the first attribute's id, as the tuple below checks.
        inspector.SelectedDisplay = inspector.DisplayChoices[1];
        inspector.ApplyCommand.Execute(null);

        var cliente = ide.Model.FindEntity("c")!;
        // The table name follows the new plural in lower case.
        Assert.Equal(("Comprador", "compradores", "users", cliente.Attributes[0].Id), (cliente.Name, cliente.TableName, cliente.Icon, cliente.DisplayAttributeId));
        // Applying replaces the inspector, so it is fetched again before the next edit.
        inspector = Assert.IsType<EntityInspectorViewModel>(ide.Inspector);
        // The clash with Pedido is found regardless of case, and the refused rename leaves the
        // name as Comprador.
        inspector.Name = "pedido";
        inspector.ApplyCommand.Execute(null);
        Assert.Equal("Ya existe una entidad llamada 'Pedido'.", inspector.Error);
        Assert.Equal("Comprador", ide.Model.FindEntity("c")!.Name);
    }

    [Fact]
    public void RelationshipsAreAddedChangedAndDeleted()
    {
        var (ide, dialogs) = Shop();
        ide.SelectedNode = Node(ide, ExplorerNodeKind.Entity, "p");
        // The queued draft has Pedido at both ends and is read by NewRelationshipCommand.
        dialogs.Answers.Enqueue(new RelationshipDraft("p", "p", "origen", false, OnDeleteBehavior.SetNull));
        Designer(ide).NewRelationshipCommand.Execute(null);
        Assert.Contains(ide.Model.Relationships, r => r.SourceEntityId == "p" && r.TargetEntityId == "p");

        ide.SelectedNode = Node(ide, ExplorerNodeKind.Relationship, "r");
        var designer = Assert.IsType<RelationshipDesignerViewModel>(ide.Designer);
        designer.SelectedOnDelete = designer.OnDeleteOptions.Single(o => o.Value == OnDeleteBehavior.Cascade);
        designer.ApplyCommand.Execute(null);
        Assert.Equal(OnDeleteBehavior.Cascade, ide.Model.FindRelationship("r")!.OnDelete);
        // Relationship r is required, so after Cascade is accepted, the refreshed designer refuses
        // SET NULL with an error.
        designer = Assert.IsType<RelationshipDesignerViewModel>(ide.Designer);
        designer.SelectedOnDelete = designer.OnDeleteOptions.Single(o => o.Value == OnDeleteBehavior.SetNull);
        designer.ApplyCommand.Execute(null);
        Assert.Equal("Una relación obligatoria no puede usar SET NULL al eliminar.", designer.Error);

        var inspector = Assert.IsType<RelationshipInspectorViewModel>(ide.Inspector);
        // The inspector accepts SET NULL only once the relationship is made optional. Making it
        // required again while SET NULL stays is refused.
        inspector.Required = false;
        inspector.SelectedOnDelete = inspector.OnDeleteOptions.Single(o => o.Value == OnDeleteBehavior.SetNull);
        inspector.ApplyCommand.Execute(null);
        Assert.Equal((false, OnDeleteBehavior.SetNull), (ide.Model.FindRelationship("r")!.Required, ide.Model.FindRelationship("r")!.OnDelete));
        inspector = Assert.IsType<RelationshipInspectorViewModel>(ide.Inspector);
        inspector.Required = true;
        inspector.ApplyCommand.Execute(null);
        Assert.Equal("Una relación obligatoria no puede usar SET NULL al eliminar.", inspector.Error);

        dialogs.Answers.Enqueue(true);
        // Deleting the relationship after confirmation also removes the cliente reference field it
        // gave Pedido.
        Assert.IsType<RelationshipDesignerViewModel>(ide.Designer).DeleteCommand.Execute(null);
        Assert.Null(ide.Model.FindRelationship("r"));
        Assert.Null(ide.Model.FindEntity("p")!.FindAttributeByName("cliente"));
    }

    [Fact]
    public void ScreenDesignerPreviewsAndSavesTheScreen()
    {
        var (ide, _) = Shop();
        ide.SelectedNode = Node(ide, ExplorerNodeKind.Entity, "p");
        // OpenScreenCommand moves the selection to the entity's screen node, so the designer
        // becomes the screen designer.
        Designer(ide).OpenScreenCommand.Execute(null);
        Assert.Equal(ExplorerNodeKind.Screen, ide.SelectedNode!.Kind);
        var screen = Assert.IsType<ScreenDesignerViewModel>(ide.Designer);
        Assert.Equal(["Fecha", "Cliente"], screen.PreviewColumns.Select(c => c.Title));
        // Clearing InList on the first field updates the preview at once, before anything is
        // applied.
        screen.Fields[0].InList = false;
        Assert.Equal(["Cliente"], screen.PreviewColumns.Select(c => c.Title));

        // Page sizes outside 5 to 200 are refused and the stored value stays at 25. Then 10 is
        // accepted with deletion turned off.
        screen.PageSizeText = "3";
        screen.ApplyCommand.Execute(null);
        Assert.Equal("Las filas por página deben ser un número entre 5 y 200.", screen.Error);
        Assert.Equal(25, ide.Model.FindEntity("p")!.Screen.PageSize);
        screen.PageSizeText = "10";
        screen.AllowDelete = false;
        screen.ApplyCommand.Execute(null);
        var saved = ide.Model.FindEntity("p")!;
        Assert.Equal((10, false), (saved.Screen.PageSize, saved.Screen.AllowDelete));
        // Only the cliente field, Attributes[1], stays in the list columns, while both fields
        // remain on the form.
        Assert.Equal([saved.Attributes[1].Id], saved.Screen.ListColumnAttributeIds);
        Assert.Equal(2, saved.Screen.FormAttributeIds.Count);
    }

    [Fact]
    public async Task PreviewServesTheModelUntilItStops()
    {
        var ide = new IdeViewModel(new QueuedDialogService());
        ide.Preview.StartCommand.Execute(null);
        // Starting the preview with no entities fails at once with an error.
        Assert.Equal("Crea al menos una entidad antes de generar la vista previa.", ide.Preview.Error);

        ide.ApplyBatch(CoreTests.ClienteYPedido(), "Tienda");
        ide.Preview.StartCommand.Execute(null);
        // The server starts in the background, so the test polls IsBusy every 100 ms for at most
        // 300 rounds, about 30 seconds. If the preview is not running, the assertion shows its
        // error.
        for (var i = 0; i < 300 && ide.Preview.IsBusy; i++) await Task.Delay(100);
        Assert.True(ide.Preview.IsRunning, ide.Preview.Error);

        using var http = new HttpClient();
        var login = await http.GetStringAsync(ide.Preview.Url);
        Assert.Contains("<h1>Entrar</h1>", login);
        // The regex pulls the user and password out of Credentials, and they are posted with the
        // CSRF token read from the login page.
        var credentials = Regex.Match(ide.Preview.Credentials, "Usuario: (.+) · Contraseña: (.+)");
        var dashboard = await http.PostAsync(ide.Preview.Url + "index.php?r=login", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["_csrf"] = PhpAppTests.Csrf(login), ["email"] = credentials.Groups[1].Value, ["password"] = credentials.Groups[2].Value
        }));
        Assert.Contains("<h1>Inicio</h1>", await dashboard.Content.ReadAsStringAsync());

        // Changing the model marks the running preview stale. After stopping, requests to the old
        // URL fail, and the working directory is removed.
        ide.ApplyBatch([new AddEntityOperation { Name = "Producto" }], "Otra entidad");
        Assert.True(ide.Preview.IsStale);
        var url = ide.Preview.Url;
        ide.Preview.StopCommand.Execute(null);
        Assert.False(ide.Preview.IsRunning);
        await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync(url));
        Directory.Delete(ide.Preview.WorkingDirectory, true);
    }
}
