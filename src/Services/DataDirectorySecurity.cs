using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using PrescriptionGatewayService.Configuration;
using PrescriptionGatewayService.Models;

namespace PrescriptionGatewayService.Services;

/// <summary>
/// Protects the service's filesystem layout: the data directory and its log folder are locked down so that only
/// SYSTEM and the administrators have access, while the EDV exchange folders are made readable and writable for
/// the built-in users.
/// </summary>
/// <remarks>
/// All decisions are based on SIDs (<see cref="SecurityIdentifier"/>) rather than account names.
/// </remarks>
public static class DataDirectorySecurity
{
    private static readonly SecurityIdentifier SystemSid =
        new(WellKnownSidType.LocalSystemSid, null);

    private static readonly SecurityIdentifier AdministratorsSid =
        new(WellKnownSidType.BuiltinAdministratorsSid, null);

    private static readonly SecurityIdentifier UsersSid =
        new(WellKnownSidType.BuiltinUsersSid, null);

    /// <summary>
    /// Identities that are considered too broad for the gateway's private working directories.
    /// </summary>
    private static readonly SecurityIdentifier[] BroadSids =
    {
        UsersSid,
        new(WellKnownSidType.WorldSid, null),
        new(WellKnownSidType.AuthenticatedUserSid, null),
        new(WellKnownSidType.InteractiveSid, null),
        new(WellKnownSidType.CreatorOwnerSid, null)
    };

    private const InheritanceFlags ContainerAndObjects =
        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;

    /// <summary>Name of the subdirectory in the data directory that log exports are copied to.</summary>
    public const string LogExportsFolderName = "log-exports";

    /// <summary>
    /// Applies the permission scheme to the data directory and all exchange directories. All steps are best effort:
    /// problems are logged as warnings and startup continues (e.g. when the service doesn't have permission to
    /// change access control).
    /// </summary>
    public static void Apply(string dataDirectory, Settings settings, ILogger logger)
    {
        try
        {
            ProtectDataDirectory(dataDirectory);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not restrict access to the data directory {Directory}", dataDirectory);
            // Without a protected data directory the later steps would only loosen access, so the
            // exchange grants are skipped entirely when protection fails.
            return;
        }

        var exchangeDirectories = ExchangeDirectories(settings);
        // Runs before the exchange grants so that exchange directories, filtered out inside, keep
        // the users group entries they are about to receive.
        RemoveBroadGrantsFromChildren(dataDirectory, exchangeDirectories, logger);

        foreach (var directory in exchangeDirectories)
        {
            // Exchange directories outside the data directory keep their ACL untouched; only those
            // inside it need explicit grants, because the data directory's protected ACL would
            // otherwise lock the users out.
            if (!IsInside(directory, dataDirectory))
            {
                continue;
            }

            var instancesDirectory = Path.Combine(dataDirectory, GatewayInstance.InstancesFolderName);
            // Granting the users group access to the data directory itself, the logs folder or
            // anything overlapping "instances" would reopen what ProtectDataDirectory just closed,
            // since the exchange grants inherit to everything below them.
            if (IsSamePath(directory, dataDirectory)
                || IsInside(directory, Path.Combine(dataDirectory, GatewayInstance.LogFolderName))
                || IsInside(directory, instancesDirectory)
                || IsInside(instancesDirectory, directory))
            {
                logger.LogWarning(
                    "Exchange directory {Directory} is the data directory, its log folder or overlaps the instances folder; not granting the EDV access to it",
                    directory);
                continue;
            }

            try
            {
                GrantExchangeAccess(directory);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Could not grant the EDV access to the exchange directory {Directory}", directory);
            }
        }
    }

    /// <summary>
    /// Grants the built-in users read-only access to the log export folder (inherited by files and
    /// subdirectories).
    /// </summary>
    public static void GrantLogExportRead(string exportDirectory)
    {
        var info = new DirectoryInfo(exportDirectory);
        var security = info.GetAccessControl();
        // AddAccessRule merges with an existing users entry with the same flags, so calling this
        // repeatedly doesn't duplicate it.
        security.AddAccessRule(new FileSystemAccessRule(
            UsersSid,
            FileSystemRights.ReadAndExecute | FileSystemRights.Synchronize,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
            PropagationFlags.None,
            AccessControlType.Allow));
        info.SetAccessControl(security);
    }

