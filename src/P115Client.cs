using System.Text.Json;
using System.Text.RegularExpressions;
using Emby115Offline.Core;

namespace Emby115Offline;

public sealed record RemoteFile(string Id, string Name, bool IsDirectory);

/// <summary>
/// 115's web API as its own web pages call it, signed in by the cookie. P115_BASE_URL, when set,
/// replaces every 115 origin with that one address.
/// </summary>
public sealed class P115Client
{
    private static readonly HttpClient Http = new(new HttpClientHandler { UseCookies = false }) { Timeout = TimeSpan.FromSeconds(30) };
    private const int PageSize = 500;
    private readonly string _cookie;
    private readonly string _userId;
    private (string Sign, string Time)? _sign;

    public P115Client(string cookie)
    {
        _cookie = cookie.Trim();
        // The user id is the part of UID before the first underscore.
        _userId = Regex.Match(_cookie, @"(?:^|;)\s*UID=([^_;]*)").Groups[1].Value;
    }

    private static string Origin(string real) =>
        Environment.GetEnvironmentVariable("P115_BASE_URL") is { Length: > 0 } local ? local.TrimEnd('/') : real;
    private static string WebApi => Origin("https://webapi.115.com");
    private static string Main => Origin("https://115.com");
    private static string Upload => Origin("https://uplb.115.com");

    public async Task<List<FolderInfo>> GetFoldersAsync(string cid, CancellationToken ct = default) =>
        (await GetEntriesAsync(cid, ct)).Where(x => x.IsDirectory).Select(x => new FolderInfo { Cid = x.Id, Name = x.Name }).ToList();

    /// <summary>
    /// Every page of a folder, its sub-folders and files; a folder entry has no fid.
    /// </summary>
    public async Task<List<RemoteFile>> GetEntriesAsync(string cid, CancellationToken ct)
    {
        var entries = new List<RemoteFile>();
        for (var offset = 0; ; offset += PageSize)
        {
            var root = await SendAsync(HttpMethod.Get, $"{WebApi}/files?aid=1&cid={Uri.EscapeDataString(cid)}&offset={offset}&limit={PageSize}&show_dir=1", null, ct);
            var data = root.GetProperty("data").EnumerateArray().ToList();
            entries.AddRange(data.Select(x => Text(x, "fid") is { Length: > 0 } fid
                ? new RemoteFile(fid, Text(x, "n"), false)
                : new RemoteFile(Text(x, "cid"), Text(x, "n"), true)));
            if (data.Count == 0 || offset + PageSize >= Number(root, "count")) return entries;
        }
    }

    public async Task<string> GetOrCreateFolderAsync(string parentCid, string name)
    {
        var existing = (await GetFoldersAsync(parentCid)).FirstOrDefault(x => x.Name == name);
        if (existing is not null) return existing.Cid;
        var root = await SendAsync(HttpMethod.Post, $"{WebApi}/files/add", Form(("pid", parentCid), ("cname", name)), default);
        return Text(root, "cid");
    }

    /// <summary>
    /// One task per link, in the links' order. A link that 115 refuses fails the call with 115's
    /// message, so a duplicate carries 任务已存在.
    /// </summary>
    public async Task<IReadOnlyList<RemoteTaskInfo>> AddUrlsAsync(IReadOnlyList<string> links, string folderCid)
    {
        var fields = links.Select((link, i) => ($"url[{i}]", link)).Append(("wp_path_id", folderCid));
        var root = await SendAsync(HttpMethod.Post, $"{Main}/web/lixian/?ct=lixian&ac=add_task_urls", Form([.. fields, .. await SignFieldsAsync()]), default);
        var tasks = new List<RemoteTaskInfo>();
        foreach (var item in root.GetProperty("result").EnumerateArray())
        {
            if (!IsSuccess(item)) throw new InvalidOperationException(ErrorText(item));
            tasks.Add(new RemoteTaskInfo(Text(item, "info_hash"), Text(item, "name"), 0, 0, Text(item, "url"), folderCid));
        }
        return tasks;
    }

