using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using PrescriptionGatewayService.Models;

namespace PrescriptionGatewayService.Services;

/// <summary>
/// Talks to the prescription API: fetches pending work and sends statuses, medication lists,
/// permission check answers and log events. Sends nothing unless the base URL is HTTPS and an API
/// token is set.
/// </summary>
public class ApiClient : IDisposable
{
    private readonly ILogger<ApiClient> _logger;
    private readonly string _apiBaseUrl;
    private readonly string _serviceVersion;
    private readonly ClientVersionOutdatedHandler _versionOutdatedHandler;
    /// <summary>
    /// There is one client per ApiClient. The 30 s limit covers the whole request, body included,
    /// and running out of it throws TaskCanceledException rather than HttpRequestException.
    /// </summary>
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(30) };

    public ApiClient(ILogger<ApiClient> logger, string apiBaseUrl, string serviceVersion,
        ClientVersionOutdatedHandler versionOutdatedHandler)
    {
        _logger = logger;
        // A trailing '/' is dropped, so a base ending in '/api/' sends to
        // '.../api/gateway/pending' rather than '.../api//gateway/pending'.
        _apiBaseUrl = apiBaseUrl.TrimEnd('/');
        _serviceVersion = serviceVersion;
        _versionOutdatedHandler = versionOutdatedHandler;
    }

    /// <summary>The instance's API token, from its settings.json.</summary>
    public string ApiToken { get; set; } = string.Empty;

    /// <summary>True when <paramref name="url"/> is an absolute URL with the given scheme.</summary>
    public static bool IsSecureEndpoint(string url, string scheme) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && string.Equals(uri.Scheme, scheme, StringComparison.OrdinalIgnoreCase);

    public async Task<PendingWork> GetPendingWorkAsync(CancellationToken cancellationToken = default)
    {
        var body = await SendAsync(HttpMethod.Get, "gateway/pending", null, cancellationToken);
        // An empty body or a JSON null deserializes to null, which counts as no pending work.
        return JsonConvert.DeserializeObject<PendingWork>(body) ?? new PendingWork();
    }

    public Task SendStatusAsync(string uuid, StatusUpdateRequest statusUpdate, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, $"gateway/prescriptions/{Uri.EscapeDataString(uuid)}/status", statusUpdate, cancellationToken);

    public Task SendMedicationResponseAsync(MedicationResponseFile response, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, "gateway/medication-responses", response, cancellationToken);

    public Task SendPermissionCheckResponseAsync(PermissionCheckResponseFile response, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, "gateway/permission-check-responses", response, cancellationToken);

    public Task SendLogsAsync(IReadOnlyList<RemoteLogEntry> entries, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, "gateway/logs", entries, cancellationToken);

    private async Task<string> SendAsync(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        // Both checks run on every send. A token set after construction therefore applies, and a
        // non-HTTPS base URL fails every call before anything leaves.
        if (!IsSecureEndpoint(_apiBaseUrl, Uri.UriSchemeHttps))
        {
            throw new InvalidOperationException($"ApiBaseUrl '{_apiBaseUrl}' does not use HTTPS; nothing is sent");
        }

        if (string.IsNullOrWhiteSpace(ApiToken))
        {
            throw new InvalidOperationException("No API token is configured; nothing is sent");
        }

        using var request = new HttpRequestMessage(method, $"{_apiBaseUrl}/{path}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", ApiToken);
        request.Headers.Add("X-Gateway-Version", _serviceVersion);
        if (body != null)
        {
            request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        }

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        // A 401 and a 426 are only reported here; both still throw below like any other failure
        // status.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            _logger.LogError("The API refused the gateway's token (HTTP 401) for {Method} {Path}", method, path);
        }
        else if (response.StatusCode == HttpStatusCode.UpgradeRequired)
        {
            _versionOutdatedHandler.Handle(_serviceVersion, content);
        }

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"{method} {path} failed: HTTP {(int)response.StatusCode} {content}", null, response.StatusCode);
        }

        return content;
    }

    public void Dispose() => _httpClient.Dispose();
}
