/*
 * Carries as JSON a session id with separate upload targets for its video and its video events,
 * plus an optional status.
 */
using System.Text.Json.Serialization;

namespace DalneRen.GameLibrary.Core.Backend;

public sealed record SessionUploadTargets(
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("video")] UploadTarget Video,
    [property: JsonPropertyName("videoEvents")] UploadTarget VideoEvents,
    [property: JsonPropertyName("status")] string? Status = null);
