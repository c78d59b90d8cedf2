/*
 * Keeps an undo/redo history of model edits as a list of entries plus a pointer. Entries before
 * the pointer are applied, and entries at or after it can be redone. Each entry stores full JSON
 * snapshots of the model before and after its operations, so undo and redo deserialize a whole
 * model rather than reversing operations. Append discards the redo tail and caps the list, while
 * Load and Clear reset the pointer.
 */
using Cylafen.Core.Model;
using Cylafen.Core.Operations;
using Cylafen.Core.Serialization;

namespace Cylafen.Core.History;

public sealed class JournalEntry
{
    public string Id { get; set; } = CylafenIds.New();
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;
    public OperationSource Source { get; set; }
    public string Summary { get; set; } = "";
    public List<string> Descriptions { get; set; } = new();
    public List<ModelOperation> Operations { get; set; } = new();
    public string BeforeJson { get; set; } = "";
    public string AfterJson { get; set; } = "";
    public bool IsApplied { get; set; } = true;
}

public sealed class Journal
{
    private const int MaxEntries = 200;

    public List<JournalEntry> Entries { get; private set; } = new();
    public int Pointer { get; private set; }

    public bool CanUndo => Pointer > 0;
    public bool CanRedo => Pointer < Entries.Count;

    public JournalEntry? LastApplied => Pointer > 0 ? Entries[Pointer - 1] : null;

    /// <summary>
    /// Example: with 5 entries and pointer 3, entries 0–2 are kept, the new one is added, and the
    /// journal ends with 4 entries and pointer 4. At the 200 cap the oldest entries are trimmed and
    /// the pointer moves back by the same count.
    /// </summary>
    public void Append(JournalEntry entry)
    {
        if (Pointer < Entries.Count)
        {
            Entries.RemoveRange(Pointer, Entries.Count - Pointer);
        }
        Entries.Add(entry);
        Pointer = Entries.Count;
        if (Entries.Count > MaxEntries)
        {
            var excess = Entries.Count - MaxEntries;
            Entries.RemoveRange(0, excess);
            Pointer -= excess;
        }
    }

    public ApplicationModel? Undo()
    {
        if (!CanUndo)
        {
            return null;
        }
        Pointer--;
        return CylafenJson.Deserialize<ApplicationModel>(Entries[Pointer].BeforeJson);
    }

    public ApplicationModel? Redo()
    {
        if (!CanRedo)
        {
            return null;
        }
        // Reads the entry at the current pointer before moving it forward, the reverse of Undo,
        // which moves the pointer first and then reads.
        var model = CylafenJson.Deserialize<ApplicationModel>(Entries[Pointer].AfterJson);
        Pointer++;
        return model;
    }

    public void Clear()
    {
        Entries.Clear();
        Pointer = 0;
    }

    public void Load(IEnumerable<JournalEntry> entries)
    {
        Entries = entries.ToList();
        Pointer = Entries.Count;
    }

    public IReadOnlyList<JournalEntry> Recent(int count) =>
        Entries.TakeLast(count).Reverse().ToList();
}
