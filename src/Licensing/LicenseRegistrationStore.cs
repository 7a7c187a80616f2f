/*
 * Keeps one licensing registration record as JSON at a fixed path. Load checks the file's size and
 * fields before returning it. Save writes through a temporary file that then replaces the target.
 * When no file exists, Load returns a fresh record without saving it, so callers must Save to keep
 * its generated id.
 */
using System.Text.Json;

namespace Atlas.Windows.Licensing {

public sealed record LicenseRegistration(
    int Version,
    string InstallationId,
    string? ActivationReference = null,
    string? PendingRequestId = null,
    string? PendingOperation = null,
    string? ProviderId = null,
    string? ProductId = null);

public sealed class LicenseRegistrationStore
{
    public string FilePath { get; }
    public LicenseRegistrationStore(string path) => FilePath = Path.GetFullPath(path);

    public static LicenseRegistrationStore Default() => new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AstroProcessAtlas-Windows", "Licensing", "registration.json"));

    public LicenseRegistration Load()
    {
        // Each call without a file yields a different id until one is saved.
        if (!File.Exists(FilePath)) return new(1, Guid.NewGuid().ToString("N"));
        var info = new FileInfo(FilePath);
        // Files over 16 KiB are rejected before being read.
        if (info.Length > 16 * 1024) throw new InvalidDataException("Invalid license registration.");
        var value = JsonSerializer.Deserialize<LicenseRegistration>(File.ReadAllText(FilePath));
        // A pending request id and operation must be both present or both absent: an id with no
        // operation throws.
        if (value == null || value.Version != 1 || !Guid.TryParseExact(value.InstallationId, "N", out _) || value.ProviderId?.Length > 256 || value.ProductId?.Length > 256 || value.ActivationReference?.Length > 2048 || value.PendingRequestId?.Length > 128 || (value.PendingRequestId == null) != (value.PendingOperation == null) || value.PendingOperation is not null and not ("activate" or "deactivate")) throw new InvalidDataException("Invalid license registration.");
        return value;
    }

    public void Save(LicenseRegistration value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var temp = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, value);
                stream.Flush(true);
            }
            // The finally deletes the temporary file only when this move was not completed.
            File.Move(temp, FilePath, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}

}
