/*
 * Runs the built PrescriptionGatewayService.dll with dotnet as a separate process in --service
 * mode, as a service host would. It checks exit codes, log files and what the process creates
 * under an instance's data directory. Instances get "t" plus eight lower-case hex digits, which
 * satisfies the a-z and 0-9 rule, and their directories are deleted in finally blocks. The version
 * test runs a copy of the output folder with its own appsettings.json.
 */
using System.Diagnostics;
using PrescriptionGatewayService.Configuration;
using PrescriptionGatewayService.Models;

namespace PrescriptionGatewayService.Tests;

/// <summary>The built gateway started as a process, as `--service` runs it.</summary>
public class ServiceProcessTests
{
    private static Process StartGateway(string baseDirectory, params string[] args) =>
        Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(baseDirectory, "PrescriptionGatewayService.dll"), .. args])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;

    private static string ReadLogs(string logDirectory) => string.Concat(Directory.GetFiles(logDirectory).Select(File.ReadAllText));

    [Fact]
    public void ServiceStartsCreatesItsInstanceAndStopsOnCtrlC()
    {
        var instance = GatewayInstance.ForName("t" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            using var process = StartGateway(AppContext.BaseDirectory, "--service", "--instance", instance.InstanceName);
            TestSupport.WaitUntil(() => File.Exists(instance.StatusFilePath), "gateway_status.json");
            // Sends SIGINT through libc kill, so this only works on Unix. A graceful stop is
            // expected to exit with 0 within 15 seconds.
            TestSupport.kill(process.Id, 2); // SIGINT, as Ctrl+C
            Assert.True(process.WaitForExit(15000));
            Assert.Equal(0, process.ExitCode);

            var log = ReadLogs(instance.LogDirectory);
            Assert.Contains($"Instance: {instance.InstanceName}", log);
            Assert.Contains($"DataDir: {instance.DataDirectory}, Settings: {instance.SettingsFilePath}", log);
            Assert.Contains("Application is shutting down", log);
            var settings = File.ReadAllText(instance.SettingsFilePath);
            // A new instance's settings file is created with an empty token.
            Assert.Contains("\"api_token\": \"\"", settings);
            foreach (var name in new[] { ExchangeDirectoryNames.MedicationRequestsOut, ExchangeDirectoryNames.MedicationResponsesIn,
                         ExchangeDirectoryNames.PrescriptionsOut, ExchangeDirectoryNames.StatusIn,
                         ExchangeDirectoryNames.PermissionCheckRequestsOut, ExchangeDirectoryNames.PermissionCheckResponsesIn })
            {
                Assert.True(Directory.Exists(Path.Combine(instance.DataDirectory, name)), name);
            }
        }
        finally
        {
            Directory.Delete(instance.DataDirectory, true);
        }
    }

    [Fact]
    public void InvalidInstanceNameRefusesToStart()
    {
        using var process = StartGateway(AppContext.BaseDirectory, "--service", "--instance", "Bad_Name");
        // Reading stderr to the end before WaitForExit keeps a full redirected pipe from blocking
        // the child process.
        var stderr = process.StandardError.ReadToEnd();
        process.WaitForExit();

        Assert.Equal(2, process.ExitCode);
        // The name is lower-cased before checking, so "Bad_Name" is reported as "bad_name" and
        // refused for its underscore, with exit code 2.
        Assert.Contains("Refusing to start: the instance name 'bad_name' contains characters other than a-z and 0-9.", stderr);
        // The fatal line goes to the default instance's log directory, since the requested
        // instance was refused.
        Assert.Contains("[FTL] Refusing to start: the instance name 'bad_name'", ReadLogs(GatewayInstance.Default.LogDirectory));
    }

    [Fact]
    public void OutdatedGatewayVersionStopsTheServiceWithExitCode1()
    {
        // A minimum version of 9.0 makes the API reject gateway version 1.0.0 with HTTP 426.
        using var api = new ApiStandIn("9.0");
        var instance = GatewayInstance.ForName("t" + Guid.NewGuid().ToString("N")[..8]);
        // A copy of the output folder whose appsettings.json points at the stand-in.
        var baseDirectory = Directory.CreateTempSubdirectory("gateway-bin").FullName;
        try
        {
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory))
            {
                File.Copy(file, Path.Combine(baseDirectory, Path.GetFileName(file)));
            }

            File.WriteAllText(Path.Combine(baseDirectory, "appsettings.json"),
                $"{{\"PrescriptionGateway\":{{\"ApiBaseUrl\":\"{api.BaseUrl}\",\"ServiceVersion\":\"1.0.0\"}}}}");
            Directory.CreateDirectory(instance.DataDirectory);
            // The token is preset so the gateway actually calls the API; without one nothing would
            // be fetched.
            File.WriteAllText(instance.SettingsFilePath, $"{{\"api_token\":\"{ApiStandIn.Token}\"}}");

            using var process = StartGateway(baseDirectory, "--service", "--instance", instance.InstanceName);
            Assert.True(process.WaitForExit(30000));
            // Exit code 1 marks a fatal error, as opposed to 2 for a refused start and 0 for
            // Ctrl+C.
            Assert.Equal(1, process.ExitCode);
            var log = ReadLogs(instance.LogDirectory);
            Assert.Contains("[FTL] The API no longer accepts gateway version 1.0.0 (HTTP 426)", log);
            Assert.Contains("exiting with code 1 after a fatal error", log);
        }
        finally
        {
            Directory.Delete(baseDirectory, true);
            Directory.Delete(instance.DataDirectory, true);
        }
    }
}
