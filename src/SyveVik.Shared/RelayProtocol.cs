/*
 * Gives every relay exchange one flat message shape: a string type tag from a fixed set of
 * constants plus nullable fields, so a single record can carry status, input, screen and file
 * transfer data.
 */
namespace SyveVik.Shared;

/// <summary>
/// As a record, equality compares all property values, Timestamp included, so two otherwise
/// identical messages built at different moments are unequal.
/// </summary>
public sealed record RelayMessage
{
    /// <summary>
    /// A message built without setting Type is tagged as status.
    /// </summary>
    public string Type { get; init; } = RelayMessageTypes.Status;
    public string? SessionId { get; init; }
    public string? Text { get; init; }
    public string? Data { get; init; }
    public string? Button { get; init; }
    public string? Key { get; init; }
    public string? TransferId { get; init; }
    public string? FileName { get; init; }
    public long? FileSize { get; init; }
    public long? Offset { get; init; }
    public double? XPercent { get; init; }
    public double? YPercent { get; init; }
    public int? Width { get; init; }
    public int? Height { get; init; }
    public long? Sequence { get; init; }
    public System.DateTimeOffset Timestamp { get; init; } = System.DateTimeOffset.UtcNow;
}

/// <summary>
/// Tags are plain strings, so a tag outside this set still fits in Type.
/// </summary>
public static class RelayMessageTypes
{
    public const string Status = "status";
    public const string AccessRequest = "access_request";
    public const string ApprovalGranted = "approval_granted";
    public const string ApprovalDenied = "approval_denied";
    public const string ScreenFrame = "screen_frame";
    public const string InputMouseMove = "input_mouse_move";
    public const string InputMouseClick = "input_mouse_click";
    public const string InputKey = "input_key";
    public const string InputText = "input_text";
    public const string FileOffer = "file_offer";
    public const string FileAccept = "file_accept";
    public const string FileReject = "file_reject";
    public const string FileChunk = "file_chunk";
    public const string FileComplete = "file_complete";
    public const string StopSession = "stop_session";
    public const string Disconnect = "disconnect";
    public const string Error = "error";
}
