/*
 * Emby plugin entry point: it serves the embedded config page and script, supplies a thumbnail and
 * sets the static Instance that TaskStore and other code use to reach the data folder and
 * configuration. The 115 cookie is never saved in plain text. SaveConfiguration encrypts it with
 * AES-GCM under a random key kept in secret.key, and GetCookie decrypts it on demand. Run starts
 * two background loops, one for the collection queue every 3 seconds and one for WorkOrganizer
 * every 30 seconds. Both share one CancellationTokenSource that Dispose cancels.
 */
using System.Reflection;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Controller.Plugins;
using MediaBrowser.Model.Drawing;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Serialization;
using System.Security.Cryptography;
using System.Text;

namespace Emby115Offline;

public sealed class Plugin : BasePlugin<PluginConfiguration>, IHasWebPages, IServerEntryPoint, IDisposable, IHasThumbImage
{
    public static readonly Guid PluginGuid = Guid.Parse("a74d0b5f-0b72-4a7c-ae5f-1150ff1e0001");
    private readonly ILogger _logger;
    private CancellationTokenSource? _shutdown;
    /// <summary>
    /// Set in the constructor and cleared in Dispose. TaskStore throws while it is null.
    /// </summary>
    public static Plugin? Instance { get; private set; }

    public Plugin(IApplicationPaths paths, IXmlSerializer serializer, ILogManager logManager) : base(paths, serializer)
    {
        _logger = logManager.GetLogger("Emby115Offline");
        Instance = this;
    }

