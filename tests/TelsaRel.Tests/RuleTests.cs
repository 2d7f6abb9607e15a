/*
 * Checks of the rules the jobs depend on, calling services directly instead of going through the
 * view model. Version records are written with Record before each comparison, and manifests are
 * either built inline or read from the update-server folder, so every expected outcome can be
 * traced within the test. Version comparison, readiness reasons, orphan and legacy cleanup,
 * manifest path validation, download retries and an unreachable manifest server each get their own
 * test against a fresh TestEnvironment.
 */
using System.Text.Json;
using TelsaRel.Models;
using TelsaRel.Services;

namespace TelsaRel.Tests;

/// <summary>
/// The rules that the jobs rest on: version comparison, readiness, cleanup, path checks, downloads.
/// </summary>
public class RuleTests : IDisposable
{
    private readonly TestEnvironment _env = new();

    public void Dispose() => _env.Dispose();

    /// <summary>
    /// Each component made here has one file flagged AddToConfig, so readiness and cleanup both
    /// involve a Config.xml reference.
    /// </summary>
    private static Component MakeComponent(string id, string version, string dllPath) => new()
    {
        Id = id,
        Name = id,
        Version = version,
        Files = [new ComponentFile { Path = dllPath, AddToConfig = true }]
    };

    /// <summary>
    /// Records go through the real version-tracking service, so they land in the same storage that
    /// the checks read.
    /// </summary>
    private void Record(string id, string version, SubscriptionTier tier, params string[] files) =>
        _env.VersionTracking.UpdateComponentVersion(id, version, tier, [.. files]);

    [Fact]
    public void CheckForAutomaticUpdates_ComparesVersionsPartByPart()
    {
        // Versions compare as numbers part by part: 1.10 is newer than 1.9 although it sorts lower
        // as text, and 1.2.0 is not newer than 1.2, so only a is reported.
        var manifest = new Manifest { Components = [MakeComponent("a", "1.10", "a.dll"), MakeComponent("b", "1.2.0", "b.dll")] };
        Record("a", "1.9", SubscriptionTier.PRO);
        Record("b", "1.2", SubscriptionTier.PRO);

        var update = Assert.Single(_env.VersionTracking.CheckForAutomaticUpdates(manifest, SubscriptionTier.PRO).ComponentUpdates);

        // An existing record makes this an update, not a new install, with the recorded version as
        // the current one.
        Assert.Equal(("a", "1.9", false), (update.ComponentId, update.CurrentVersion, update.IsNewInstall));
    }

    [Fact]
    public void CheckForAutomaticUpdates_GivesTheReasonAnInstalledComponentIsNotReady()
    {
        var manifest = new Manifest
        {
            Components =
            [
                MakeComponent("neither", "1.0", "bin/Custom/Neither.dll"),
                MakeComponent("file-only", "1.0", "bin/Custom/FileOnly.dll"),
                MakeComponent("reference-only", "1.0", "bin/Custom/ReferenceOnly.dll"),
                MakeComponent("ready", "1.0", "bin/Custom/Ready.dll")
            ]
        };
        // All four are recorded at the manifest's version, so only the presence of the file and of
        // the reference can tell them apart.
        foreach (var component in manifest.Components)
        {
            Record(component.Id, "1.0", SubscriptionTier.PRO);
        }
        File.WriteAllText(TestEnvironment.InFolder(_env.NinjaTraderPath, "bin/Custom/FileOnly.dll"), "");
        File.WriteAllText(TestEnvironment.InFolder(_env.NinjaTraderPath, "bin/Custom/Ready.dll"), "");

        // READY.dll matches Ready.dll, so reference names compare without regard to case, and
        // ready is therefore not listed.
        var updates = _env.VersionTracking.CheckForAutomaticUpdates(manifest, SubscriptionTier.PRO, ["ReferenceOnly.dll", "READY.dll"], _env.NinjaTraderPath)
            .ComponentUpdates.ToDictionary(u => u.ComponentId, u => u.CurrentVersion);

        // For a component that is not ready, CurrentVersion carries the reason instead of a
        // version; with neither file nor reference it reads Not installed even though a record
        // exists.
        Assert.Equal(new Dictionary<string, string>
        {
            ["neither"] = "Not installed",
            ["file-only"] = "Missing from Config",
            ["reference-only"] = "File missing"
        }, updates);
    }

