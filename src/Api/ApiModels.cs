/*
 * Request and response types for the plugin's HTTP endpoints under /115Offline. Each request class
 * has a Route attribute giving its path and HTTP verbs, and an Authenticated attribute limiting it
 * to the admin role. Each request also names its response type through IReturn<T>. Submit, Artwork
 * and Collection requests each carry one Payload string; the SubmitPayload, ArtworkPayload and
 * CollectionCommand classes describe what those payloads hold. String properties start as empty
 * strings and lists start empty, so a freshly built or partly bound object holds no nulls in them.
 */
using System.Collections.Generic;
using Emby115Offline.Core;
using MediaBrowser.Controller.Net;
using MediaBrowser.Model.Services;

namespace Emby115Offline.Api
{
    /// <summary>
    /// The service framework matches the path and verb in the Route attribute to pick the request
    /// class, and the Authenticated attribute turns away callers who are not in the admin role.
    /// </summary>
    [Route("/115Offline/Status", "GET")]
    [Authenticated(Roles = "admin")]
    public sealed class StatusRequest : IReturn<StatusResponse> { }

    [Route("/115Offline/TestConnection", "POST")]
    [Authenticated(Roles = "admin")]
    public sealed class TestConnectionRequest : IReturn<TestConnectionResponse> { }

    [Route("/115Offline/Folders", "GET")]
    [Authenticated(Roles = "admin")]
    public sealed class FoldersRequest : IReturn<FoldersResponse>
    {
        /// <summary>
        /// A request that leaves out Cid asks for folder "0", the same default as
        /// StatusResponse.ParentCid and FoldersResponse.Cid.
        /// </summary>
        public string Cid { get; set; } = "0";
    }

    [Route("/115Offline/Submit", "POST")]
    [Authenticated(Roles = "admin")]
    public sealed class SubmitRequest : IReturn<SubmitResponse>
    {
        public string Payload { get; set; } = string.Empty;
    }

    [Route("/115Offline/Tasks", "GET")]
    [Authenticated(Roles = "admin")]
    public sealed class TasksRequest : IReturn<TasksResponse> { }

    [Route("/115Offline/ArtworkCandidates", "GET")]
    [Authenticated(Roles = "admin")]
    public sealed class ArtworkCandidatesRequest : IReturn<ArtworkCandidatesResponse>
    {
        /// <summary>
        /// After defaults to 0 when the query leaves it out. NextAfter in the response has the same
        /// int type, so a caller can send it back as After on the next request.
        /// </summary>
        public int After { get; set; }
    }

    public sealed class ArtworkCandidate
    {
        public string Id { get; set; } = "";
        public string PosterUrl { get; set; } = "";
    }

    public sealed class ArtworkCandidatesResponse
    {
        /// <summary>
        /// Works starts as an empty list rather than null, so an empty result serializes as an
        /// empty array.
        /// </summary>
        public List<ArtworkCandidate> Works { get; set; } = new();
        public int NextAfter { get; set; }
    }

    [Route("/115Offline/Refresh", "POST")]
    [Authenticated(Roles = "admin")]
    public sealed class RefreshRequest : IReturn<TasksResponse> { }

    [Route("/115Offline/Retry", "POST")]
    [Authenticated(Roles = "admin")]
    public sealed class RetryRequest : IReturn<ActionResponse>
    {
        /// <summary>
        /// InfoHash defaults to an empty string when the caller does not supply it.
        /// </summary>
        public string InfoHash { get; set; } = string.Empty;
    }

    [Route("/115Offline/UserScript", "GET")]
    [Authenticated(Roles = "admin")]
    public sealed class UserScriptRequest : IReturn<UserScriptResponse> { }

    [Route("/115Offline/Artwork", "POST")]
    [Authenticated(Roles = "admin")]
    public sealed class ArtworkRequest : IReturn<ActionResponse>
    {
        public string Payload { get; set; } = "";
    }

    [Route("/115Offline/Organize", "POST")]
    [Authenticated(Roles = "admin")]
    public sealed class OrganizeRequest : IReturn<ActionResponse> { }

    /// <summary>
    /// The route takes both GET and POST. Either way the input is the single Payload string, and
    /// CollectionCommand lists the actions it can name.
    /// </summary>
    [Route("/115Offline/Collection", "GET,POST")]
    [Authenticated(Roles = "admin")]
    public sealed class CollectionRequest : IReturn<CollectionResponse>
    {
        public string Payload { get; set; } = "";
    }

