using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using System.Text.RegularExpressions;

namespace PrescriptionGatewayService.Configuration;

/// <summary>
/// Identifies one gateway instance (one settings file, one data directory, one Windows service).
///
/// The name is how an instance is addressed:
/// <list type="bullet">
///   <item><c>--instance &lt;name&gt;</c> on the service command line,</item>
///   <item>a directory named <c>&lt;name&gt;</c> under the instances root,</item>
///   <item>the suffix of the Windows service name.</item>
/// </list>
///
/// Only names matching <c>^[a-z0-9]{1,12}$</c> are accepted. Keeping it to letters and digits is
/// deliberate: the name lands in a Windows service name, a file path and a command line, and anything
/// else would turn each of those into an escaping problem.
///
/// <para>
/// The name is limited to 12 characters.
/// </para>
///
/// <para>
/// <b>The instance named <c>default</c> is special.</b> It keeps the paths and the service name
/// the gateway has always used — <c>C:\ProgramData\PrescriptionGateway</c>,
/// <c>PrescriptionGatewayService</c> — so existing installations need no migration and the service
/// works with no command-line argument at all. Every other instance gets its own directory, its own
/// service name and its own log.
/// </para>
/// </summary>
public sealed class GatewayInstance
{
    /// <summary>Name of the built-in default instance. Keeps the legacy paths and service name.</summary>
    public const string DefaultName = "default";

    /// <summary>Upper bound for an instance name, see the class documentation.</summary>
    public const int MaxNameLength = 12;

    /// <summary>Windows service name used by the gateway before instances existed.</summary>
    public const string LegacyServiceName = "PrescriptionGatewayService";

    /// <summary>Display name of the legacy service; also the base of every instance's display name.</summary>
    public const string ServiceDisplayNameBase = "Bravirel Obmetro.io Gateway";

    /// <summary>Folder under <see cref="RootDirectory"/> holding one sub-folder per instance.</summary>
    public const string InstancesFolderName = "instances";

    /// <summary>File name of the settings.json inside an instance.</summary>
    public const string SettingsFileName = "settings.json";

    /// <summary>File name of the runtime status file inside an instance.</summary>
    public const string StatusFileName = "gateway_status.json";

    /// <summary>Folder name of the rolling logs inside an instance.</summary>
    public const string LogFolderName = "logs";

    /// <summary>
    /// Compared with OrdinalIgnoreCase in both TryResolveFromArgs and StripInstanceArgs, so
    /// "--INSTANCE" is recognised and stripped just like "--instance".
    /// </summary>
    private const string InstanceSwitch = "--instance";

    /// <summary>
    /// With MaxNameLength 12 this becomes ^[a-z0-9]{1,12}$; the doubled braces survive the
    /// interpolation as literal quantifier braces. There is no IgnoreCase, so upper-case input only
    /// passes after TryNormalizeName lower-cases it.
    /// </summary>
    private static readonly Regex NamePattern = new(
        $"^[a-z0-9]{{1,{MaxNameLength}}}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Device names Windows reserves everywhere a path or service name is used.
    private static readonly HashSet<string> ReservedDeviceNames = new(
        StringComparer.OrdinalIgnoreCase)
    {
        "con", "prn", "aux", "nul",
        "com1", "com2", "com3", "com4", "com5", "com6", "com7", "com8", "com9",
        "lpt1", "lpt2", "lpt3", "lpt4", "lpt5", "lpt6", "lpt7", "lpt8", "lpt9",
    };

    /// <summary>System-wide gateway root. Matches the path the service has always used.</summary>
    public static string RootDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "PrescriptionGateway");

    /// <summary>Directory holding one folder per non-default instance.</summary>
    public static string InstancesRootDirectory { get; } =
        Path.Combine(RootDirectory, InstancesFolderName);

    /// <summary>
    /// The built-in instance that owns the legacy paths and service name.
    /// This is the instance a service started without an explicit name belongs to.
    /// </summary>
    public static GatewayInstance Default { get; } = new(DefaultName);

    /// <summary>Human readable name, lower case. Used for paths, service name and logs.</summary>
    public string InstanceName { get; }

    /// <summary>
    /// <see langword="true"/> for the built-in <c>default</c> instance.
    /// The default instance keeps the legacy directory, service name and configured paths.
    /// </summary>
    public bool IsDefault { get; }

    /// <summary>Directory holding the instance's settings.json, gateway_status.json and logs directory.</summary>
    public string DataDirectory { get; }

    /// <summary>Path of the instance's settings.json.</summary>
    public string SettingsFilePath { get; }

    /// <summary>Directory holding the instance's rolling logs.</summary>
    public string LogDirectory { get; }

    /// <summary>Path of the instance's gateway_status.json.</summary>
    public string StatusFilePath { get; }

