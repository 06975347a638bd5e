using System.Text.Json;
using Rastro.Windows;
using Xunit;

// Every test points the application-data folder at its own temporary folder through one
// process-wide variable, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rastro.Tests;

public sealed class StoreTests : IDisposable
{
    // On Linux, ApplicationData follows XDG_CONFIG_HOME.
    private readonly string appData = Directory.CreateTempSubdirectory("rastro-").FullName;

    public StoreTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);

    public void Dispose() => Directory.Delete(appData, true);

    private string StateFile(string name) => Path.Combine(appData, "Rastro", name);

    private string Folder(params string[] names) => Directory.CreateDirectory(Path.Combine([appData, .. names])).FullName;

    // The entries go to the page as JSON, so they are read back the same way.
    private static string[] Values(object[] entries, string property) =>
        JsonSerializer.SerializeToElement(entries).EnumerateArray().Select(entry => entry.GetProperty(property).GetString()!).ToArray();

    [Fact]
    public async Task SavedStateIsLoadedByANewStore()
    {
        Assert.Null(new StateStore().Load());
        Assert.True(await new StateStore().SaveAsync("""{"revision":3,"notes":["á"]}""", 3));
        Assert.Equal("""{"revision":3,"notes":["á"]}""", new StateStore().Load());
    }

    [Fact]
    public async Task OlderRevisionIsSkippedYetReportedAsSaved()
    {
        var store = new StateStore();
        Assert.True(await store.SaveAsync("""{"revision":5,"text":"new"}""", 5));
        Assert.True(await store.SaveAsync("""{"revision":4,"text":"old"}""", 4));
        // A restarted store learns the revision from the file it loads.
        var restarted = new StateStore();
        restarted.Load();
        Assert.True(await restarted.SaveAsync("""{"revision":4,"text":"old"}""", 4));
        Assert.Contains("new", new StateStore().Load());
    }

    [Fact]
    public async Task MalformedJsonIsRefusedWithNothingChanged()
    {
        var store = new StateStore();
        await store.SaveAsync("""{"revision":1}""", 1);
        await store.SaveAsync("""{"revision":2}""", 2);
        Assert.False(await store.SaveAsync("""{"revision":3""", 3));
        Assert.Equal("""{"revision":2}""", File.ReadAllText(StateFile("state-v1.json")));
        Assert.Equal("""{"revision":1}""", File.ReadAllText(StateFile("state-v1.backup.json")));
    }

    [Fact]
    public async Task BackupIsReadWhenTheMainFileIsDamaged()
    {
        var store = new StateStore();
        await store.SaveAsync("""{"revision":1}""", 1);
        await store.SaveAsync("""{"revision":2}""", 2);
        File.WriteAllText(StateFile("state-v1.json"), "{damaged");
        Assert.Equal("""{"revision":1}""", new StateStore().Load());
    }

    [Fact]
    public void AddedFolderIsSeenByANewStore()
    {
        var project = Folder("Project");
        var vanished = Folder("Vanished");
        var store = new ProjectFolderStore();
        store.Add(project);
        store.Add(project.ToUpperInvariant());
        Assert.Single(store.RootEntries());
        store.Add(vanished);
        Directory.Delete(vanished);
        Assert.Equal([project], Values(new ProjectFolderStore().RootEntries(), "path"));
    }

    [Fact]
    public void ChildrenAreListedFoldersFirstWithoutDsStore()
    {
        var project = Folder("Project");
        Folder("Project", "zeta");
        File.WriteAllText(Path.Combine(project, "alpha.md"), "");
        File.WriteAllText(Path.Combine(project, ".DS_Store"), "");
        var store = new ProjectFolderStore();
        store.Add(project);
        Assert.Equal(["zeta", "alpha.md"], Values(store.Children(project), "name"));
    }

    [Fact]
    public void PathsOutsideEveryRootAreRefused()
    {
        var project = Folder("Proj");
        var sibling = Folder("Project2");
        File.WriteAllText(Path.Combine(project, "note.md"), "");
        File.WriteAllText(Path.Combine(sibling, "secret.md"), "");
        File.WriteAllText(Path.Combine(appData, "outside.md"), "");
        var store = new ProjectFolderStore();
        store.Add(project);
        Assert.Equal(Path.Combine(project, "note.md"), store.AuthorizedFile(Path.Combine(project, "note.md")));
        Assert.Null(store.AuthorizedFile(Path.Combine(project, "..", "outside.md")));
        Assert.Null(store.AuthorizedFile(Path.Combine(sibling, "secret.md")));
        Assert.Empty(store.Children(Path.Combine(project, "..")));
        Assert.Empty(store.Children(sibling));
    }
}
