using Microsoft.Extensions.Hosting;

namespace PrescriptionGatewayService.Services;

/// <summary>
/// Stops the service when the API answers that this gateway version is no longer supported (HTTP 426).
/// </summary>
public class ClientVersionOutdatedHandler
{
    private readonly ILogger<ClientVersionOutdatedHandler> _logger;
    private readonly IHostApplicationLifetime _lifetime;
    private int _handled;

    public ClientVersionOutdatedHandler(ILogger<ClientVersionOutdatedHandler> logger, IHostApplicationLifetime lifetime)
    {
        _logger = logger;
        _lifetime = lifetime;
    }

    /// <summary>Logs one fatal line, sets exit code 1 and stops the service.</summary>
    public void Handle(string serviceVersion, string? detail)
    {
        if (Interlocked.Exchange(ref _handled, 1) == 1)
        {
            return;
        }

        _logger.LogCritical(
            "The API no longer accepts gateway version {Version} (HTTP 426): {Detail}. Install a newer gateway; the service stops",
            serviceVersion, detail);
        Environment.ExitCode = 1;
        _lifetime.StopApplication();
    }
}
