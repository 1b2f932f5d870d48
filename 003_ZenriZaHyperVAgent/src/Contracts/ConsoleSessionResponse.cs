/*
 * Immutable records describing a created console session for JSON output: signaling endpoint,
 * access token, lifetime, allowed source ranges and control set.
 */
using System.Text.Json.Serialization;

namespace ZenriZa.HyperV.Agent.Contracts;

public sealed record ConsoleSessionResponse(
    string Id,
    string VmId,
    string InternalVmId,
    string Status,
    string Transport,
    bool ReadOnly,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt,
    string SignalUrl,
    string AccessToken,
    IReadOnlyList<string> AllowedSourceCidrs,
    ConsoleControlCapabilities Controls,
    string VideoCodec)
{
    /// <summary>
    /// Serialization omits this property entirely when it is null, rather than writing a null
    /// value.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ViewerUrl { get; init; }
}

/// <summary>
/// Carries the same five control flags that ConsoleSessionCapabilities exposes.
/// </summary>
public sealed record ConsoleControlCapabilities(
    bool Keyboard,
    bool Mouse,
    bool Clipboard,
    bool CtrlAltDelete,
    bool IsoMount);
