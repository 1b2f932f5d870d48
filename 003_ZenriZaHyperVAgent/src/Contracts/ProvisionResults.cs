/*
 * Declares the immutable result shapes returned after a VM is provisioned: per-disk usage, remote
 * access settings, an observed SSH host key and the overall provisioning result that nests them.
 * Being positional records, they compare by value, and an envelope pairs the create request with
 * its runtime data.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using ZenriZa.HyperV.Agent.Services;
using ZenriZa.HyperV.Agent.Security;
using ZenriZa.HyperV.Agent.Contracts;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Http.Timeouts;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.WebSockets;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Renci.SshNet;

namespace ZenriZa.HyperV.Agent.Contracts;

/// <summary>
/// Physical file size and guest usage are nullable, so a disk can be reported with only its virtual
/// size, and GuestUsageStatus is returned alongside them.
/// </summary>
public sealed record VmDiskUsageStatus(string Role, int Index, long VirtualSizeBytes, long? PhysicalFileSizeBytes, long? GuestUsedBytes, string GuestUsageStatus);
public sealed record RemoteAccessResult(string Protocol, int Port, IReadOnlyList<string> AllowedSourceCidrs);
public sealed record SshHostKeyResult(string Algorithm, string FingerprintSha256, DateTimeOffset ObservedAt);
/// <summary>
/// Callers that omit the trailing arguments get a Windows result with the Administrator account and
/// no remote access, host key or security policy.
/// </summary>
public sealed record ProvisionResult(string HyperVVmId, string State, string? IpAddress, string ProvisioningStatus, IReadOnlyList<ProvisionNicResult> Nics, IReadOnlyList<ProvisionDataDiskResult> DataDisks, RemoteAccessResult? RemoteAccess = null, string GuestOs = "windows", string AdminUsername = "Administrator", SshHostKeyResult? SshHostKey = null, SecurityPolicyEnforcementResult? SecurityPolicy = null);
/// <summary>
/// Carries the original request and its runtime data together as one value.
/// </summary>
public sealed record ProvisionEnvelope(CreateVmRequest Order, ProvisionRuntime Runtime);
