using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

using Microsoft.Extensions.Configuration;
using PrescriptionGatewayService.Configuration;
using PrescriptionGatewayService.Models;
using PrescriptionGatewayService.Services;
using Serilog.Extensions.Logging;

namespace PrescriptionGatewayService.Gui;

/// <summary>
/// The configuration GUI: the instances on this machine, the settings of the chosen one, a
/// connection test, the log export and the instance's runtime status.
/// </summary>
public partial class MainWindow : Window
{
    private readonly PrescriptionGatewaySettings _appSettings;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<MainWindow> _logger;
    private readonly DatabaseService _database;
    private GatewayInstance _instance;
    private SettingsManager? _settingsManager;

    public MainWindow(bool debugLogging, GatewayInstance instance)
    {
        InitializeComponent();
        _instance = instance;
        // A missing appsettings.json or a missing PrescriptionGateway section leaves every app
        // setting at its default.
        _appSettings = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .Build()
            .GetSection("PrescriptionGateway").Get<PrescriptionGatewaySettings>() ?? new PrescriptionGatewaySettings();

        // The window's own log, in the log folder of the instance it was opened on.
        var (_, remoteLogSink) = LoggingSetup.Configure(instance.LogDirectory, "gui-.log", _appSettings.LogLevel,
            nameof(Serilog.Events.LogEventLevel.Fatal), _appSettings.ServiceVersion, debugLogging);
        remoteLogSink.Dispose(); // the GUI sends nothing to the API
        _loggerFactory = new SerilogLoggerFactory(Serilog.Log.Logger);
        _logger = _loggerFactory.CreateLogger<MainWindow>();
        _database = new DatabaseService(_loggerFactory.CreateLogger<DatabaseService>());

        var queryFiles = DatabaseService.GetAvailableQueryFiles();
        // Both boxes share one list of query file names. A name from settings.json that is not in
        // the list leaves its box without a selection.
        MedicationQueryBox.ItemsSource = queryFiles;
        PermissionCheckQueryBox.ItemsSource = queryFiles;
        // The window's loggers all write through the static Serilog logger. Closing and flushing
        // it on Closed writes out whatever is still buffered.
        Closed += (_, _) => Serilog.Log.CloseAndFlush();
        // Selecting the current instance raises SelectionChanged, which loads it. If that instance
        // is not among the discovered ones, nothing is loaded and Save does nothing.
        RefreshInstances();
    }

    /// <summary>Lists the instances from <see cref="GatewayInstance.Discover"/> and selects the current one.</summary>
    private void RefreshInstances()
    {
        var items = GatewayInstance.Discover().Select(info => new ListBoxItem
        {
            Content = $"{info.Instance.InstanceName} – {(info.IsConfigured ? "konfiguriert" : "nicht konfiguriert")}, " +
                      $"Dienst: {info.ServiceStatus ?? "nicht registriert"}",
            Tag = info.Instance
        }).ToList();
        InstanceList.ItemsSource = items;
        // Matched by name, because Discover returns new GatewayInstance objects on every call.
        InstanceList.SelectedItem = items.FirstOrDefault(i => ((GatewayInstance)i.Tag).InstanceName == _instance.InstanceName);
    }