    /// <summary>Windows service name. The default instance keeps the legacy name.</summary>
    public string WindowsServiceName { get; }

    /// <summary>Windows service display name shown in services.msc.</summary>
    public string ServiceDisplayName { get; }

    /// <summary>
    /// The part of the Windows service command line that tells the instance apart:
    /// <c>--service --instance &lt;name&gt;</c>. The default instance needs no instance argument, keeping
    /// services installed before instances existed untouched.
    /// </summary>
    public string ServiceBinPathArguments { get; }

    /// <summary>
    /// Expects an already validated, lower-case name. Callers are Default, TryCreate after
    /// TryNormalizeName, and Discover with names that passed IsValidInstanceName.
    /// </summary>
    private GatewayInstance(string name)
    {
        InstanceName = name;
        // Ordinal is enough because names reaching the constructor are lower case.
        IsDefault = string.Equals(name, DefaultName, StringComparison.Ordinal);

        DataDirectory = IsDefault
            ? RootDirectory
            : Path.Combine(InstancesRootDirectory, name);

        SettingsFilePath = Path.Combine(DataDirectory, SettingsFileName);
        LogDirectory = Path.Combine(DataDirectory, LogFolderName);
        StatusFilePath = Path.Combine(DataDirectory, StatusFileName);

        // Example for "praxis2": service "PrescriptionGatewayService-praxis2", display name base
        // plus " (praxis2)", arguments "--service --instance praxis2", data directory
        // RootDirectory\instances\praxis2.
        WindowsServiceName = IsDefault ? LegacyServiceName : $"{LegacyServiceName}-{name}";
        ServiceDisplayName = IsDefault
            ? ServiceDisplayNameBase
            : $"{ServiceDisplayNameBase} ({name})";
        ServiceBinPathArguments = IsDefault
            ? "--service"
            : $"--service --instance {name}";
    }

    // ---------------------------------------------------------------- validation

    /// <summary>Returns <see langword="true"/> when <paramref name="name"/> matches <c>^[a-z0-9]{1,12}$</c>.</summary>
    public static bool IsValidInstanceName(string? name)
    {
        // Does not lower-case, so "ABC" is rejected. "default" passes here; callers that must
        // block it check it separately, as the dialog does.
        return !string.IsNullOrEmpty(name)
            && NamePattern.IsMatch(name)
            && !ReservedDeviceNames.Contains(name);
    }

    /// <summary>
    /// Normalises and validates an instance name as the operator typed it.
    /// </summary>
    public static bool TryNormalizeName(string? raw, out string name, out string? error)
    {
        // " Praxis2 " becomes "praxis2" before any check. Length is tested before the pattern only
        // to give a more specific message, since the pattern also rejects more than 12 characters.
        name = (raw ?? string.Empty).Trim().ToLowerInvariant();

        if (name.Length == 0)
        {
            error = "the instance name is empty.";
            return false;
        }

        if (name.Length > MaxNameLength)
        {
            error = $"the instance name '{name}' is longer than {MaxNameLength} characters.";
            return false;
        }

        if (!NamePattern.IsMatch(name))
        {
            error = $"the instance name '{name}' contains characters other than a-z and 0-9.";
            return false;
        }

        // Needed on top of the pattern: "nul" or "com1" match ^[a-z0-9]{1,12}$ but cannot serve as
        // a folder name.
        if (ReservedDeviceNames.Contains(name))
        {
            error = $"the instance name '{name}' is a reserved Windows device name.";
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>Creates an instance by name, mapping <c>default</c> to <see cref="Default"/>.</summary>
    public static bool TryCreate(string? raw, out GatewayInstance instance, out string? error)
    {
        // On failure the out value is Default only so it is assigned. Callers must act on the
        // return value, not on instance.
        if (!TryNormalizeName(raw, out var name, out error))
        {
            instance = Default;
            return false;
        }

        // Any spelling of "default" maps to the shared Default object, so IsDefault and the legacy
        // paths apply.
        instance = string.Equals(name, DefaultName, StringComparison.Ordinal) ? Default : new GatewayInstance(name);
        return true;
    }

    /// <summary>
    /// Creates an instance for an already-known name.
    /// Falls back to <see cref="Default"/> for <c>default</c> and for an empty name;
    /// throws <see cref="ArgumentException"/> for an invalid name.
    /// </summary>
    public static GatewayInstance ForName(string? name)
    {
        // Null or whitespace means Default here. TryResolveFromArgs instead treats an explicit
        // blank "--instance" value as an error.
        if (string.IsNullOrWhiteSpace(name))
        {
            return Default;
        }

        if (!TryCreate(name, out var instance, out var error))
        {
            throw new ArgumentException(error, nameof(name));
        }

        return instance;
    }

    // ---------------------------------------------------------------- service command line

    /// <summary>
    /// Resolves the instance from the service command line.
    /// No <c>--instance</c> argument means <see cref="Default"/>, which keeps the legacy service
    /// registration (<c>PrescriptionGatewayService --service</c>) pointing at the right place.
    /// </summary>
    public static bool TryResolveFromArgs(string[] args, out GatewayInstance instance, out string? error)
    {
        // Preset so that the no-switch path returns true with the default instance.
        instance = Default;
        error = null;

        string? raw = null;
        var found = false;

        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];

            string? value;
            if (string.Equals(arg, InstanceSwitch, StringComparison.OrdinalIgnoreCase))
            {
                // When "--instance" is the last argument, the value is null and is reported below
                // as a missing name. i++ keeps the value from being scanned as a switch itself.
                value = i + 1 < args.Length ? args[i + 1] : null;
                i++;
            }
            else if (arg.StartsWith(InstanceSwitch + "=", StringComparison.OrdinalIgnoreCase))
            {
                value = arg[(InstanceSwitch.Length + 1)..];
            }
            else
            {
                continue;
            }

            // A second occurrence fails even when it names the same instance or uses the other
            // form ("--instance a" plus "--instance=a").
            if (found)
            {
                error = $"'{InstanceSwitch}' was given more than once.";
                return false;
            }
            found = true;
            raw = value;
        }

        if (!found)
        {
            return true;
        }

        // raw is null for a trailing "--instance" and empty for "--instance=".
        if (string.IsNullOrWhiteSpace(raw))
        {
            error = $"'{InstanceSwitch}' was given without a name.";
            return false;
        }

        // TryCreate normalises, so "--instance Praxis2" resolves to praxis2 and "--instance
        // default" to Default.
        return TryCreate(raw, out instance, out error);
    }

