/*
 * Exercises each Agent job through the shared fixture's SendAsync and checks the status code,
 * error code and JSON body of every answer. SendAsync signs requests unless `sign: false` is
 * passed. The fixture's Agent runs with a licence the server refused, so the status reads report
 * "limited" and the gated routes answer LICENSE_REQUIRED. The ungated routes still work against
 * the storage profiles and template images the fixture prepared. All the tests sit in the "agent"
 * collection, so xUnit runs them one after another against one Agent, and state such as used
 * nonces and written templates carries from test to test.
 */
using System.Net;
using Xunit;

namespace Agent.Tests;

/// <summary>
/// One test per job, each through the running Agent with signed requests, then the
/// rules those jobs rest on.
/// </summary>
[Collection("agent")]
public sealed class AgentJobTests(AgentFixture agent)
{
    /// <summary>
    /// A fixed task id that no test creates, so both the status lookup and the cleanup reach the
    /// not-found path.
    /// </summary>
    private const string UnknownTask = "3f2b6c1e-5d4a-4b8e-9c1f-2a7d6e0b9c31";

    [Fact]
    public async Task A1_Health_and_licence_status_report_the_refused_licence_and_the_agent_keeps_serving()
    {
        // Health is sent unsigned and still answers, while the licence status call that follows
        // uses the default signing.
        var health = await agent.SendAsync("GET", "/health", sign: false);
        var status = await agent.SendAsync("GET", "/api/v1/license/status");

        Assert.Equal(200, health.Status);
        Assert.True(health.Json.GetProperty("ok").GetBoolean());
        var reported = health.Json.GetProperty("data");
        Assert.Equal("limited", reported.GetProperty("status").GetString());
        Assert.False(reported.GetProperty("valid").GetBoolean());
        // The health data carries the licence server's last refusal code, the same code the gated
        // routes quote in their message.
        Assert.Equal("AGENT_NODE_FORBIDDEN", reported.GetProperty("lastErrorCode").GetString());
        Assert.Equal(200, status.Status);
        Assert.Equal("limited", status.Json.GetProperty("status").GetString());
        Assert.Equal("enforce", status.Json.GetProperty("mode").GetString());
        // A second health call after the signed read shows the Agent keeps answering 200 while its
        // licence is limited.
        Assert.Equal(200, (await agent.SendAsync("GET", "/health", sign: false)).Status);
    }

    [Fact]
    public async Task A2_Deactivation_answers_the_refusing_servers_status()
    {
        // Only "deactivateNode" is a supported action; the second call's "deactivate" is expected
        // to be answered locally as an invalid request.
        var refused = await agent.SendAsync("POST", "/api/v1/license/deactivate", """{"action":"deactivateNode","reason":"moving node"}""");
        var unsupported = await agent.SendAsync("POST", "/api/v1/license/deactivate", """{"action":"deactivate"}""");

        // The 403 with AGENT_NODE_FORBIDDEN passes on the licence server's refusal, and
        // released=false says the node was not let go.
        Assert.Equal(403, refused.Status);
        Assert.Equal("AGENT_NODE_FORBIDDEN", refused.Json.GetProperty("status").GetString());
        Assert.False(refused.Json.GetProperty("released").GetBoolean());
        Assert.Equal(400, unsupported.Status);
        Assert.Equal("AGENT_REQUEST_INVALID", unsupported.Json.GetProperty("status").GetString());
    }

    [Fact]
    public async Task A5_Storage_profiles_report_capacity_of_their_roots()
    {
        var response = await agent.SendAsync("GET", "/api/v1/storage/profiles");

        Assert.Equal(200, response.Status);
        // Profiles are keyed by storageProfileId; ToDictionary throws on a repeated id, so a
        // profile listed twice also fails the test.
        var items = response.Json.GetProperty("items").EnumerateArray().ToDictionary(x => x.GetProperty("storageProfileId").GetString()!);
        // The keys are compared as a sequence, so the order fast then bulk is checked as well as
        // the set.
        Assert.Equal(["fast", "bulk"], items.Keys);
        Assert.False(items["fast"].GetProperty("enforcementEnabled").GetBoolean());
        // A profile without enforcement reports its quota as JSON null rather than 0.
        Assert.Equal(System.Text.Json.JsonValueKind.Null, items["fast"].GetProperty("systemDiskQuotaBytes").ValueKind);
        Assert.True(items["bulk"].GetProperty("enforcementEnabled").GetBoolean());
        // 100 GiB is 100 × 1024³ = 107,374,182,400 bytes; the L suffix makes the product 64-bit,
        // because the int product would overflow.
        Assert.Equal(100L * 1024 * 1024 * 1024, items["bulk"].GetProperty("systemDiskQuotaBytes").GetInt64());
        // Assert.Single fails on zero or on several volumes; the one volume of "fast" carries all
        // three roles in the order shown.
        var volume = Assert.Single(items["fast"].GetProperty("physicalVolumes").EnumerateArray());
        Assert.Equal(["instances", "systemDisks", "dataDisks"], volume.GetProperty("roles").EnumerateArray().Select(x => x.GetString()));
        // totalBytes comes from the disk the root lives on, so only a positive value can be
        // checked.
        Assert.True(volume.GetProperty("totalBytes").GetInt64() > 0);
        // No system disk is expected to be placed on bulk when this runs, so its allocation reads
        // 0.
        Assert.Equal(0, items["bulk"].GetProperty("systemDisk").GetProperty("allocatedBytes").GetInt64());
    }

