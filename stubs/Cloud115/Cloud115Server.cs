// Stand-in for 115's web servers (files, offline downloader, small upload), which can't be reached
// from here. One 115 account kept in memory, served on loopback at the same paths P115Client calls;
// point the plugin at it with P115_BASE_URL. Offline tasks move one step per task listing,
// queued -> downloading -> done, and a done task's file appears in its folder.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Cloud115;

public sealed class Cloud115Server : IAsyncDisposable
{
    private const int TaskPageSize = 30;
    private readonly object _gate = new();
    private readonly List<Entry> _entries = [];
    private readonly List<OfflineTask> _tasks = [];
    private readonly HashSet<string> _signs = [];
    private readonly ConcurrentDictionary<string, PendingUpload> _uploads = new();
    private long _nextId = 1000;
    private WebApplication _app = null!;

    public string BaseUrl { get; private set; } = "";

    private sealed record Entry(string Id, string Pid, string Name, bool IsFolder, long Size);

    private sealed class OfflineTask(string infoHash, string name, string url, string folderCid)
    {
        public string InfoHash { get; } = infoHash;
        public string Name { get; } = name;
        public string Url { get; } = url;
        public string FolderCid { get; } = folderCid;
        public int Status { get; set; }
        public string FileId { get; set; } = "";
    }

    private sealed record PendingUpload(string Cid, string Name, long Size, string Policy, string Signature);

