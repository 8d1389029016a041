using System.Text.Json;
using Emby115Offline.Api;
using Xunit;

namespace Emby115Offline.Tests;

public sealed class PluginTests
{
    private static WorkRecord Work(string id, int tasks = 0, string poster = "") => new()
    {
        Id = id,
        Title = "Work " + id,
        PosterUrl = poster,
        Tasks = Enumerable.Range(0, tasks).Select(i => new OfflineTaskRecord { Link = $"https://example.com/{id}/{i}.mp4" }).ToList(),
    };

    [Fact]
    public async Task SettingsKeepOnlyTheEncryptedCookieAndHoldTheirBounds()
    {
        await using var host = TestHost.Start();
        var config = host.Plugin.Configuration;
        config.Cookie = " " + TestHost.Cookie + " ";
        config.ParentCid = "  ";
        config.MaxLinksPerWork = 250;
        host.Plugin.SaveConfiguration();

        // The saved file lacks the cookie text and Cookie itself is emptied, yet GetCookie returns
        // the cookie without its surrounding spaces.
        Assert.DoesNotContain("SEID=s1", File.ReadAllText(host.Plugin.ConfigurationFilePath));
        Assert.Equal(string.Empty, config.Cookie);
        Assert.Equal(TestHost.Cookie, host.Plugin.GetCookie());
        // A whitespace parent folder falls back to the root "0", and 250 links per work is clamped
        // down to 100.
        Assert.Equal("0", config.ParentCid);
        Assert.Equal(100, config.MaxLinksPerWork);

        // Clearing wins over a cookie typed in the same save, and resets itself.
        config.Cookie = "UID=2_B; CID=c; SEID=s";
        config.ClearCookie = true;
        config.MaxLinksPerWork = 0;
        host.Plugin.SaveConfiguration();
        Assert.Equal(string.Empty, host.Plugin.GetCookie());
        Assert.False(config.ClearCookie);
        // At the other bound 0 rises to 1, so the limit stays within 1 to 100.
        Assert.Equal(1, config.MaxLinksPerWork);
    }

    [Fact]
    public async Task StatusAndTasksReportTheStoredWorksNewestFirst()
    {
        await using var host = TestHost.Start();
        TaskStore.Add(Work("a", 1));
        TaskStore.Add(Work("b", 2));
        var service = new OfflineService();

        var status = (StatusResponse)service.Get(new StatusRequest());
        // No cookie was saved in this host, so CookieConfigured is false.
        Assert.False(status.CookieConfigured);
        Assert.Equal(2, status.WorkCount);
        // One work with 1 task and one with 2 give WorkCount 2 and TaskCount 1 + 2 = 3.
        Assert.Equal(3, status.TaskCount);

        var tasks = (TasksResponse)service.Get(new TasksRequest());
        // "b" was added after "a" and is listed first.
        Assert.Equal(["b", "a"], tasks.Works.Select(w => w.Id));
    }

    [Fact]
    public async Task OrganizeRequeuesEveryWorkButKeepsFinishedOnesOrganized()
    {
        await using var host = TestHost.Start();
        // Both works start as organized and recently tried, and only "done" has the finished
        // status text.
        var finished = Work("done");
        (finished.OrganizationStatus, finished.OrganizedAt, finished.OrganizationLastAttempt) = ("整理完成：视频已重命名，海报/NFO已核验", DateTimeOffset.Now, DateTimeOffset.Now);
        var partial = Work("partial");
        (partial.OrganizationStatus, partial.OrganizedAt, partial.OrganizationLastAttempt) = ("视频和NFO已整理，封面待补传", DateTimeOffset.Now, DateTimeOffset.Now);
        TaskStore.Add(finished);
        TaskStore.Add(partial);

        Assert.True(((ActionResponse)new OfflineService().Post(new OrganizeRequest())).Success);

        var works = TaskStore.GetAll().ToDictionary(w => w.Id);
        // Every work loses its last-attempt time; the finished one keeps OrganizedAt and the
        // partial one loses it.
        Assert.All(works.Values, w => Assert.Null(w.OrganizationLastAttempt));
        Assert.NotNull(works["done"].OrganizedAt);
        Assert.Null(works["partial"].OrganizedAt);
    }

    [Fact]
    public async Task ArtworkCandidatesComeInPagesOfEightAndWrap()
    {
        await using var host = TestHost.Start();
        // The ten works with a poster URL and no stored poster file are the candidates. "served"
        // already has a poster file and "no-poster" has no URL, so neither counts.
        for (var i = 0; i < 10; i++) TaskStore.Add(Work("w" + i, poster: $"https://img.example/{i}.jpg"));
        var served = Work("served", poster: "https://img.example/s.jpg");
        served.PosterFileName = "poster.jpg";
        TaskStore.Add(served);
        TaskStore.Add(Work("no-poster"));
        var service = new OfflineService();

        var first = (ArtworkCandidatesResponse)service.Get(new ArtworkCandidatesRequest());
        Assert.Equal(8, first.Works.Count);
        // With ten candidates the first page holds 8 and NextAfter is 8; the page after 8 holds
        // the last 2, and NextAfter 0 wraps back to the start.
        Assert.Equal(8, first.NextAfter);
        var last = (ArtworkCandidatesResponse)service.Get(new ArtworkCandidatesRequest { After = first.NextAfter });
        Assert.Equal(2, last.Works.Count);
        Assert.Equal(0, last.NextAfter);
        Assert.DoesNotContain(first.Works.Concat(last.Works), w => w.Id is "served" or "no-poster");
    }

    [Fact]
    public async Task ArtworkCachesAnImageAndRefusesOtherData()
    {
        await using var host = TestHost.Start();
        var work = Work("w", poster: "https://img.example/w.png");
        work.OrganizationLastAttempt = DateTimeOffset.Now;
        TaskStore.Add(work);
        var png = new MemoryStream();
        // The plugin's own thumb image supplies known PNG bytes.
        host.Plugin.GetThumbImage().CopyTo(png);
        var service = new OfflineService();
        ActionResponse Send(string id, string data) => (ActionResponse)service.Post(new ArtworkRequest { Payload = JsonSerializer.Serialize(new { WorkId = id, PosterData = data }) });

        Assert.True(Send("w", "data:image/png;base64," + Convert.ToBase64String(png.ToArray())).Success);
        Assert.Single(Directory.GetFiles(Path.Combine(host.Plugin.DataDirectory, "artwork"), "*.png"));
        // Storing the poster clears the work's last organization attempt.
        Assert.Null(TaskStore.GetAll()[0].OrganizationLastAttempt);

        // Base64 of an HTML page, with no data: prefix, is refused as not an image.
        var refused = Send("w", Convert.ToBase64String("<html>404</html>"u8.ToArray()));
        Assert.False(refused.Success);
        Assert.Equal("封面不是受支持的图片，未将错误页保存为海报。", refused.Message);
        // An unknown work id gets the work-not-found message, though "x" is not image data either.
        Assert.Equal("作品不存在。", Send("missing", "x").Message);
    }

    [Fact]
    public async Task PagesAndUserscriptResolveFromTheAssembly()
    {
        await using var host = TestHost.Start();
        var script = ((UserScriptResponse)new OfflineService().Get(new UserScriptRequest())).Script;
        Assert.StartsWith("// ==UserScript==", script);
        Assert.Contains("// ==/UserScript==", script);
        // Each page's EmbeddedResourcePath must name a resource embedded in the plugin assembly.
        foreach (var page in host.Plugin.GetPages())
            Assert.NotNull(typeof(Plugin).Assembly.GetManifestResourceStream(page.EmbeddedResourcePath));
    }
}