    [Fact]
    public void CleanupOrphanedComponents_RemovesDowngradedAndRemovedComponentsWithTheirReferences()
    {
        // The same manifest the other tests are served, so which ids count as current comes from
        // that file.
        var manifest = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(Path.Combine(TestEnvironment.StubsFolder, "update-server", "manifest.json")))!;
        var customFolder = Directory.CreateDirectory(Path.Combine(_env.NinjaTraderPath, "bin", "Custom")).FullName;
        foreach (var dll in new[] { "RallaNiaAts.dll", "OldTool.dll", "RallaNiaCore.dll" })
        {
            File.WriteAllText(Path.Combine(customFolder, dll), "");
        }
        _env.ConfigXml.AddDllReferences(_env.ConfigPath, ["RallaNiaAts.dll", "OldTool.dll", "RallaNiaCore.dll"]);
        // ATS is recorded but cleanup runs for PRO, which makes it a tier downgrade; old-tool is
        // absent from the manifest; core is current and must survive.
        Record("rallania-ats", "1.2.0", SubscriptionTier.ATS, "bin/Custom/RallaNiaAts.dll");
        Record("old-tool", "0.9", SubscriptionTier.PRO, "bin/Custom/OldTool.dll");
        Record("rallania-core", "2.1.0", SubscriptionTier.PRO, "bin/Custom/RallaNiaCore.dll");

        var result = _env.Cleanup.CleanupOrphanedComponents(manifest, _env.NinjaTraderPath, SubscriptionTier.PRO);

        Assert.True(result.Success);
        Assert.Equal(
            [("old-tool", OrphanReason.RemovedFromManifest), ("rallania-ats", OrphanReason.TierDowngrade)],
            result.CleanedComponents.Select(c => (c.Id, c.Reason)).OrderBy(c => c.Id));
        // Only the current component's DLL remains, and its reference stays after SharpDX in the
        // next assertion.
        Assert.Equal(["RallaNiaCore.dll"], Directory.GetFiles(customFolder).Select(Path.GetFileName));
        Assert.Equal(["SharpDX.dll", "RallaNiaCore.dll"], _env.ConfigXml.GetAllReferences(_env.ConfigPath));
        Assert.Equal(["rallania-core"], new VersionTrackingService().LoadInstalledComponents().Installed.Keys);
        // A single backup covers every reference removed in one cleanup run.
        Assert.Single(Directory.GetFiles(_env.NinjaTraderPath, "Config.xml.backup_*"));

