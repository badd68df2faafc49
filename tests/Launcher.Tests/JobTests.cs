/*
 * Drives each launcher job end to end through Harness: startup with and without an endpoint,
 * installing, updating by command and by polling, and playing until exit. It also covers confirmed
 * uninstall, recovery of leftovers, errors and warnings in the window, single-instance activation,
 * closing during an operation, log retention and configuration reading. Each test publishes
 * releases to the in-memory server and acts through the view model or the client. It then checks
 * state, labels and files on disk.
 */
using System.Text.Json;
using Launcher.Core;
using Launcher.Desktop;
using static Launcher.Tests.Harness;

namespace Launcher.Tests;

/// <summary>One test for each job in shared/jobs.md, through the launcher's own classes as the program joins them.</summary>
public sealed class JobTests
{
    [Fact]
    public async Task ConfiguredStartUpdatesAndShowsTheRelease()
    {
        await using var h = new Harness();
        await h.Install("1.0.0");
        h.Publish("1.1.0");
        var view = h.View();
        // A configured start recovers and also installs the newer published release, and the old
        // version folder is removed afterwards.
        await view.StartAsync();
        Assert.Equal("1.1.0", view.InstalledVersion);
        Assert.Equal("1.1.0", view.AvailableVersion);
        Assert.Equal("Нові фігури 1.1.0", view.ReleaseNotes);
        Assert.False(Directory.Exists(Path.Combine(h.Versions, "1.0.0")));
    }

    [Fact]
    public async Task StartWithoutManifestUrlOnlyRecovers()
    {
        await using var h = new Harness();
        await h.Install("1.0.0");
        await h.Client.DisposeAsync();
        // Port 0 makes the endpoint unreachable, so any network attempt would surface as an error;
        // the null ErrorMessage below shows that an unconfigured start only recovers.
        h.Client = h.Create(endpoint: "https://127.0.0.1:0/");
        var view = h.View(configured: false);
        await view.StartAsync();
        Assert.Equal("1.0.0", view.InstalledVersion);
        Assert.Equal(GameStatus.Stopped, h.Client.State.Game);
        Assert.Equal(UiText.Play, view.PrimaryLabel);
        Assert.True(view.ShowConfiguration);
        Assert.Null(view.ErrorMessage);
    }

    [Fact]
    public async Task PrimaryCommandInstalls()
    {
        await using var h = new Harness();
        h.Publish("1.0.0");
        var view = h.View();
        await view.StartAsync();
        // The primary label follows the installation state: Install before anything is installed,
        // Play afterwards.
        Assert.Equal(UiText.Install, view.PrimaryLabel);
        await Run(view.PrimaryCommand);
        Assert.True(File.Exists(Path.Combine(h.Versions, "1.0.0", "Tetris.exe")));
        Assert.True(File.Exists(h.Metadata));
        Assert.Equal(UiText.Play, view.PrimaryLabel);
    }

    [Fact]
    public async Task CheckCommandUpdates()
    {
        await using var h = new Harness();
        await h.Install("1.0.0");
        h.Publish("1.1.0");
        var view = h.View();
        // CheckCommand both finds and installs the newer release without a prior StartAsync.
        await Run(view.CheckCommand);
        Assert.Equal("1.1.0", view.InstalledVersion);
        Assert.True(Directory.Exists(Path.Combine(h.Versions, "1.1.0")));
        Assert.False(Directory.Exists(Path.Combine(h.Versions, "1.0.0")));
    }

    [Fact]
    public async Task PlayRunsTheGameUntilItExits()
    {
        await using var h = new Harness();
        await h.Install("1.0.0");
        var view = h.View();
        var exited = new TaskCompletionSource();
        h.Client.GameExited += exited.SetResult;
        await Run(view.PrimaryCommand);
        Assert.Equal(GameStatus.Running, h.Client.State.Game);
        Assert.Equal(UiText.Running, view.PrimaryLabel);
        // The count is taken before the game stops, so Until can see that the game's exit leads to
        // a fresh server request.
        var requests = h.Requests;
        h.StopGame();
        // Bounded so a game that never exits fails the test instead of hanging it.
        await exited.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await Until(() => h.Requests > requests && h.Client.State is { Game: GameStatus.Stopped, Operation: LauncherOperation.Idle });
        Assert.Equal(UiText.Play, view.PrimaryLabel);
    }

