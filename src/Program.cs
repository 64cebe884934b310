using System.Runtime.InteropServices;
using System.Security.Principal;
#if WINDOWS
using System.Windows;
#endif
using PrescriptionGatewayService.Configuration;
#if WINDOWS
using PrescriptionGatewayService.Gui;
#endif
using PrescriptionGatewayService.Models;
using PrescriptionGatewayService.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Events;

namespace PrescriptionGatewayService;

/// <summary>
/// Entry point for the Prescription Gateway Service.
/// Runs as either a configuration GUI or a Windows Service.
/// </summary>
class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        var runAsService = args.Contains("--service") || args.Contains("-s");
        var debugLogging = args.Contains("--debug") || args.Contains("-d");

        if (!GatewayInstance.TryResolveFromArgs(args, out var instance, out var instanceError))
        {
            // Never fall back to the default instance after an invalid --instance.
            FailFastInvalidInstance(instanceError!, runAsService);
            return;
        }

        if (!runAsService)
        {
#if WINDOWS
            // The GUI process needs elevation; the service process never re-launches itself.
            if (!IsElevated())
            {
                RelaunchElevated(args);
                return;
            }

            // Set up WPF application and load resources BEFORE Run()
            var app = new Application();
            
            // Load icon resource BEFORE Run() for taskbar icon
            try
            {
                var iconPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Icons", "WindowsIcon-256.png");
                if (System.IO.File.Exists(iconPath))
                {
                    var iconUri = new Uri(iconPath, UriKind.Absolute);
                    app.Resources.Add("AppIcon", new System.Windows.Media.Imaging.BitmapImage(iconUri));
                }
            }
            catch { }
            
            // Run GUI and BLOCK on Main thread until window closes
            app.Run(new MainWindow(debugLogging, instance));
            return;
#else
            Console.Error.WriteLine("The configuration GUI needs the Windows build; start the service with --service [--instance NAME].");
            Environment.ExitCode = 1;
            return;
#endif
        }

        // Service mode: Configure file logger FIRST
        string dataDirectory = instance.DataDirectory;
        string logDirectory = instance.LogDirectory;

        if (!Directory.Exists(logDirectory))
        {
            Directory.CreateDirectory(logDirectory);
        }

        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Warning()
            .WriteTo.File(
                System.IO.Path.Combine(logDirectory, "gateway-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 31,
                fileSizeLimitBytes: 52428800L,
                rollOnFileSizeLimit: true,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                retainedFileTimeLimit: LoggingSetup.RetainedFileTimeLimit)
            .CreateLogger();

        PrescriptionGatewaySettings appSettings;
        string settingsFilePath;
        RemoteLogSink? remoteLogSink = null;

        try
        {
            // Load all app settings including service configuration
            var configuration = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                .Build();

            appSettings = configuration.GetSection("PrescriptionGateway").Get<PrescriptionGatewaySettings>()
                ?? new PrescriptionGatewaySettings();

            // Where the per-instance settings file lives
            settingsFilePath = instance.ResolveSettingsFilePath(appSettings.SettingsFilePath);
            var settingsPathOverrideIgnored =
                configuration["PrescriptionGateway:SettingsFilePath"] != null;

            // Create remote log sink
            var (logLevels, sink) = LoggingSetup.Configure(
                logDirectory,
                "gateway-.log",
                appSettings.LogLevel,
                appSettings.RemoteLogLevel,
                appSettings.ServiceVersion,
                false);
            remoteLogSink = sink;

            // Log environment information
            LogStartupEnvironment(appSettings, instance, settingsFilePath, logDirectory, logLevels.FileLevel);

            // Include service information
            MilestoneLog.Milestone(Log.Logger).Information("Remote logging level: {RemoteLevel}",
                LogLevelController.LevelName(logLevels.RemoteLevel));

            if (!instance.IsDefault && settingsPathOverrideIgnored)
            {
                Log.Warning(
                    "appsettings.json sets SettingsFilePath, which is ignored for the named instance '{Instance}'; using {SettingsFile}",
                    instance.InstanceName, settingsFilePath);
            }

            var builder = Host.CreateDefaultBuilder(GatewayInstance.StripInstanceArgs(args))
                .UseWindowsService(options =>
                {
                    options.ServiceName = instance.WindowsServiceName;
                })
                .UseSerilog()
                .ConfigureServices((context, services) =>
                {
                    services.Configure<PrescriptionGatewaySettings>(configuration.GetSection("PrescriptionGateway"));
                    services.AddSingleton(instance);

            services.AddSingleton(sp => new SettingsManager(
                sp.GetRequiredService<ILogger<SettingsManager>>(),
                settingsFilePath,
                Settings.CreateDefaults(dataDirectory)));
            services.AddSingleton<ClientVersionOutdatedHandler>();
            services.AddSingleton(sp => new ApiClient(
                sp.GetRequiredService<ILogger<ApiClient>>(),
                appSettings.ApiBaseUrl,
                appSettings.ServiceVersion,
                sp.GetRequiredService<ClientVersionOutdatedHandler>()));
            services.AddSingleton<DatabaseService>();
            services.AddSingleton<PrescriptionFileService>();
            services.AddSingleton<MedicationFileService>();
            services.AddSingleton<PermissionCheckFileService>();
            services.AddSingleton(sp => new GatewayStatusService(
                sp.GetRequiredService<ILogger<GatewayStatusService>>(),
                dataDirectory));
            services.AddSingleton(logLevels);
            services.AddSingleton(sink);
            services.AddHostedService<PrescriptionGatewayBackgroundService>();
        });

            var host = builder.Build();

            host.Run();

            // A fatal error during the run sets a non-zero exit code; make it visible in the log.
            if (Environment.ExitCode != 0)
            {
                Log.Error("Prescription Gateway Service exiting with code {ExitCode} after a fatal error",
                    Environment.ExitCode);
            }
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Prescription Gateway Service terminated unexpectedly");
            Environment.ExitCode = 1;
        }
        finally
        {
            Log.CloseAndFlush();
            remoteLogSink?.Dispose();
        }
    }

    /// <summary>
    /// Aborts startup when --instance was given an invalid name. Logs to the default log
    /// directory so the failure is discoverable.
    /// </summary>
    private static void FailFastInvalidInstance(string error, bool runAsService)
    {
        var message = $"Refusing to start: {error} " +
                      $"Instance names are 1-12 characters, lowercase a-z and 0-9 only. " +
                      $"The process does not fall back to the default instance, because it would " +
                      $"then share that instance's settings, API token and exchange directories.";

        try
        {
            Directory.CreateDirectory(GatewayInstance.Default.LogDirectory);

            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.File(
                    System.IO.Path.Combine(GatewayInstance.Default.LogDirectory, "gateway-.log"),
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 31,
                    fileSizeLimitBytes: 52428800L,
                    rollOnFileSizeLimit: true,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    retainedFileTimeLimit: LoggingSetup.RetainedFileTimeLimit)
                .CreateLogger();

            Log.Fatal(message);
            Log.CloseAndFlush();
        }
        catch
        {
            // Logging is best-effort here; the process is about to exit either way.
        }

        Console.Error.WriteLine(message);

#if WINDOWS
        if (!runAsService)
        {
            try
            {
                System.Windows.MessageBox.Show(message, "Obmetro.io Gateway",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            catch
            {
                // No interactive desktop — the stderr output is enough.
            }
        }
#endif

        Environment.ExitCode = 2;
    }

    /// <summary>True when this process runs elevated (member of the Administrators group).</summary>
    private static bool IsElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

#if WINDOWS
    /// <summary>
    /// Re-launches this same process with UAC elevation (runas) and lets the elevated copy carry
    /// the GUI from here.
    /// </summary>
    private static void RelaunchElevated(string[] args)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
            {
                FileName = Environment.ProcessPath!,
                Arguments = string.Join(" ", args.Select(
                    a => a.Contains(' ') ? $"\"{a}\"" : a)),
                Verb = "runas",
                UseShellExecute = true,
                WorkingDirectory = AppContext.BaseDirectory
            });
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // UAC consent was denied — keep the GUI closed rather than opening it unelevated.
            MessageBox.Show(
                "Die Konfiguration des Gateways erfordert Administratorrechte, weil die Einstellungen " +
                "(API-Token, Datenbankzugang) nur für Administratoren lesbar sind.",
                "Obmetro.io Gateway", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Die Konfiguration konnte nicht mit Administratorrechten gestartet werden:\n\n{ex.Message}",
                "Obmetro.io Gateway", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
#endif

    static void LogStartupEnvironment(PrescriptionGatewaySettings appSettings, GatewayInstance instance,
                   string settingsFilePath, string logDirectory, LogEventLevel logLevel)
    {
        var log = MilestoneLog.Milestone(Log.Logger);
        log.Information("=== Prescription Gateway Service starting ===");
        log.Information("Version: {Version}, API: {ApiBaseUrl}, LogLevel: {LogLevel}",
            appSettings.ServiceVersion, appSettings.ApiBaseUrl, logLevel);
        log.Information("OS: {OS} ({Arch}), Runtime: {Runtime}, 64-bit process: {Is64Bit}",
            RuntimeInformation.OSDescription,
            RuntimeInformation.OSArchitecture,
            RuntimeInformation.FrameworkDescription,
            Environment.Is64BitProcess);
        log.Information("Machine: {Machine}, User: {User}, PID: {Pid}, Windows service: {IsService}",
            Environment.MachineName,
            Environment.UserName,
            Environment.ProcessId,
            Microsoft.Extensions.Hosting.WindowsServices.WindowsServiceHelpers.IsWindowsService());
        log.Information("BaseDir: {BaseDir}", AppContext.BaseDirectory);
        log.Information("Instance: {Instance} (Windows service {ServiceName})",
            instance.InstanceName, instance.WindowsServiceName);
        log.Information("DataDir: {DataDir}, Settings: {SettingsFile}, Logs: {LogDir}",
            instance.DataDirectory, settingsFilePath, logDirectory);

        ValidateApiBaseUrl(appSettings.ApiBaseUrl);
    }

    /// <summary>
    /// Logs conspicuously if the configured API base URL is invalid, not HTTPS, or looks like a
    /// development endpoint.
    /// </summary>
    static void ValidateApiBaseUrl(string apiBaseUrl)
    {
        if (!Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out _))
        {
            Log.Error("ApiBaseUrl '{ApiBaseUrl}' is not a valid absolute URL; API calls will fail", apiBaseUrl);
            return;
        }

        // An http:// API base URL would carry credentials in plaintext; flag it.
        if (!ApiClient.IsSecureEndpoint(apiBaseUrl, Uri.UriSchemeHttps))
        {
            Log.Fatal(
                "ApiBaseUrl '{ApiBaseUrl}' does not use HTTPS; the gateway will not send " +
                "credentials to it", apiBaseUrl);
        }

#if !DEBUG
        // Compare case-insensitively rather than hardcoding one casing style.
        var devIndicators = new[] { "localdev", "localhost", ".local", "test", "dev." };
        foreach (var indicator in devIndicators)
        {
            if (apiBaseUrl.Contains(indicator, StringComparison.OrdinalIgnoreCase))
            {
                Log.Warning(
                    "ApiBaseUrl '{ApiBaseUrl}' contains dev indicator '{Indicator}' in a Release build",
                    apiBaseUrl, indicator);
                break;
            }
        }
#endif
    }
}