    /// <summary>
    /// Removes a <c>--instance &lt;name&gt;</c> argument pair (or <c>--instance=&lt;name&gt;</c>) from an argument list.
    /// </summary>
    public static string[] StripInstanceArgs(string[] args)
    {
        var result = new List<string>(args.Length);

        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];

            if (string.Equals(arg, InstanceSwitch, StringComparison.OrdinalIgnoreCase))
            {
                // If the switch is the last argument, i moves past the end and the loop simply
                // stops. Example: ["--service","--instance","a1","-x"] gives ["--service","-x"].
                i++; // also skip the value
                continue;
            }

            if (arg.StartsWith(InstanceSwitch + "=", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            result.Add(arg);
        }

        return result.ToArray();
    }

    // ---------------------------------------------------------------- paths per instance

    /// <summary>
    /// Resolves the settings file for this instance.
    ///
    /// <para>
    /// <b>Only the default instance</b> honours a configured <c>SettingsFilePath</c>. Every named
    /// instance always uses its own <see cref="SettingsFilePath"/>.
    /// </para>
    /// </summary>
    public string ResolveSettingsFilePath(string? configuredOverride)
    {
        // Named instances ignore the override, so a SettingsFilePath value cannot point one named
        // instance at another instance's file.
        if (!IsDefault || string.IsNullOrWhiteSpace(configuredOverride))
        {
            return SettingsFilePath;
        }

        // Legacy behaviour: the default instance honours the configured path.
        return configuredOverride;
    }

    // ---------------------------------------------------------------- discovery

    /// <summary>
    /// Lists every instance known on this machine, the default one first, then the named ones sorted.
    ///
    /// <para>
    /// "Known" is the union of:
    /// <list type="bullet">
    ///   <item>directories under <see cref="InstancesRootDirectory"/>, and</item>
    ///   <item>Windows services whose name starts with the legacy service name, including the legacy
    ///   name itself for the default instance.</item>
    /// </list>
    /// A registered service whose directory was removed still shows up.
    /// </para>
    ///
    /// <para>
    /// With <paramref name="includeServices"/> set to <see langword="false"/> the Service Control
    /// Manager is not queried.
    /// </para>
    /// </summary>
    public static IReadOnlyList<GatewayInstanceInfo> Discover(bool includeServices = true)
    {
        // Ordinal sorting gives a stable order, and the set collapses a name found both as a
        // folder and as a service.
        var names = new SortedSet<string>(StringComparer.Ordinal);

        try
        {
            if (Directory.Exists(InstancesRootDirectory))
            {
                foreach (var directory in Directory.EnumerateDirectories(InstancesRootDirectory))
                {
                    // Folder names failing validation, such as upper case or more than 12
                    // characters, are skipped rather than lower-cased, unlike service name
                    // suffixes. A folder named default is skipped too: Default is placed first below.
                    var name = Path.GetFileName(directory);
                    if (IsValidInstanceName(name) && !string.Equals(name, DefaultName, StringComparison.Ordinal))
                    {
                        names.Add(name);
                    }
                }
            }
        }
        catch
        {
            // A missing or unreadable instances root simply means: no named instances yet.
            // The default instance below is always reported.
        }

        // With an empty dictionary, Describe reports every instance as unregistered with a null
        // status.
        var serviceStatus = includeServices
            ? ReadServiceStatus()
            : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var serviceName in serviceStatus.Keys)
        {
            // Bare name => the default instance; a suffix => a named one.
            var name = InstanceNameFromServiceName(serviceName);
            // Default is left out here because it is always placed first in the result below.
            if (name is not null && !string.Equals(name, DefaultName, StringComparison.Ordinal))
            {
                names.Add(name);
            }
        }

