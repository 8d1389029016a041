using Cloud115;
using Emby115Offline;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Serialization;
using Xunit;

// Plugin.Instance and P115_BASE_URL are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Emby115Offline.Tests;

/// <summary>
/// The plugin built as a host builds it, on a temporary folder; with cloud, a signed-in 115
/// stand-in and a library folder on it as ParentCid.
/// </summary>
public sealed class TestHost : IAsyncDisposable
{
    public const string Cookie = "UID=1001_A1_1700000000; CID=c1; SEID=s1";
    private readonly string _root = Directory.CreateTempSubdirectory("emby115-").FullName;
    public Plugin Plugin { get; }
    public Cloud115Server? Cloud { get; private set; }

    private TestHost() => Plugin = new Plugin(new ApplicationPaths(_root), new XmlFileSerializer(), new ConsoleLogManager());

    public static TestHost Start() => new();

    public static async Task<TestHost> StartWithCloudAsync()
    {
        var host = new TestHost { Cloud = await Cloud115Server.StartAsync() };
        Environment.SetEnvironmentVariable("P115_BASE_URL", host.Cloud.BaseUrl);
        host.Plugin.Configuration.Cookie = Cookie;
        host.Plugin.Configuration.ParentCid = await new P115Client(Cookie).GetOrCreateFolderAsync("0", "Library");
        host.Plugin.SaveConfiguration();
        return host;
    }

    /// <summary>
    /// For hash 'a' and name "x", the link carries forty 'a' characters as the btih hash, then
    /// dn=x.
    /// </summary>
    public static string Magnet(char hash, string name) => $"magnet:?xt=urn:btih:{new string(hash, 40)}&dn={name}";

    public async ValueTask DisposeAsync()
    {
        Plugin.Dispose();
        Environment.SetEnvironmentVariable("P115_BASE_URL", null);
        if (Cloud is not null) await Cloud.DisposeAsync();
        // The folder is deleted last, recursively, after the plugin has been disposed.
        Directory.Delete(_root, true);
    }
}
