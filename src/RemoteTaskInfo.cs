/*
 * Record bundling one remote task's hash, name, status, progress percentage, link and folder id.
 */
namespace Emby115Offline;

public sealed record RemoteTaskInfo(string InfoHash, string Name, int Status, double Percent, string Link, string FolderCid = "");