    /// <summary>Starts on the given address; port 0 takes a free one.</summary>
    public static async Task<Cloud115Server> StartAsync(string url = "http://127.0.0.1:0")
    {
        var server = new Cloud115Server();
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        server._app = builder.Build();
        server.Map(server._app);
        await server._app.StartAsync();
        server.BaseUrl = server._app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return server;
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();

    private void Map(WebApplication app)
    {
        // Every call but the storage host's needs a signed-in cookie.
        app.Use(async (context, next) =>
        {
            if (context.Request.Path.StartsWithSegments("/oss") || UserId(context).Length > 0) await next();
            else await context.Response.WriteAsJsonAsync(Fail("登录超时，请重新登录115。"));
        });
        app.MapGet("/", (HttpContext c) => c.Request.Query["ac"] == "space" ? Space() : Fail("未知的接口。"));
        app.MapGet("/files", (HttpContext c) => List(c.Request.Query["cid"].ToString(), Int(c.Request.Query["offset"]), Int(c.Request.Query["limit"])));
        app.MapPost("/files/add", (HttpContext c) => AddFolder(c.Request.Form["pid"].ToString(), c.Request.Form["cname"].ToString()));
        app.MapPost("/files/batch_rename", (HttpContext c) => Rename(c.Request.Form));
        app.MapPost("/web/lixian/", (HttpContext c) => !Signed(c) ? Fail("签名无效，请刷新页面。") : c.Request.Query["ac"].ToString() switch
        {
            "add_task_urls" => AddTasks(c.Request.Form),
            "task_lists" => ListTasks(Int(c.Request.Form["page"])),
            "task_retry" => Retry(c.Request.Form["info_hash"].ToString()),
            _ => Fail("未知的接口。"),
        });
        app.MapPost("/3.0/sampleinitupload.php", (HttpContext c) => InitUpload(c));
        app.MapPost("/oss/upload", async (HttpRequest request) => Store(await request.ReadFormAsync()));
    }

    private static object Fail(string error) => new { state = false, error };

    private static int Int(Microsoft.Extensions.Primitives.StringValues value) => int.TryParse(value, out var number) ? number : 0;

    /// <summary>The user id is UID's part before the first underscore; UID, CID and SEID must all be there.</summary>
    private static string UserId(HttpContext context)
    {
        var cookie = context.Request.Cookies;
        return new[] { "UID", "CID", "SEID" }.All(x => !string.IsNullOrEmpty(cookie[x])) ? cookie["UID"]!.Split('_')[0] : "";
    }

    private bool Signed(HttpContext context)
    {
        var form = context.Request.Form;
        lock (_gate) return form["uid"] == UserId(context) && _signs.Contains(form["sign"] + "|" + form["time"]);
    }

    private object Space()
    {
        var sign = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        var time = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        lock (_gate) _signs.Add(sign + "|" + time);
        return new { state = true, sign, time };
    }

    private bool FolderExists(string cid) => cid == "0" || _entries.Any(x => x.IsFolder && x.Id == cid);

    private object List(string cid, int offset, int limit)
    {
        lock (_gate)
        {
            if (!FolderExists(cid)) return Fail("目录不存在。");
            var children = _entries.Where(x => x.Pid == cid).OrderBy(x => !x.IsFolder).ToList();
            var page = children.Skip(Math.Max(offset, 0)).Take(limit > 0 ? limit : 1150).Select(x => x.IsFolder
                ? (object)new { cid = x.Id, pid = x.Pid, n = x.Name }
                : new { fid = x.Id, cid = x.Pid, n = x.Name, s = x.Size });
            return new { state = true, count = children.Count, data = page.ToList() };
        }
    }

    private string NewId() => (++_nextId).ToString();

    private object AddFolder(string pid, string name)
    {
        lock (_gate)
        {
            if (!FolderExists(pid)) return Fail("父目录不存在。");
            if (name.Trim().Length == 0) return Fail("请输入文件夹名称。");
            if (_entries.Any(x => x.Pid == pid && x.Name == name)) return Fail("该目录名称已存在。");
            var folder = new Entry(NewId(), pid, name, true, 0);
            _entries.Add(folder);
            return new { state = true, cid = folder.Id, cname = name };
        }
    }

    private object Rename(IFormCollection form)
    {
        lock (_gate)
        {
            foreach (var field in form)
            {
                var id = Regex.Match(field.Key, @"^files_new_name\[(\d+)\]$").Groups[1].Value;
                var index = _entries.FindIndex(x => x.Id == id);
                if (index < 0) return Fail("文件不存在。");
                _entries[index] = _entries[index] with { Name = field.Value.ToString() };
            }
            return new { state = true };
        }
    }

    /// <summary>
    /// info_hash is the magnet's btih as 40 hex, the ed2k hash, else a SHA-1 of the link.
    /// </summary>
    private static string InfoHash(string url)
    {
        var bt = Regex.Match(url, @"btih:([a-f0-9]{40}|[a-z2-7]{32})", RegexOptions.IgnoreCase);
        if (bt.Success && bt.Groups[1].Length == 40) return bt.Groups[1].Value.ToLowerInvariant();
        if (bt.Success)
        {
            var bits = string.Concat(bt.Groups[1].Value.ToUpperInvariant().Select(c => Convert.ToString("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c), 2).PadLeft(5, '0')));
            return string.Concat(Enumerable.Range(0, 20).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2).ToString("x2")));
        }
        var parts = url.Split('|');
        if (url.StartsWith("ed2k://", StringComparison.OrdinalIgnoreCase) && parts.Length > 4) return parts[4].ToLowerInvariant();
        return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(url))).ToLowerInvariant();
    }

