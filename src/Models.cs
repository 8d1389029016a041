/*
 * Defines the saved records for works and their 115 offline tasks, plus a static store that keeps
 * them all as one JSON list in jobs.json under the plugin's data directory. Each store call takes
 * one lock, reads the whole file and, for writes, saves the whole list back. Callers therefore
 * always get a freshly read copy, and edits to it are kept only when they go through Add, Upsert
 * or Update. Plugin.Instance must be set before any store call, because the file path is taken
 * from it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Emby115Offline;

public sealed record RenameRecord(string FileId, string Before, string After);

/// <summary>
/// One work: its 115 folder, the links sent for it and their tasks, and how far organizing got.
/// </summary>
public sealed class WorkRecord
{
    /// <summary>
    /// Upsert finds an existing record by this value with ordinal, case-sensitive equality.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string OriginalTitle { get; set; } = string.Empty;
    public string SourceKey { get; set; } = string.Empty;
    public string SourceUrl { get; set; } = string.Empty;
    public string PosterUrl { get; set; } = string.Empty;
    public string PosterFileName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public List<string> Actors { get; set; } = [];
    public string ReleaseDate { get; set; } = string.Empty;
    public string Studio { get; set; } = string.Empty;
    /// <summary>
    /// Upsert treats 0 here and in Votes as "no value", so an incoming zero never replaces a stored
    /// positive number.
    /// </summary>
    public double Rating { get; set; }
    public int Votes { get; set; }
    public string Year { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string FolderName { get; set; } = string.Empty;
    public string FolderCid { get; set; } = string.Empty;
    /// <summary>
    /// Upsert only appends links that are not already present under ordinal comparison, and it
    /// never removes any.
    /// </summary>
    public List<string> Links { get; set; } = [];
    public List<OfflineTaskRecord> Tasks { get; set; } = [];
    public DateTimeOffset? LastSyncAt { get; set; }
    public string OrganizationStatus { get; set; } = string.Empty;
    public string OrganizationError { get; set; } = string.Empty;
    public DateTimeOffset? OrganizationLastAttempt { get; set; }
    public DateTimeOffset? OrganizedAt { get; set; }
    public int OrganizedTaskCount { get; set; }
    public List<RenameRecord> RenamedFiles { get; set; } = [];
}

/// <summary>
/// One link's 115 offline task. VerifiedAt is set once 115's task list has shown the task.
/// </summary>
public sealed class OfflineTaskRecord
{
    public string Link { get; set; } = string.Empty;
    public string InfoHash { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int RawStatus { get; set; }
    public string Status { get; set; } = string.Empty;
    public double Percent { get; set; }
    public DateTimeOffset? VerifiedAt { get; set; }
    public DateTimeOffset? LastUpdated { get; set; }
}

public static class TaskStore
{
    /// <summary>
    /// One lock for the whole store, so a read-modify-write in one call is never interleaved with
    /// another call in this process.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Property names are matched case-insensitively when reading, and the file is written
    /// indented.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    /// <summary>
    /// Resolved on every access. It throws InvalidOperationException while the plugin is not
    /// loaded, and the DataDirectory getter creates the folder.
    /// </summary>
    private static string StorePath => Path.Combine((Plugin.Instance ?? throw new InvalidOperationException("插件尚未加载。")).DataDirectory, "jobs.json");

    public static List<WorkRecord> GetAll()
    {
        lock (Gate)
        {
            // The list is newly deserialized, so changing it or its records does not change the
            // file.
            return ReadUnsafe();
        }
    }

    public static WorkRecord Add(WorkRecord record)
    {
        lock (Gate)
        {
            var all = ReadUnsafe();
            // New records go to the front, so the list reads newest first.
            all.Insert(0, record);
            WriteUnsafe(all);
            return record;
        }
    }

    /// <summary>
    /// Title, Year, Category, FolderName and LastSyncAt are always overwritten, even with empty
    /// values. Other text fields change only when the incoming value is not blank. ReleaseDate and
    /// Studio only need to be non-empty, so whitespace still overwrites them. FolderCid, the
    /// organization fields and the state of existing tasks are left as they are.
    /// </summary>
    public static void Upsert(WorkRecord record) => Update(all =>
    {
        var existing = all.FirstOrDefault(x => x.Id == record.Id);
        if (existing is null) { all.Insert(0, record); return; }
        existing.Title = record.Title;
        if (!string.IsNullOrWhiteSpace(record.SourceKey)) existing.SourceKey = record.SourceKey;
        if (!string.IsNullOrWhiteSpace(record.OriginalTitle)) existing.OriginalTitle = record.OriginalTitle;
        if (!string.IsNullOrWhiteSpace(record.SourceUrl)) existing.SourceUrl = record.SourceUrl;
        if (!string.IsNullOrWhiteSpace(record.PosterUrl)) existing.PosterUrl = record.PosterUrl;
        if (!string.IsNullOrWhiteSpace(record.Description)) existing.Description = record.Description;
        if (record.Actors.Count > 0) existing.Actors = record.Actors;
        if (!string.IsNullOrEmpty(record.ReleaseDate)) existing.ReleaseDate = record.ReleaseDate;
        if (!string.IsNullOrEmpty(record.Studio)) existing.Studio = record.Studio;
        if (record.Rating > 0) existing.Rating = record.Rating;
        if (record.Votes > 0) existing.Votes = record.Votes;
        existing.Year = record.Year;
        existing.Category = record.Category;
        existing.FolderName = record.FolderName;
        existing.LastSyncAt = record.LastSyncAt;
        foreach (var link in record.Links) if (!existing.Links.Contains(link, StringComparer.Ordinal)) existing.Links.Add(link);
        // A task is skipped when an existing task has the same Link, or the same InfoHash if the
        // incoming one is non-empty. For example, incoming Link "b" with hash "h" against an
        // existing Link "a" with an empty hash is added. Incoming Link "a" is skipped, and two
        // empty hashes never count as a match.
        foreach (var task in record.Tasks) if (!existing.Tasks.Any(x => (!string.IsNullOrEmpty(task.InfoHash) && x.InfoHash == task.InfoHash) || x.Link == task.Link)) existing.Tasks.Add(task);
    });

    /// <summary>
    /// The action edits the list in place and the whole list is written back even if nothing
    /// changed. If the action throws, nothing is written.
    /// </summary>
    public static void Update(Action<List<WorkRecord>> update)
    {
        lock (Gate)
        {
            var all = ReadUnsafe();
            update(all);
            WriteUnsafe(all);
        }
    }

    private static List<WorkRecord> ReadUnsafe()
    {
        // A missing file reads as an empty list, and a file holding JSON null also yields an empty
        // list through the ?? fallback.
        if (!File.Exists(StorePath)) return [];
        // A corrupt file is moved aside before it reads as empty, so a following write does not
        // overwrite it.
        try { return JsonSerializer.Deserialize<List<WorkRecord>>(File.ReadAllText(StorePath), JsonOptions) ?? []; }
        catch
        {
            // The suffix uses local time to the second, and the move overwrites, so two failures
            // within one second keep only the later backup.
            var backup = StorePath + ".corrupt-" + DateTime.Now.ToString("yyyyMMddHHmmss");
            File.Move(StorePath, backup, true);
            return [];
        }
    }

    private static void WriteUnsafe(List<WorkRecord> all)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        var temp = StorePath + ".tmp";
        // The text is written to a temp file first and then moved over jobs.json, so the store
        // file is replaced by a complete file in one step.
        File.WriteAllText(temp, JsonSerializer.Serialize(all, JsonOptions));
        File.Move(temp, StorePath, true);
    }
}
