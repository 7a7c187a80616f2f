using System.Text.Json;

namespace Atlas.Windows;

/// <summary>
/// The reader's private library: favourites, recent history, notes and workspace choices, kept
/// apart from the read-only catalogue as one JSON file. Every change is saved at once.
/// </summary>
public sealed class UserLibrary
{
    sealed class Stored
    {
        public string LearningLevel { get; set; } = "beginner"; public string LearningSection { get; set; } = "understand"; public string SortOrder { get; set; } = "relevance"; public string Appearance { get; set; } = "system";
        public string? Navigation { get; set; } public string? SelectedToolID { get; set; }
        public Dictionary<string, string> Filters { get; set; } = new(); public List<string> Favorites { get; set; } = new(); public List<string> RecentIDs { get; set; } = new(); public Dictionary<string, string> Notes { get; set; } = new();
    }
    readonly string path; Stored data = new();
    // While the file on disk cannot be read it is never overwritten; changes stay in memory until
    // RecoverCorruptStore moves it aside.
    bool corrupt;
    public event Action? Changed;
    public string? PersistenceError { get; private set; }
    public string LearningLevel => data.LearningLevel; public string LearningSection => data.LearningSection; public string SortOrder => data.SortOrder; public string Appearance => data.Appearance;
    public string? Navigation => data.Navigation; public string? SelectedToolID => data.SelectedToolID;
    public IReadOnlyDictionary<string, string> Filters => data.Filters; public IReadOnlyList<string> Favorites => data.Favorites; public IReadOnlyDictionary<string, string> Notes => data.Notes;
    /// <summary>Newest first, each id once.</summary>
    public IReadOnlyList<string> RecentIDs => data.RecentIDs;

    /// <summary>Null keeps the library beside the licence record, in the folder that holds its Licensing folder.</summary>
    public UserLibrary(string? directory)
    {
        path = Path.GetFullPath(Path.Combine(directory ?? Path.GetDirectoryName(Path.GetDirectoryName(Licensing.LicenseRegistrationStore.Default().FilePath))!, "user-library.json"));
        if (!File.Exists(path)) return;
        try { data = JsonSerializer.Deserialize<Stored>(File.ReadAllText(path)) ?? throw new InvalidDataException(); }
        catch { data = new(); corrupt = true; PersistenceError = "Your saved library could not be read. It has been left untouched; back it up and recover to start afresh."; }
    }
    public void SetLearningLevel(string level) { data.LearningLevel = level; Save(); }
    public void SetLearningSection(string section) { data.LearningSection = section; Save(); }
    public void SetSortOrder(string sort) { data.SortOrder = sort; Save(); }
    public void SetAppearance(string appearance) { data.Appearance = appearance; Save(); }
    public void SetFilters(Dictionary<string, string> filters) { data.Filters = new(filters); Save(); }
    /// <summary>A null tool clears the remembered selection.</summary>
    public void SaveNavigation(string navigation, string? toolId) { data.Navigation = navigation; data.SelectedToolID = toolId; Save(); }
    public void RecordVisit(string id) { data.RecentIDs.Remove(id); data.RecentIDs.Insert(0, id); Save(); }
    public void ToggleFavorite(string id) { if (!data.Favorites.Remove(id)) data.Favorites.Add(id); Save(); }
    /// <summary>An empty note deletes the stored one.</summary>
    public void SetNote(string text, string id) { if (text == "") data.Notes.Remove(id); else data.Notes[id] = text; Save(); }
    public void RetryPersistence() => Save();
    public void RecoverCorruptStore()
    {
        try { if (corrupt && File.Exists(path)) File.Move(path, path + "." + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".bak"); corrupt = false; }
        catch (Exception e) { PersistenceError = "Your saved library could not be backed up: " + e.Message; Changed?.Invoke(); return; }
        Save();
    }
    /// <summary>Temp file then move, so the library file is only ever replaced by a complete one.</summary>
    void Save()
    {
        if (!corrupt)
        {
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(stream, data); stream.Flush(true); }
                File.Move(temp, path, true); PersistenceError = null;
            }
            catch (Exception e) { PersistenceError = "Your library changes could not be saved: " + e.Message; }
            finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
        }
        Changed?.Invoke();
    }
}
