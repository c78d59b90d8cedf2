/*
 * Turns a short Spanish command into an AssistantProposal of model operations, reading the
 * ApplicationModel only to look entities up and never changing it. Propose normalizes the text and
 * answers help requests. It then tries each command parser in a fixed order, and the first whose
 * pattern matches decides the result, even when it can only return an explanatory message. A
 * create command's field list is split by SplitFields. ParseField reads each field phrase by
 * removing modifier clauses one at a time until only a name and a type phrase remain. Entities are
 * always found by their Pascal-cased name in the given model, so commands can only refer to
 * entities that already exist there.
 */
using System.Text.RegularExpressions;
using Cylafen.Core.Model;
using Cylafen.Core.Operations;

namespace Cylafen.Core.Ai;

/// <summary>
/// Asistente local basado en reglas. No necesita modelo, red ni credenciales: interpreta
/// un conjunto acotado de órdenes en español y devuelve una propuesta con los mismos
/// contratos que usaría un modelo de lenguaje. Nunca escribe en disco por sí solo.
/// </summary>
public sealed class LocalRuleAssistant : IAssistantProvider
{
    public string Name => "Asistente local";

    public string Description => "Intérprete determinista de órdenes en español. No usa un modelo de IA.";

    public bool IsLocalRuleEngine => true;

    /// <summary>
    /// Runs the synchronous Propose and wraps its result in an already completed task. The
    /// cancellation token is never consulted.
    /// </summary>
    public Task<AssistantProposal> ProposeAsync(AssistantRequest request, CancellationToken cancellationToken = default)
        => Task.FromResult(Propose(request.Message, request.Model));

    public AssistantProposal Propose(string message, ApplicationModel model)
    {
        // A null model is replaced by an empty one, so every entity lookup below finds nothing
        // instead of failing.
        model ??= new ApplicationModel();
        var text = (message ?? "").Trim();
        if (text.Length == 0)
        {
            return Help("Escribe una orden o pega operaciones JSON.");
        }

        // The patterns below are written without accents (anadir, unico, telefono) and are matched
        // against this normalized text, not against the raw message.
        var normalized = Names.StripDiacritics(text);

        // The pattern is anchored at both ends, so a help word inside a longer sentence does not
        // trigger help.
        if (Regex.IsMatch(normalized, @"^(ayuda|help|que puedes hacer|comandos)$", RegexOptions.IgnoreCase))
        {
            return Help("Estas son las órdenes que entiende el asistente local.");
        }

        // Each parser returns true as soon as its pattern matches, even if the proposal holds only
        // a message, and later parsers never see that text. Creation runs before add-field because
        // both accept «crea». The create pattern needs «entidad» right after the verb, so «crea
        // campo …» falls through to the next parser.
        if (TryParseCreateEntity(normalized, model, out var createEntity)) return createEntity;
        if (TryParseAddField(normalized, model, out var addField)) return addField;
        if (TryParseRelationship(normalized, model, out var relationship)) return relationship;
        if (TryParseDeleteEntity(normalized, model, out var deleteEntity)) return deleteEntity;
        if (TryParseRenameEntity(normalized, model, out var renameEntity)) return renameEntity;
        // Runs last because it looks for its keywords anywhere in the text rather than at the
        // start.
        if (TryParseDatabase(normalized, out var database)) return database;

        return Help("No reconocí la orden. Prueba con «crea entidad Cliente con nombre texto obligatorio, email correo único» o usa la consola de operaciones JSON.");
    }

    private static AssistantProposal Help(string intro)
    {
        // Only Message is set, so a help proposal carries no operations of its own.
        return new AssistantProposal
        {
            Message = intro + """


                Órdenes admitidas (reglas deterministas, sin modelo de IA):
                • crea entidad Cliente con nombre texto obligatorio, email correo único, teléfono texto
                • añade campo fechaNacimiento fecha a Cliente
                • relaciona Pedido con Cliente
                • relaciona Empleado con Empleado llamado jefe
                • renombra entidad Cliente a ClienteFinal
                • elimina entidad Cliente
                • cambia la base de datos a sqlite | mariadb | mysql

                Para cualquier otra modificación, usa el contrato JSON de operaciones.
                """,
        };
    }