        var result = new List<GatewayInstanceInfo>(names.Count + 1) { Describe(Default, serviceStatus) };

        foreach (var name in names)
        {
            var instance = new GatewayInstance(name);
            result.Add(Describe(instance, serviceStatus));
        }

        return result;
    }

    private static GatewayInstanceInfo Describe(
        GatewayInstance instance,
        IReadOnlyDictionary<string, string> serviceStatus)
    {
        // The dictionary ignores case, so a service registered as "...-Praxis2" still matches
        // instance "praxis2".
        var registered = serviceStatus.TryGetValue(instance.WindowsServiceName, out var status);

        return new GatewayInstanceInfo(
            Instance: instance,
            DataDirectoryExists: SafeDirectoryExists(instance.DataDirectory),
            HasSettingsFile: SafeFileExists(instance.SettingsFilePath),
            ServiceRegistered: registered,
            ServiceStatus: registered ? status : null);
    }

    private static Dictionary<string, string> ReadServiceStatus()
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            var services = ServiceController.GetServices();
            // Every controller from GetServices is disposed, including those skipped as unrelated.
            try
            {
                foreach (var controller in services)
                {
                    if (InstanceNameFromServiceName(controller.ServiceName) is null)
                    {
                        continue;
                    }

                    // Caught per service so that one failing status query does not drop the others
                    // from the listing.
                    try
                    {
                        result[controller.ServiceName] = controller.Status.ToString();
                    }
                    catch
                    {
                        // The SCM can refuse status queries for services this account cannot query,
                        // even with GetServices succeeding. The service still exists => report it without a status.
                        result[controller.ServiceName] = "Unknown";
                    }
                }
            }
            finally
            {
                foreach (var controller in services)
                {
                    controller.Dispose();
                }
            }
        }
        catch
        {
            // Service enumeration can fail outright (permissions, SCM not reachable).
            // Discovery then falls back to the directory scan alone.
        }

        return result;
    }

    private static string? InstanceNameFromServiceName(string serviceName)
    {
        // The bare legacy name, compared ignoring case, is the default instance.
        if (string.Equals(serviceName, LegacyServiceName, StringComparison.OrdinalIgnoreCase))
        {
            return DefaultName;
        }

        const string prefix = LegacyServiceName + "-";
        if (!serviceName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Instance names are validated to be lower case, so normalising here keeps the
        // dictionaries/sets in this class consistent and lets callers compare with plain equality.
        var name = serviceName[prefix.Length..].ToLowerInvariant();
        // A suffix that fails validation, e.g. "old_copy" or 13 characters, gives null, and that
        // service is ignored by discovery.
        return IsValidInstanceName(name) ? name : null;
    }

    /// <summary>
    /// Any exception counts as absent so that one unreadable instance cannot fail the whole
    /// Discover listing.
    /// </summary>
    private static bool SafeDirectoryExists(string path)
    {
        try
        {
            return Directory.Exists(path);
        }
        catch
        {
            return false;
        }
    }

    private static bool SafeFileExists(string path)
    {
        try
        {
            return File.Exists(path);
        }
        catch
        {
            // Unreadable for some reason: report it as absent rather than failing the whole listing.
            return false;
        }
    }
}

/// <summary>
/// An instance as seen from outside a running service: directory, settings file and Windows service.
/// </summary>
/// <param name="Instance">The instance itself.</param>
/// <param name="DataDirectoryExists"><see langword="true"/> when its data directory exists.</param>
/// <param name="HasSettingsFile"><see langword="true"/> when its settings.json exists.</param>
/// <param name="ServiceRegistered"><see langword="true"/> when a Windows service for it is registered.</param>
/// <param name="ServiceStatus">The service's status (<c>Running</c>, <c>Stopped</c>, …) or <see langword="null"/> when unregistered.</param>
public sealed record GatewayInstanceInfo(
    GatewayInstance Instance,
    bool DataDirectoryExists,
    bool HasSettingsFile,
    bool ServiceRegistered,
    string? ServiceStatus)
{
    /// <summary>
    /// An instance is considered <em>configured</em> once its settings.json exists.
    /// </summary>
    public bool IsConfigured => HasSettingsFile;
}
