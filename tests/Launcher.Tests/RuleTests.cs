/*
 * Checks the rules beneath the jobs: manifest parsing rejects malformed or out-of-range fields,
 * and a 503 is retried on a fake clock. Size or checksum mismatches and unsafe archive entries
 * leave nothing installed. A running game blocks update and uninstall, a second operation
 * conflicts with one in progress, and a missing runtime file marks the installation corrupt. A
 * duplicated metadata property requires recovery.
 */
using System.Net;
using System.Text;
using Launcher.Core;
using Launcher.Desktop;
using Microsoft.Extensions.Time.Testing;

namespace Launcher.Tests;

/// <summary>The rules and error paths that the jobs rest on.</summary>
public sealed class RuleTests
{
    /// <summary>
    /// Each case edits a valid manifest for 1.2.0 with size 100 and 64 'a' characters: removed
    /// closing brace, duplicated property, schema 2, leading-zero version, http URL, size 0 or too
    /// large, non-hex hash, 63-character hash, other entry point, misnamed notes field.
    /// </summary>
    [Theory]
    [InlineData("}", "")]
    [InlineData("\"schemaVersion\":1", "\"schemaVersion\":1,\"schemaVersion\":1")]
    [InlineData("\"schemaVersion\":1", "\"schemaVersion\":2")]
    [InlineData("\"version\":\"1.2.0\"", "\"version\":\"1.02.0\"")]
    [InlineData("https://dist.test", "http://dist.test")]
    [InlineData("\"size\":100", "\"size\":0")]
    [InlineData("\"size\":100", "\"size\":150000001")]
    [InlineData("aaaa", "zzzz")]
    [InlineData("\"sha256\":\"a", "\"sha256\":\"")]
    [InlineData("\"Tetris.exe\"", "\"Game.exe\"")]
    [InlineData("\"notes\"", "\"note\"")]
    public void ManifestIsRejected(string from, string to)
    {
        var json = Harness.Manifest("1.2.0", 100, new string('a', 64)).Replace(from, to);
        var failure = Assert.Throws<LauncherFailure>(() => ReleaseManifest.Parse(Encoding.UTF8.GetBytes(json)));
        Assert.Equal(LauncherError.InvalidManifest, failure.Error);
    }

    [Fact]
    public async Task UnavailableServerIsRetried()
    {
        // The fake clock lets the test advance any retry delay without waiting for real time.
        var clock = new FakeTimeProvider(DateTimeOffset.UtcNow);
        await using var h = new Harness(clock);
        h.Publish("1.0.0");
        // The interceptor clears itself, so only the first request gets 503 and the retry gets the
        // real manifest.
        h.Intercept = _ => { h.Intercept = null; return Task.FromResult<HttpResponseMessage?>(new(HttpStatusCode.ServiceUnavailable)); };
        var check = h.Client.CheckForUpdatesAsync();
        // Advances one second every 20 ms until the check finishes, whatever delay the retry uses.
        while (!check.IsCompleted)
        {
            await Task.Delay(20);
            clock.Advance(TimeSpan.FromSeconds(1));
        }
        Assert.Null((await check).Error);
        // Two requests: the failed first attempt and one successful retry.
        Assert.Equal(2, h.Requests);
        Assert.Equal("1.0.0", h.Client.State.AvailableVersion);
    }

    [Theory]
    [InlineData(1, false, LauncherError.SizeMismatch)]
    [InlineData(0, true, LauncherError.ChecksumMismatch)]
    public async Task DamagedDownloadInstallsNothing(long sizeDelta, bool wrongHash, LauncherError error)
    {
        await using var h = new Harness();
        // sizeDelta 1 declares one byte more than the package holds, and the zeroed hash can't
        // match its SHA-256.
        h.Publish("1.0.0", sizeDelta: sizeDelta, hash: wrongHash ? new byte[32] : null);
        var view = h.View();
        await view.StartAsync();
        await Harness.Run(view.PrimaryCommand);
        Assert.Equal(error, h.Client.State.LastResult?.Error);
        Assert.Equal(UiText.Error(error), view.ErrorMessage);
        // After a failed install the primary command offers Retry.
        Assert.Equal(UiText.Retry, view.PrimaryLabel);
        Assert.Empty(Directory.GetFileSystemEntries(h.Versions));
        // Cache is empty, so the rejected download isn't left behind.
        Assert.Empty(Directory.GetFiles(Path.Combine(h.Root, "Cache")));
    }