    private static bool TryParseCreateEntity(string text, ApplicationModel model, out AssistantProposal proposal)
    {
        proposal = new AssistantProposal();
        // The lazy name group stops before « con », and everything after it goes to the fields
        // group. Example: «crea entidad Cliente con nombre texto» gives name «Cliente» and fields
        // «nombre texto».
        var match = Regex.Match(text, @"^(?:crear|crea|anadir|anade|agregar|agrega)\s+(?:la\s+|una\s+)?entidad\s+(?<name>[A-Za-z0-9_ ]+?)(?:\s+con\s+(?<fields>.+))?$", RegexOptions.IgnoreCase);
        if (!match.Success) return false;

        var name = Names.Pascal(match.Groups["name"].Value);
        if (name.Length == 0)
        {
            proposal.Message = "Indica el nombre de la entidad.";
            return true;
        }

        // An existing entity yields a message with no operations, and the command still counts as
        // handled.
        if (model.FindEntityByName(name) is not null)
        {
            proposal.Message = $"Ya existe la entidad «{name}». Usa «añade campo … a {name}» para ampliarla.";
            return true;
        }

        // The id is generated here so the attribute operations can point at an entity that does
        // not exist yet. The AddEntity operation must therefore stay first in the list.
        var id = CylafenIds.New();
        var operations = new List<ModelOperation> { new AddEntityOperation { Id = id, Name = name } };
        var notes = new List<string>();

        if (match.Groups["fields"].Success)
        {
            foreach (var rawField in SplitFields(match.Groups["fields"].Value))
            {
                // Fields that ParseField cannot read are skipped silently. A field that references
                // the entity being created is not found in the model yet, so it becomes a plain
                // field and a note is added.
                var field = ParseField(rawField, model, notes);
                if (field is null) continue;
                operations.Add(new AddAttributeOperation { EntityId = id, Attribute = field });
            }
        }

        // Count − 1 leaves out the AddEntity operation. Example: «…con nombre texto obligatorio,
        // email correo unico, telefono texto» gives 4 operations, reported as 3 campo(s).
        proposal.Message = $"Propongo crear «{name}» con {operations.Count - 1} campo(s). Revisa la propuesta y valídala antes de aplicar.";
        proposal.Operations = operations;
        proposal.Notes = notes;
        return true;
    }

    private static bool TryParseAddField(string text, ApplicationModel model, out AssistantProposal proposal)
    {
        proposal = new AssistantProposal();
        // The field group is greedy, so the split happens at the last « a » or « en » that is
        // followed only by letters, digits, underscores and spaces. Example: «anade campo
        // fechaNacimiento fecha a Cliente» gives field «fechaNacimiento fecha» and entity
        // «Cliente».
        var match = Regex.Match(text, @"^(?:anadir|anade|agregar|agrega|crear|crea)\s+(?:el\s+|un\s+)?campo\s+(?<field>.+)\s+(?:a|en)\s+(?<entity>[A-Za-z0-9_ ]+)$", RegexOptions.IgnoreCase);
        if (!match.Success) return false;

        var entity = model.FindEntityByName(Names.Pascal(match.Groups["entity"].Value));
        if (entity is null)
        {
            proposal.Message = "No encontré esa entidad en el proyecto.";
            return true;
        }

        var notes = new List<string>();
        // Unlike creation, a field that yields nothing ends the command with a message instead of
        // being skipped.
        var field = ParseField(match.Groups["field"].Value, model, notes);
        if (field is null)
        {
            proposal.Message = "No pude interpretar el campo.";
            return true;
        }

        proposal.Message = $"Propongo añadir «{field.Name}» a «{entity.Name}».";
        proposal.Operations = [new AddAttributeOperation { EntityId = entity.Id, Attribute = field }];
        proposal.Notes = notes;
        return true;
    }

