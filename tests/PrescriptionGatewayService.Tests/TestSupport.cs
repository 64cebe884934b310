using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Options;
using PrescriptionGatewayService.Configuration;
using PrescriptionGatewayService.Models;
using PrescriptionGatewayService.Services;
using Serilog;
using Microsoft.Extensions.Logging;
using Serilog.Extensions.Logging;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrescriptionGatewayService.Tests;

internal static class TestSupport
{
    public static string RepoRoot { get; } = FindRepoRoot();

    private static string FindRepoRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory!.FullName, "PrescriptionGateway.slnx")))
        {
            directory = directory.Parent;
        }

        return directory.FullName;
    }

    public static void WaitUntil(Func<bool> condition, string what, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException($"Timed out waiting for: {what}");
            }

            Thread.Sleep(100);
        }
    }

    /// <summary>Puts a file into a watched directory in one step, as the EDV does.</summary>
    public static string Drop(string directory, string fileName, string content, TimeSpan? age = null)
    {
        var tmp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        File.WriteAllText(tmp, content);
        if (age != null)
        {
            File.SetLastWriteTimeUtc(tmp, DateTime.UtcNow - age.Value);
        }

        var path = Path.Combine(directory, fileName);
        File.Move(tmp, path);
        return path;
    }

    public static string Envelope(string type, string data) => $"{{\"type\":\"{type}\",\"version\":\"1\",\"data\":{data}}}";

    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    [DllImport("libc", SetLastError = true)]
    public static extern int kill(int pid, int signal);
}

/// <summary>The API stand-in from stubs/ApiStandIn, run as its own process on a free port.</summary>
public sealed class ApiStandIn : IDisposable
{
    public const string Token = "test-token";
    private readonly Process _process;
    private readonly HttpClient _http = new();

    public ApiStandIn() : this("0.0")
    {
    }

#if DEBUG
    internal const string Configuration = "Debug";
#else
    internal const string Configuration = "Release";
#endif

    internal ApiStandIn(string minVersion)
    {
        var root = TestSupport.RepoRoot;
        BaseUrl = $"https://localhost:{TestSupport.FreePort()}";
        _process = Process.Start(new ProcessStartInfo("dotnet",
        [
            Path.Combine(root, "stubs/ApiStandIn/bin", Configuration, "net10.0/ApiStandIn.dll"),
            "--urls", BaseUrl.Replace("localhost", "127.0.0.1"), $"--Token={Token}", $"--MinVersion={minVersion}",
            $"--Kestrel:Certificates:Default:Path={root}/.run/cert.pem",
            $"--Kestrel:Certificates:Default:KeyPath={root}/.run/key.pem"
        ]) { RedirectStandardOutput = true })!;
        TestSupport.WaitUntil(() =>
        {
            try
            {
                return _http.GetAsync($"{BaseUrl}/control/received").Result.IsSuccessStatusCode;
            }
            catch (AggregateException)
            {
                return false;
            }
        }, "API stand-in to start");
    }

    public string BaseUrl { get; }

    public void Queue(string kind, string json) =>
        _http.PostAsync($"{BaseUrl}/control/{kind}", new StringContent(json)).Result.EnsureSuccessStatusCode();

    /// <summary>The bodies the gateway sent to paths starting with <paramref name="path"/>.</summary>
    public List<JsonNode> Received(string path) =>
        JsonNode.Parse(_http.GetStringAsync($"{BaseUrl}/control/received").Result)!.AsArray()
            .Where(r => r!["path"]!.GetValue<string>().StartsWith(path, StringComparison.Ordinal))
            .Select(r => r!["body"]!)
            .ToList();

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        _http.Dispose();
    }
}

/// <summary>
/// The background service with its real collaborators, joined as Program.cs joins them, on a
/// temporary data directory, logging through <see cref="LoggingSetup"/>.
/// </summary>
internal sealed class Gateway : IAsyncDisposable
{
    private readonly PrescriptionGatewayBackgroundService _service;
    private readonly ILoggerFactory _loggerFactory;

