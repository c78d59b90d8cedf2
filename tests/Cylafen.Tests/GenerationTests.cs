/*
 * Drives the generation engine with a stub generator whose file list a test can change between
 * runs, then checks what lands on disk in a per-instance temporary folder. Run generates into that
 * folder, Read and Edit work on paths relative to it, and Dispose deletes it afterwards. The tests
 * cover three cases: regeneration that keeps user edits, refusal of paths that escape the output
 * or enter the .cylafen folder, and an invalid model that creates no folder at all.
 */
using Cylafen.Core.Model;
using Cylafen.Core.Operations;
using Cylafen.Generation;

namespace Cylafen.Tests;

public class GenerationTests : IDisposable
{
    /// <summary>
    /// Hands back the current contents of Files on each call, so changing the list between runs
    /// looks like a generator whose output changed.
    /// </summary>
    private sealed class ListGenerator : IGenerator
    {
        public List<GeneratedFile> Files { get; } = new();
        public string Id => "test";
        public string DisplayName => "Prueba";
        public string Version => "1";
        public IEnumerable<GeneratedFile> Generate(GenerationContext context) => Files;
    }

    /// <summary>
    /// Builds one entity with one text attribute through the operation engine, the smallest model
    /// these tests use as valid input.
    /// </summary>
    internal static ApplicationModel ValidModel()
    {
        var engine = new OperationEngine();
        engine.ExecuteBatch(
        [
            new AddEntityOperation { Id = "c", Name = "Cliente" },
            new AddAttributeOperation { EntityId = "c", Attribute = new AttributeDraft { Name = "nombre", Type = AttributeType.Text } }
        ], OperationSource.User);
        return engine.Model;
    }

    /// <summary>
    /// The folder is only named here, not created, which lets AnInvalidModelWritesNothing check
    /// that it never appears.
    /// </summary>
    private readonly string Output = Path.Combine(Path.GetTempPath(), "cylafen-gen-" + Guid.NewGuid().ToString("N"));

    private GenerationReport Run(ApplicationModel model, IGenerator generator) =>
        new GenerationEngine().Generate(model, generator, new GenerationRequest { OutputDirectory = Output });

    private string Read(string path) => File.ReadAllText(Path.Combine(Output, path));

    private void Edit(string path, string content) => File.WriteAllText(Path.Combine(Output, path), content);

    public void Dispose()
    {
        if (Directory.Exists(Output)) Directory.Delete(Output, true);
    }

    /// <summary>
    /// Single throws unless the report lists the path exactly once.
    /// </summary>
    private static GeneratedFileStatus StatusOf(GenerationReport report, string path) => report.Files.Single(f => f.Path == path).Status;

    [Fact]
    public void RegenerationKeepsWhatTheUserChanged()
    {
        var model = ValidModel();
        var generator = new ListGenerator();
        generator.Files.AddRange(
        [
            new GeneratedFile { Path = "a.txt", Content = "a1" },
            new GeneratedFile { Path = "dir/b.txt", Content = "b1" },
            new GeneratedFile { Path = "old.txt", Content = "o" },
            new GeneratedFile { Path = "kept.txt", Content = "k" },
            new GeneratedFile { Path = "app/custom/hooks.txt", Content = "h1", UserOwned = true }
        ]);

        var first = Run(model, generator);
        Assert.True(first.Success);
        Assert.Equal(5, first.WrittenCount);
        // Content "b1" reads back as "b1\n", so the engine ends written text with a newline and
        // creates the dir subfolder.
        Assert.Equal("b1\n", Read("dir/b.txt"));
        Assert.True(File.Exists(Path.Combine(Output, ".cylafen", "manifest.json")));

        Assert.Equal(5, Run(model, generator).UnchangedCount);

        Edit("a.txt", "mine\n");
        Edit("kept.txt", "mine\n");
        Edit("app/custom/hooks.txt", "my hooks\n");
        // After the removal the list holds a.txt, dir/b.txt and hooks at indices 0, 1 and 2, which
        // the next three lines replace.
        generator.Files.RemoveAll(f => f.Path is "old.txt" or "kept.txt");
        generator.Files[0] = new GeneratedFile { Path = "a.txt", Content = "a2" };
        generator.Files[1] = new GeneratedFile { Path = "dir/b.txt", Content = "b2" };
        generator.Files[2] = new GeneratedFile { Path = "app/custom/hooks.txt", Content = "h2", UserOwned = true };

        var third = Run(model, generator);
        // The edited a.txt keeps the user's text and the new output goes to a .cylafen-new
        // sibling, while the untouched dir/b.txt is overwritten.
        Assert.Equal(GeneratedFileStatus.Conflict, StatusOf(third, "a.txt"));
        Assert.Equal("mine\n", Read("a.txt"));
        Assert.Equal("a2\n", Read("a.txt.cylafen-new"));
        Assert.Equal(GeneratedFileStatus.Written, StatusOf(third, "dir/b.txt"));
        Assert.Equal("b2\n", Read("dir/b.txt"));
        Assert.Equal(GeneratedFileStatus.Preserved, StatusOf(third, "app/custom/hooks.txt"));
        Assert.Equal("my hooks\n", Read("app/custom/hooks.txt"));
        // A dropped file is deleted only if unedited: old.txt goes, while the edited kept.txt
        // stays and is reported as a conflict.
        Assert.Equal(["old.txt"], third.OrphansRemoved);
        Assert.False(File.Exists(Path.Combine(Output, "old.txt")));
        Assert.Equal(GeneratedFileStatus.OrphanKept, StatusOf(third, "kept.txt"));
        Assert.Contains(third.Conflicts, c => c.Path == "kept.txt");
    }

    /// <summary>
    /// A parent-relative path, a rooted path and a path inside the engine's .cylafen folder each
    /// fail with the same message, before any manifest folder exists.
    /// </summary>
    [Theory]
    [InlineData("../x")]
    [InlineData("/x")]
    [InlineData(".cylafen/x")]
    public void PathsOutsideTheOutputAreRefused(string path)
    {
        var generator = new ListGenerator();
        generator.Files.Add(new GeneratedFile { Path = path, Content = "x" });

        var report = Run(ValidModel(), generator);
        Assert.False(report.Success);
        Assert.Contains($"Ruta de archivo no válida: «{path}».", report.Errors);
        Assert.False(Directory.Exists(Path.Combine(Output, ".cylafen")));
    }

    [Fact]
    public void AnInvalidModelWritesNothing()
    {
        var generator = new ListGenerator();
        generator.Files.Add(new GeneratedFile { Path = "a.txt", Content = "a" });

        var report = Run(new ApplicationModel(), generator);
        Assert.False(report.Success);
        Assert.True(report.Validation!.HasErrors);
        Assert.False(Directory.Exists(Output));
    }
}
