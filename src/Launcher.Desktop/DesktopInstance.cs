/*
 * Keeps one desktop launcher per storage root. The first process holds an exclusive lock file
 * under the root, and later processes ask it over a named pipe to activate before they give up.
 * The pipe name comes from a hash of the upper-cased root, so every process computes the same
 * name. After Acquire succeeds, Listen starts the pipe server; Dispose stops it, waits for it, and
 * releases the lock.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;

namespace Launcher.Desktop;

internal sealed class DesktopInstance : IDisposable
{
    private const byte Activate = 1;

    private readonly FileStream lease;
    private readonly CancellationTokenSource stop = new();
    private readonly string pipeName;
    private Task? listener;

    private DesktopInstance(FileStream lease, string pipeName)
    {
        this.lease = lease;
        this.pipeName = pipeName;
    }

    internal static DesktopInstance? Acquire(string root)
    {
        Directory.CreateDirectory(root);
        // Upper-casing before hashing makes roots that differ only in letter case share one pipe,
        // and the hex digest keeps path characters out of the name.
        var rootHash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(root.ToUpperInvariant())));
        var pipeName = "Product001-Desktop-" + rootHash;
        var path = Path.Combine(root, "desktop-instance.lock");
        try
        {
            // With FileShare.None, the open fails in any other process while this stream stays
            // open, and that is what marks the running instance.
            return new DesktopInstance(new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None), pipeName);
        }
        catch (IOException exception) when ((exception.HResult & 0xFFFF) is 0x20 or 0x21 or 11)
        {
            // For the listed error codes, another instance is assumed to hold the lease; if it
            // cannot be reached, the user is shown a message instead.
            if (!RequestActivation(pipeName))
            {
                DesktopMessage.Show(UiText.AlreadyOpen);
            }
            return null;
        }
    }

    internal void Listen(Action activate)
    {
        listener = ListenAsync(activate, stop.Token);
    }

    private async Task ListenAsync(Action activate, CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                // A single server instance is created on each loop pass, so every client gets a
                // fresh pipe, and CurrentUserOnly limits clients to the same user.
                await using var pipe = new NamedPipeServerStream(
                    pipeName,
                    PipeDirection.In,
                    maxNumberOfServerInstances: 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(token).ConfigureAwait(false);
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                // A connected client has one second to send its byte; a timeout or a broken pipe
                // is swallowed, and the loop waits for the next client.
                deadline.CancelAfter(TimeSpan.FromSeconds(1));
                var message = new byte[1];
                try
                {
                    var count = await pipe.ReadAsync(message, deadline.Token).ConfigureAwait(false);
                    // Only a single byte equal to Activate triggers the callback, which may run on
                    // a thread-pool thread because of ConfigureAwait(false).
                    if (count == 1 && message[0] == Activate)
                    {
                        activate();
                    }
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                }
                catch (IOException)
                {
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Trace.TraceWarning("Launcher activation pipe stopped ({0}).", exception.GetType().Name);
        }
    }

    private static bool RequestActivation(string name)
    {
        try
        {
            using NamedPipeClientStream pipe = new(".", name, PipeDirection.Out, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            // The client waits up to 1200 ms for the server; a timeout returns false, so Acquire
            // shows the already-open message.
            pipe.Connect(1200);
            pipe.WriteByte(Activate);
            return true;
        }
        catch (Exception exception) when (exception is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        try
        {
            // Cancelling ends the pending connection wait, which ListenAsync absorbs, so the
            // blocking wait returns; the lock is still released in finally if that wait throws.
            stop.Cancel();
            listener?.GetAwaiter().GetResult();
        }
        finally
        {
            lease.Dispose();
            stop.Dispose();
        }
    }
}