    /// <summary>The downloaded file's name: the magnet's dn, the ed2k name, else the link's last path segment.</summary>
    private static string FileName(string url)
    {
        if (url.StartsWith("magnet:?", StringComparison.OrdinalIgnoreCase)) return HttpUtility.ParseQueryString(url[8..])["dn"] ?? InfoHash(url);
        var parts = url.Split('|');
        if (url.StartsWith("ed2k://", StringComparison.OrdinalIgnoreCase) && parts.Length > 2) return parts[2];
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) && Path.GetFileName(uri.AbsolutePath) is { Length: > 0 } name ? Uri.UnescapeDataString(name) : InfoHash(url);
    }

    private object AddTasks(IFormCollection form)
    {
        lock (_gate)
        {
            var folder = form["wp_path_id"].ToString();
            if (!FolderExists(folder)) return Fail("保存目录不存在。");
            var result = new List<object>();
            for (var i = 0; form.ContainsKey($"url[{i}]"); i++)
            {
                var url = form[$"url[{i}]"].ToString();
                var hash = InfoHash(url);
                if (_tasks.Any(x => x.InfoHash == hash))
                {
                    result.Add(new { state = false, errcode = 10008, error_msg = "任务已存在，请勿输入重复的链接地址", info_hash = hash, url });
                    continue;
                }
                var task = new OfflineTask(hash, FileName(url), url, folder);
                _tasks.Add(task);
                result.Add(new { state = true, info_hash = hash, name = task.Name, url });
            }
            return new { state = true, result };
        }
    }

    /// <summary>Each listed task moves one step; a finished download's file appears in its folder.</summary>
    private object ListTasks(int page)
    {
        lock (_gate)
        {
            page = Math.Max(page, 1);
            var listed = _tasks.Skip((page - 1) * TaskPageSize).Take(TaskPageSize).ToList();
            foreach (var task in listed.Where(x => x.Status is 0 or 1))
            {
                task.Status++;
                if (task.Status == 2 && FolderExists(task.FolderCid))
                {
                    var file = new Entry(NewId(), task.FolderCid, task.Name, false, 1024 * 1024);
                    _entries.Add(file);
                    task.FileId = file.Id;
                }
            }
            return new
            {
                state = true,
                page,
                page_count = Math.Max(1, (_tasks.Count + TaskPageSize - 1) / TaskPageSize),
                tasks = listed.Select(x => new { info_hash = x.InfoHash, name = x.Name, status = x.Status, percentDone = x.Status * 50.0, url = x.Url, wp_path_id = x.FolderCid, file_id = x.FileId }).ToList(),
            };
        }
    }

    private object Retry(string infoHash)
    {
        lock (_gate)
        {
            var task = _tasks.FirstOrDefault(x => string.Equals(x.InfoHash, infoHash, StringComparison.OrdinalIgnoreCase));
            if (task is null) return Fail("任务不存在。");
            task.Status = 0;
            return new { state = true };
        }
    }

    private object InitUpload(HttpContext context)
    {
        var form = context.Request.Form;
        var cid = Regex.Match(form["target"].ToString(), @"^U_1_(\d+)$").Groups[1].Value;
        lock (_gate) if (cid.Length == 0 || !FolderExists(cid)) return Fail("上传目录不存在。");
        if (form["userid"] != UserId(context)) return Fail("用户不匹配。");
        var key = Guid.NewGuid().ToString("N");
        var upload = new PendingUpload(cid, form["filename"].ToString(), Int(form["filesize"]), Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)), Convert.ToBase64String(RandomNumberGenerator.GetBytes(20)));
        _uploads[key] = upload;
        return new { host = BaseUrl + "/oss/upload", @object = key, accessid = "cloud115", policy = upload.Policy, signature = upload.Signature, callback = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"callbackUrl\":\"" + BaseUrl + "\"}")) };
    }

    /// <summary>The storage host's form post: checks the signed fields from the init call and stores the file.</summary>
    private object Store(IFormCollection form)
    {
        var file = form.Files["file"];
        if (!_uploads.TryRemove(form["key"].ToString(), out var upload) || form["policy"] != upload.Policy || form["signature"] != upload.Signature)
            return Fail("上传签名无效。");
        if (file is null || file.Length != upload.Size) return Fail("文件大小不一致。");
        lock (_gate)
        {
            var entry = new Entry(NewId(), upload.Cid, upload.Name, false, file.Length);
            _entries.Add(entry);
            return new { state = true, data = new { file_id = entry.Id, file_name = entry.Name } };
        }
    }
}