    private void InstanceList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Replacing ItemsSource clears the selection and raises this event with nothing selected;
        // the pattern skips that case.
        if (InstanceList.SelectedItem is ListBoxItem { Tag: GatewayInstance instance })
        {
            LoadInstance(instance);
        }
    }

    /// <summary>Loads the instance's settings into the form and shows its status file.</summary>
    private void LoadInstance(GatewayInstance instance)
    {
        // Set before loading, so saving, exporting and logging refer to the chosen instance even
        // when its settings fail to load.
        _instance = instance;
        InstanceTitle.Text = $"Instanz {instance.InstanceName} ({instance.DataDirectory})";
        _settingsManager = new SettingsManager(_loggerFactory.CreateLogger<SettingsManager>(),
            instance.ResolveSettingsFilePath(_appSettings.SettingsFilePath), Settings.CreateDefaults(instance.DataDirectory));
        try
        {
            var settings = _settingsManager.Load();
            ApiTokenBox.Text = settings.ApiToken;
            ConnectionStringBox.Text = settings.ConnectionString;
            MedicationQueryBox.SelectedItem = settings.MedicationQueryFile;
            PermissionCheckQueryBox.SelectedItem = settings.PermissionCheckQueryFile;
            MedicationRequestOutputBox.Text = settings.MedicationRequestOutputDir;
            MedicationResponseInputBox.Text = settings.MedicationResponseInputDir;
            PrescriptionOutputBox.Text = settings.PrescriptionOutputDir;
            StatusInputBox.Text = settings.StatusInputDir;
            PermissionCheckRequestOutputBox.Text = settings.PermissionCheckRequestOutputDir;
            PermissionCheckResponseInputBox.Text = settings.PermissionCheckResponseInputDir;
            ShowMessage(string.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not load the settings of instance {Instance}", instance.InstanceName);
            ShowMessage($"Die Einstellungen konnten nicht geladen werden: {ex.Message}");
        }

        GatewayStatusBox.Text = File.Exists(instance.StatusFilePath)
            ? File.ReadAllText(instance.StatusFilePath)
            : "Noch kein Status vorhanden (der Dienst dieser Instanz lief noch nicht).";
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_settingsManager == null)
        {
            return;
        }

        try
        {
            // The whole settings file is rewritten from the form. A query box without a selection
            // is stored as an empty name.
            _settingsManager.Save(new Settings
            {
                ApiToken = ApiTokenBox.Text.Trim(),
                ConnectionString = ConnectionStringBox.Text.Trim(),
                MedicationQueryFile = MedicationQueryBox.SelectedItem as string ?? string.Empty,
                PermissionCheckQueryFile = PermissionCheckQueryBox.SelectedItem as string ?? string.Empty,
                MedicationRequestOutputDir = MedicationRequestOutputBox.Text.Trim(),
                MedicationResponseInputDir = MedicationResponseInputBox.Text.Trim(),
                PrescriptionOutputDir = PrescriptionOutputBox.Text.Trim(),
                StatusInputDir = StatusInputBox.Text.Trim(),
                PermissionCheckRequestOutputDir = PermissionCheckRequestOutputBox.Text.Trim(),
                PermissionCheckResponseInputDir = PermissionCheckResponseInputBox.Text.Trim()
            });
            _logger.LogInformation("Settings of instance {Instance} saved", _instance.InstanceName);
            // The background service loads the settings once, at the start of ExecuteAsync, so a
            // running service keeps its old values.
            ShowMessage("Gespeichert. Der Dienst übernimmt die Einstellungen bei seinem nächsten Start.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not save the settings of instance {Instance}", _instance.InstanceName);
            ShowMessage($"Speichern fehlgeschlagen: {ex.Message}");
        }
    }

    private async void TestConnectionButton_Click(object sender, RoutedEventArgs e)
    {
        ShowMessage("Verbindung wird getestet …");
        try
        {
            // Tests the text in the box, not the saved setting. Every failure is caught here,
            // because an exception leaving an async void handler can bring down the application.
            await _database.TestConnectionAsync(ConnectionStringBox.Text.Trim());
            ShowMessage("Verbindung zur Datenbank erfolgreich.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Connection test failed: {Error}", ex.Message);
            ShowMessage($"Verbindung fehlgeschlagen: {ex.Message}");
        }
    }

    /// <summary>
    /// Copies the instance's log files into a new folder under log-exports that the users may read.
    /// </summary>
    private void ExportLogsButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The folder is named yyyyMMdd-HHmmss in local time. Two exports in the same second
            // share a folder, and the second overwrites files of the same name.
            var exportDirectory = Path.Combine(_instance.DataDirectory, DataDirectorySecurity.LogExportsFolderName,
                DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            Directory.CreateDirectory(exportDirectory);
            // Without a log directory the export folder is still created, empty, and still gets
            // the read grant.
            foreach (var logFile in Directory.Exists(_instance.LogDirectory) ? Directory.GetFiles(_instance.LogDirectory) : [])
            {
                // The running service keeps its log open for writing.
                using var source = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var target = File.Create(Path.Combine(exportDirectory, Path.GetFileName(logFile)));
                source.CopyTo(target);
            }

            DataDirectorySecurity.GrantLogExportRead(exportDirectory);
            _logger.LogInformation("Logs of instance {Instance} exported to {Directory}", _instance.InstanceName, exportDirectory);
            ShowMessage($"Logs exportiert nach: {exportDirectory}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Log export failed");
            ShowMessage($"Export fehlgeschlagen: {ex.Message}");
        }
    }

    /// <summary>
    /// Creates an instance: its settings.json with the defaults, and its Windows service.
    /// </summary>
    private void NewInstanceButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new NewInstanceDialog(GatewayInstance.Discover().Select(i => i.Instance.InstanceName))
        {
            Owner = this
        };
        // A cancelled dialog, or a name TryCreate rejects, ends here without a message; the error
        // text is discarded.
        if (dialog.ShowDialog() != true || !GatewayInstance.TryCreate(dialog.InstanceName, out var instance, out _))
        {
            return;
        }

        try
        {
            // Only Load is called. It writes settings.json with the defaults, and the loaded
            // settings are not used.
            new SettingsManager(_loggerFactory.CreateLogger<SettingsManager>(), instance.SettingsFilePath,
                Settings.CreateDefaults(instance.DataDirectory)).Load();
            // sc.exe takes each option name with its '=' as one argument and the value as the
            // next. The executable path is quoted inside binPath so that a path with spaces stays
            // one token. Creating a service needs administrator rights; without them sc.exe exits
            // non-zero.
            var sc = Process.Start(new ProcessStartInfo("sc.exe")
            {
                ArgumentList =
                {
                    "create", instance.WindowsServiceName,
                    "binPath=", $"\"{Environment.ProcessPath}\" {instance.ServiceBinPathArguments}",
                    "DisplayName=", instance.ServiceDisplayName,
                    "start=", "auto"
                },
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            })!;
            // All output is read before waiting, so a full output pipe cannot block sc.exe while
            // this waits for it to exit.
            var output = sc.StandardOutput.ReadToEnd();
            sc.WaitForExit();
            if (sc.ExitCode != 0)
            {
                throw new InvalidOperationException($"sc.exe create: {output.Trim()}");
            }

            _logger.LogInformation("Instance {Instance} created with service {Service}", instance.InstanceName, instance.WindowsServiceName);
            // Set before refreshing, so the new instance is the one selected and loaded.
            _instance = instance;
            RefreshInstances();
            ShowMessage($"Instanz {instance.InstanceName} angelegt, Dienst {instance.WindowsServiceName} registriert.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not create instance {Instance}", instance.InstanceName);
            // Refreshed on failure too, since settings.json may already have been written.
            RefreshInstances();
            ShowMessage($"Die Instanz konnte nicht vollständig angelegt werden: {ex.Message}");
        }
    }

    private void ShowMessage(string message) => MessageText.Text = message;
}
