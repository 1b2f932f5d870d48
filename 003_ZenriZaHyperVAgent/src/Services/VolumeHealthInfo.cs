
namespace ZenriZa.HyperV.Agent.Services;

/// <summary>
/// Health and operational status of a single volume, identified by its drive letter.
/// </summary>
public sealed record VolumeHealthInfo(string DriveLetter, string HealthStatus, string OperationalStatus);