    /// <summary>
    /// Every task on every page of 115's offline list.
    /// </summary>
    public async Task<IReadOnlyList<RemoteTaskInfo>> GetTaskListAsync()
    {
        var tasks = new List<RemoteTaskInfo>();
        for (var page = 1; ; page++)
        {
            var root = await SendAsync(HttpMethod.Post, $"{Main}/web/lixian/?ct=lixian&ac=task_lists", Form([("page", page.ToString()), .. await SignFieldsAsync()]), default);
            if (root.TryGetProperty("tasks", out var list) && list.ValueKind == JsonValueKind.Array)
            {
                tasks.AddRange(list.EnumerateArray().Select(x => new RemoteTaskInfo(
                    Text(x, "info_hash"), Text(x, "name"), (int)Number(x, "status"), Number(x, "percentDone"), Text(x, "url"), Text(x, "wp_path_id"))));
            }
            if (page >= Number(root, "page_count")) return tasks;
        }
    }

    public async Task RetryTaskAsync(string infoHash) =>
        await SendAsync(HttpMethod.Post, $"{Main}/web/lixian/?ct=lixian&ac=task_retry", Form([("info_hash", infoHash), .. await SignFieldsAsync()]), default);

    public Task RenameAsync(string fileId, string name, CancellationToken ct) =>
        SendAsync(HttpMethod.Post, $"{WebApi}/files/batch_rename", Form(($"files_new_name[{fileId}]", name)), ct);

    /// <summary>
    /// 115's two-step small upload: the init call names the storage host and signed form fields,
    /// then the file is posted there.
    /// </summary>
    public async Task UploadSmallFileAsync(string cid, string name, byte[] bytes, CancellationToken ct)
    {
        var init = await SendAsync(HttpMethod.Post, $"{Upload}/3.0/sampleinitupload.php",
            Form(("userid", _userId), ("filename", name), ("filesize", bytes.Length.ToString()), ("target", "U_1_" + cid)), ct);
        var form = new MultipartFormDataContent();
        foreach (var (field, value) in new[] { ("name", name), ("key", Text(init, "object")), ("policy", Text(init, "policy")), ("OSSAccessKeyId", Text(init, "accessid")), ("success_action_status", "200"), ("callback", Text(init, "callback")), ("signature", Text(init, "signature")) })
        {
            form.Add(new StringContent(value), field);
        }
        form.Add(new ByteArrayContent(bytes), "file", name);
        await SendAsync(HttpMethod.Post, Text(init, "host"), form, ct);
    }

    /// <summary>
    /// The offline calls are signed; the sign is fetched once per client.
    /// </summary>
    private async Task<(string, string)[]> SignFieldsAsync()
    {
        if (_sign is null)
        {
            var root = await SendAsync(HttpMethod.Get, $"{Main}/?ct=offline&ac=space", null, default);
            _sign = (Text(root, "sign"), Text(root, "time"));
        }
        return [("uid", _userId), ("sign", _sign.Value.Sign), ("time", _sign.Value.Time)];
    }

    private async Task<JsonElement> SendAsync(HttpMethod method, string url, HttpContent? content, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, url) { Content = content };
        request.Headers.TryAddWithoutValidation("Cookie", _cookie);
        request.Headers.UserAgent.ParseAdd("Mozilla/5.0");
        using var response = await Http.SendAsync(request, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        JsonElement root;
        try { root = JsonSerializer.Deserialize<JsonElement>(body); }
        catch (JsonException) { throw new InvalidOperationException($"115接口返回了无法识别的内容（HTTP {(int)response.StatusCode}）。"); }
        if (!IsSuccess(root)) throw new InvalidOperationException(ErrorText(root));
        return root;
    }

    private static FormUrlEncodedContent Form(params (string Key, string Value)[] fields) =>
        new(fields.Select(x => new KeyValuePair<string, string>(x.Key, x.Value)));

    /// <summary>
    /// An answer without state counts as success; 115 writes state as a boolean or as 0/1.
    /// </summary>
    private static bool IsSuccess(JsonElement element) =>
        !element.TryGetProperty("state", out var state)
        || state.ValueKind == JsonValueKind.True
        || state.ValueKind == JsonValueKind.Number && state.GetInt32() != 0;

    private static string ErrorText(JsonElement element) =>
        new[] { "error_msg", "error", "msg" }.Select(x => Text(element, x)).FirstOrDefault(x => x.Length > 0) ?? "115接口返回失败。";

    private static string Text(JsonElement element, string name) =>
        !element.TryGetProperty(name, out var value) ? string.Empty
        : value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty
        : value.ValueKind == JsonValueKind.Number ? value.GetRawText()
        : string.Empty;

    private static double Number(JsonElement element, string name) =>
        double.TryParse(Text(element, name), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : 0;
}
