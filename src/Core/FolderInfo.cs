namespace Emby115Offline.Core;

/// <summary>
/// A 115 folder: its id and name.
/// </summary>
public sealed class FolderInfo
{
    public string Cid { get; set; } = "0";
    public string Name { get; set; } = string.Empty;
}