    /// <summary>
    /// Returns whether <paramref name="path"/> is <paramref name="root"/> or a path below it.
    /// </summary>
    public static bool IsInside(string path, string root)
    {
        try
        {
            // Trimming separators makes "C:\a\" equal "C:\a"; appending the separator below keeps
            // "C:\ab" from counting as inside "C:\a".
            var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
            var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            return string.Equals(fullPath, fullRoot, StringComparison.OrdinalIgnoreCase)
                   || fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Unresolvable paths count as outside, which makes callers skip them rather than grant
            // access.
            return false;
        }
    }

    private static bool IsSamePath(string a, string b)
    {
        try
        {
            return string.Equals(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Only SYSTEM and the administrators get access to the data directory: inheritance is blocked, broad
    /// entries are removed and full control entries for SYSTEM and the administrators are added.
    /// </summary>
    private static void ProtectDataDirectory(string dataDirectory)
    {
        Directory.CreateDirectory(dataDirectory);
        var info = new DirectoryInfo(dataDirectory);

        // Don't rewrite the ACL (and force re-inheritance on everything beneath it) if the protection is already in place.
        if (!NeedsProtection(info.GetAccessControl()))
        {
            TrySetAdministratorsOwner(info);
            return;
        }

        var security = info.GetAccessControl();
        // preserveInheritance copies the inherited entries as explicit ones, so nobody loses
        // access before the explicit entries are written; the broad ones are purged from that copy
        // next.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: true);
        info.SetAccessControl(security);

        // Re-read after the write, so the purge sees the inherited entries that are now explicit.
        security = info.GetAccessControl();
        foreach (var sid in BroadSids)
        {
            // PurgeAccessRules removes only explicit entries; this works because protection above
            // turned the inherited ones into explicit ones.
            security.PurgeAccessRules(sid);
        }

        security.AddAccessRule(new FileSystemAccessRule(
            SystemSid,
            FileSystemRights.FullControl,
            ContainerAndObjects,
            PropagationFlags.None,
            AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(
            AdministratorsSid,
            FileSystemRights.FullControl,
            ContainerAndObjects,
            PropagationFlags.None,
            AccessControlType.Allow));
        info.SetAccessControl(security);
        TrySetAdministratorsOwner(info);
    }

    /// <summary>
    /// Whether the data directory's ACL differs from the effect of <see cref="ProtectDataDirectory"/>,
    /// i.e. inheritance from the parent isn't blocked, an entry for a broad SID is present, or a full control
    /// entry for SYSTEM or the administrators is missing.
    /// </summary>
    private static bool NeedsProtection(DirectorySecurity security)
    {
        // An unprotected ACL still inherits from the parent, which may grant the users group
        // access regardless of the explicit entries.
        if (!security.AreAccessRulesProtected)
        {
            return true;
        }

        // Inherited entries are included so that a broad grant still arriving from the parent
        // counts as needing protection.
        var rules = security.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>().ToList();
        if (rules.Any(r => BroadSids.Contains(r.IdentityReference)))
        {
            return true;
        }

        // The inheritance flags must match exactly; a full control entry covering only the
        // directory would leave new files and subfolders without SYSTEM and administrator access.
        bool HasFullControl(SecurityIdentifier sid) => rules.Any(r =>
            r.IdentityReference.Equals(sid)
            && r.AccessControlType == AccessControlType.Allow
            && r.FileSystemRights.HasFlag(FileSystemRights.FullControl)
            && r.InheritanceFlags == ContainerAndObjects);

        return !HasFullControl(SystemSid) || !HasFullControl(AdministratorsSid);
    }

    /// <summary>
    /// Removes explicit entries for broad SIDs from the existing files in the data directory and everything in its
    /// log folder that is not below an exchange directory. Owners are reset to the administrators group as well.
    /// </summary>
    private static void RemoveBroadGrantsFromChildren(string dataDirectory, IReadOnlyList<string> exchangeDirectories, ILogger logger)
    {
        IReadOnlyList<FileSystemInfo> children;
        try
        {
            var info = new DirectoryInfo(dataDirectory);
            var logsDirectory = new DirectoryInfo(Path.Combine(dataDirectory, GatewayInstance.LogFolderName));
            IEnumerable<FileSystemInfo> files = info.EnumerateFiles();
            var logs = logsDirectory.Exists
                ? new FileSystemInfo[] { logsDirectory }.Concat(logsDirectory.EnumerateFileSystemInfos("*", SearchOption.AllDirectories))
                : Array.Empty<FileSystemInfo>();
            // Anything below an exchange directory keeps its users entries, which the exchange
            // scheme depends on.
            children = files.Concat(logs)
                .Where(info => !exchangeDirectories.Any(e => IsInside(info.FullName, e)))
                .ToList();
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Could not enumerate {Directory} to clean up file permissions", dataDirectory);
            return;
        }

        foreach (var file in children)
        {
            try
            {
                var security = GetSecurity(file, AccessControlSections.Access);
                // Only explicit entries are checked here; inherited ones come from the data
                // directory, whose ACL was already fixed.
                var containsBroad = security.GetAccessRules(true, false, typeof(SecurityIdentifier))
                    .Cast<FileSystemAccessRule>()
                    .Any(r => BroadSids.Contains(r.IdentityReference));
                if (containsBroad)
                {
                    foreach (var sid in BroadSids)
                    {
                        security.PurgeAccessRules(sid);
                    }
                    SetSecurity(file, security);
                }

                TrySetAdministratorsOwner(file);
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "Could not clean up permissions on {Path}", file.FullName);
            }
        }
    }

    /// <summary>
    /// The exchange directories must be usable by everyone that operates the e-prescribing system, which isn't
    /// necessarily an administrator. The users group's explicit entries are replaced: it gets read and create
    /// access on the directory itself, and read/write/delete access on the files created in it.
    /// </summary>
    private static void GrantExchangeAccess(string exchangeDirectory)
    {
        Directory.CreateDirectory(exchangeDirectory);
        var info = new DirectoryInfo(exchangeDirectory);

        var security = info.GetAccessControl();
        // Purging first replaces any earlier users entries instead of adding to them, so repeated
        // starts don't accumulate grants.
        security.PurgeAccessRules(UsersSid);
        // On the directory itself: list, read and create files, but no deleting or renaming the
        // folder.
        security.AddAccessRule(new FileSystemAccessRule(
            UsersSid,
            FileSystemRights.ReadAndExecute | FileSystemRights.CreateFiles | FileSystemRights.Synchronize,
            InheritanceFlags.None,
            PropagationFlags.None,
            AccessControlType.Allow));
        // InheritOnly with ObjectInherit applies only to files created in the folder, not to the
        // folder or subfolders; WriteData is covered by CreateFiles, which shares its bit.
        security.AddAccessRule(new FileSystemAccessRule(
            UsersSid,
            FileSystemRights.ReadAndExecute | FileSystemRights.CreateFiles
            | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes
            | FileSystemRights.WriteAttributes | FileSystemRights.Delete
            | FileSystemRights.Synchronize,
            InheritanceFlags.ObjectInherit,
            PropagationFlags.InheritOnly,
            AccessControlType.Allow));
        info.SetAccessControl(security);
    }

    /// <summary>
    /// Owns the item with the administrators group, so the owner can always rewrite the ACL again.
    /// Items owned by the administrators or SYSTEM are left unchanged.
    /// </summary>
    private static void TrySetAdministratorsOwner(FileSystemInfo info)
    {
        try
        {
            var security = GetSecurity(info, AccessControlSections.Owner);
            var owner = security.GetOwner(typeof(SecurityIdentifier));
            // Both owners already satisfy the rule that an administrator can rewrite the ACL, so
            // no write is needed.
            if (AdministratorsSid.Equals(owner) || SystemSid.Equals(owner))
            {
                return;
            }

            security.SetOwner(AdministratorsSid);
            SetSecurity(info, security);
        }
        catch
        {
            // Taking ownership isn't possible without the take ownership privilege.
        }
    }

    private static FileSystemSecurity GetSecurity(FileSystemInfo info, AccessControlSections sections) =>
        info is DirectoryInfo directory
            ? directory.GetAccessControl(sections)
            : ((FileInfo)info).GetAccessControl(sections);

    private static void SetSecurity(FileSystemInfo info, FileSystemSecurity security)
    {
        if (info is DirectoryInfo directory)
        {
            directory.SetAccessControl((DirectorySecurity)security);
        }
        else
        {
            ((FileInfo)info).SetAccessControl((FileSecurity)security);
        }
    }

    /// <summary>
    /// The distinct exchange directories configured in the settings.
    /// </summary>
    private static IReadOnlyList<string> ExchangeDirectories(Settings settings) => new[]
    {
        settings.MedicationRequestOutputDir,
        settings.MedicationResponseInputDir,
        settings.PrescriptionOutputDir,
        settings.StatusInputDir,
        settings.PermissionCheckRequestOutputDir,
        settings.PermissionCheckResponseInputDir
    }
        .Where(p => !string.IsNullOrWhiteSpace(p))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();
}
