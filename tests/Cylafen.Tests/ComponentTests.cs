/*
 * Checks the embedded component catalog and the instantiator, which turns a catalog entry and its
 * dependencies into model operations that the engine applies.
 */
using Cylafen.Components;
using Cylafen.Core.Model;
using Cylafen.Core.Operations;

namespace Cylafen.Tests;

public class ComponentTests
{
    [Fact]
    public void EmbeddedCatalogIsReadAndSearched()
    {
        var catalog = ComponentCatalog.LoadEmbedded();

        // Lookup ignores case and returns the entry with its canonical id, Cylafen.Calendar.
        var calendar = catalog.Find("cylafen.calendar")!;
        Assert.Equal("Cylafen.Calendar", calendar.Id);
        Assert.Equal(["Cylafen.Contacts"], calendar.Dependencies);
        Assert.Equal("Cylafen.Money", Assert.Single(catalog.ByCategory(ComponentCategory.Atomic)).Id);
        Assert.Null(catalog.Find("Cylafen.Nada"));
    }

    [Fact]
    public void InstantiatingAComponentCreatesItAndItsDependencyOnce()
    {
        var engine = new OperationEngine();
        var instantiator = new ComponentInstantiator();

        // Instantiating Calendar also brings in Contacts, which is recorded first. It links Evento
        // to Contacto through a contacto reference and exactly one relationship.
        var result = instantiator.Instantiate(engine.Model, "Cylafen.Calendar");
        Assert.True(result.Success, result.Message);
        Assert.True(engine.ExecuteBatch(result.Operations, OperationSource.User).Success);

        var contacto = engine.Model.FindEntityByName("Contacto")!;
        var evento = engine.Model.FindEntityByName("Evento")!;
        var reference = evento.FindAttributeByName("contacto")!;
        Assert.Equal(contacto.Id, reference.ReferenceEntityId);
        var relationship = Assert.Single(engine.Model.Relationships);
        Assert.Equal((evento.Id, contacto.Id, reference.Id), (relationship.SourceEntityId, relationship.TargetEntityId, relationship.SourceAttributeId));
        Assert.Equal(["Cylafen.Contacts", "Cylafen.Calendar"], engine.Model.Components);

        // A second instantiation of an installed component yields no operations and adds no
        // entities.
        var again = instantiator.Instantiate(engine.Model, "Cylafen.Calendar");
        Assert.True(again.Success);
        Assert.Empty(again.Operations);
        Assert.Equal(2, engine.Model.Entities.Count);
    }

    [Fact]
    public void InstantiationFailuresExplainThemselves()
    {
        var model = new ApplicationModel();
        var instantiator = new ComponentInstantiator();
        Assert.Contains("No existe el componente", instantiator.Instantiate(model, "Cylafen.Nada").Message);
        // Money, the only atomic entry, is refused with a message about its catalog definition.
        Assert.Contains("definición de catálogo", instantiator.Instantiate(model, "Cylafen.Money").Message);

        var broken = ComponentCatalog.Parse("""
            {"components":[{"id":"A","name":"A","instantiable":true,"dependencies":["B"],"entities":[{"name":"Cosa"}]}]}
            """);
        // Entry A depends on B, which the parsed catalog lacks, so dependency resolution fails.
        var result = new ComponentInstantiator(broken).Instantiate(model, "A");
        Assert.False(result.Success);
        Assert.Equal("No se pudieron resolver las dependencias del componente.", result.Message);
    }
}
