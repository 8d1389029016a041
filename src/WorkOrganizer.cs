/*
 * Organizes finished download folders on the remote drive into media-library form: it renames the
 * videos, then uploads a poster image and NFO metadata files next to them. RunPendingAsync drives
 * everything. It refreshes task state, picks up to two eligible works, and checks that each folder
 * really sits under the configured parent. It then fills in metadata (EnrichAsync), walks the
 * folder tree, renames the videos, fetches the poster (GetPosterAsync), and uploads and re-checks
 * the artwork. Progress and errors are written back through Update, so a failed or partial run is
 * retried later. The static cache fields are only touched inside the single-entry Gate.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Xml.Linq;
using Emby115Offline.Api;

namespace Emby115Offline;

public static class WorkOrganizer
{
    /// <summary>
    /// Gate admits one organizing run at a time. PublicHttp sends no cookies, so the remote-drive
    /// session never reaches the public poster or catalog hosts, and any request is abandoned after
    /// 15 seconds.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1); private static readonly HttpClient PublicHttp = new(new HttpClientHandler { UseCookies = false }) { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Parsed catalog document and the time it was loaded, shared across runs and refreshed after
    /// 30 minutes by EnrichAsync.
    /// </summary>
    private static JsonDocument? SourceItems; private static DateTimeOffset SourceLoaded;
    /// <summary>
    /// Matching is by file extension only and ignores case, so "clip.MKV" counts as a video.
    /// </summary>
    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase) { ".mp4", ".mkv", ".avi", ".mov", ".m4v", ".wmv", ".ts", ".m2ts", ".mpg", ".mpeg", ".webm" };

    /// <summary>
    /// Only folders this code created are touched. The CID must be numeric, not "0" and not the
    /// parent itself, and the name must end in a space plus ten hex digits in brackets, such as
    /// "Title [0a1b2c3d4e]".
    /// </summary>
    public static bool IsManagedFolder(WorkRecord work, string parentCid) =>
        Regex.IsMatch(work.FolderCid ?? string.Empty, @"^\d+$") && work.FolderCid != "0" && work.FolderCid != parentCid &&
        Regex.IsMatch(work.FolderName ?? string.Empty, @" \[[A-Fa-f0-9]{10}\]$");
    /// <summary>
    /// The cache path is the uppercase hex SHA-256 of the poster URL under the plugin's artwork
    /// directory, with no extension. Callers append the extension detected from the image bytes.
    /// </summary>
    private static string ArtworkBase(string url) => Path.Combine(Plugin.Instance.DataDirectory, "artwork", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url ?? ""))));
    /// <summary>
    /// Detects the format from magic bytes (JPEG, PNG, GIF, WebP) rather than from headers or the
    /// URL. It throws on anything else, so an HTML error page is never stored or uploaded as a
    /// poster.
    /// </summary>
    public static string ImageExtension(byte[] bytes) =>
        bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF ? ".jpg" :
        bytes.Length >= 8 && bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) ? ".png" :
        bytes.Length >= 6 && Encoding.ASCII.GetString(bytes, 0, 3) == "GIF" ? ".gif" :
        bytes.Length >= 12 && Encoding.ASCII.GetString(bytes, 0, 4) == "RIFF" && Encoding.ASCII.GetString(bytes, 8, 4) == "WEBP" ? ".webp" :
        throw new InvalidOperationException("封面不是受支持的图片，未将错误页保存为海报。");
    /// <summary>
    /// Accepts either plain base64 or a "data:...;base64," URL. For a data URL, everything up to
    /// the first comma is dropped before decoding.
    /// </summary>
    public static void CachePoster(string url, string data)
    {
        // The 12 MB cap on the encoded text comes first, so a huge upload is rejected before it is
        // decoded. The decoded bytes are then limited to 8 MB.
        if (string.IsNullOrWhiteSpace(url) || data.Length > 12 * 1024 * 1024) throw new InvalidOperationException("封面数据为空或过大。");
        var comma = data.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ? data.IndexOf(',') : -1;
        byte[] bytes = Convert.FromBase64String(comma < 0 ? data : data[(comma + 1)..]);
        if (bytes.Length == 0 || bytes.Length > 8 * 1024 * 1024) throw new InvalidOperationException("封面超过8MB。");
        string target = ArtworkBase(url) + ImageExtension(bytes);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // The bytes are written to a uniquely named temp file and then moved over the target with
        // overwrite. A reader of the cache therefore sees either the old file or the complete new
        // one.
        string temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(temp, bytes); File.Move(temp, target, true);
    }
    private static async Task<(byte[] Data, string Name)> GetPosterAsync(WorkRecord work, CancellationToken ct)
    {
        var pathBase = ArtworkBase(work.PosterUrl);
        // The cache is tried in a fixed order (.jpg, .png, .gif, .webp), and the first existing
        // file wins without any network request.
        var local = new[] { ".jpg", ".png", ".gif", ".webp" }.Select(e => new { Path = pathBase + e, Extension = e }).FirstOrDefault(e => File.Exists(e.Path));
        if (local != null) return (await File.ReadAllBytesAsync(local.Path, ct), "poster" + local.Extension);
        // Only absolute http or https URLs are fetched. Other schemes and relative strings fail
        // here, and the caller records that as an artwork error.
        if (!Uri.TryCreate(work.PosterUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
            throw new InvalidOperationException("作品未提供有效封面地址。");
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.UserAgent.ParseAdd("Mozilla/5.0"); request.Headers.Referrer = new Uri("https://catalog-source.example/");
        using var response = await PublicHttp.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException("封面源站返回HTTP " + (int)response.StatusCode + "，等待浏览器补传封面。");
        // The 8 MB limit is enforced twice: here by the declared Content-Length, and in the read
        // loop for responses that omit or understate it.
        if (response.Content.Headers.ContentLength is > 8 * 1024 * 1024) throw new InvalidOperationException("封面过大。");
        using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var output = new MemoryStream(); var buffer = new byte[32 * 1024]; int read;
        while ((read = await stream.ReadAsync(buffer, ct)) > 0)
        {
            if (output.Length + read > 8 * 1024 * 1024) throw new InvalidOperationException("封面过大。");
            await output.WriteAsync(buffer.AsMemory(0, read), ct);
        }
        // ImageExtension throws before CachePoster runs, so a non-image response is neither cached
        // nor returned.
        var bytes = output.ToArray(); var extension = ImageExtension(bytes);
        CachePoster(work.PosterUrl, Convert.ToBase64String(bytes));
        return (bytes, "poster" + extension);
    }
    /// <summary>
    /// Characters illegal in file names become spaces, and edge spaces and dots are trimmed. The
    /// title is then cut one char at a time until it fits 170 UTF-8 bytes. A valid 19xx/20xx year
    /// is appended, plus the file id when there are several videos. Example: Title "A/B: C", Year
    /// "2021", Id "42", Name "x.MKV", multiple → "A B  C (2021) - version-42.MKV".
    /// </summary>
    public static string VideoName(WorkRecord work, RemoteFile file, bool multiple)
    { string title = Regex.Replace(work.Title ?? "", @"[<>:""/\\|?*\r\n\t]", " ").Trim(' ', '.'); while (Encoding.UTF8.GetByteCount(title) > 170) title = title[..^1]; if (title.Length == 0) title = "作品"; if (Regex.IsMatch(work.Year ?? "", @"^(19|20)\d{2}$")) title += $" ({work.Year})"; if (multiple) title += " - version-" + file.Id; return title + Path.GetExtension(file.Name); }
    /// <summary>
    /// The poster argument is the sibling file name (e.g. "poster.jpg"), not a URL. When it is
    /// empty, no thumb element is written.
    /// </summary>
    public static byte[] Nfo(WorkRecord work, string poster)
    {
        var movie = new XElement("movie", new XElement("title", work.Title), new XElement("originaltitle", work.OriginalTitle), new XElement("year", work.Year), new XElement("premiered", work.ReleaseDate), new XElement("studio", work.Studio), new XElement("genre", work.Category), new XElement("plot", work.Description), new XElement("website", work.SourceUrl));
        // The source score is out of 5. The top-level rating doubles it to a 10-point value, so
        // 3.5 becomes "7", while the nested ratings entry keeps the raw 3.5 with max 5.
        if (work.Rating > 0) movie.Add(new XElement("rating", (work.Rating * 2).ToString(CultureInfo.InvariantCulture)), new XElement("votes", work.Votes), new XElement("ratings", new XElement("rating", new XAttribute("name", "JavDB"), new XAttribute("max", "5"), new XAttribute("default", "true"), new XElement("value", work.Rating.ToString(CultureInfo.InvariantCulture)), new XElement("votes", work.Votes))));
        if (work.SourceKey.StartsWith("ltx:")) movie.Add(new XElement("uniqueid", new XAttribute("type", "ltx"), new XAttribute("default", "true"), work.SourceKey[4..]));
        if (poster.Length > 0) movie.Add(new XElement("thumb", new XAttribute("aspect", "poster"), poster));
        foreach (var actor in work.Actors.Distinct()) movie.Add(new XElement("actor", new XElement("name", actor)));
        // The declaration is prepended by hand because XElement's string form leaves it out. The
        // encoding emits no byte-order mark.
        return new UTF8Encoding(false).GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" + movie);
    }
    /// <summary>
    /// Only "ltx:" keys are looked up, matched by the text after the prefix against each item's
    /// "code". Any failure other than cancellation of ct is swallowed, leaving the work's existing
    /// values untouched.
    /// </summary>
    private static async Task EnrichAsync(WorkRecord work, CancellationToken ct)
    {
        if (!work.SourceKey.StartsWith("ltx:")) return;
        try
        {
            if (SourceItems == null || DateTimeOffset.Now - SourceLoaded > TimeSpan.FromMinutes(30))
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, "https://catalog-source.example/api/items");
                request.Headers.UserAgent.ParseAdd("Mozilla/5.0");
                using var response = await PublicHttp.SendAsync(request, ct); response.EnsureSuccessStatusCode();
                byte[] bytes = await response.Content.ReadAsByteArrayAsync(ct);
                // A body over 24 MB is dropped without replacing the current cache, and
                // SourceLoaded is not updated.
                if (bytes.Length > 24 * 1024 * 1024) return;
                SourceItems?.Dispose(); SourceItems = JsonDocument.Parse(bytes); SourceLoaded = DateTimeOffset.Now;
            }
            foreach (var item in SourceItems!.RootElement.GetProperty("items").EnumerateArray())
            {
                string Text(string key) => item.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
                if (Text("code") != work.SourceKey[4..]) continue;
                // These fields are overwritten from the matched item, using "" when a property is
                // missing, but PosterUrl is only filled when it is empty.
                work.OriginalTitle = Text("title"); work.ReleaseDate = Text("date"); work.Studio = Text("maker"); if (string.IsNullOrEmpty(work.PosterUrl)) work.PosterUrl = Text("cover");
                if (item.TryGetProperty("actors", out var actors)) work.Actors = actors.EnumerateArray().Select(a => a.GetString() ?? "").Where(a => a.Length > 0).ToList();
                if (item.TryGetProperty("score", out var score) && score.TryGetDouble(out double value)) work.Rating = value;
                if (item.TryGetProperty("votes", out var votes) && votes.TryGetInt32(out int count)) work.Votes = count;
                break;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { }
    }

    public static async Task RunPendingAsync(CancellationToken ct = default)
    {
        // A zero timeout makes this non-blocking: a call that arrives while another run holds Gate
        // returns at once instead of queuing.
        if (!await Gate.WaitAsync(0, ct)) return;
        try
        {
            var plugin = Plugin.Instance; if (plugin == null || !plugin.Configuration.AutoOrganize || string.IsNullOrWhiteSpace(plugin.GetCookie())) return;
            if (TaskStore.GetAll().Count == 0) return;
            var refreshed = (TasksResponse)await new OfflineService().Post(new RefreshRequest()); if (!refreshed.Success) return;
            // A work is eligible if it has a completed, verified task and either was never
            // organized or has gained completed tasks since. Its last attempt must also be more
            // than 5 minutes old. At most two works are handled per run.
            var pending = TaskStore.GetAll().Where(w => w.Tasks.Any(t => t.Status == "已完成" && t.VerifiedAt.HasValue) && (!w.OrganizedAt.HasValue || w.OrganizedTaskCount < w.Tasks.Count(t => t.Status == "已完成")) && (!w.OrganizationLastAttempt.HasValue || DateTimeOffset.Now - w.OrganizationLastAttempt.Value > TimeSpan.FromMinutes(5))).Take(2).ToList();
            var client = new P115Client(plugin.GetCookie()); var expected = await client.GetFoldersAsync(plugin.Configuration.ParentCid, ct);
            // Allowed CIDs are the folders currently listed directly under ParentCid. A work whose
            // folder was deleted or lives elsewhere is marked and skipped, and nothing is renamed
            // or uploaded there.
            var allowed = expected.Select(f => f.Cid).ToHashSet();
            foreach (var work in pending)
            {
                ct.ThrowIfCancellationRequested();
                // Folders that fail IsManagedFolder are stamped as organized with the current
                // completed count, so they drop out of the pending query without being touched.
                if (!IsManagedFolder(work, plugin.Configuration.ParentCid))
                { Update(work.Id, w => { w.OrganizationStatus = "115原有任务：保留原目录，未自动整理"; w.OrganizedAt = DateTimeOffset.Now; w.OrganizedTaskCount = w.Tasks.Count(t => t.Status == "已完成"); }); continue; }
                if (!allowed.Contains(work.FolderCid))
                { Update(work.Id, w => { w.OrganizationStatus = "作品目录已删除或不在指定根目录，未整理"; w.OrganizationError = "目录核验未通过，未操作根目录或其他文件夹。"; w.OrganizedAt = DateTimeOffset.Now; w.OrganizedTaskCount = w.Tasks.Count(t => t.Status == "已完成"); }); continue; }
                // The attempt time is stored before any work starts, so the 5-minute back-off
                // applies even if this attempt throws.
                Update(work.Id, w => { w.OrganizationStatus = "正在整理"; w.OrganizationError = ""; w.OrganizationLastAttempt = DateTimeOffset.Now; });
                try
                {
                    await EnrichAsync(work, ct);
                    // The enriched fields are copied onto the stored record through Update.
                    Update(work.Id, w => { w.OriginalTitle = work.OriginalTitle; w.ReleaseDate = work.ReleaseDate; w.Studio = work.Studio; w.Actors = work.Actors; w.Rating = work.Rating; w.Votes = work.Votes; w.PosterUrl = work.PosterUrl; });
                    var folders = new Dictionary<string, List<RemoteFile>>(); async Task Collect(string cid, int depth)
                    { if (depth > 3 || folders.Count >= 30) throw new InvalidOperationException("作品目录层级过深或子目录过多，已停止整理。"); var entries = await client.GetEntriesAsync(cid, ct); folders[cid] = entries; foreach (var child in entries.Where(e => e.IsDirectory)) await Collect(child.Id, depth + 1); }
                    await Collect(work.FolderCid, 0);
                    var videos = folders.SelectMany(kv => kv.Value.Where(f => !f.IsDirectory && VideoExtensions.Contains(Path.GetExtension(f.Name))).Select(f => (Folder: kv.Key, File: f))).ToList();
                    if (videos.Count == 0) throw new InvalidOperationException("任务已完成，但作品目录尚未出现视频；稍后重试。");
                    foreach (var video in videos)
                    {
                        string name = VideoName(work, video.File, videos.Count > 1);
                        if (video.File.Name != name)
                        {
                            // A case-insensitive collision with another file in the same folder
                            // aborts before renaming, so no existing file is overwritten. Each
                            // rename is recorded as it happens, so partial progress survives a
                            // later failure.
                            if (folders[video.Folder].Any(f => f.Id != video.File.Id && string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("目标文件名已存在，已保留原文件。");
                            await client.RenameAsync(video.File.Id, name, ct); Update(work.Id, w => w.RenamedFiles.Add(new RenameRecord(video.File.Id, video.File.Name, name)));
                        }
                    }
                    byte[]? posterBytes = null; string posterName = ""; string artworkError = "";
                    // A poster failure does not stop organizing. The message is kept in
                    // artworkError, and the NFOs are written without a thumb.
                    try { (posterBytes, posterName) = await GetPosterAsync(work, ct); }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (Exception ex) { artworkError = ex.Message; }
                    // Artwork goes into every folder holding a video plus the work's root folder,
                    // each only once.
                    var targets = videos.Select(v => v.Folder).Append(work.FolderCid).Distinct().ToList();
                    foreach (var cid in targets)
                    {
                        if (posterBytes != null && !folders[cid].Any(f => string.Equals(f.Name, posterName, StringComparison.OrdinalIgnoreCase)))
                            await client.UploadSmallFileAsync(cid, posterName, posterBytes, ct);
                        if (!folders[cid].Any(f => string.Equals(f.Name, "movie.nfo", StringComparison.OrdinalIgnoreCase)))
                            await client.UploadSmallFileAsync(cid, "movie.nfo", Nfo(work, posterName), ct);
                    }
                    foreach (var video in videos)
                    {
                        // Each video also gets an NFO named after its new base name, e.g. "A B  C
                        // (2021).nfo". The computed name is used because the folders snapshot
                        // still holds pre-rename names.
                        string nfoName = Path.GetFileNameWithoutExtension(VideoName(work, video.File, videos.Count > 1)) + ".nfo";
                        if (!folders[video.Folder].Any(f => string.Equals(f.Name, nfoName, StringComparison.OrdinalIgnoreCase)))
                            await client.UploadSmallFileAsync(video.Folder, nfoName, Nfo(work, posterName), ct);
                    }
                    foreach (var cid in targets)
                    {
                        // Each target is listed again, because a successful upload call alone is
                        // not taken as proof that the file appeared.
                        var entries = await client.GetEntriesAsync(cid, ct);
                        if (!entries.Any(f => string.Equals(f.Name, "movie.nfo", StringComparison.OrdinalIgnoreCase)) || posterBytes != null && !entries.Any(f => string.Equals(f.Name, posterName, StringComparison.OrdinalIgnoreCase)))
                            throw new InvalidOperationException("上传已返回，但目录核验尚未找到全部海报/NFO，稍后重试。");
                    }
                    // OrganizedAt is only set when the poster succeeded. With an artwork error the
                    // work stays pending and is retried after the back-off.
                    Update(work.Id, w => { w.OrganizationStatus = artworkError.Length == 0 ? "整理完成：视频已重命名，海报/NFO已核验" : "视频和NFO已整理，封面待补传"; w.OrganizationError = artworkError; w.PosterFileName = posterName; if (artworkError.Length == 0) { w.OrganizedAt = DateTimeOffset.Now; w.OrganizedTaskCount = w.Tasks.Count(t => t.Status == "已完成"); } });
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex) { Update(work.Id, w => { w.OrganizationStatus = "整理未完成，可重试"; w.OrganizationError = ex.Message; }); }
            }
        }
        finally { Gate.Release(); }
    }
    /// <summary>
    /// Edits the stored record with the matching Id inside TaskStore.Update. If no record matches,
    /// the change is silently dropped.
    /// </summary>
    private static void Update(string id, Action<WorkRecord> update) => TaskStore.Update(all => { var w = all.FirstOrDefault(x => x.Id == id); if (w != null) update(w); });
}