    [Fact]
    public async Task UninstallCommandAsksFirst()
    {
        await using var h = new Harness();
        await h.Install("1.0.0");
        var confirmed = false;
        var view = h.View(confirm: () => confirmed);
        // The first confirmation answers false, so nothing is removed and the metadata file is
        // still there.
        await Run(view.UninstallCommand);
        Assert.True(File.Exists(h.Metadata));
        confirmed = true;
        await Run(view.UninstallCommand);
        Assert.Empty(Directory.GetFileSystemEntries(h.Versions));
        Assert.False(File.Exists(h.Metadata));
        Assert.Equal(InstallationStatus.NotInstalled, h.Client.State.Installation);
    }

    [Fact]
    public async Task PollingInstallsANewerRelease()
    {
        await using var h = new Harness();
        await h.Install("1.0.0");
        h.Publish("1.1.0");
        // Called directly with no token, so the test doesn't wait on any polling interval.
        await h.Client.PollForUpdatesAsync(CancellationToken.None);
        Assert.Equal("1.1.0", h.Client.State.InstalledVersion);
        Assert.Equal(["1.1.0"], Directory.GetDirectories(h.Versions).Select(Path.GetFileName));
    }

    [Fact]
    public async Task RecoveryCleansLeftoversAndCompletesUninstall()
    {
        await using var h = new Harness();
        await h.Install("1.0.0");
        // A leftover staging folder and a .part file in Cache stand for an interrupted install
        // that recovery must clear without touching the ready installation.
        var staged = Directory.CreateDirectory(Path.Combine(h.Root, "Game", "staging", Guid.NewGuid().ToString("N"))).FullName;
        var part = Path.Combine(h.Root, "Cache", Guid.NewGuid().ToString("N") + ".part");
        File.WriteAllText(part, "partial");
        Assert.True((await h.Client.RecoverAsync()).Succeeded);
        Assert.False(Directory.Exists(staged));
        Assert.False(File.Exists(part));
        Assert.Equal(InstallationStatus.Ready, h.Client.State.Installation);
        // With the uninstall.pending marker present, recovery completes the uninstall and then
        // deletes the marker.
        var marker = Path.Combine(h.Root, "Game", "uninstall.pending");
        File.WriteAllText(marker, "");
        Assert.True((await h.Client.RecoverAsync()).Succeeded);
        Assert.False(File.Exists(marker));
        Assert.Empty(Directory.GetFileSystemEntries(h.Versions));
        Assert.Equal(InstallationStatus.NotInstalled, h.Client.State.Installation);
    }

    [Fact]
    public async Task ErrorsAndWarningsReachTheWindow()
    {
        await using (var h = new Harness())
        {
            h.Publish("1.0.0");
            // Every request throws a secure-connection failure, which the window reports as
            // NetworkUnavailable.
            h.Intercept = _ => throw new HttpRequestException(HttpRequestError.SecureConnectionError);
            var view = h.View();
            await view.StartAsync();
            Assert.Equal(UiText.Error(LauncherError.NetworkUnavailable), view.ErrorMessage);
            // A fresh unconfigured view starts with no error message.
            Assert.Null(h.View(configured: false).ErrorMessage);
        }
        // Every delete throws, so removing the old version fails; the update still succeeds but
        // the window shows CleanupFailed as a warning, not an error.
        await using (var h = new Harness(delete: _ => throw new IOException()))
        {
            await h.Install("1.0.0");
            h.Publish("1.1.0");
            var view = h.View();
            await Run(view.CheckCommand);
            Assert.Equal("1.1.0", view.InstalledVersion);
            Assert.Equal(UiText.Error(LauncherError.CleanupFailed), view.WarningMessage);
        }
    }

