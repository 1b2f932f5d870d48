using System.Text.Json;
using System.Text.Json.Serialization;
using ZenriZa.HyperV.Agent.Contracts;
using ZenriZa.HyperV.Agent.Services;

namespace ZenriZa.HyperV.Agent;

/// <summary>
/// Source-generated JSON metadata for the records the API returns most, with the same web
/// (camelCase) naming as the HTTP defaults.
/// </summary>
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web)]
[JsonSerializable(typeof(ApiResponseEnvelope))]
[JsonSerializable(typeof(ApiErrorEnvelope))]
[JsonSerializable(typeof(CreateVmAccepted))]
[JsonSerializable(typeof(LicenseStatusSnapshot))]
[JsonSerializable(typeof(LicenseDeactivationResult))]
[JsonSerializable(typeof(StorageCapacitySnapshot))]
[JsonSerializable(typeof(VmStorageStatus))]
[JsonSerializable(typeof(HostMetricsSnapshot))]
[JsonSerializable(typeof(MetricsHistoryCapabilities))]
[JsonSerializable(typeof(VmMetricsHistoryResponse))]
internal sealed partial class ZenriZaJsonContext : JsonSerializerContext
{
}