    public Gateway(string apiBaseUrl, string apiToken, string connectionString = "")
    {
        DataDirectory = Directory.CreateTempSubdirectory("gateway-test").FullName;
        Settings = Settings.CreateDefaults(DataDirectory);
        Settings.ApiToken = apiToken;
        Settings.ConnectionString = connectionString;
        var (_, sink) = LoggingSetup.Configure(Path.Combine(DataDirectory, "logs"), "gateway-.log", "Debug", "Warning", "1.0.0", false);
        _loggerFactory = new SerilogLoggerFactory(Log.Logger);
        var appSettings = Options.Create(new PrescriptionGatewaySettings { ApiBaseUrl = apiBaseUrl });
        var lifetime = new ApplicationLifetime(_loggerFactory.CreateLogger<ApplicationLifetime>());
        PrescriptionFiles = new PrescriptionFileService(_loggerFactory.CreateLogger<PrescriptionFileService>(), appSettings);
        MedicationFiles = new MedicationFileService(_loggerFactory.CreateLogger<MedicationFileService>(), appSettings);
        PermissionCheckFiles = new PermissionCheckFileService(_loggerFactory.CreateLogger<PermissionCheckFileService>(), appSettings);
        _service = new PrescriptionGatewayBackgroundService(
            _loggerFactory.CreateLogger<PrescriptionGatewayBackgroundService>(),
            GatewayInstance.ForName("test"),
            new SettingsManager(_loggerFactory.CreateLogger<SettingsManager>(), Path.Combine(DataDirectory, "settings.json"), Settings),
            new ApiClient(_loggerFactory.CreateLogger<ApiClient>(), apiBaseUrl, "1.0.0",
                new ClientVersionOutdatedHandler(_loggerFactory.CreateLogger<ClientVersionOutdatedHandler>(), lifetime)),
            new DatabaseService(_loggerFactory.CreateLogger<DatabaseService>()),
            PrescriptionFiles, MedicationFiles, PermissionCheckFiles,
            new GatewayStatusService(_loggerFactory.CreateLogger<GatewayStatusService>(), DataDirectory),
            sink);
    }

    public string DataDirectory { get; }
    public Settings Settings { get; }
    public PrescriptionFileService PrescriptionFiles { get; }
    public MedicationFileService MedicationFiles { get; }
    public PermissionCheckFileService PermissionCheckFiles { get; }

    public Gateway Start()
    {
        _service.StartAsync(CancellationToken.None).Wait();
        TestSupport.WaitUntil(() => File.Exists(Path.Combine(DataDirectory, GatewayInstance.StatusFileName)), "first loop pass");
        return this;
    }

    public void SweepAndClean() => _service.SweepAndClean();

    public string LogText() => string.Concat(Directory.GetFiles(Path.Combine(DataDirectory, "logs")).Select(path =>
    {
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd();
    }));

    public static string[] FilesIn(string directory) =>
        Directory.Exists(directory) ? Directory.GetFiles(directory).Select(path => Path.GetFileName(path)).ToArray() : [];

    public async ValueTask DisposeAsync()
    {
        await _service.StopAsync(CancellationToken.None);
        PrescriptionFiles.Dispose();
        MedicationFiles.Dispose();
        PermissionCheckFiles.Dispose();
        await Log.CloseAndFlushAsync();
        Directory.Delete(DataDirectory, true);
    }
}

/// <summary>The SQL Server stand-in from stubs/SqlServerStandIn with its seed, on a free port.</summary>
public sealed class SqlServerStandIn : IDisposable
{
    private readonly Process _process;

    public SqlServerStandIn()
    {
        var directory = Path.Combine(TestSupport.RepoRoot, "stubs/SqlServerStandIn/bin", ApiStandIn.Configuration, "net10.0");
        var port = TestSupport.FreePort();
        _process = Process.Start(new ProcessStartInfo("dotnet",
            [Path.Combine(directory, "SqlServerStandIn.dll"), port.ToString(), Path.Combine(directory, "seed.sql")])
        { RedirectStandardOutput = true })!;
        Assert.Contains("listening", _process.StandardOutput.ReadLine());
        ConnectionString = $"Server=127.0.0.1,{port};Database=praxis;User Id=sa;Password=standin;Encrypt=False;Connect Timeout=5";
    }

    public string ConnectionString { get; }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
    }
}
