using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using PrescriptionGatewayService.Configuration;
using PrescriptionGatewayService.Models;
using PrescriptionGatewayService.Services;

namespace PrescriptionGatewayService.Tests;

/// <summary>The rules the jobs rest on: instance names, settings, sweep and cleanup, working directories.</summary>
public class RuleTests
{
    /// <summary>
    /// Names are trimmed and lower-cased, and the option is case-insensitive in both the
    /// "--instance x" and "--instance=x" forms. A repeat is refused even with the same value.
    /// "abcdefghijklm" is 13 characters, one over the limit.
    /// </summary>
    [Theory]
    [InlineData(new string[0], true, "default", null)]
    [InlineData(new[] { "--service", "--instance", " Praxis2 " }, true, "praxis2", null)]
    [InlineData(new[] { "--INSTANCE=default" }, true, "default", null)]
    [InlineData(new[] { "--service", "--instance" }, false, null, "was given without a name")]
    [InlineData(new[] { "--instance=a", "--instance", "a" }, false, null, "was given more than once")]
    [InlineData(new[] { "--instance", "com1" }, false, null, "reserved Windows device name")]
    [InlineData(new[] { "--instance", "abcdefghijklm" }, false, null, "longer than 12 characters")]
    public void InstanceIsResolvedFromArgs(string[] args, bool ok, string? name, string? error)
    {
        Assert.Equal(ok, GatewayInstance.TryResolveFromArgs(args, out var instance, out var message));
        if (ok)
        {
            Assert.Equal(name, instance.InstanceName);
        }
        else
        {
            Assert.Contains(error!, message);
        }
    }

    [Fact]
    public void InstanceArgsAreStrippedForTheHost()
    {
        // The option and its value are removed, and the other arguments keep their order.
        Assert.Equal(new[] { "--service", "-x" }, GatewayInstance.StripInstanceArgs(["--service", "--instance", "a1", "-x"]));
        Assert.Equal(new[] { "--debug" }, GatewayInstance.StripInstanceArgs(["--Instance=a1", "--debug"]));
    }

    [Fact]
    public void DiscoverListsTheDefaultInstanceOnceEvenWithADefaultFolder()
    {
        // The default folder is created only if absent and removed only if created here.
        var folder = Path.Combine(GatewayInstance.InstancesRootDirectory, GatewayInstance.DefaultName);
        var existed = Directory.Exists(folder);
        Directory.CreateDirectory(folder);
        try
        {
            var instances = GatewayInstance.Discover(includeServices: false);
            // The folder must not add a second default entry; the one listed is the Default
            // instance itself.
            Assert.Same(GatewayInstance.Default, Assert.Single(instances, i => i.Instance.IsDefault).Instance);
        }
        finally
        {
            if (!existed)
            {
                Directory.Delete(folder);
            }
        }
    }

    [Fact]
    public void SettingsFileKeepsDefaultsForAbsentFieldsAndIsCreatedWhenMissing()
    {
        var dir = Directory.CreateTempSubdirectory("settings-test").FullName;
        var path = Path.Combine(dir, "settings.json");
        // The first Load finds no file, returns the defaults built from dir, and writes the file.
        var manager = new SettingsManager(NullLogger<SettingsManager>.Instance, path, Settings.CreateDefaults(dir));

        Assert.Equal(Path.Combine(dir, ExchangeDirectoryNames.StatusIn), manager.Load().StatusInputDir);
        Assert.True(File.Exists(path));

        // Only two keys are set; every other field keeps its default.
        File.WriteAllText(path, "{\"api_token\":\"abc\",\"status_input_dir\":\"/x\"}");
        var settings = manager.Load();
        Assert.Equal("abc", settings.ApiToken);
        Assert.Equal("/x", settings.StatusInputDir);
        Assert.Equal(Path.Combine(dir, ExchangeDirectoryNames.PrescriptionsOut), settings.PrescriptionOutputDir);
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task SweepCleansWorkingSubdirectoriesByAgeButNotThroughALink()
    {
        await using var gateway = new Gateway("https://127.0.0.1:9", "").Start();
        var failed = Directory.CreateDirectory(Path.Combine(gateway.Settings.StatusInputDir, DirectoryWatcher.FailedSubdirectory)).FullName;
        var sent = Directory.CreateDirectory(Path.Combine(gateway.Settings.MedicationResponseInputDir, DirectoryWatcher.SentSubdirectory)).FullName;
        var tmp = Directory.CreateDirectory(Path.Combine(gateway.Settings.PermissionCheckResponseInputDir, DirectoryWatcher.TmpSubdirectory)).FullName;
        var outside = Directory.CreateTempSubdirectory("outside").FullName;
        // .failed under the permission check response directory is a symbolic link to a folder
        // outside the working tree.
        Directory.CreateSymbolicLink(Path.Combine(gateway.Settings.PermissionCheckResponseInputDir, DirectoryWatcher.FailedSubdirectory), outside);
        string Old(string dir, string name, int days)
        {
            var path = Path.Combine(dir, name);
            File.WriteAllText(path, "x");
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-days));
            return path;
        }

        // 31 and 29 days straddle the age at which .failed is cleaned. .tmp is already cleaned at
        // two days.
        var oldFailed = Old(failed, "a.json", 31);
        var youngFailed = Old(failed, "b.json", 29);
        var oldSent = Old(sent, "c.json", 31);
        var oldTmp = Old(tmp, "d.json", 2);
        var linked = Old(outside, "e.json", 60);

        gateway.SweepAndClean();

        Assert.False(File.Exists(oldFailed));
        Assert.True(File.Exists(youngFailed));
        Assert.False(File.Exists(oldSent));
        Assert.False(File.Exists(oldTmp));
        // Although 60 days old, the file is reachable only through the link and must survive; the
        // link is logged instead.
        Assert.True(File.Exists(linked));
        Assert.Contains("is a junction or symbolic link", gateway.LogText());
        Directory.Delete(outside, true);
    }

    [Fact]
    public void WritingRefusesALinkedWorkingDirectory()
    {
        var dir = Directory.CreateTempSubdirectory("out-test").FullName;
        var outside = Directory.CreateTempSubdirectory("outside").FullName;
        Directory.CreateSymbolicLink(Path.Combine(dir, ".tmp"), outside);
        var service = new PrescriptionFileService(NullLogger<PrescriptionFileService>.Instance, Options.Create(new PrescriptionGatewaySettings()));

        // A .tmp that is a link makes writing throw IOException. A UUID with a path segment is
        // refused with InvalidOperationException.
        Assert.Throws<IOException>(() => service.WritePrescription(new Prescription { Uuid = Guid.NewGuid().ToString() }, dir));
        Assert.Throws<InvalidOperationException>(() => service.WritePrescription(new Prescription { Uuid = "../x" }, dir));
        // Neither attempt may leave a file in the linked target.
        Assert.Empty(Directory.GetFiles(outside));
        Directory.Delete(dir, true);
        Directory.Delete(outside, true);
    }
}
