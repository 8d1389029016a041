using System.Text.Json;
using Emby115Offline.Api;
using Xunit;

namespace Emby115Offline.Tests;

/// <summary>The 115 routes through OfflineService, with the 115 stand-in behind P115Client.</summary>
public sealed class OfflineServiceTests
{
    private static readonly OfflineService Service = new();
    /// <summary>
    /// A PNG data URL; the base64 literal is decoded and re-encoded, so the payload is unchanged,
    /// but a malformed literal would fail when the class initializes.
    /// </summary>
    private static readonly string PosterPng = "data:image/png;base64," + Convert.ToBase64String(Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGNgYGD4DwABBAEAwS2OUAAAAABJRU5ErkJggg=="));

    private static async Task<SubmitResponse> Submit(object payload) =>
        (SubmitResponse)await Service.Post(new SubmitRequest { Payload = JsonSerializer.Serialize(payload) });

    [Fact]
    public async Task TestConnectionReportsSuccessOr115sRefusal()
    {
        await using var host = await TestHost.StartWithCloudAsync();
        var ok = (TestConnectionResponse)await Service.Post(new TestConnectionRequest());
        Assert.True(ok.Success, ok.Message);

        host.Plugin.Configuration.Cookie = "UID=1001_A1";
        host.Plugin.SaveConfiguration();
        var refused = (TestConnectionResponse)await Service.Post(new TestConnectionRequest());
        Assert.False(refused.Success);
        Assert.Equal("登录超时，请重新登录115。", refused.Message);

        // After ClearCookie is saved, the check reports instead that no cookie is set.
        host.Plugin.Configuration.ClearCookie = true;
        host.Plugin.SaveConfiguration();
        Assert.Equal("请先在插件设置中填写115 Cookie并保存。", ((TestConnectionResponse)await Service.Post(new TestConnectionRequest())).Message);
    }

    [Fact]
    public async Task FoldersListsSubFoldersAndReadsAnEmptyCidAsRoot()
    {
        await using var host = await TestHost.StartWithCloudAsync();
        var parent = host.Plugin.Configuration.ParentCid;
        await new P115Client(TestHost.Cookie).GetOrCreateFolderAsync(parent, "Movies");

        var folders = (FoldersResponse)await Service.Get(new FoldersRequest { Cid = parent });
        Assert.Equal(["Movies"], folders.Folders.Select(f => f.Name));
        // A Cid of only whitespace is read as the root, "0", and the configured parent is the
        // root's only sub-folder.
        var root = (FoldersResponse)await Service.Get(new FoldersRequest { Cid = " " });
        Assert.Equal("0", root.Cid);
        Assert.Equal(parent, Assert.Single(root.Folders).Cid);
    }

    [Fact]
    public async Task SubmitCreatesTheWorkFolderAddsTasksAndSkipsOrAdoptsKnownLinks()
    {
        await using var host = await TestHost.StartWithCloudAsync();
        // One magnet link and one ed2k link, both accepted, so the first submission adds 2 tasks
        // to one work.
        var links = new[] { TestHost.Magnet('a', "sample.mp4"), "ed2k://|file|sample.avi|1024|0123456789ABCDEF0123456789ABCDEF|/" };
        var first = await Submit(new { Title = "Sample: Work", Year = "2021", Links = links });
        Assert.True(first.Success, first.Message);
        Assert.Equal(2, first.AddedCount);
        // The folder name drops the title's colon, puts the year in parentheses and ends with ten
        // upper-case hex digits in brackets.
        Assert.Matches(@"^Sample Work \(2021\) \[[0-9A-F]{10}\]$", first.FolderName);
        var folders = (FoldersResponse)await Service.Get(new FoldersRequest { Cid = host.Plugin.Configuration.ParentCid });
        Assert.Equal(first.FolderCid, Assert.Single(folders.Folders, f => f.Name == first.FolderName).Cid);
        Assert.Equal(2, TaskStore.GetAll().Single().Tasks.Count);

        // A second submission of the same links adds nothing and counts both links as skipped.
        var again = await Submit(new { Title = "Sample: Work", Year = "2021", Links = links });
        Assert.True(again.Success, again.Message);
        Assert.Equal((0, 2), (again.AddedCount, again.SkippedCount));

        // A task made on 115 outside the plugin is adopted, not added again.
        var outside = TestHost.Magnet('b', "other.mkv");
        await new P115Client(TestHost.Cookie).AddUrlsAsync([outside], "0");
        var adopted = await Submit(new { Title = "Other", Links = new[] { outside } });
        Assert.True(adopted.Success, adopted.Message);
        Assert.Equal(0, adopted.AddedCount);
        var adoptedWork = TaskStore.GetAll().Single(w => w.Title == "Other");
        Assert.Equal("0", adoptedWork.FolderCid);
        // The adopted work keeps the folder 115 already has the task in, root "0", and its task is
        // marked verified at once.
        Assert.NotNull(Assert.Single(adoptedWork.Tasks).VerifiedAt);

        Assert.Equal("包含不支持的链接，请检查后再提交。", (await Submit(new { Title = "X", Links = new[] { "thunder://abc" } })).Message);
        Assert.Equal("作品名称不能为空。", (await Submit(new { Title = " ", Links = new[] { TestHost.Magnet('c', "c.mp4") } })).Message);
        // The limit is set without SaveConfiguration and still applies to the next submission.
        host.Plugin.Configuration.MaxLinksPerWork = 1;
        var tooMany = await Submit(new { Title = "Many", Links = new[] { TestHost.Magnet('d', "d.mp4"), TestHost.Magnet('e', "e.mp4") } });
        Assert.False(tooMany.Success);
        Assert.Contains("超过每部作品上限 1 条", tooMany.Message);
        // Only "Sample: Work" and "Other" are stored; the thunder link, the blank title and the
        // over-limit submission left no work.
        Assert.Equal(2, TaskStore.GetAll().Count);

        // Left unset, the parent folder is 115's root.
        host.Plugin.Configuration.ParentCid = new PluginConfiguration().ParentCid;
        var atRoot = await Submit(new { Title = "Root", Links = new[] { TestHost.Magnet('f', "f.mp4") } });
        Assert.True(atRoot.Success, atRoot.Message);
        Assert.Contains(((FoldersResponse)await Service.Get(new FoldersRequest { Cid = "0" })).Folders, f => f.Cid == atRoot.FolderCid);
    }

    [Fact]
    public async Task RefreshAndRetryFollow115sTaskStates()
    {
        await using var host = await TestHost.StartWithCloudAsync();
        var submitted = await Submit(new { Title = "Work", Links = new[] { TestHost.Magnet('a', "a.mp4") } });
        // A fresh task shows as downloading (下载中).
        Assert.Equal("下载中", Assert.Single(submitted.Tasks).Status);

        var refreshed = (TasksResponse)await Service.Post(new RefreshRequest());
        Assert.True(refreshed.Success, refreshed.Message);
        var task = refreshed.Works.Single().Tasks.Single();
        Assert.Equal((2, "已完成"), (task.RawStatus, task.Status));

        var retried = (ActionResponse)await Service.Post(new RetryRequest { InfoHash = task.InfoHash });
        Assert.True(retried.Success, retried.Message);
        // Retry marks the task as retrying (重试中), and the next refresh shows it downloading again.
        Assert.Equal("重试中", TaskStore.GetAll().Single().Tasks.Single().Status);
        await Service.Post(new RefreshRequest());
        Assert.Equal("下载中", TaskStore.GetAll().Single().Tasks.Single().Status);

        Assert.Equal("任务InfoHash为空。", ((ActionResponse)await Service.Post(new RetryRequest())).Message);

        // A damaged store is moved aside, not overwritten, when a retry updates it.
        File.AppendAllText(Path.Combine(host.Plugin.DataDirectory, "jobs.json"), "[{");
        await Service.Post(new RetryRequest { InfoHash = task.InfoHash });
        // The moved-aside copy still holds the task's InfoHash, so the old records are kept.
        Assert.Contains(task.InfoHash, File.ReadAllText(Assert.Single(Directory.GetFiles(host.Plugin.DataDirectory, "jobs.json.corrupt-*"))));
    }

    [Fact]
    public async Task OrganizerRenamesTheVideoAndUploadsPosterAndNfos()
    {
        await using var host = await TestHost.StartWithCloudAsync();
        // The poster is given both as a URL and as inline PNG data.
        var submitted = await Submit(new { Title = "Sample Work", Year = "2021", Links = new[] { TestHost.Magnet('a', "raw.name.mp4") }, PosterUrl = "https://img.example/p.png", PosterData = PosterPng });
        await Service.Post(new RefreshRequest());

        await WorkOrganizer.RunPendingAsync();

        var work = TaskStore.GetAll().Single();
        Assert.True(work.OrganizationStatus.StartsWith("整理完成"), work.OrganizationError);
        Assert.Equal("poster.png", work.PosterFileName);
        var files = await new P115Client(TestHost.Cookie).GetEntriesAsync(submitted.FolderCid, default);
        // Ordinal order puts upper case first: 'S' (83) comes before 'm' (109) and 'p' (112), and
        // of the two "Sample Work (2021)" files ".mp4" comes before ".nfo".
        Assert.Equal(["Sample Work (2021).mp4", "Sample Work (2021).nfo", "movie.nfo", "poster.png"], files.Select(f => f.Name).Order(StringComparer.Ordinal));
    }
}
