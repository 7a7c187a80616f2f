/*
 * Exercises UserLibrary and ReferencePolicy against real files in fresh temporary folders, a new
 * folder for each test. The library tests write through one instance and check the result through
 * a second instance on the same folder, so a pass shows the data reached disk. They count Changed
 * events to confirm that each mutating call raises one event, including a call whose save fails.
 * The policy tests cover local addresses, withdrawn status, access labels and the hand-off to the
 * desktop opener.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Atlas.Windows.Tests;

public class LibraryTests
{
    /// <summary>
    /// The folder is not created here, so each test decides whether it exists or, as in the
    /// failed-save test, is a file.
    /// </summary>
    static string TempFolder() => Path.Combine(Path.GetTempPath(), "atlas-library-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void LibraryKeepsEveryChoiceAcrossInstances()
    {
        var folder = TempFolder(); var library = new UserLibrary(folder);
        library.SetLearningLevel("advanced"); library.SetLearningSection("workflow"); library.SetSortOrder("name"); library.SetAppearance("dark");
        library.SetFilters(new() { ["kind"] = "script", ["level"] = "2" }); library.SaveNavigation("favorites", "tool-b");
        // RecordVisit moves a repeat to the front: [a], then [b, a], then [a, b].
        foreach (var id in new[] { "tool-a", "tool-b", "tool-a" }) library.RecordVisit(id);
        // Toggling tool-b twice cancels out, leaving only tool-a.
        foreach (var id in new[] { "tool-a", "tool-b", "tool-b" }) library.ToggleFavorite(id);
        // The empty note removes tool-b's entry instead of storing an empty string.
        library.SetNote("kept", "tool-a"); library.SetNote("gone", "tool-b"); library.SetNote("", "tool-b");
        var reopened = new UserLibrary(folder);
        Assert.Null(reopened.PersistenceError);
        Assert.Equal(("advanced", "workflow", "name", "dark", "favorites", "tool-b"), (reopened.LearningLevel, reopened.LearningSection, reopened.SortOrder, reopened.Appearance, reopened.Navigation, reopened.SelectedToolID));
        Assert.Equal(new Dictionary<string, string> { ["kind"] = "script", ["level"] = "2" }, reopened.Filters);
        Assert.Equal(["tool-a", "tool-b"], reopened.RecentIDs);
        Assert.Equal(["tool-a"], reopened.Favorites);
        Assert.Equal(new Dictionary<string, string> { ["tool-a"] = "kept" }, reopened.Notes);
    }

    [Fact]
    public void CorruptStoreIsLeftAloneUntilRecovered()
    {
        // Unparseable JSON makes the constructor mark the store corrupt and fall back to defaults,
        // as the beginner level below shows.
        var folder = TempFolder(); Directory.CreateDirectory(folder); var file = Path.Combine(folder, "user-library.json"); File.WriteAllText(file, "{ not json");
        var library = new UserLibrary(folder); int changes = 0; library.Changed += () => changes++;
        Assert.NotNull(library.PersistenceError); Assert.Equal("beginner", library.LearningLevel);
        library.SetNote("written after", "tool-a"); library.RetryPersistence();
        // Both calls raised Changed but left the bad file as it was, because Save writes nothing
        // while the store is marked corrupt.
        Assert.Equal("{ not json", File.ReadAllText(file)); Assert.NotNull(library.PersistenceError); Assert.Equal(2, changes);
        // Recovery renames the bad file to a timestamped .bak, then saves the note held in memory,
        // which is the third change.
        library.RecoverCorruptStore();
        Assert.Null(library.PersistenceError); Assert.Equal(3, changes);
        Assert.Equal("{ not json", File.ReadAllText(Assert.Single(Directory.GetFiles(folder, "*.bak"))));
        Assert.Equal("written after", new UserLibrary(folder).Notes["tool-a"]);
    }

    [Fact]
    public void FailedSaveReportsUntilRetrySucceeds()
    {
        // A file where the folder should be stops the save even for root.
        var folder = TempFolder(); File.WriteAllText(folder, "");
        var library = new UserLibrary(folder); int changes = 0; library.Changed += () => changes++;
        // Directory.CreateDirectory fails because a file occupies the folder's path; the error is
        // recorded, yet Changed still fires.
        library.ToggleFavorite("tool-a");
        Assert.NotNull(library.PersistenceError); Assert.Equal(1, changes);
        // With the file gone the retry creates the folder and writes the favourite kept in memory.
        File.Delete(folder); library.RetryPersistence();
        Assert.Null(library.PersistenceError); Assert.Equal(2, changes);
        Assert.Equal(["tool-a"], new UserLibrary(folder).Favorites);
    }

    [Fact]
    public void PolicyRefusesLocalAndWithdrawnReferences()
    {
        var withdrawn = "https://withdrawn.example/page";
        // The withdrawn entry has no tool_id and so applies to every tool, while the paid entry
        // belongs to tool-a, which is why tool-b gets no label below.
        var policy = new ReferencePolicy(JsonNode.Parse($$"""{"references":[{"url":"{{withdrawn}}","status":"link_withdrawn"},{"url":"https://paid.example/","tool_id":"tool-a","access":"Paid access"}]}""")!.AsObject());
        foreach (var local in new[] { "C:\\Sources\\manual.pdf", "/Users/me/notes.txt", "file:///tmp/a.html", "" })
        {
            Assert.True(ReferencePolicy.IsUnavailable(local)); Assert.NotNull(policy.UnavailableMessage(local, "tool-a")); Assert.False(policy.Eligible(local, "tool-a", "Manual"));
            Assert.Contains("local reference", Assert.Throws<InvalidOperationException>(() => policy.Open(local, null)).Message);
        }
        Assert.Null(policy.UnavailableMessage("https://ok.example/", "tool-a"));
        // An explicit status overrides the reference file, which has no entry for this address.
        Assert.False(policy.Eligible("https://ok.example/", "tool-a", "Source", "link_withdrawn")); Assert.False(policy.Eligible("https://ok.example/", "tool-a", "Source", "unsupported_identity"));
        Assert.True(policy.Eligible("https://ok.example/", "tool-a", "Source", "collected"));
        Assert.Contains("withdrawn", Assert.Throws<InvalidOperationException>(() => policy.Open(withdrawn, "tool-a")).Message);
        Assert.Equal("Paid access", policy.AccessLabel("https://paid.example/", "tool-a")); Assert.Null(policy.AccessLabel("https://paid.example/", "tool-b"));
    }

    [Fact]
    public void PolicyHandsAnEligibleLinkToTheDesktopOpener()
    {
        // On Linux the shell launch runs xdg-open from PATH; a stand-in records the address
        // instead of starting a browser.
        Assert.SkipUnless(OperatingSystem.IsLinux(), "Uses a stand-in for xdg-open.");
        var bin = TempFolder(); Directory.CreateDirectory(bin); var opener = Path.Combine(bin, "xdg-open"); var record = Path.Combine(bin, "opened");
        File.WriteAllText(opener, $"#!/bin/sh\nprintf '%s' \"$1\" > '{record}.tmp' && mv '{record}.tmp' '{record}'\n");
        File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Prepending the folder to PATH lets the shell launch find the recording script first; the
        // original PATH comes back even if Open throws.
        try { Environment.SetEnvironmentVariable("PATH", bin + ":" + path); new ReferencePolicy(new JsonObject()).Open("https://docs.example/guide?x=1", "tool-a"); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        // The opener runs as a separate process, so the test polls for up to 100 × 50 ms; the
        // script's write-then-rename means only a complete record appears.
        for (int i = 0; i < 100 && !File.Exists(record); i++) Thread.Sleep(50);
        Assert.Equal("https://docs.example/guide?x=1", File.ReadAllText(record));
    }
}
