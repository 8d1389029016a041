using MediaBrowser.Common.Plugins;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Serialization;
using Emby115Offline.Configuration;
using System.Net.Http;
using System.Text.Json;
using Emby115Offline.Services;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.IO;
using System.Security.Cryptography;
using MediaBrowser.Controller.Plugins;
using MediaBrowser.Controller.LiveTv;
using MediaBrowser.Controller.Dto;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Querying;
using MediaBrowser.Model.Tasks;

namespace Emby115Offline;

#region fz

/// <summary>
/// Immutable positional record: value equality compares all six fields, so two snapshots of one
/// task differ when Status or Percent changes. FolderCid defaults to empty when no target folder is
/// given.
/// </summary>
public sealed record RemoteTaskInfo(string InfoHash, string Name, int Status, double Percent, string Link, string FolderCid = "");

#endregion