    public override Guid Id => PluginGuid;
    public override string Name => "115离线助手";
    public override string Description => "独立115离线下载、作品文件夹和网页一键采集。";
    public IEnumerable<PluginPageInfo> GetPages() =>
    [
        new PluginPageInfo { Name = "115Offline", DisplayName = "115离线助手", EnableInMainMenu = true, MenuSection = "server", MenuIcon = "download", EmbeddedResourcePath = "Emby115Offline.src.Resources.115Offline.html" },
        new PluginPageInfo { Name = "emby115offlinejs", EmbeddedResourcePath = "Emby115Offline.src.Resources.115Offline.js" }
    ];
    public ImageFormat ThumbImageFormat => ImageFormat.Png;
    public Stream GetThumbImage() => new MemoryStream(Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAEAAAABACAYAAACqaXHeAAAAI0lEQVR4nO3BAQ0AAADCoPdPbQ8HFAAAAAAAAAAAAAAA4G0B0QABn5x9WQAAAABJRU5ErkJggg=="));

    /// <summary>
    /// A set ClearCookie flag wins over a newly entered Cookie. Otherwise a non-blank Cookie is
    /// encrypted into CookieProtected and blanked before the base save, so only the ciphertext is
    /// written. A blank Cookie leaves the stored one untouched. MaxLinksPerWork is clamped, so 0
    /// becomes 1 and 250 becomes 100.
    /// </summary>
    public override void SaveConfiguration()
    {
        if (Configuration.ClearCookie)
        {
            Configuration.CookieProtected = string.Empty;
            Configuration.Cookie = string.Empty;
            Configuration.ClearCookie = false;
        }
        else if (!string.IsNullOrWhiteSpace(Configuration.Cookie))
        {
            Configuration.CookieProtected = ProtectSecret(Configuration.Cookie.Trim());
            Configuration.Cookie = string.Empty;
        }
        Configuration.ParentCid = string.IsNullOrWhiteSpace(Configuration.ParentCid) ? "0" : Configuration.ParentCid.Trim();
        Configuration.MaxLinksPerWork = Math.Clamp(Configuration.MaxLinksPerWork, 1, 100);
        base.SaveConfiguration();
    }

    /// <summary>
    /// Returns empty both when nothing is stored and when decryption fails, for example if
    /// secret.key changed. The failure is logged instead of thrown.
    /// </summary>
    public string GetCookie()
    {
        if (string.IsNullOrWhiteSpace(Configuration.CookieProtected)) return string.Empty;
        try { return UnprotectSecret(Configuration.CookieProtected); }
        catch (Exception ex)
        {
            _logger.ErrorException("115 Cookie 解密失败，请重新保存 Cookie。", ex);
            return string.Empty;
        }
    }
    /// <summary>
    /// Creates the folder on every access, so callers can write into it at once.
    /// </summary>
    public string DataDirectory { get { Directory.CreateDirectory(DataFolderPath); return DataFolderPath; } }

    public string GetUserscript()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Emby115Offline.src.Resources.115Offline.user.js") ?? throw new InvalidOperationException("油猴脚本资源不存在。");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    public void Run()
    {
        Directory.CreateDirectory(DataDirectory);
        _logger.Info("Emby115Offline v{0} 已加载。", GetType().Assembly.GetName().Version);
        _shutdown = new CancellationTokenSource();
        var ct = _shutdown.Token;
        // Any failure other than shutdown is logged and retried after the delay. Cancellation
        // during the run or during the delay ends the loop.
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try { await CollectionQueue.Current.RunNextAsync(ct); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch { _logger.Warn("全站采集队列暂未完成；进度已保留。"); }
                try { await Task.Delay(TimeSpan.FromSeconds(3), ct); } catch (OperationCanceledException) { break; }
            }
        }, ct);
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try { await WorkOrganizer.RunPendingAsync(ct); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch { _logger.Warn("115作品整理暂未完成，将按任务记录继续重试。"); }
                try { await Task.Delay(TimeSpan.FromSeconds(30), ct); } catch (OperationCanceledException) { break; }
            }
        }, ct);
    }

    /// <summary>
    /// The output is base64 of nonce (12 bytes), then tag (16), then ciphertext, which is as long
    /// as the UTF-8 plaintext. A 100-byte cookie gives 128 bytes, which is 172 base64 characters.
    /// </summary>
    private string ProtectSecret(string plainText)
    {
        var key = LoadOrCreateKey();
        // A fresh random nonce on each call keeps AES-GCM from reusing a nonce under the same key.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var data = Encoding.UTF8.GetBytes(plainText);
        var output = new byte[data.Length];
        var tag = new byte[16];
        using var aes = new AesGcm(key, 16);
        aes.Encrypt(nonce, data, output, tag);
        return Convert.ToBase64String(nonce.Concat(tag).Concat(output).ToArray());
    }

    private string UnprotectSecret(string protectedText)
    {
        var payload = Convert.FromBase64String(protectedText);
        // 28 is the nonce plus the tag, which is exactly the length produced for an empty
        // plaintext.
        if (payload.Length < 28) throw new CryptographicException("Cookie 密文长度不正确。");
        var key = LoadOrCreateKey();
        var nonce = payload[..12];
        var tag = payload[12..28];
        var ciphertext = payload[28..];
        var output = new byte[ciphertext.Length];
        using var aes = new AesGcm(key, 16);
        // Throws if the tag does not match the key and data; GetCookie catches this.
        aes.Decrypt(nonce, ciphertext, tag, output);
        return Encoding.UTF8.GetString(output);
    }

    /// <summary>
    /// The 32-byte key makes this AES-256. If secret.key is lost, a new key is made and the
    /// existing CookieProtected can no longer be decrypted.
    /// </summary>
    private byte[] LoadOrCreateKey()
    {
        var file = Path.Combine(DataDirectory, "secret.key");
        if (File.Exists(file)) return File.ReadAllBytes(file);
        var data = RandomNumberGenerator.GetBytes(32);
        // CreateNew throws rather than overwrite a key file that already exists.
        using (var stream = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            stream.Write(data);
        }
        // On Linux the key file is limited to owner read and write. A failure there is ignored,
        // and other systems keep their default permissions.
        try { if (OperatingSystem.IsLinux()) File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite); } catch { }
        return data;
    }

    /// <summary>
    /// Cancelling the token ends both Run loops at their next check or delay.
    /// </summary>
    public void Dispose()
    {
        _shutdown?.Cancel();
        _shutdown?.Dispose();
        _shutdown = null;
        Instance = null;
    }
}

public sealed class PluginConfiguration : BasePluginConfiguration
{
    /// <summary>
    /// Input only: SaveConfiguration moves a non-blank value into CookieProtected and clears this
    /// field.
    /// </summary>
    public string Cookie { get; set; } = string.Empty;
    public string CookieProtected { get; set; } = string.Empty;
    /// <summary>
    /// One-shot request: SaveConfiguration acts on it and resets it to false.
    /// </summary>
    public bool ClearCookie { get; set; }
    public string ParentCid { get; set; } = "0";
    public string ParentFolderName { get; set; } = string.Empty;
    public int MaxLinksPerWork { get; set; } = 30;
    public bool AutoOrganize { get; set; } = true;
    public bool EnableUserscript { get; set; } = true;
}