        // A file that cannot be deleted (as one the running NinjaTrader locks) keeps its component recorded
        Record("locked-tool", "0.9", SubscriptionTier.PRO, "/proc/version");
        // The first run's orphans are gone, so only locked-tool is processed now.
        result = _env.Cleanup.CleanupOrphanedComponents(manifest, _env.NinjaTraderPath, SubscriptionTier.PRO);
        Assert.False(result.Success);
        // Nothing counts as removed and the record is kept, so a component whose file cannot be
        // deleted stays a candidate for the next cleanup.
        Assert.Equal((0, 0), (result.ComponentsRemoved, result.CleanedComponents.Count));
        Assert.Contains("locked-tool", new VersionTrackingService().LoadInstalledComponents().Installed.Keys);
    }

    [Fact]
    public void CleanupLegacyFiles_DeletesSourceAndDllAndTheReference_AndNothingOutsideCustom()
    {
        var customFolder = Directory.CreateDirectory(Path.Combine(_env.NinjaTraderPath, "bin", "Custom")).FullName;
        File.WriteAllText(Path.Combine(customFolder, "RallaNiaLegacy.cs"), "");
        File.WriteAllText(Path.Combine(customFolder, "RallaNiaLegacy.dll"), "");
        File.WriteAllText(Path.Combine(customFolder, "Keep.cs"), "");
        File.WriteAllText(Path.Combine(_env.NinjaTraderPath, "Outside.cs"), "");
        _env.ConfigXml.AddDllReferences(_env.ConfigPath, ["RallaNiaLegacy.dll"]);

        // Legacy entries are names without an extension: the first removes both its .cs and .dll
        // files from bin/Custom, while ../../Outside must not reach a file above that folder.
        var result = _env.Cleanup.CleanupLegacyFiles(new Manifest { LegacyFiles = ["RallaNiaLegacy", "../../Outside"] }, _env.NinjaTraderPath);

        // Two files deleted and one reference removed, the DLL's; Keep.cs and Outside.cs stay
        // untouched.
        Assert.Equal((2, 1), (result.FilesDeleted, result.ConfigReferencesRemoved));
        Assert.Equal(["Keep.cs"], Directory.GetFiles(customFolder).Select(Path.GetFileName));
        Assert.True(File.Exists(Path.Combine(_env.NinjaTraderPath, "Outside.cs")));
        Assert.Equal(["SharpDX.dll"], _env.ConfigXml.GetAllReferences(_env.ConfigPath));
    }

    [Fact]
    public async Task InstallAutomatic_RefusesAManifestPathOutsideTheNinjaTraderFolder()
    {
        // Manifest slashes become backslashes, so on Linux ".." is the path that leaves the folder.
        var manifest = new Manifest
        {
            Components = [new Component { Id = "escape", Name = "Escape", Version = "1.0", Files = [new ComponentFile { Path = ".." }] }]
        };

        // The path is rejected before any download starts, which the empty request log below
        // confirms.
        var result = await _env.Installation.InstallAutomaticAsync(manifest, _env.NinjaTraderPath, SubscriptionTier.PRO);

        Assert.False(result.Success);
        // Errors carries the offending manifest path verbatim.
        Assert.Equal(["Invalid file path in manifest: .."], result.Errors);
        Assert.Empty(_env.Server.RequestedPaths);
    }

    [Fact]
    public async Task Download_EndsFalseAfterRetriesOn404AndCutBodies_KeepsTheOldFile_AndFollowsARedirect()
    {
        var missing = Path.Combine(_env.Root, "missing.cs");
        var moved = Path.Combine(_env.Root, "moved.dll");
        var workspace = Path.Combine(_env.Root, "RallaNia.xml");
        File.WriteAllText(workspace, "previous version");
        // The redirect target is a served file, so this request succeeds through one 302.
        _env.Server.Redirects["/old/RallaNiaCore.dll"] = "/bin/Custom/RallaNiaCore.dll";
        // This file's body breaks off halfway every time it is fetched.
        _env.Server.CutPaths.Add("/workspaces/RallaNia.xml");

        var downloaded = await _env.Download.DownloadFilesAsync(new Dictionary<string, string>
        {
            ["missing/file.cs"] = missing,
            ["old/RallaNiaCore.dll"] = moved,
            ["workspaces/RallaNia.xml"] = workspace
        });

        // Only downloads that finished are returned, as their local destination paths.
        Assert.Equal([moved], downloaded);
        // Three requests each for the 404 and for the cut body show the failures were retried
        // before the download gave up.
        Assert.Equal(3, _env.Server.RequestedPaths.Count(p => p == "/missing/file.cs"));
        Assert.Equal(3, _env.Server.RequestedPaths.Count(p => p == "/workspaces/RallaNia.xml"));
        // A failed download leaves the existing file as it was and leaves no .partial file behind.
        Assert.Equal(["previous version"], File.ReadAllLines(workspace));
        Assert.False(File.Exists(workspace + ".partial"));
        Assert.False(File.Exists(missing));
        // The moved file holds the bytes of the redirect target.
        Assert.Equal(File.ReadAllBytes(Path.Combine(TestEnvironment.StubsFolder, "update-server", "bin", "Custom", "RallaNiaCore.dll")), File.ReadAllBytes(moved));
    }

    [Fact]
    public async Task FetchManifest_GivesNullWhenTheServerIsUnreachable()
    {
        using var httpClient = new HttpClient();
        // The third argument replaces the server base URL with one the test expects no connection
        // to succeed on.
        var manifestService = new ManifestService(httpClient, _env.Logger, "http://127.0.0.1:9/");

        // A connection failure gives null rather than an exception, which the view model reports
        // as an unreachable server.
        Assert.Null(await manifestService.FetchManifestAsync());
    }
}
