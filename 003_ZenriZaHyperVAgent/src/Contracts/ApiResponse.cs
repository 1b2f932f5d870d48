using System.Text.Json.Serialization;

namespace ZenriZa.HyperV.Agent.Contracts;

/// <summary>
/// The success envelope of the plain read routes: the result under "data", with the licence status
/// beside it when the route reports one.
/// </summary>
public static class ApiResponse
{
    public static ApiResponseEnvelope Ok(object? data, object? license = null) => new(true, data, license);
}

public sealed record ApiResponseEnvelope(
    bool Ok,
    object? Data,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] object? License);