    private static bool TryParseRelationship(string text, ApplicationModel model, out AssistantProposal proposal)
    {
        proposal = new AssistantProposal();
        // Example: «relaciona Empleado con Empleado llamado jefe» gives source and target Empleado
        // and name «jefe». Without «llamado», the lazy target group extends to the end of the
        // text.
        var match = Regex.Match(text, @"^(?:relacionar|relaciona|vincular|vincula)\s+(?<source>.+?)\s+con\s+(?<target>.+?)(?:\s+llamado\s+(?<name>.+))?$", RegexOptions.IgnoreCase);
        if (!match.Success) return false;

        var source = model.FindEntityByName(Names.Pascal(match.Groups["source"].Value));
        var target = model.FindEntityByName(Names.Pascal(match.Groups["target"].Value));
        if (source is null || target is null)
        {
            proposal.Message = $"No encontré {(source is null ? "la entidad origen" : "la entidad destino")} en el proyecto.";
            return true;
        }

        // The name is null when the command has no «llamado» clause.
        var relationshipName = match.Groups["name"].Success ? Names.Camel(match.Groups["name"].Value) : null;
        proposal.Message = $"Propongo relacionar «{source.Name}» con «{target.Name}».";
        proposal.Operations =
        [
            new AddRelationshipOperation
            {
                // The relationship is always proposed as optional with SetNull on delete, whatever
                // the wording of the command.
                SourceEntityId = source.Id,
                TargetEntityId = target.Id,
                Name = relationshipName,
                Required = false,
                OnDelete = OnDeleteBehavior.SetNull,
            },
        ];
        return true;
    }

    private static bool TryParseDeleteEntity(string text, ApplicationModel model, out AssistantProposal proposal)
    {
        proposal = new AssistantProposal();
        var match = Regex.Match(text, @"^(?:eliminar|elimina|borrar|borra)\s+(?:la\s+)?entidad\s+(?<name>[A-Za-z0-9_ ]+)$", RegexOptions.IgnoreCase);
        if (!match.Success) return false;

        var entity = model.FindEntityByName(Names.Pascal(match.Groups["name"].Value));
        if (entity is null)
        {
            proposal.Message = "No encontré esa entidad.";
            return true;
        }

        proposal.Message = $"Propongo eliminar «{entity.Name}». Esta orden también elimina sus relaciones.";
        // Only the entity deletion operation is proposed here.
        proposal.Operations = [new DeleteEntityOperation { EntityId = entity.Id }];
        return true;
    }

    private static bool TryParseRenameEntity(string text, ApplicationModel model, out AssistantProposal proposal)
    {
        proposal = new AssistantProposal();
        // «cambiar» is accepted as a verb, but the pattern still requires «entidad», so a database
        // change never lands here.
        var match = Regex.Match(text, @"^(?:renombrar|renombra|cambiar)\s+(?:la\s+)?entidad\s+(?<from>[A-Za-z0-9_ ]+?)\s+a\s+(?<to>[A-Za-z0-9_ ]+)$", RegexOptions.IgnoreCase);
        if (!match.Success) return false;

        var entity = model.FindEntityByName(Names.Pascal(match.Groups["from"].Value));
        if (entity is null)
        {
            proposal.Message = "No encontré esa entidad.";
            return true;
        }

        var newName = Names.Pascal(match.Groups["to"].Value);
        proposal.Message = $"Propongo renombrar «{entity.Name}» a «{newName}».";
        proposal.Operations =
        [
            new UpdateEntityOperation
            {
                EntityId = entity.Id,
                Name = newName,
                PluralName = Names.Pluralize(newName),
            },
        ];
        return true;
    }

    private static bool TryParseDatabase(string text, out AssistantProposal proposal)
    {
        proposal = new AssistantProposal();
        // Checks for the keywords anywhere in the text. If no engine name follows, the method
        // returns false, so Propose falls through to the generic help.
        if (!Regex.IsMatch(text, @"(base de datos|persistencia|motor)", RegexOptions.IgnoreCase)) return false;

        // The engines are checked in the order sqlite, mariadb, mysql, and the first one found
        // wins when several are named.
        var engine = Regex.IsMatch(text, "sqlite", RegexOptions.IgnoreCase)
            ? DatabaseEngine.Sqlite
            : Regex.IsMatch(text, "mariadb", RegexOptions.IgnoreCase)
                ? DatabaseEngine.MariaDb
                : Regex.IsMatch(text, "mysql", RegexOptions.IgnoreCase)
                    ? DatabaseEngine.MySql
                    : (DatabaseEngine?)null;

        if (engine is null) return false;

        proposal.Message = $"Propongo cambiar la persistencia a {engine}.";
        proposal.Operations = [new SetDatabaseOperation { Engine = engine.Value }];
        return true;
    }

