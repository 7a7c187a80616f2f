/*
 * Tests the built PublicPayload copied beside the test binaries. It runs the payload's content and
 * interface checks in a shown headless window, checks CatalogueStore search and filters, and
 * checks that the store refuses altered payloads. Tests that change files work on a private copy
 * from Copy, which Dispose deletes. Sql edits a copy's knowledge.sqlite and writes its new hash
 * into PublicPayloadComplete.json, so only the edited content, not a stale hash, is what the store
 * reacts to.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Atlas.Windows.Tests;

/// <summary>The built PublicPayload/ beside the tests, as the app opens it beside its executable.</summary>
public class PayloadTests : IDisposable
{
    static readonly string Payload = Path.Combine(AppContext.BaseDirectory, "PublicPayload");
    /// <summary>
    /// Temp directories made by Copy in this test; xUnit creates a new instance per test, so
    /// Dispose removes only this test's copies.
    /// </summary>
    readonly List<string> copies = new();
    public void Dispose() { foreach (var dir in copies) Directory.Delete(dir, true); }

    [AvaloniaFact]
    public void ContentChecksPassOnThePayload()
    {
        // Each check returns a JSON object whose "status" must read "passed".
        Assert.Equal("passed", PresentationChecks.Run(Payload)["status"]!.ToString());
        Assert.Equal("passed", LegacyAInteractionChecks.Run(Payload)["status"]!.ToString());
    }

    [AvaloniaFact]
    public async Task LabAndInterfaceChecksPassInAShownWindow()
    {
        // Opens the shared payload itself, not a copy, so nothing here may write to it.
        using var store = new CatalogueStore(Payload);
        var articles = store.Rows("SELECT article_json FROM rich_articles").Select(r => J.Object(r["article_json"])).ToArray();
        var host = new Window { Width = 1000, Height = 760 };
        host.Show();
        Assert.Equal("passed", TraceChecks.Run(Payload, host)["status"]!.ToString());
        // The lab checks return one entry per check, pinned at 96.
        Assert.Equal(96, (await AtlasLabUiChecks.RunAsync(articles, host)).Length);
        Assert.Equal("passed", (await InterfaceInteractionChecks.RunAsync(host, Payload))["status"]!.ToString());
        host.Close();
    }

    [Fact]
    public void SearchRanksExactNamesFirstAndFiltersHold()
    {
        // A private copy, so the inserted excluded entry cannot leak into other tests.
        var dir = Copy();
        // An excluded id put into the catalogue must stay out of every listing and lookup.
        Sql(dir, "INSERT INTO entities VALUES('script-dnalinearfit','DNALinearFit','script','native','Excluded.','draft','unverified',NULL,'{\"id\":\"script-dnalinearfit\"}');INSERT INTO documentation VALUES('script-dnalinearfit',1,'{}');INSERT INTO facets VALUES('script-dnalinearfit','category','colour');INSERT INTO search_index(id,name) VALUES('script-dnalinearfit','DNALinearFit')");
        using (var store = new CatalogueStore(dir))
        {
            // An exact name match comes first and reports the reason "exact_name".
            Assert.Equal(("process-deconvolution", "exact_name"), store.Browse(null, "deconvolution").Select(x => (x.Id, x.MatchReason)).First());
            // The abbreviation DBE resolves to DynamicBackgroundExtraction.
            Assert.Equal("process-dynamicbackgroundextraction", store.Browse(null, "DBE")[0].Id);
            // Filters are positional; here kind "script" plus level 1 leaves a single entry.
            Assert.Equal(new[] { "script-batchformatconversion" }, store.Browse(new(Kind: "script", null, null, null, Level: 1, null, null, null)).Select(x => x.Id));
            Assert.Equal(new[] { "process-backgroundneutralization", "process-scnr", "process-spectrophotometriccolorcalibration" }, store.Browse(new(null, null, "colour", "linear", null, null, Problem: "colour-cast", null)).Select(x => x.Id));
            // Only StarMask has known compatibility.
            Assert.Equal(new[] { "process-starmask" }, store.Browse(new(null, null, null, null, null, CompatibilityKnown: true, null, null)).Select(x => x.Id));
            // The inserted entry has a name, facets and a search row, yet neither search nor
            // Detail returns it.
            Assert.DoesNotContain(store.Browse(null, "DNALinearFit"), x => x.Id == "script-dnalinearfit");
            Assert.Null(store.Detail("script-dnalinearfit"));
            // The inserted entry carries the colour category. Equal counts show that the taxonomy
            // count applies the same exclusion as Browse.
            Assert.Equal(store.Browse(new(null, null, "colour", null, null, null, null, null)).Count, store.Taxonomy("category").Single(x => x.Id == "colour").Count);
        }
        // A read-only open leaves no journal files behind, so the manifest still holds next time.
        new CatalogueStore(dir).Dispose();
    }

    [Fact]
    public void TamperedPayloadsAreRefused()
    {
        // One appended space changes the file's hash, which the store reports as "hash mismatch".
        var changed = Copy(); File.AppendAllText(Path.Combine(changed, "priorities.json"), " ");
        Assert.Contains("hash mismatch", Assert.Throws<InvalidDataException>(() => new CatalogueStore(changed)).Message);
        // A file the manifest does not list is refused as "Unselected files".
        var unlisted = Copy(); File.WriteAllText(Path.Combine(unlisted, "InterfaceAssets", "extra.png"), "");
        Assert.Contains("Unselected files", Assert.Throws<InvalidDataException>(() => new CatalogueStore(unlisted)).Message);
        // Sql also rewrites the hash, so only the contract version value can cause this refusal.
        var contract = Copy(); Sql(contract, "UPDATE metadata SET value='3' WHERE key='app_contract_version'");
        Assert.Contains("contract", Assert.Throws<InvalidDataException>(() => new CatalogueStore(contract)).Message);
    }

    string Copy()
    {
        var dir = Directory.CreateTempSubdirectory("atlas-payload-").FullName; copies.Add(dir);
        // Copies every file at its relative path, creating subdirectories as needed.
        foreach (var file in Directory.GetFiles(Payload, "*", SearchOption.AllDirectories))
        { var target = Path.Combine(dir, Path.GetRelativePath(Payload, file)); Directory.CreateDirectory(Path.GetDirectoryName(target)!); File.Copy(file, target); }
        return dir;
    }

    /// <summary>Changes the copy's database, then lists its new hash so only the change itself is tested.</summary>
    static void Sql(string dir, string sql)
    {
        var path = Path.Combine(dir, "knowledge.sqlite");
        // Without pooling, disposing the connection releases the database file before it is hashed
        // and later opened by CatalogueStore.
        using (var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString()))
        { db.Open(); using var command = db.CreateCommand(); command.CommandText = sql; command.ExecuteNonQuery(); }
        var manifest = J.Object(File.ReadAllText(Path.Combine(dir, "PublicPayloadComplete.json")));
        // The manifest maps a file's relative name to its SHA-256 as uppercase hex, the form
        // Convert.ToHexString gives.
        manifest["files"]!["knowledge.sqlite"] = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
        File.WriteAllText(Path.Combine(dir, "PublicPayloadComplete.json"), manifest.ToJsonString());
    }
}