    [Fact]
    public async Task A6_Templates_list_only_verified_images_diagnose_the_rest_and_refresh_rescans()
    {
        // The list and the diagnostics are read before the new template is written, so "added" can
        // only appear in the refresh answer.
        var list = await agent.SendAsync("GET", "/api/v1/templates");
        var diagnostics = await agent.SendAsync("GET", "/api/v1/templates/diagnostics");
        // A read-only image whose sidecar matches passes both checks that "writable" and "badhash"
        // fail below.
        agent.WriteTemplate("added", readOnly: true, sidecarMatches: true);
        var refresh = await agent.SendAsync("POST", "/api/v1/templates/refresh");

        var listed = list.Json.GetProperty("items").EnumerateArray().Select(x => x.GetProperty("imageCode").GetString()).ToList();
        Assert.Contains("good", listed);
        Assert.DoesNotContain("badhash", listed);
        Assert.DoesNotContain("writable", listed);
        // Diagnostics keep the rejected images with a reason, whereas the list above leaves them
        // out.
        var reasons = diagnostics.Json.GetProperty("entries").EnumerateArray()
            .ToDictionary(x => x.GetProperty("imageCode").GetString()!, x => x.GetProperty("reason").GetString());
        Assert.Equal("verified", reasons["good"]);
        Assert.Equal("sha256_mismatch", reasons["badhash"]);
        Assert.Equal("template_not_read_only", reasons["writable"]);
        Assert.True(refresh.Json.GetProperty("triggered").GetBoolean());
        // The refresh answer nests the rescanned list one level deeper, under items.items.
        Assert.Contains("added", refresh.Json.GetProperty("items").GetProperty("items").EnumerateArray().Select(x => x.GetProperty("imageCode").GetString()));
    }

    [Fact]
    public async Task A8_Status_and_cleanup_of_an_unknown_task_answer_404()
    {
        var status = await agent.SendAsync("GET", "/api/v1/tasks/" + UnknownTask);
        // The body confirms the task id and a random VM id; the expected answer is TASK_NOT_FOUND,
        // not a confirmation mismatch.
        var cleanup = await agent.SendAsync("POST", $"/api/v1/tasks/{UnknownTask}/cleanup",
            $$"""{"confirmTaskId":"{{UnknownTask}}","confirmInternalVmId":"{{Guid.NewGuid()}}"}""");

        Assert.Equal(404, status.Status);
        Assert.Equal("TASK_NOT_FOUND", status.ErrorCode);
        Assert.Equal(404, cleanup.Status);
        Assert.Equal("TASK_NOT_FOUND", cleanup.ErrorCode);
    }

    [Theory]
    [InlineData("unsigned", "AUTH_HEADERS_INVALID")]
    [InlineData("stale", "AUTH_TIMESTAMP_EXPIRED")]
    [InlineData("wrong-secret", "AUTH_SIGNATURE_INVALID")]
    public async Task A30_Requests_without_a_valid_signature_are_refused(string fault, string code)
    {
        // Each case spoils one part of signing: no auth headers, a timestamp six minutes old that
        // is expected to fall outside the accepted window, or a signature made with another
        // secret.
        var response = fault switch
        {
            "unsigned" => await agent.SendAsync("GET", "/api/v1/license/status", sign: false),
            "stale" => await agent.SendAsync("GET", "/api/v1/license/status", timestamp: DateTimeOffset.UtcNow.AddMinutes(-6).ToUnixTimeSeconds()),
            _ => await agent.SendAsync("GET", "/api/v1/license/status", secret: "another-secret-another-secret-0123456789"),
        };

        Assert.Equal(401, response.Status);
        Assert.Equal(code, response.ErrorCode);
    }

