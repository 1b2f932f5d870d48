/*
 * Console session status payload, plus an exception that carries an error code and an HTTP status
 * for console session failures.
 */
namespace ZenriZa.HyperV.Agent.Contracts;

public sealed record ConsoleSessionStatusResponse(
    string Id,
    string VmId,
    string InternalVmId,
    string Status,
    bool BrowserAttached,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt,
    DateTimeOffset UpdatedAt,
    string ErrorCode);

/// <summary>
/// The HTTP status defaults to 409 Conflict unless the thrower supplies one.
/// </summary>
public sealed class ConsoleSessionException(string code, string message, int statusCode = StatusCodes.Status409Conflict) : Exception(message)
{
    public string Code { get; } = code;

    public int StatusCode { get; } = statusCode;
}