    private static IEnumerable<string> SplitFields(string value)
    {
        // A comma or semicolon is kept when a «)» follows it with no «(» in between, that is, when
        // it sits inside parentheses. Example: «estado opciones (A, B), nombre texto» splits into
        // «estado opciones (A, B)» and «nombre texto».
        return Regex.Split(value, @"[,;](?![^(]*\))").Select(field => field.Trim()).Where(field => field.Length > 0);
    }

    /// <summary>Fin de un valor libre: el siguiente modificador del campo o el final.</summary>
    private const string ModifierAhead = @"(?=\s+(?:obligatori[oa]|requerid[oa]|unic[oa]|indexado|indice|longitud|max(?:imo)?|por defecto|default|opciones?)\b|$)";

    /// <summary>Interpreta «nombre texto obligatorio, único, longitud 80, opciones (A, B), por defecto 0, referencia a Cliente».</summary>
    private static AttributeDraft? ParseField(string raw, ApplicationModel model, List<string> notes)
    {
        // A trailing period is removed so it does not end up stuck to the last token.
        var rest = raw.Trim().TrimEnd('.');
        if (rest.Length == 0) return null;

        string? referenceName = null;
        // The reference and default clauses are removed first because their free values end only
        // where ModifierAhead finds the next modifier or the end. Example: «estado por defecto
        // activo obligatorio» gives the default value «activo» and leaves «obligatorio» for the
        // flag checks.
        var referenceMatch = Regex.Match(rest, @"(?:referencia|ref)\s+a\s+(?<target>[A-Za-z0-9_ ]+?)" + ModifierAhead, RegexOptions.IgnoreCase);
        if (referenceMatch.Success)
        {
            referenceName = referenceMatch.Groups["target"].Value.Trim();
            rest = rest.Remove(referenceMatch.Index, referenceMatch.Length).Trim();
        }

        string? defaultValue = null;
        // A default value cannot contain a comma or semicolon, since those separate fields.
        var defaultMatch = Regex.Match(rest, @"(?:por defecto|default)\s+(?<value>[^,;]+?)" + ModifierAhead, RegexOptions.IgnoreCase);
        if (defaultMatch.Success)
        {
            defaultValue = defaultMatch.Groups["value"].Value.Trim();
            rest = rest.Remove(defaultMatch.Index, defaultMatch.Length).Trim();
        }

        int? length = null;
        var lengthMatch = Regex.Match(rest, @"(?:longitud|max(?:imo)?)\s+(?<n>\d+)", RegexOptions.IgnoreCase);
        if (lengthMatch.Success)
        {
            // Example: «nombre texto longitud 80» sets the length to 80 and leaves «nombre texto».
            length = int.Parse(lengthMatch.Groups["n"].Value);
            rest = rest.Remove(lengthMatch.Index, lengthMatch.Length).Trim();
        }

        var options = new List<string>();
        var optionsMatch = Regex.Match(rest, @"opciones?\s*\((?<values>[^)]*)\)", RegexOptions.IgnoreCase);
        if (optionsMatch.Success)
        {
            // Options are split on commas or pipes, with blank entries dropped. Example: «opciones
            // (A, B|C)» gives A, B and C.
            options = optionsMatch.Groups["values"].Value.Split([',', '|'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();
            rest = rest.Remove(optionsMatch.Index, optionsMatch.Length).Trim();
        }

        // Each flag is first detected and then erased, so that it does not remain as a token.
        var required = Regex.IsMatch(rest, @"\b(obligatorio|obligatoria|requerido|requerida)\b", RegexOptions.IgnoreCase);
        rest = Regex.Replace(rest, @"\b(obligatorio|obligatoria|requerido|requerida)\b", "", RegexOptions.IgnoreCase).Trim();

        var unique = Regex.IsMatch(rest, @"\b(unico|unica)\b", RegexOptions.IgnoreCase);
        rest = Regex.Replace(rest, @"\b(unico|unica)\b", "", RegexOptions.IgnoreCase).Trim();

        var indexed = Regex.IsMatch(rest, @"\b(indexado|indice)\b", RegexOptions.IgnoreCase);
        rest = Regex.Replace(rest, @"\b(indexado|indice)\b", "", RegexOptions.IgnoreCase).Trim();

        // What remains is the label followed by the type phrase. Example: «email correo unico»
        // leaves «email correo», giving label «email» and type phrase «correo».
        var tokens = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        // A phrase made only of modifiers yields no field.
        if (tokens.Count == 0) return null;

        var fieldLabel = tokens[0];
        var typePhrase = string.Join(' ', tokens.Skip(1)).Trim();

        // Starts as Enum if an options list was found, otherwise as Text.
        var type = optionsMatch.Success ? AttributeType.Enum : AttributeType.Text;
        if (referenceName is not null)
        {
            var referenced = model.FindEntityByName(Names.Pascal(referenceName));
            // An unknown referenced entity keeps the starting type and adds a note, so the field
            // is still proposed.
            if (referenced is null)
            {
                notes.Add($"No existe la entidad «{Names.Pascal(referenceName)}»; el campo {fieldLabel} se creará como texto.");
            }
            else
            {
                type = AttributeType.Reference;
            }
        }
        else
        {
            // The keyword scan runs only when there is no reference clause. The first TypeKeywords
            // entry found as a substring replaces the starting type, even the Enum chosen because
            // of an options list. Example: «correo» gives Email.
            foreach (var (keyword, candidateType) in TypeKeywords)
            {
                if (typePhrase.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                {
                    type = candidateType;
                    break;
                }
            }
        }

        // An Enum with no options gets two sample options plus a note, so the proposal is never an
        // empty enumeration.
        if (type == AttributeType.Enum && options.Count == 0)
        {
            options = ["Opción A", "Opción B"];
            notes.Add($"El campo {fieldLabel} no indicó opciones; se proponen dos de ejemplo.");
        }

        // The entity is looked up again, so the id is null whenever the referenced entity was not
        // found above.
        var referenceId = referenceName is null ? null : model.FindEntityByName(Names.Pascal(referenceName))?.Id;

        return new AttributeDraft
        {
            Name = Names.Camel(fieldLabel),
            Label = Names.Humanize(fieldLabel),
            Type = type,
            Required = required,
            Unique = unique,
            Indexed = indexed,
            Length = length,
            ReferenceEntityId = referenceId,
            DefaultValue = defaultValue,
            Options = options,
        };
    }

    /// <summary>
    /// Order matters because the first substring match wins. Longer phrases come before their
    /// parts: «texto largo» maps to LongText because it precedes «texto», and «fecha y hora»
    /// precedes both «fecha» and «hora».
    /// </summary>
    private static readonly (string Keyword, AttributeType Type)[] TypeKeywords =
    [
        ("fecha y hora", AttributeType.DateTime),
        ("fecha_hora", AttributeType.DateTime),
        ("datetime", AttributeType.DateTime),
        ("texto largo", AttributeType.LongText),
        ("longtext", AttributeType.LongText),
        ("long text", AttributeType.LongText),
        ("booleano", AttributeType.Boolean),
        ("booleana", AttributeType.Boolean),
        ("si/no", AttributeType.Boolean),
        ("boolean", AttributeType.Boolean),
        ("moneda", AttributeType.Currency),
        ("dinero", AttributeType.Currency),
        ("currency", AttributeType.Currency),
        ("decimal", AttributeType.Decimal),
        ("numero", AttributeType.Decimal),
        ("entero", AttributeType.Integer),
        ("integer", AttributeType.Integer),
        ("correo", AttributeType.Email),
        ("email", AttributeType.Email),
        ("telefono", AttributeType.Phone),
        ("phone", AttributeType.Phone),
        ("url", AttributeType.Url),
        ("web", AttributeType.Url),
        ("archivo", AttributeType.File),
        ("fichero", AttributeType.File),
        ("json", AttributeType.Json),
        ("fecha", AttributeType.Date),
        ("date", AttributeType.Date),
        ("hora", AttributeType.Time),
        ("time", AttributeType.Time),
        ("texto", AttributeType.Text),
        ("text", AttributeType.Text),
        ("opciones", AttributeType.Enum),
        ("enum", AttributeType.Enum),
    ];
}