    /// <summary>
    /// Cases: an entry that climbs out of the target folder, a second entry with an existing name,
    /// and a required runtime file removed.
    /// </summary>
    [Theory]
    [InlineData("../escape.txt")]
    [InlineData("Tetris.pck")]
    [InlineData("-data_Game.Godot_windows_x86_64/hostfxr.dll")]
    public async Task UnsafeArchiveIsRejected(string entry)
    {
        await using var h = new Harness();
        h.Publish("1.0.0", zip =>
        {
            // A leading '-' means delete the named default entry; otherwise a one-byte entry of
            // that name is added.
            if (entry[0] == '-') zip.GetEntry(entry[1..])!.Delete();
            else using (var added = zip.CreateEntry(entry).Open()) added.WriteByte(1);
        });
        Assert.Equal(LauncherError.UnsafeArchive, (await h.Client.InstallAsync()).Error);
        Assert.Empty(Directory.GetFileSystemEntries(h.Versions));
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(h.Root, "Game", "staging")));
        // Nothing was written outside the version folder by the escaping entry.
        Assert.False(File.Exists(Path.Combine(h.Root, "Game", "escape.txt")));
    }

    [Fact]
    public async Task RunningGameBlocksUpdateAndUninstall()
    {
        await using var h = new Harness();
        await h.Install("1.0.0");
        Assert.True((await h.Client.LaunchAsync()).Succeeded);
        h.Publish("1.1.0");
        // With the game running, both update and uninstall fail with GameRunning and leave only
        // 1.0.0 on disk.
        Assert.Equal(LauncherError.GameRunning, (await h.Client.UpdateAsync()).Error);
        Assert.Equal(LauncherError.GameRunning, (await h.Client.UninstallAsync()).Error);
        Assert.Equal(["1.0.0"], Directory.GetDirectories(h.Versions).Select(Path.GetFileName));
    }

    [Fact]
    public async Task SecondOperationConflicts()
    {
        await using var h = new Harness();
        h.Publish("1.0.0");
        h.Hold();
        var check = h.Client.CheckForUpdatesAsync();
        await h.Entered.Task;
        // RecoverAsync returns Conflict while the check is held inside its request.
        Assert.Equal(LauncherError.Conflict, (await h.Client.RecoverAsync()).Error);
        h.Release.SetResult();
        Assert.True((await check).Succeeded);
    }

    [Fact]
    public async Task MissingRuntimeFileMakesTheInstallationCorrupt()
    {
        await using var h = new Harness();
        await h.Install("1.0.0");
        // Removes one runtime file named in the package's deps file.
        File.Delete(Path.Combine(h.Versions, "1.0.0", "data_Game.Godot_windows_x86_64", "coreclr.dll"));
        await h.Client.RecoverAsync();
        Assert.Equal(InstallationStatus.Corrupt, h.Client.State.Installation);
        Assert.Equal(LauncherError.InvalidInstallation, (await h.Client.LaunchAsync()).Error);
        // A corrupt installation can't be launched but can still be uninstalled.
        Assert.True(h.Client.State.CanUninstall);
        Assert.True((await h.Client.UninstallAsync()).Succeeded);
        Assert.Equal(InstallationStatus.NotInstalled, h.Client.State.Installation);
    }

    [Fact]
    public async Task DuplicateMetadataPropertyNeedsRecovery()
    {
        await using var h = new Harness();
        await h.Install("1.0.0");
        // A repeated activeVersion property makes the metadata unreadable, so recovery fails and
        // the state asks for recovery.
        File.WriteAllText(h.Metadata, """{"schemaVersion":1,"activeVersion":"1.0.0","activeVersion":"1.0.0","entryPoint":"Tetris.exe"}""");
        Assert.Equal(LauncherError.InvalidInstallation, (await h.Client.RecoverAsync()).Error);
        Assert.Equal(InstallationStatus.RecoveryRequired, h.Client.State.Installation);
    }
}