    [Fact]
    public async Task SecondLauncherOnOneRootActivatesTheFirst()
    {
        var root = Directory.CreateTempSubdirectory("launcher-tests-").FullName;
        // The first Acquire on a root owns it; a second Acquire on the same root returns null and
        // signals the first through its Listen callback.
        using (var first = DesktopInstance.Acquire(root))
        {
            var activated = new TaskCompletionSource();
            first!.Listen(() => activated.TrySetResult());
            Assert.Null(DesktopInstance.Acquire(root));
            await activated.Task.WaitAsync(TimeSpan.FromSeconds(5));
        }
        Directory.Delete(root, true);
    }

    [Fact]
    public async Task CloseWaitsForTheOperationAndDisposesTheClient()
    {
        await using var h = new Harness();
        h.Publish("1.0.0");
        h.Hold();
        var view = h.View();
        var start = view.StartAsync();
        await h.Entered.Task;
        // Close is requested while the start's request is held by Hold.
        var close = view.CloseAsync();
        await Task.Delay(300);
        // After 300 ms close is still pending, showing it waits for the running operation.
        Assert.False(close.IsCompleted);
        h.Release.SetResult();
        await close.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(start.IsCompleted);
        // After close the client is disposed, so any further operation throws
        // ObjectDisposedException.
        await Assert.ThrowsAsync<ObjectDisposedException>(() => h.Client.RecoverAsync());
    }

    [Fact]
    public async Task LogWritesJsonLinesWithinItsBudget()
    {
        await using var h = new Harness();
        var logs = Directory.CreateDirectory(Path.Combine(h.Root, "Logs")).FullName;
        string Write(int bytes, int days)
        {
            var path = Path.Combine(logs, $"launcher-{Guid.NewGuid():N}.jsonl");
            File.WriteAllBytes(path, new byte[bytes]);
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-days));
            return path;
        }
        // The eight-day-old file should go by age; of the twenty one-megabyte files, the
        // two-day-old one should go and the nineteen one-day-old ones stay.
        var expired = Write(10, 8);
        var oldest = Write(1_000_000, 2);
        var kept = Enumerable.Range(0, 19).Select(_ => Write(1_000_000, 1)).ToList();
        await h.Client.RecoverAsync();
        Assert.False(File.Exists(expired));
        Assert.False(File.Exists(oldest));
        Assert.All(kept, path => Assert.True(File.Exists(path)));
        // The only matching file not in kept is the log that this recovery wrote.
        var written = Directory.GetFiles(logs, "launcher-*.jsonl").Except(kept).Single();
        var lines = File.ReadAllLines(written);
        // Every line is parsed as its own JSON object, and one of them must record the Recovering
        // operation.
        Assert.Contains(lines, line => JsonDocument.Parse(line).RootElement.GetProperty("RenderedMessage").GetString()!.StartsWith("Launcher operation Recovering"));
    }

    /// <summary>
    /// Cases: with no variable the file's URL is used, an https variable wins over the file, and an
    /// http variable or a malformed URL leaves the launcher unconfigured rather than falling back
    /// to the file.
    /// </summary>
    [Theory]
    [InlineData(null, "https://file.test/manifest.json")]
    [InlineData("https://env.test/manifest.json", "https://env.test/manifest.json")]
    [InlineData("http://env.test/manifest.json", null)]
    [InlineData("https://user@env.test:x/", null)]
    public void ConfigurationPrefersTheVariableAndNeedsHttps(string? variable, string? expected)
    {
        var directory = Directory.CreateTempSubdirectory("launcher-tests-").FullName;
        File.WriteAllText(Path.Combine(directory, "launcher-distribution.json"), """{"manifestUrl": "https://file.test/manifest.json"}""");
        // The third argument sets the storage root; the second Read passes null and gets the
        // Product001 folder under LocalApplicationData.
        var configuration = DesktopConfiguration.Read(directory, variable, directory);
        Assert.Equal(expected is not null, configuration.Configured);
        if (expected is not null) Assert.Equal(new Uri(expected), configuration.Endpoint);
        Assert.Equal(directory, configuration.StorageRoot);
        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Product001"),
            DesktopConfiguration.Read(directory, variable, null).StorageRoot);
        Directory.Delete(directory, true);
    }
}
