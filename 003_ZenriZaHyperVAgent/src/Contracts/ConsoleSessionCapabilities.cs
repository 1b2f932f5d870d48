/*
 * Immutable record reporting console session availability, TTL limits in seconds, concurrency cap,
 * video codec and permitted input controls.
 */
namespace ZenriZa.HyperV.Agent.Contracts;

public sealed record ConsoleSessionCapabilities(
    bool Enabled,
    string Transport,
    bool ReadOnly,
    int DefaultTtlSeconds,
    int MaxTtlSeconds,
    int MaxConcurrentSessions,
    string VideoCodec,
    bool Keyboard,
    bool Mouse,
    bool Clipboard,
    bool CtrlAltDelete,
    bool IsoMount);
