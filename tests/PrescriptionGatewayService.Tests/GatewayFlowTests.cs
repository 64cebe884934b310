/*
 * Drives the gateway in file mode, with no connection string, against ApiStandIn. Queued
 * prescriptions, medication requests and permission checks are fetched and written as typed
 * envelope files. Files dropped into the input folders are validated, sent to the API, and then
 * deleted, archived under .sent or quarantined under .failed. Each test builds its own Gateway on
 * a fresh temporary data directory, while ApiStandIn is shared, so received bodies are matched by
 * fresh UUIDs and check ids. Two tests show that a missing or wrong token leaves dropped files in
 * place.
 */
using Newtonsoft.Json.Linq;
using PrescriptionGatewayService.Models;
using static PrescriptionGatewayService.Tests.TestSupport;

namespace PrescriptionGatewayService.Tests;

/// <summary>The background service's flows against the API stand-in.</summary>
public class GatewayFlowTests : IClassFixture<ApiStandIn>
{
    private readonly ApiStandIn _api;

    public GatewayFlowTests(ApiStandIn api)
    {
        _api = api;
    }

    private static string NewUuid() => Guid.NewGuid().ToString();

    [Fact]
    public async Task QueuedPrescriptionsAreWrittenAsEnvelopes()
    {
        var uuids = new[] { NewUuid(), NewUuid() };
        // The quantity of 2 set here is read back from the written envelope below.
        _api.Queue("prescriptions", $"[{string.Join(",", uuids.Select(u =>
            $"{{\"uuid\":\"{u}\",\"patient_identifier\":\"7\",\"medications\":[{{\"pharma_nr\":\"123\",\"medication_name\":\"Ibu\",\"quantity\":2}}]}}"))}]");
        await using var gateway = new Gateway(_api.BaseUrl, ApiStandIn.Token).Start();

        foreach (var uuid in uuids)
        {
            // Read without waiting: Start returns only once the status file exists, and the test
            // relies on the first pass having written the envelopes by then.
            var envelope = JObject.Parse(File.ReadAllText(Path.Combine(gateway.Settings.PrescriptionOutputDir, $"{uuid}.json")));
            Assert.Equal(FileEnvelopeTypes.Prescription, (string?)envelope["type"]);
            Assert.Equal("1", (string?)envelope["version"]);
            Assert.Equal(uuid, (string?)envelope["data"]!["uuid"]);
            Assert.Equal(2, (int?)envelope["data"]!["medications"]![0]!["quantity"]);
        }
    }

    [Fact]
    public async Task StatusFilesAreForwardedAndDeleted_InvalidOnesAreQuarantinedWithTheReason()
    {
        await using var gateway = new Gateway(_api.BaseUrl, ApiStandIn.Token).Start();
        var dir = gateway.Settings.StatusInputDir;
        var uuid = NewUuid();
        var errorUuid = NewUuid();

        // The data carries no uuid, so the UUID must come from the file name. The quantity of 0 is
        // expected to reach the API unchanged.
        var valid = Drop(dir, $"{uuid}.json", Envelope("PrescriptionStatus", "{\"status\":\"ready\",\"medications\":[{\"pharma_nr\":\"123\",\"quantity\":0}]}"));
        // Carries a uuid but the status "error", which is refused, so nothing may reach that
        // prescription's endpoints.
        Drop(dir, "error.json", Envelope("PrescriptionStatus", $"{{\"uuid\":\"{errorUuid}\",\"status\":\"error\"}}"));
        Drop(dir, "other.json", Envelope("MedicationResponse", $"{{\"uuid\":\"{NewUuid()}\",\"status\":\"ready\"}}"));
        // The file name "abc" is not a UUID, so the file is refused even though its status is
        // valid.
        Drop(dir, "abc.json", Envelope("PrescriptionStatus", "{\"status\":\"ready\"}"));
        // Only the unparsable file is backdated two minutes; the other drops are handled with
        // fresh timestamps.
        Drop(dir, "broken.json", "{\"type\":", age: TimeSpan.FromMinutes(2));

        // Four of the five files should end in .failed (error, other, abc and broken), while the
        // valid one is deleted after sending.
        WaitUntil(() => !File.Exists(valid) && Gateway.FilesIn(Path.Combine(dir, ".failed")).Length == 4, "status files handled");
        var sent = Assert.Single(_api.Received($"/gateway/prescriptions/{uuid}/status"));
        Assert.Equal("ready", (string?)sent["status"]);
        Assert.Equal(0, (int?)sent["medications"]![0]!["quantity"]);
        // A prefix match covers every endpoint under that prescription's path.
        Assert.Empty(_api.Received($"/gateway/prescriptions/{errorUuid}/"));
        var log = gateway.LogText();
        Assert.Contains("unsupported status 'error'", log);
        Assert.Contains("unexpected type 'MedicationResponse'", log);
        Assert.Contains("invalid prescription UUID 'abc'", log);
        Assert.Contains("not a valid JSON file", log);
    }

    [Fact]
    public async Task MedicationRequestsAreWritten_ResponsesAreUploadedAndArchived()
    {
        var requests = new[] { NewUuid(), NewUuid() };
        _api.Queue("medication-requests", $"[{string.Join(",", requests.Select(u =>
            $"{{\"uuid\":\"{u}\",\"patient_identifier\":\"7\",\"send_permanent_medication\":true,\"send_last_x_month_medication\":6,\"request_birth_year\":false}}"))}]");
        await using var gateway = new Gateway(_api.BaseUrl, ApiStandIn.Token).Start();

        foreach (var uuid in requests)
        {
            var data = JObject.Parse(File.ReadAllText(Path.Combine(gateway.Settings.MedicationRequestOutputDir, $"{uuid}.json")))["data"]!;
            Assert.Equal(6, (int?)data["send_last_x_month_medication"]);
        }

        var dir = gateway.Settings.MedicationResponseInputDir;
        // Archived under the name it was dropped with, not under the UUID.
        Drop(dir, "response.json", Envelope("MedicationResponse",
            $"{{\"uuid\":\"{requests[0]}\",\"medications\":[{{\"medication_name\":\"Ibu\",\"pharma_nr\":\"123\",\"is_permanent_medication\":true}}]}}"));
        // This file and the next are quarantined: one lacks a uuid, the other has the wrong type
        // despite a known uuid, giving the count of 2 below.
        Drop(dir, "nouuid.json", Envelope("MedicationResponse", "{\"medications\":[]}"));
        Drop(dir, "status.json", Envelope("PrescriptionStatus", $"{{\"uuid\":\"{requests[1]}\"}}"));

        WaitUntil(() => File.Exists(Path.Combine(dir, ".sent", "response.json")), "response archived");
        var sent = Assert.Single(_api.Received("/gateway/medication-responses"), r => (string?)r["uuid"] == requests[0]);
        Assert.Equal("123", (string?)sent["medications"]![0]!["pharma_nr"]);
        WaitUntil(() => Gateway.FilesIn(Path.Combine(dir, ".failed")).Length == 2, "bad responses quarantined");
        // The status-typed file must not be uploaded as a medication response.
        Assert.DoesNotContain(_api.Received("/gateway/medication-responses"), r => (string?)r["uuid"] == requests[1]);
    }

    [Fact]
    public async Task PermissionChecksAreWritten_ResponsesAreSentAndDeleted_BadOnesDeleted()
    {
        var checks = new[] { "check-" + NewUuid(), "check-" + NewUuid() };
        _api.Queue("permission-checks", $"[{string.Join(",", checks.Select(c => $"{{\"check_id\":\"{c}\",\"patient_identifier\":\"7\"}}"))}]");
        await using var gateway = new Gateway(_api.BaseUrl, ApiStandIn.Token).Start();

        foreach (var check in checks)
        {
            Assert.True(File.Exists(Path.Combine(gateway.Settings.PermissionCheckRequestOutputDir, $"{check}.json")));
        }

        var dir = gateway.Settings.PermissionCheckResponseInputDir;
        var response = Drop(dir, "r.json", Envelope("PermissionCheckResponse", $"{{\"check_id\":\"{checks[0]}\",\"birthdate\":\"1980-01-02\"}}"));
        var noId = Drop(dir, "noid.json", Envelope("PermissionCheckResponse", "{\"birthdate\":\"1980-01-02\"}"));
        // Unlike the status and medication folders, bad permission-check responses are deleted
        // rather than quarantined, as the empty .failed check below shows.
        var broken = Drop(dir, "broken.json", "not json", age: TimeSpan.FromMinutes(2));

        WaitUntil(() => !File.Exists(response) && !File.Exists(noId) && !File.Exists(broken), "responses handled");
        var sent = Assert.Single(_api.Received("/gateway/permission-check-responses"), r => (string?)r["check_id"] == checks[0]);
        Assert.Equal("1980-01-02", (string?)sent["birthdate"]);
        Assert.Empty(Gateway.FilesIn(Path.Combine(dir, ".failed")));
        Assert.Contains("invalid or missing check_id", gateway.LogText());
    }

    [Fact]
    public async Task WarningsReachTheApiLogEndpoint()
    {
        await using var gateway = new Gateway(_api.BaseUrl, ApiStandIn.Token).Start();
        Drop(gateway.Settings.StatusInputDir, "warn.json", Envelope("PrescriptionStatus", "{\"status\":\"ready\"}"));

        // Each /gateway/logs body is an array of entries. The longer 25-second limit allows for
        // warnings being forwarded later than files are handled.
        WaitUntil(() => _api.Received("/gateway/logs").SelectMany(b => b.AsArray())
            .Any(e => (string?)e!["level"] == "Warning" && ((string?)e["message"])!.Contains("invalid prescription UUID 'warn'")),
            "warning sent to the API", seconds: 25);
    }

    [Fact]
    public async Task WithoutTokenNothingIsFetchedOrSent()
    {
        var uuid = NewUuid();
        // An empty token switches off all fetching and sending.
        await using var gateway = new Gateway(_api.BaseUrl, apiToken: "").Start();
        var status = Drop(gateway.Settings.StatusInputDir, $"{uuid}.json", Envelope("PrescriptionStatus", "{\"status\":\"ready\"}"));

        WaitUntil(() => gateway.LogText().Contains("No API token is configured; nothing is sent"), "refused send");
        Assert.Contains("No API token is set in the instance settings", gateway.LogText());
        // The refused file stays in place for a later pass.
        Assert.True(File.Exists(status));
        Assert.Empty(_api.Received($"/gateway/prescriptions/{uuid}/"));
    }

    [Fact]
    public async Task WrongTokenIsLoggedAsRefusedAndFilesStay()
    {
        await using var gateway = new Gateway(_api.BaseUrl, apiToken: "wrong").Start();
        var status = Drop(gateway.Settings.StatusInputDir, $"{NewUuid()}.json", Envelope("PrescriptionStatus", "{\"status\":\"ready\"}"));

        // Waits for the refused status POST. The earlier fetch refusal is logged with HTTP 401 for
        // GET gateway/pending.
        WaitUntil(() => gateway.LogText().Contains("POST gateway/prescriptions"), "status send refused");
        Assert.Contains("The API refused the gateway's token (HTTP 401) for GET gateway/pending", gateway.LogText());
        Assert.True(File.Exists(status));
    }
}
