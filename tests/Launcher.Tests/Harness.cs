/*
 * Acts as the test fixture: it makes a temporary storage root and serves as the HttpClient's
 * message handler, so every manifest and package request is answered from memory. It also builds
 * LauncherClient and MainWindowViewModel instances over the root and the handler. Publish builds a
 * zip package and the matching manifest bytes, and SendAsync returns one or the other by request
 * path. Intercept can replace or delay any response, and Hold, Entered and Release pause one
 * request until the test lets it go. DisposeAsync stops any running game, releases a held request,
 * disposes the client and deletes the root.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Input;
using Launcher.Core;
using Launcher.Desktop;

namespace Launcher.Tests;

/// <summary>A temp storage root and an in-memory distribution server, with the launcher's own classes joined over them.</summary>
internal sealed class Harness : HttpMessageHandler, IAsyncDisposable
{
    internal readonly string Root = Directory.CreateTempSubdirectory("launcher-tests-").FullName;
    /// <summary>
    /// Entered completes when a held request reaches the handler, and completing Release lets that
    /// request continue; both are one-shot, so Hold only pauses once per harness.
    /// </summary>
    internal readonly TaskCompletionSource Entered = new(), Release = new();
    /// <summary>
    /// Runs before the default response; a null result falls through to the published manifest or
    /// package.
    /// </summary>
    internal Func<HttpRequestMessage, Task<HttpResponseMessage?>>? Intercept;
    /// <summary>
    /// Incremented with Interlocked so the count stays exact if requests overlap.
    /// </summary>
    internal int Requests;
    byte[] manifest = [], package = [];

    internal Harness(TimeProvider? clock = null, Action<string>? delete = null) => Client = Create(clock, delete);

    internal LauncherClient Client { get; set; }
    internal string Versions => Path.Combine(Root, "Game", "versions");
    internal string Metadata => Path.Combine(Root, "Game", "active-version.json");
    string Stop => Path.Combine(Root, "stop");

    // Linux needs a run bit that Windows doesn't: the stand-in Tetris.exe runs through /bin/sh until the stop file exists or its own script is gone.
    internal LauncherClient Create(TimeProvider? clock = null, Action<string>? delete = null, string endpoint = "https://dist.test/manifest.json") =>
        new(new Uri(endpoint), Root, new HttpClient(this, false), new GameProcessManager(start =>
        {
            // The installed entry point becomes the shell's first argument, so the script's $0 is
            // the installed file and its loop also ends once that file is deleted.
            start.ArgumentList.Add(start.FileName);
            start.FileName = "/bin/sh";
            // The script reads the stop file's path from STOP.
            start.Environment["STOP"] = Stop;
        }), clock ?? TimeProvider.System, delete: delete);

    /// <summary>
    /// Dispatched actions run inline, and confirmation answers false unless confirm is given, so
    /// uninstall is declined by default.
    /// </summary>
    internal MainWindowViewModel View(bool configured = true, Func<bool>? confirm = null) =>
        new(new LauncherSession(Client), configured, action => action(), _ => Task.FromResult(confirm?.Invoke() ?? false));

    internal static Task Run(ICommand command) => ((DesktopCommand)command).ExecuteAsync();

    internal void StopGame() => File.WriteAllText(Stop, "");

    /// <summary>
    /// After Release the interceptor returns null, so the held request still gets the normal
    /// response.
    /// </summary>
    internal void Hold() => Intercept = async _ => { Entered.TrySetResult(); await Release.Task; return null; };

    internal async Task Install(string version)
    {
        Publish(version);
        Assert.True((await Client.InstallAsync()).Succeeded);
    }

    /// <summary>
    /// sizeDelta and hash let the manifest disagree with the package; for example, sizeDelta 1
    /// declares one byte more than the zip holds.
    /// </summary>
    internal void Publish(string version, Action<ZipArchive>? edit = null, long sizeDelta = 0, byte[]? hash = null)
    {
        using (var output = new MemoryStream())
        {
            // leaveOpen keeps output usable after the archive is disposed, and disposing first
            // writes the zip's central directory, so ToArray must come after this block.
            using (var zip = new ZipArchive(output, ZipArchiveMode.Update, true))
            {
                void Add(string name, string text) { using var writer = new StreamWriter(zip.CreateEntry(name).Open()); writer.Write(text); }
                Add("Tetris.exe", "while [ ! -e \"$STOP\" ] && [ -e \"$0\" ]; do sleep 0.05; done");
                // The pck holds the version string, so each published package has different bytes
                // and a different hash.
                Add("Tetris.pck", version);
                foreach (var file in new[] { "Game.Godot.dll", "Game.Core.dll", "GodotSharp.dll", "hostfxr.dll", "hostpolicy.dll", "coreclr.dll", "clrjit.dll", "System.Private.CoreLib.dll" })
                    Add("data_Game.Godot_windows_x86_64/" + file, file);
                // The deps file names CoreLib and coreclr as runtime files of the target, which
                // MissingRuntimeFileMakesTheInstallationCorrupt relies on.
                Add("data_Game.Godot_windows_x86_64/Game.Godot.deps.json", """
                    {"runtimeTarget": {"name": "net8.0/win-x64"}, "targets": {"net8.0/win-x64": {"runtimepack.Microsoft.NETCore.App.Runtime.win-x64/8.0.0":
                    {"runtime": {"System.Private.CoreLib.dll": {}}, "native": {"coreclr.dll": {}}}}}}
                    """);
                // edit runs after all default entries are added, so it can delete any of them or
                // add a duplicate.
                edit?.Invoke(zip);
            }
            package = output.ToArray();
        }
        manifest = Encoding.UTF8.GetBytes(Manifest(version, package.Length + sizeDelta, Convert.ToHexString(hash ?? SHA256.HashData(package))));
    }

    internal static string Manifest(string version, long size, string sha256) =>
        $$"""{"schemaVersion":1,"version":"{{version}}","url":"https://dist.test/tetris-{{version}}.zip","size":{{size}},"sha256":"{{sha256}}","notes":"Нові фігури {{version}}","entryPoint":"Tetris.exe"}""";

    internal static async Task Until(Func<bool> condition)
    {
        // Polls up to 200 times at 50 ms, about ten seconds, then asserts once more so a timeout
        // fails the test.
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Interlocked.Increment(ref Requests);
        if (Intercept is { } intercept && await intercept(request) is { } response) return response;
        // Any path other than /manifest.json gets the package bytes.
        return new(HttpStatusCode.OK) { Content = new ByteArrayContent(request.RequestUri!.AbsolutePath == "/manifest.json" ? manifest : package) };
    }

    public async ValueTask DisposeAsync()
    {
        StopGame();
        Release.TrySetResult();
        await Client.DisposeAsync();
        // Deleted last, after the client is disposed and the game has been told to stop.
        Directory.Delete(Root, true);
    }
}