    /// <summary>
    /// WorkId says which work the poster belongs to. PosterData has the same name as the property
    /// on SubmitPayload.
    /// </summary>
    public sealed class ArtworkPayload
    {
        public string WorkId { get; set; } = "";
        public string PosterData { get; set; } = "";
    }

    public sealed class StatusResponse
    {
        public bool CookieConfigured { get; set; }

        public int MaxLinksPerWork { get; set; }

        public string ParentCid { get; set; } = "0";

        public string ParentFolderName { get; set; } = string.Empty;

        public int WorkCount { get; set; }

        public int TaskCount { get; set; }

        public string PluginVersion { get; set; } = string.Empty;
    }

    public sealed class TestConnectionResponse
    {
        public bool Success { get; set; }

        public int FolderCount { get; set; }

        public string Message { get; set; } = string.Empty;
    }

    public sealed class FoldersResponse
    {
        public bool Success { get; set; }

        public string Cid { get; set; } = "0";

        public List<FolderInfo> Folders { get; set; } = new();

        public string Message { get; set; } = string.Empty;
    }

    public sealed class TasksResponse
    {
        /// <summary>
        /// Success starts as true here, while the other response classes start with it false. A
        /// TasksResponse reports success unless the handler sets Success to false.
        /// </summary>
        public bool Success { get; set; } = true;

        public List<WorkRecord> Works { get; set; } = new();

        public string Message { get; set; } = string.Empty;
    }

    public sealed class ActionResponse
    {
        public bool Success { get; set; }

        public string Message { get; set; } = string.Empty;
    }

    public sealed class UserScriptResponse
    {
        public string Script { get; set; } = string.Empty;
    }

    /// <summary>
    /// One work as the userscript sends it to Submit, and as the whole-site queue keeps it.
    /// </summary>
    public sealed class SubmitPayload
    {
        public string Title { get; set; } = string.Empty;

        public string OriginalTitle { get; set; } = string.Empty;

        public string Year { get; set; } = string.Empty;

        public string Category { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public List<string> Links { get; set; } = new();

        public string SourceKey { get; set; } = string.Empty;

        public string SourceUrl { get; set; } = string.Empty;

        public string PosterUrl { get; set; } = string.Empty;

        /// <summary>
        /// The poster as the browser fetched it, Base64 or a data: URL.
        /// </summary>
        public string PosterData { get; set; } = string.Empty;

        public List<string> Actors { get; set; } = new();

        public string ReleaseDate { get; set; } = string.Empty;

        public string Studio { get; set; } = string.Empty;

        /// <summary>
        /// Rating is a double and Votes an int, and both are 0 when the payload leaves them out.
        /// </summary>
        public double Rating { get; set; }

        public int Votes { get; set; }
    }

    public sealed class SubmitResponse
    {
        public bool Success { get; set; }

        public string Message { get; set; } = string.Empty;

        public string WorkId { get; set; } = string.Empty;

        public string FolderName { get; set; } = string.Empty;

        public string FolderCid { get; set; } = string.Empty;

        public int AddedCount { get; set; }

        public int SkippedCount { get; set; }

        public int VerifiedCount { get; set; }

        public int CompletedCount { get; set; }

        public int FailedCount { get; set; }

        public int PendingCount { get; set; }

        /// <summary>
        /// Tasks holds one OfflineTaskRecord for each task that the handler puts into the response.
        /// </summary>
        public List<OfflineTaskRecord> Tasks { get; set; } = new();
    }

    /// <summary>
    /// Action is "prepare" with Items, or "pause", "resume" or "cancel" with QueueId.
    /// </summary>
    public sealed class CollectionCommand
    {
        public string Action { get; set; } = string.Empty;

        public string QueueId { get; set; } = string.Empty;

        /// <summary>
        /// Items is read for the "prepare" action. For pause, resume and cancel, QueueId names the
        /// queue instead.
        /// </summary>
        public List<SubmitPayload> Items { get; set; } = new();
    }

    /// <summary>
    /// The whole-site queue's state and counts; QueueId is empty when there is no queue.
    /// </summary>
    public sealed class CollectionResponse
    {
        public bool Success { get; set; }

        public string Message { get; set; } = string.Empty;

        public string QueueId { get; set; } = string.Empty;

        public string State { get; set; } = string.Empty;

        public int Total { get; set; }

        /// <summary>
        /// Done, Failed and Pending are separate counts next to Total, so a client can show
        /// progress without listing each item.
        /// </summary>
        public int Done { get; set; }

        public int Failed { get; set; }

        public int Pending { get; set; }

        public string LastMessage { get; set; } = string.Empty;
    }
}