    [Fact]
    public async Task A30_A_replayed_nonce_is_refused()
    {
        // A fresh nonce keeps the first call clear of any nonce an earlier test used; the second
        // call reuses it word for word.
        var nonce = Guid.NewGuid().ToString("N");
        var first = await agent.SendAsync("GET", "/api/v1/license/status", nonce: nonce);
        var replay = await agent.SendAsync("GET", "/api/v1/license/status", nonce: nonce);

        Assert.Equal(200, first.Status);
        Assert.Equal(401, replay.Status);
        Assert.Equal("AUTH_NONCE_REPLAYED", replay.ErrorCode);
    }

    [Fact]
    public async Task A30_Sources_outside_the_allowed_cidrs_are_refused_even_for_health()
    {
        var outside = IPAddress.Parse("203.0.113.9");
        var signed = await agent.SendAsync("GET", "/api/v1/license/status", remote: outside);
        var health = await agent.SendAsync("GET", "/health", sign: false, remote: outside);
        var inside = await agent.SendAsync("GET", "/api/v1/license/status", remote: IPAddress.Parse("10.20.30.7"));

        Assert.Equal(403, signed.Status);
        Assert.Equal("SOURCE_IP_FORBIDDEN", signed.ErrorCode);
        // Health is refused too, so the source check applies before and apart from signing.
        Assert.Equal(403, health.Status);
        Assert.Equal(200, inside.Status);
    }

    [Fact]
    public async Task A30_An_unknown_vm_is_answered_404()
    {
        // CS99999 resolves to no VM, giving VM_NOT_FOUND instead of a licence answer on this read.
        var response = await agent.SendAsync("GET", "/api/v1/vms/CS99999");

        Assert.Equal(404, response.Status);
        Assert.Equal("VM_NOT_FOUND", response.ErrorCode);
    }

    [Theory]
    [InlineData("POST", "/api/v1/vms")]
    [InlineData("POST", "/api/v1/vms/CS00001/hardware/resize")]
    [InlineData("POST", "/api/v1/vms/CS00001/disks/add")]
    [InlineData("POST", "/api/v1/vms/CS00001/network/ips")]
    [InlineData("POST", "/api/v1/vms/CS00001/console-sessions")]
    [InlineData("POST", "/api/v1/vms/CS00001/bandwidth")]
    [InlineData("PUT", "/api/v1/vms/CS00001/security-policy")]
    [InlineData("POST", "/api/v1/migration-receive-sessions")]
    [InlineData("POST", "/api/v1/vms/CS00001/migration/precheck")]
    [InlineData("POST", "/api/v1/vms/CS00001/migration")]
    public async Task Gated_routes_answer_license_required(string method, string path)
    {
        // The fresh idempotency key rules out a replay of an earlier answer; the empty JSON body
        // shows the gate answers before the body is validated.
        var response = await agent.SendAsync(method, path, "{}", idempotencyKey: "gate-" + Guid.NewGuid().ToString("N"));

        Assert.Equal(403, response.Status);
        Assert.Equal("LICENSE_REQUIRED", response.ErrorCode);
        // The message ends with the current licence status, here the server's refusal code.
        Assert.EndsWith("Current license status: AGENT_NODE_FORBIDDEN.", response.Json.GetProperty("error").GetProperty("message").GetString());
    }

    [Fact]
    public void Gated_routes_answer_503_while_the_first_licence_check_is_pending()
    {
        // Pending is an answer the fixture recorded before the first licence check finished, so
        // this test awaits nothing.
        Assert.Equal(503, agent.Pending.Status);
        Assert.Equal("LICENSE_STATUS_PENDING", agent.Pending.ErrorCode);
        Assert.True(agent.Pending.Json.GetProperty("error").GetProperty("retryable").GetBoolean());
    }

    [Theory]
    [InlineData("GET", "")]
    [InlineData("PUT", "/manifest")]
    [InlineData("POST", "/commit")]
    public async Task Migration_transfer_routes_authenticate_by_transfer_token_not_hmac(string method, string suffix)
    {
        // The request is unsigned but carries a 64-character transfer token, and the session id is
        // random. MIGRATION_SESSION_NOT_FOUND rather than 401 shows these routes skip HMAC. Only
        // the manifest route gets a body.
        var response = await agent.SendAsync(method, $"/api/v1/migration-receive-sessions/{Guid.NewGuid()}{suffix}",
            suffix == "/manifest" ? """{"vm":{},"vmName":"web01","orderId":"CS1","files":[{"fileId":"a","relativePath":"a","length":1}]}""" : null,
            sign: false, headers: new Dictionary<string, string> { ["X-Transfer-Token"] = new string('a', 64) });

        Assert.Equal(404, response.Status);
        Assert.Equal("MIGRATION_SESSION_NOT_FOUND", response.ErrorCode);
    }
}
