/*
 * Exposes the plugin's Emby service endpoints. A browser script and the settings page use them to
 * queue collection work, submit download links, browse remote folders, read and refresh task
 * state, retry tasks, and queue posters and organisation. Every link is reduced by LinkIdentity to
 * a comparable key: a BT hash in hex, an ed2k hash with size, or a URL without its fragment. That
 * key deduplicates against stored works and against the remote task list. Submission finds or
 * creates a work and a remote folder, sends new links in batches and then calls Reconcile to copy
 * remote status into TaskStore, which all endpoints share. Endpoints that parse a payload or call
 * the remote service return Success false with the exception message instead of throwing.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using MediaBrowser.Model.Services;

namespace Emby115Offline.Api;

public sealed class OfflineService : IService
{
    /// <summary>
    /// A single-slot semaphore shared by all requests, so that only one Post(SubmitRequest) runs at
    /// a time and its read, check and write steps against TaskStore and the remote folder list
    /// can't interleave with another submission.
    /// </summary>
    private static readonly SemaphoreSlim SubmitGate = new(1, 1);

    /// <summary>
    /// Throws as soon as configuration or the cookie is read while the plugin instance is unset, so
    /// an endpoint fails before it reaches TaskStore or the remote service.
    /// </summary>
    private static Plugin Current =>
        Plugin.Instance
        ?? throw new InvalidOperationException("115离线助手插件尚未加载。");

    public object Get(CollectionRequest request) =>
        CollectionQueue.Current.Status();

    public object Post(CollectionRequest request)
    {
        try
        {
            // The limit is on UTF-16 characters (24 × 1024 × 1024 = 25,165,824) and is checked
            // before deserialising, so an oversized batch is refused without being parsed.
            if (request.Payload.Length > 24 * 1024 * 1024)
            {
                throw new InvalidOperationException(
                    "全站数据过大，请分批采集。");
            }

            var command = JsonSerializer.Deserialize<CollectionCommand>(
                request.Payload,
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                })
                ?? throw new InvalidOperationException("全站队列参数为空。");

            // Only the exact, case-sensitive action "prepare" uses command.Items; any other
            // action, including an unknown one, is passed to Control with the queue id.
            return command.Action == "prepare"
                ? CollectionQueue.Current.Prepare(command.Items)
                : CollectionQueue.Current.Control(
                    command.Action, command.QueueId);
        }
        catch (Exception error)
        {
            return new CollectionResponse
            {
                Success = false,
                Message = error.Message,
            };
        }
    }

    public object Get(StatusRequest request)
    {
        // TaskCount adds up the tasks of every stored work, and PluginVersion falls back to
        // "1.0.0" when the assembly carries no version.
        var works = TaskStore.GetAll();
        return new StatusResponse
        {
            CookieConfigured = !string.IsNullOrWhiteSpace(Current.GetCookie()),
            ParentCid = Current.Configuration.ParentCid,
            ParentFolderName = Current.Configuration.ParentFolderName,
            MaxLinksPerWork = Current.Configuration.MaxLinksPerWork,
            WorkCount = works.Count,
            TaskCount = works.Sum(x => x.Tasks.Count),
            PluginVersion =
                typeof(Plugin).Assembly.GetName().Version?.ToString() ?? "1.0.0",
        };
    }

    public async Task<object> Post(TestConnectionRequest request)
    {
        try
        {
            // A successful listing of the configured parent folder is the whole test: it shows the
            // cookie was accepted, and FolderCount is just the number of entries returned.
            var folders = await CreateClient().GetFoldersAsync(Current.Configuration.ParentCid);
            return new TestConnectionResponse
            {
                Success = true,
                Message = "115 Cookie 有效，目录接口连接成功。",
                FolderCount = folders.Count,
            };
        }
        catch (Exception error)
        {
            return new TestConnectionResponse
            {
                Success = false,
                Message = error.Message,
            };
        }
    }

    public async Task<object> Get(FoldersRequest request)
    {
        try
        {
            // A blank Cid is sent as "0", but the error response below echoes the raw, untrimmed
            // request value rather than this one.
            var cid = string.IsNullOrWhiteSpace(request.Cid)
                ? "0"
                : request.Cid.Trim();
            var folders = await CreateClient().GetFoldersAsync(cid);
            return new FoldersResponse
            {
                Success = true,
                Cid = cid,
                Folders = folders,
            };
        }
        catch (Exception error)
        {
            return new FoldersResponse
            {
                Success = false,
                Cid = request.Cid,
                Message = error.Message,
                Folders = [],
            };
        }
    }

    public async Task<object> Post(SubmitRequest request)
    {
        // The wait sits outside the try so that the finally block only releases a slot this call
        // really took; the inner try turns failures into responses while the finally still runs on
        // every return path.
        await SubmitGate.WaitAsync();
        try
        {
        try
        {
            if (string.IsNullOrWhiteSpace(request.Payload))
            {
                throw new InvalidOperationException("提交内容为空。");
            }

            var payload = JsonSerializer.Deserialize<SubmitPayload>(
                request.Payload,
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                }) ?? throw new InvalidOperationException("采集数据格式不正确。");

            // The poster is cached before the title and links are checked, so it stays cached even
            // when this submission is then rejected.
            if (!string.IsNullOrWhiteSpace(payload.PosterData))
            {
                WorkOrganizer.CachePoster(
                    payload.PosterUrl, payload.PosterData);
            }

            var title = CleanTitle(payload.Title);
            if (title.Length == 0)
            {
                throw new InvalidOperationException("作品名称不能为空。");
            }

            // Null entries become empty and are dropped; a single unsupported link rejects the
            // whole submission rather than being skipped.
            var inputLinks = (payload.Links ?? [])
                .Select(x => (x ?? string.Empty).Trim())
                .Where(x => x.Length > 0)
                .ToList();
            if (inputLinks.Any(x => !IsSupportedLink(x)))
            {
                throw new InvalidOperationException("包含不支持的链接，请检查后再提交。");
            }

            // Duplicates inside one submission collapse to their first occurrence; a magnet given
            // once in hex and once in base32 yields the same identity, so only the first is kept.
            // The count can only be zero here when the input had no links at all.
            var links = inputLinks
                .GroupBy(LinkIdentity, StringComparer.Ordinal)
                .Select(g => g.First())
                .ToList();
            if (links.Count == 0)
            {
                throw new InvalidOperationException("没有识别到有效的磁力、ed2k、HTTP或FTP链接。");
            }

            var all = TaskStore.GetAll();
            // A source key that doesn't match the pattern becomes empty, and an empty key never
            // matches a stored work.
            var sourceKey = Regex.IsMatch(
                payload.SourceKey ?? "", "^ltx:[A-Za-z0-9_-]{1,80}$")
                ? payload.SourceKey!
                : "";
            var sourceUrl = SafeUrl(payload.SourceUrl);
            var identities = links.Select(LinkIdentity).ToHashSet(StringComparer.Ordinal);
            // The stored work is looked up in priority order: same source key, then same source
            // URL (only when that URL points at a specific page), then any stored link sharing an
            // identity with this submission. The first hit wins.
            var existing = all.FirstOrDefault(x =>
                    sourceKey.Length > 0 && x.SourceKey == sourceKey)
                ?? all.FirstOrDefault(x =>
                    sourceUrl.Length > 0 && IsWorkSource(sourceUrl) && x.SourceUrl == sourceUrl)
                ?? all.FirstOrDefault(x =>
                    x.Links.Any(l => identities.Contains(LinkIdentity(l))));
            var client = CreateClient();
            // A failed remote listing is treated as an empty list, so no link counts as already
            // present on the remote side.
            IReadOnlyList<RemoteTaskInfo> remoteBefore;
            try
            {
                remoteBefore = await client.GetTaskListAsync();
            }
            catch
            {
                remoteBefore = [];
            }
            // Links already present on the remote task list are adopted as they are rather than
            // resubmitted.
            var imported = links
                .Select(x => (link: x,
                    remote: remoteBefore.FirstOrDefault(t => MatchesLink(t, x))))
                .Where(x => x.remote is not null)
                .ToList();
            // A new poster for a known work clears OrganizationLastAttempt on the stored copy, the
            // same reset Post(ArtworkRequest) does after caching a poster.
            if (existing is not null && !string.IsNullOrWhiteSpace(payload.PosterData))
            {
                TaskStore.Update(works =>
                {
                    var target = works.FirstOrDefault(x => x.Id == existing.Id);
                    if (target is not null)
                    {
                        target.OrganizationLastAttempt = null;
                    }
                });
            }
            // The seen set holds the identity of every stored link plus the adopted remote links;
            // fresh is what remains. Skipped counts both in-submission duplicates and known links:
            // 5 inputs, 2 of them the same link, 1 already stored, gives 3 fresh and 2 skipped.
            var seen = all
                .SelectMany(x => x.Links)
                .Select(LinkIdentity)
                .ToHashSet(StringComparer.Ordinal);
            foreach (var item in imported)
            {
                seen.Add(LinkIdentity(item.link));
            }
            var fresh = links.Where(x => !seen.Contains(LinkIdentity(x))).ToList();
            var skipped = inputLinks.Count - fresh.Count;
            // Only fresh links count against the limit, and the check runs before any task record
            // is written, so a rejected submission stores nothing.
            if (fresh.Count > Current.Configuration.MaxLinksPerWork)
            {
                throw new InvalidOperationException(
                    $"本次新增 {fresh.Count} 条，超过每部作品上限 {Current.Configuration.MaxLinksPerWork} 条；请减少链接后提交。");
            }
            // Adopted links are saved as a work holding only those links. It takes the found
            // work's Id and folder when there is one, or else the first adopted task's remote
            // folder. Each task is marked verified now because it was just seen remotely. The work
            // is then read back so the steps below use the saved folder name and cid.
            if (imported.Count > 0)
            {
                var importedRecord = new WorkRecord
                {
                    Id = existing?.Id ?? Guid.NewGuid().ToString("N"),
                    Title = title,
                    OriginalTitle = string.IsNullOrWhiteSpace(payload.OriginalTitle)
                        ? payload.Title
                        : payload.OriginalTitle,
                    Actors = payload.Actors ?? [],
                    ReleaseDate = payload.ReleaseDate,
                    Studio = payload.Studio,
                    Rating = payload.Rating,
                    Votes = payload.Votes,
                    SourceKey = sourceKey,
                    SourceUrl = sourceUrl,
                    PosterUrl = SafeUrl(payload.PosterUrl),
                    Year = Regex.Match(
                        payload.Year ?? "", @"(?:19|20)\d{2}").Value,
                    Category = string.IsNullOrWhiteSpace(payload.Category)
                        ? "其他"
                        : payload.Category,
                    FolderCid = existing?.FolderCid ?? imported[0].remote!.FolderCid,
                    FolderName = existing?.FolderName ?? "115已有任务（原目录保留）",
                    Links = imported.Select(x => x.link).ToList(),
                    Tasks = imported.Select(x => new OfflineTaskRecord
                    {
                        Link = x.link,
                        InfoHash = x.remote!.InfoHash,
                        Name = x.remote.Name,
                        RawStatus = x.remote.Status,
                        Status = MapStatus(x.remote.Status),
                        Percent = x.remote.Percent,
                        VerifiedAt = DateTimeOffset.Now,
                        LastUpdated = DateTimeOffset.Now,
                    }).ToList(),
                };
                TaskStore.Upsert(importedRecord);
                existing = TaskStore.GetAll().First(w => w.Id == importedRecord.Id);
            }
            // With nothing new to send, a best-effort reconcile runs and the counts cover every
            // stored task, in any work, whose link identity is in this submission; pending means
            // tasks with no VerifiedAt.
            if (fresh.Count == 0)
            {
                try
                {
                    Reconcile(await client.GetTaskListAsync());
                }
                catch
                {
                }
                var existingTasks = TaskStore.GetAll()
                    .SelectMany(w => w.Tasks)
                    .Where(t => identities.Contains(LinkIdentity(t.Link)))
                    .ToList();
                var verifiedCount = existingTasks.Count(t => t.VerifiedAt is not null);
                var completedCount = existingTasks.Count(t =>
                    t.VerifiedAt is not null && t.Status == "已完成");
                var failedCount = existingTasks.Count(t =>
                    t.VerifiedAt is not null && t.Status == "失败");
                return new SubmitResponse
                {
                    Success = true,
                    Message =
                        $"本次未重复提交，跳过 {skipped} 条；115已核验 {verifiedCount} 条，已完成 {completedCount} 条，失败 {failedCount} 条，待核验 {existingTasks.Count - verifiedCount} 条。",
                    SkippedCount = skipped,
                    VerifiedCount = verifiedCount,
                    CompletedCount = completedCount,
                    FailedCount = failedCount,
                    PendingCount = existingTasks.Count - verifiedCount,
                    WorkId = existing?.Id ?? "",
                    FolderName = existing?.FolderName ?? "",
                    FolderCid = existing?.FolderCid ?? "",
                    Tasks = existingTasks,
                };
            }

            // Takes the first four-digit run starting with 19 or 20, so "Released 2019-05" gives
            // "2019"; no match gives an empty year and the folder name has no year part.
            var year = Regex.Match(
                payload.Year ?? string.Empty,
                @"(?:19|20)\d{2}")
                .Value;
            var category = string.IsNullOrWhiteSpace(payload.Category)
                ? "其他"
                : payload.Category.Trim();
            // A new work gets the first 10 hex characters of a SHA-256 of its source key, its
            // source URL, or its first link identity, in that order. The same source therefore
            // always yields the same name, for example "Title (2020) [xxxxxxxxxx]", so
            // GetOrCreateFolderAsync can find the folder again.
            var folderName = existing?.FolderName ?? BuildFolderName(title, year);
            if (existing is null)
            {
                var identity = sourceKey.Length > 0
                    ? sourceKey
                    : IsWorkSource(sourceUrl)
                        ? sourceUrl
                        : LinkIdentity(links[0]);
                var suffix = Convert.ToHexString(
                    SHA256.HashData(
                        Encoding.UTF8.GetBytes(identity)))[..10];
                folderName += $" [{suffix}]";
            }
            // A folder is created under the configured parent only when the found work has no
            // stored cid; otherwise the stored cid is reused without a remote call.
            var folderCid = string.IsNullOrWhiteSpace(existing?.FolderCid)
                ? await client.GetOrCreateFolderAsync(
                    Current.Configuration.ParentCid,
                    folderName)
                : existing.FolderCid!;

            // This record carries only the fresh links of this submission. OriginalTitle is capped
            // at 500 characters and Description at 4000, and an incoming empty source key keeps
            // the found work's key.
            var record = new WorkRecord
            {
                Id = existing?.Id ?? Guid.NewGuid().ToString("N"),
                Actors = payload.Actors ?? [],
                ReleaseDate = payload.ReleaseDate,
                Studio = payload.Studio,
                Rating = payload.Rating,
                Votes = payload.Votes,
                SourceKey = sourceKey.Length > 0 ? sourceKey : existing?.SourceKey ?? "",
                Title = title,
                OriginalTitle = string.IsNullOrWhiteSpace(payload.OriginalTitle)
                    ? payload.Title ?? ""
                    : payload.OriginalTitle[
                        ..Math.Min(payload.OriginalTitle.Length, 500)],
                SourceUrl = sourceUrl,
                PosterUrl = SafeUrl(payload.PosterUrl),
                Description = (payload.Description ?? string.Empty)[
                    ..Math.Min((payload.Description ?? string.Empty).Length, 4000)],
                Year = year,
                Category = category,
                FolderName = folderName,
                FolderCid = folderCid,
                Links = [],
            };

            var added = 0;
            // Links go out 20 at a time, so 45 fresh links make batches of 20, 20 and 5. The
            // record is upserted after every batch, so batches already sent stay recorded if a
            // later one throws.
            for (var offset = 0; offset < fresh.Count; offset += 20)
            {
                var batch = fresh.Skip(offset).Take(20).ToList();
                var duplicateRemote = false;
                IReadOnlyList<RemoteTaskInfo> remote;
                try
                {
                    remote = await client.AddUrlsAsync(batch, folderCid);
                }
                catch (InvalidOperationException error)
                when (error.Message.Contains("任务已存在")
                    || error.Message.Contains("重复的链接"))
                {
                    var snapshot = await client.GetTaskListAsync();
                    if (!batch.All(l => snapshot.Any(t => MatchesLink(t, l))))
                    {
                        throw;
                    }
                    remote = batch
                        .Select(l => snapshot.First(t => MatchesLink(t, l)))
                        .ToList();
                    duplicateRemote = true;
                }
                for (var i = 0; i < batch.Count; i++)
                {
                    record.Links.Add(batch[i]);
                    // Remote results are paired with the batch by position; a link with no
                    // matching entry gets RawStatus -1 but the explicit pending label, not the
                    // failed label that MapStatus would give -1.
                    var remoteTask = i < remote.Count ? remote[i] : null;
                    // With no remote hash, the hash comes from the link itself, which gives an
                    // empty string for ed2k, HTTP and FTP links.
                    var infoHash = !string.IsNullOrWhiteSpace(remoteTask?.InfoHash)
                        ? remoteTask.InfoHash
                        : ExtractInfoHash(batch[i]);
                    record.Tasks.Add(new OfflineTaskRecord
                    {
                        InfoHash = infoHash,
                        Link = batch[i],
                        Name = remoteTask?.Name ?? string.Empty,
                        RawStatus = remoteTask?.Status ?? -1,
                        Status = remoteTask is null
                            ? "已提交待核验"
                            : MapStatus(remoteTask.Status),
                        Percent = remoteTask?.Percent ?? 0,
                        LastUpdated = DateTimeOffset.Now,
                        VerifiedAt = duplicateRemote ? DateTimeOffset.Now : null,
                    });
                    // Each link is counted exactly once, either as skipped (already present
                    // remotely) or as added.
                    if (duplicateRemote)
                    {
                        ++skipped;
                    }
                    else
                    {
                        ++added;
                    }
                }
                TaskStore.Upsert(record);
            }

            // A failed final listing is ignored; the tasks then keep the state written above, and
            // unmatched ones stay pending.
            try
            {
                Reconcile(await client.GetTaskListAsync());
            }
            catch
            {
            }
            // The counts cover only tasks whose link identity is among the fresh links. If the
            // saved record can't be found, the in-memory record is used instead.
            var saved = TaskStore.GetAll().FirstOrDefault(x => x.Id == record.Id);
            var submittedTasks = (saved?.Tasks ?? record.Tasks)
                .Where(t => fresh.Any(l => LinkIdentity(l) == LinkIdentity(t.Link)))
                .ToList();
            var confirmed = submittedTasks.Count(t => t.VerifiedAt is not null);
            var completed = submittedTasks.Count(t =>
                t.VerifiedAt is not null && t.Status == "已完成");
            var failed = submittedTasks.Count(t =>
                t.VerifiedAt is not null && t.Status == "失败");
            var pending = submittedTasks.Count(t => t.VerifiedAt is null);
            return new SubmitResponse
            {
                Success = true,
                Message =
                    $"115已接收 {added} 条，跳过重复 {skipped} 条；已核验 {confirmed} 条，已完成 {completed} 条，失败 {failed} 条，待核验 {pending} 条。",
                VerifiedCount = confirmed,
                CompletedCount = completed,
                FailedCount = failed,
                PendingCount = pending,
                WorkId = saved?.Id ?? record.Id,
                FolderName = folderName,
                FolderCid = folderCid,
                AddedCount = added,
                SkippedCount = skipped,
                Tasks = saved?.Tasks ?? record.Tasks,
            };
        }
        catch (Exception error)
        {
            return new SubmitResponse
            {
                Success = false,
                Message = error.Message,
            };
        }
        }
        finally
        {
            SubmitGate.Release();
        }
    }

    /// <summary>
    /// Reads stored works only, without contacting the remote service.
    /// </summary>
    public object Get(TasksRequest request) => new TasksResponse
    {
        Works = TaskStore.GetAll(),
    };

    public async Task<object> Post(RefreshRequest request)
    {
        try
        {
            // If the remote listing fails, the stored works are still returned unchanged, with
            // Success false.
            var remote = await CreateClient().GetTaskListAsync();
            Reconcile(remote);
            return new TasksResponse
            {
                Message = $"已从115同步 {remote.Count} 条任务状态。",
                Works = TaskStore.GetAll(),
            };
        }
        catch (Exception error)
        {
            return new TasksResponse
            {
                Success = false,
                Message = error.Message,
                Works = TaskStore.GetAll(),
            };
        }
    }

    public async Task<object> Post(RetryRequest request)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(request.InfoHash))
            {
                throw new InvalidOperationException("任务InfoHash为空。");
            }

            // The local status changes only after the remote retry call succeeds. Local tasks are
            // matched on the exact, case-sensitive trimmed hash, across all works.
            await CreateClient().RetryTaskAsync(request.InfoHash.Trim());
            TaskStore.Update(works =>
            {
                var tasks = works
                    .SelectMany(x => x.Tasks)
                    .Where(x => x.InfoHash == request.InfoHash.Trim());
                foreach (var task in tasks)
                {
                    task.Status = "重试中";
                    task.LastUpdated = DateTimeOffset.Now;
                }
            });
            return new ActionResponse
            {
                Success = true,
                Message = "已向115提交重试请求。",
            };
        }
        catch (Exception error)
        {
            return new ActionResponse
            {
                Success = false,
                Message = error.Message,
            };
        }
    }

    public object Get(UserScriptRequest request) => new UserScriptResponse
    {
        Script = Current.GetUserscript(),
    };

    /// <summary>
    /// Lists works that have a poster URL but no poster file, eight at a time. After is clamped to
    /// the queue length, and NextAfter becomes 0 once a page reaches the end. With 20 queued, After
    /// 8 returns items 8–15 and NextAfter 16; After 16 returns 4 items and NextAfter 0.
    /// </summary>
    public object Get(ArtworkCandidatesRequest request)
    {
        var queue = TaskStore.GetAll()
            .Where(w => !string.IsNullOrWhiteSpace(w.PosterUrl)
                && string.IsNullOrWhiteSpace(w.PosterFileName))
            .ToList();
        var after = Math.Clamp(request.After, 0, queue.Count);
        return new ArtworkCandidatesResponse
        {
            Works = queue.Skip(after).Take(8)
                .Select(w => new ArtworkCandidate
                {
                    Id = w.Id,
                    PosterUrl = w.PosterUrl,
                })
                .ToList(),
            NextAfter = after + 8 >= queue.Count ? 0 : after + 8,
        };
    }

    public object Post(ArtworkRequest request)
    {
        try
        {
            var data = JsonSerializer.Deserialize<ArtworkPayload>(
                request.Payload,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? throw new InvalidOperationException("封面数据为空。");
            var work = TaskStore.GetAll().FirstOrDefault(w => w.Id == data.WorkId)
                ?? throw new InvalidOperationException("作品不存在。");
            // The poster is cached under the URL stored on the work, not one from the payload, and
            // the work's last organisation attempt is then cleared.
            WorkOrganizer.CachePoster(work.PosterUrl, data.PosterData);
            TaskStore.Update(all =>
            {
                all.First(x => x.Id == work.Id).OrganizationLastAttempt = null;
            });
            return new ActionResponse
            {
                Success = true,
                Message = "封面已缓存，等待后端写入作品目录。",
            };
        }
        catch (Exception error)
        {
            return new ActionResponse { Success = false, Message = error.Message };
        }
    }

    /// <summary>
    /// Clears the last attempt on every work; OrganizedAt is cleared only for works whose status
    /// doesn't start with the finished-organising label, so finished works keep their timestamp.
    /// </summary>
    public object Post(OrganizeRequest request)
    {
        TaskStore.Update(all =>
        {
            foreach (var work in all)
            {
                work.OrganizationLastAttempt = null;
                if (!work.OrganizationStatus.StartsWith("整理完成"))
                {
                    work.OrganizedAt = null;
                }
            }
        });
        return new ActionResponse
        {
            Success = true,
            Message = "已将完成作品加入整理队列，后端每30秒处理一批；可稍后同步查看。",
        };
    }

    /// <summary>
    /// Builds a new client from the current cookie on each call, so a cookie saved in settings
    /// takes effect on the next request; a blank cookie fails here before any network call.
    /// </summary>
    private static P115Client CreateClient()
    {
        var cookie = Current.GetCookie();
        if (string.IsNullOrWhiteSpace(cookie))
        {
            throw new InvalidOperationException("请先在插件设置中填写115 Cookie并保存。");
        }
        return new P115Client(cookie);
    }

    /// <summary>
    /// Line breaks and tabs, then the characters &lt;&gt;:"/\|?*, become spaces; runs of whitespace
    /// collapse and dots and spaces are trimmed from the ends. "  A:B\n\nC.  " becomes "A B C". The
    /// result is cut to 120 characters and trimmed again.
    /// </summary>
    private static string CleanTitle(string? value)
    {
        var title = (value ?? string.Empty).Trim();
        title = Regex.Replace(
            title, @"[\r\n\t]+", " ");
        title = Regex.Replace(
            title, @"[<>:""/\\|?*]", " ");
        title = Regex.Replace(
            title, @"\s{2,}", " ").Trim('.', ' ');
        return title.Length > 120 ? title[..120].Trim() : title;
    }

    private static string BuildFolderName(string title, string year) =>
        string.IsNullOrWhiteSpace(year) ? title : $"{title} ({year})";

    /// <summary>
    /// A case-insensitive prefix test only; a magnet link must include "?" right after "magnet:".
    /// </summary>
    private static bool IsSupportedLink(string value) =>
        value.StartsWith("magnet:?", StringComparison.OrdinalIgnoreCase)
        || value.StartsWith("ed2k://", StringComparison.OrdinalIgnoreCase)
        || value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
        || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
        || value.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Accepts only absolute HTTP or HTTPS URLs without user info. The result keeps scheme, host,
    /// path and query and drops the fragment; anything invalid, or longer than 2048 characters,
    /// becomes empty.
    /// </summary>
    private static string SafeUrl(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps
                && uri.Scheme != Uri.UriSchemeHttp)
            || uri.UserInfo.Length > 0)
        {
            return string.Empty;
        }
        var safe = uri.GetLeftPart(UriPartial.Path) + uri.Query;
        return safe.Length > 2048 ? string.Empty : safe;
    }

    /// <summary>
    /// 115可能把同一资源规范化到不同查询串；跨页追加时用资源内容识别提交过的链接和历史记录。
    /// </summary>
    public static string LinkIdentity(string? link)
    {
        var value = (link ?? string.Empty).Trim();
        // The BT hash may appear anywhere in the link, after "xt=urn:btih:" or a bare "btih:", as
        // 40 hex or 32 base32 characters.
        var bt = Regex.Match(
            value, @"(?:xt=urn:btih:|btih:)([a-f0-9]{40}|[a-z2-7]{32})",
            RegexOptions.IgnoreCase);
        if (bt.Success)
        {
            return "bt:" + NormalizeBtHash(bt.Groups[1].Value);
        }
        if (value.StartsWith("ed2k://", StringComparison.OrdinalIgnoreCase))
        {
            var parts = value.Split('|');
            if (parts.Length >= 5
                && Regex.IsMatch(
                    parts[4], "^[a-f0-9]{32}$",
                    RegexOptions.IgnoreCase)
                && long.TryParse(parts[3], out var ed2kSize))
            {
                return $"ed2k:{parts[4].ToUpperInvariant()}:{ed2kSize}";
            }
        }
        // HTTP, HTTPS and FTP links lose only their fragment, as in SafeUrl; any other text is
        // returned trimmed but otherwise as it is.
        return Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https" or "ftp"
            ? uri.GetLeftPart(UriPartial.Path) + uri.Query
            : value;
    }

    /// <summary>
    /// Requires a path other than the site root or "/index.html", so a bare site address never
    /// identifies a single work for matching or for the folder suffix.
    /// </summary>
    private static bool IsWorkSource(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri)
        && uri.AbsolutePath.Trim('/').Length > 0
        && uri.AbsolutePath != "/index.html";

    /// <summary>
    /// Both hash forms end up as the same 40 uppercase hex characters. Base32 supplies 5 bits per
    /// character, and a byte is emitted whenever 8 bits are pending, so 32 characters give 160
    /// bits, or 20 bytes. The accumulator keeps older bits, but the byte cast keeps only the 8 just
    /// completed.
    /// </summary>
    private static string NormalizeBtHash(string hash)
    {
        if (hash.Length == 40)
        {
            return hash.ToUpperInvariant();
        }
        List<byte> bytes = [];
        var acc = 0;
        var bits = 0;
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        foreach (var character in hash.ToUpperInvariant())
        {
            acc = (acc << 5) | alphabet.IndexOf(character);
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                bytes.Add((byte)(acc >> bits));
            }
        }
        return Convert.ToHexString(bytes.ToArray());
    }

    /// <summary>
    /// Recognises only the "btih:" form and returns uppercase hex, or an empty string for every
    /// other kind of link.
    /// </summary>
    private static string ExtractInfoHash(string link)
    {
        var match = Regex.Match(
            link, @"btih:([A-Fa-f0-9]{40}|[A-Za-z2-7]{32})",
            RegexOptions.IgnoreCase);
        return match.Success
            ? NormalizeBtHash(match.Groups[1].Value)
            : string.Empty;
    }

    /// <summary>
    /// Tries the remote task's link identity first. Failing that, it compares the BT hex hash, or
    /// the ed2k hash, with the remote InfoHash, ignoring case. HTTP and FTP links can match only
    /// through the first test.
    /// </summary>
    private static bool MatchesLink(RemoteTaskInfo task, string link)
    {
        if (!string.IsNullOrWhiteSpace(task.Link)
            && LinkIdentity(task.Link) == LinkIdentity(link))
        {
            return true;
        }
        var identity = LinkIdentity(link);
        var expected = identity.StartsWith("bt:")
            ? identity[3..]
            : identity.StartsWith("ed2k:")
                ? identity.Split(':')[1]
                : "";
        return expected.Length > 0
            && string.Equals(expected, task.InfoHash, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each stored task is matched by InfoHash (ignoring case) or else by MatchesLink. An unmatched
    /// task keeps its state. A matched one takes the remote status and percent, and takes its name
    /// and hash only when those are non-blank. A remote status of -2 clears VerifiedAt. LastSyncAt
    /// is set on every work, whether or not anything matched.
    /// </summary>
    private static void Reconcile(IReadOnlyList<RemoteTaskInfo> remote)
    {
        TaskStore.Update(works =>
        {
            foreach (var work in works)
            {
                foreach (var task in work.Tasks)
                {
                    var item = remote.FirstOrDefault(x =>
                            !string.IsNullOrWhiteSpace(task.InfoHash)
                            && string.Equals(task.InfoHash, x.InfoHash,
                                StringComparison.OrdinalIgnoreCase))
                        ?? remote.FirstOrDefault(x => MatchesLink(x, task.Link));
                    if (item is null)
                    {
                        continue;
                    }
                    task.InfoHash = string.IsNullOrWhiteSpace(item.InfoHash)
                        ? task.InfoHash
                        : item.InfoHash;
                    task.RawStatus = item.Status;
                    task.Status = MapStatus(item.Status);
                    task.Name = string.IsNullOrWhiteSpace(item.Name)
                        ? task.Name
                        : item.Name;
                    task.Percent = item.Percent;
                    task.LastUpdated = DateTimeOffset.Now;
                    task.VerifiedAt = item.Status == -2 ? null : DateTimeOffset.Now;
                }
                work.LastSyncAt = DateTimeOffset.Now;
            }
        });
    }

    /// <summary>
    /// Any code not listed, -2 included, maps to the received-awaiting-verification label.
    /// </summary>
    private static string MapStatus(int status) => status switch
    {
        2 or 11 => "已完成",
        0 => "排队中",
        1 or 12 => "下载中",
        3 => "重试中",
        -1 or 9 => "失败",
        _ => "已接收待核验",
    };
}
