/*
 * Drives the collection queue through OfflineService: each command is an anonymous object
 * serialized to JSON as a CollectionRequest payload. CollectionQueue.Current is then stepped by
 * hand with RunNextAsync, one item per call, or left to the loop that Plugin.Run starts.
 */
using System.Text.Json;
using Emby115Offline.Api;
using Xunit;

namespace Emby115Offline.Tests;

public sealed class CollectionQueueTests
{
    private static readonly OfflineService Service = new();

    private static CollectionResponse Send(object command) =>
        (CollectionResponse)Service.Post(new CollectionRequest { Payload = JsonSerializer.Serialize(command) });

    /// <summary>
    /// Each item's magnet is built from its own hash character, so items with different characters
    /// carry distinct links; the last assertion of the first test matches works by SourceKey.
    /// </summary>
    private static object Item(string code, char hash) =>
        new { Title = "Work " + code, SourceKey = "ltx:" + code, Links = new[] { TestHost.Magnet(hash, code + ".mp4") } };

    [Fact]
    public async Task PreparedWorksAreSubmittedOneAtATime()
    {
        await using var host = await TestHost.StartWithCloudAsync();
        var prepared = Send(new { Action = "prepare", Items = new[] { Item("A-1", 'a'), Item("B-2", 'b') } });
        Assert.True(prepared.Success, prepared.Message);

        // Two steps for two prepared items, which leaves Done 2 and Pending 0.
        await CollectionQueue.Current.RunNextAsync(default);
        await CollectionQueue.Current.RunNextAsync(default);

        var status = (CollectionResponse)Service.Get(new CollectionRequest());
        Assert.Equal((prepared.QueueId, 2, 0, 0), (status.QueueId, status.Done, status.Failed, status.Pending));
        Assert.Equal(["ltx:A-1", "ltx:B-2"], TaskStore.GetAll().Where(w => w.Tasks.Count == 1).Select(w => w.SourceKey).Order());
    }

    [Fact]
    public async Task PauseHoldsTheQueueAndOnlyItsOwnIdControlsIt()
    {
        await using var host = await TestHost.StartWithCloudAsync();
        var queueId = Send(new { Action = "prepare", Items = new[] { Item("A-1", 'a') } }).QueueId;

        Assert.True(Send(new { Action = "pause", QueueId = queueId }).Success);
        // While the queue is paused, a step submits nothing and the item stays pending.
        await CollectionQueue.Current.RunNextAsync(default);
        Assert.Equal(1, CollectionQueue.Current.Status().Pending);

        Assert.False(Send(new { Action = "resume", QueueId = "other" }).Success);
        // Restart is refused while the paused queue still has its item pending.
        Assert.False(Send(new { Action = "restart", QueueId = queueId }).Success);
        Assert.True(Send(new { Action = "resume", QueueId = queueId }).Success);
        await CollectionQueue.Current.RunNextAsync(default);
        Assert.Equal(1, CollectionQueue.Current.Status().Done);
        // Cancel is refused once the only item is done.
        Assert.False(Send(new { Action = "cancel", QueueId = queueId }).Success);

        Assert.False(Send(new { Action = "prepare", Items = Array.Empty<object>() }).Success);
        // The payload is 25,165,825 spaces, one past 24 × 1024 × 1024, and the answer is the size
        // message, not a parse error.
        var oversized = (CollectionResponse)Service.Post(new CollectionRequest { Payload = new string(' ', 24 * 1024 * 1024 + 1) });
        Assert.Equal("全站数据过大，请分批采集。", oversized.Message);
    }

    [Fact]
    public async Task RunStartsTheQueueLoop()
    {
        await using var host = TestHost.Start();
        Send(new { Action = "prepare", Items = new[] { Item("A-1", 'a') } });

        host.Plugin.Run();
        // Polls up to 100 times, 100 ms apart, so for about ten seconds, until the loop records a
        // failure.
        for (var i = 0; i < 100 && CollectionQueue.Current.Status().Failed == 0; i++) await Task.Delay(100);

        // Without a cookie the item fails with Submit's own message.
        Assert.Contains("请先在插件设置中填写115 Cookie并保存。", CollectionQueue.Current.Status().LastMessage);
    }
}
