/*
 * Fetches a size-capped release manifest, streams the release file to disk with progress reports,
 * and checks a file on disk against the manifest's size and SHA-256 hash. Both network paths run
 * through RetryAsync, which retries only LauncherFailure values marked retryable. SendAsync and
 * NetworkFailure decide that flag from the HTTP status or the kind of connection error. Timeouts
 * are built from the injected TimeProvider, so tests can control them.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;

namespace Launcher.Core;

internal sealed class DistributionClient(HttpClient http, TimeProvider clock, Action<LauncherError, int> onRetry)
{
    private static readonly TimeSpan ManifestTimeout = TimeSpan.FromSeconds(15);

    internal TimeSpan DownloadInactivity { get; init; } = TimeSpan.FromSeconds(30);

    internal static HttpClient CreateHttpClient()
    {
        // Automatic redirects are off, so any 3xx response reaches SendAsync and fails as a
        // non-retryable error.
        var client = new HttpClient(new SocketsHttpHandler(){ConnectTimeout = TimeSpan.FromSeconds(10),AllowAutoRedirect = false,UseCookies = false});
        // The HttpClient timeout is disabled because each call builds its own timeout from a
        // linked token. A client-wide limit would cut off long downloads that are still
        // progressing.
        client.Timeout = Timeout.InfiniteTimeSpan;
        return client;
    }
    /// <summary>
    /// With retry false, a single attempt is made and its LauncherFailure reaches the caller
    /// unchanged.
    /// </summary>
    internal Task<ReleaseManifest> GetManifestAsync(Uri endpoint,CancellationToken cancellationToken,bool retry=true)=>retry?RetryAsync(token=>ReadManifestAsync(endpoint,token),cancellationToken):ReadManifestAsync(endpoint,cancellationToken);
    /// <summary>
    /// One 15-second limit covers the request and the whole body read. A timeout becomes a
    /// retryable ManifestTimeout, but cancellation by the caller's own token passes through as
    /// OperationCanceledException.
    /// </summary>
    private async Task<ReleaseManifest> ReadManifestAsync(Uri endpoint,CancellationToken token){using var timeout=new CancellationTokenSource(ManifestTimeout, clock);using var linked=CancellationTokenSource.CreateLinkedTokenSource(token,timeout.Token);try{using var response=await SendAsync(endpoint,LauncherError.NetworkUnavailable,linked.Token).ConfigureAwait(false);
            var declaredLength=response.Content.Headers.ContentLength;
            // A missing Content-Length passes this check, and the read loop below still enforces
            // the cap.
            if(declaredLength>ReleaseManifest.MaximumManifestBytes)throw new LauncherFailure(LauncherError.InvalidManifest,false,null);
            // GetBuffer avoids a copy, but its capacity can exceed the data written, so it is
            // sliced to Length.
            await using var source=await response.Content.ReadAsStreamAsync(linked.Token).ConfigureAwait(false);using var content=new MemoryStream();var buffer=new byte[8192];while(true){var read=await source.ReadAsync(buffer,linked.Token).ConfigureAwait(false);if(read==0)return ReleaseManifest.Parse(content.GetBuffer().AsMemory(0,(int)content.Length));
                // The size is checked before writing, so the buffer never holds more than the
                // maximum.
                if(content.Length+read>ReleaseManifest.MaximumManifestBytes)throw new LauncherFailure(LauncherError.InvalidManifest,false,null);
                content.Write(buffer,0,read);}}catch(OperationCanceledException error) when(!token.IsCancellationRequested){throw new LauncherFailure(LauncherError.ManifestTimeout,true,error);}catch(IOException error){throw new LauncherFailure(LauncherError.NetworkUnavailable,true,error);}catch(HttpRequestException error){throw NetworkFailure(LauncherError.NetworkUnavailable,error);}}

    /// <summary>
    /// Each attempt recreates the file with FileMode.Create, which drops bytes from a failed
    /// attempt, and progress restarts at zero. The inactivity limit applies to each step
    /// separately, not to the whole download.
    /// </summary>
    internal Task DownloadAsync(ReleaseManifest manifest,string path,Action<DownloadProgress> report,CancellationToken cancellationToken)=>RetryAsync(async token=>{await using var file=new FileStream(path,FileMode.Create,FileAccess.Write,FileShare.None,65536,FileOptions.SequentialScan|FileOptions.Asynchronous);var timer=Stopwatch.StartNew();report(new DownloadProgress(0,manifest.Size,0));using var response=await WithInactivityAsync(ct=>SendAsync(manifest.Url,LauncherError.DownloadFailed,ct),token).ConfigureAwait(false);
        // A declared length that differs from the manifest is not retried, since another request
        // would likely give the same answer.
        if(response.Content.Headers.ContentLength is {} declared&&declared!=manifest.Size)throw new LauncherFailure(LauncherError.SizeMismatch,false,null);
        await using var source=await WithInactivityAsync(ct=>response.Content.ReadAsStreamAsync(ct),token).ConfigureAwait(false);var buffer=new byte[65536];long total=0;
        // Speed is in bytes per second, for example 3,000,000 bytes after 1.5 s gives 2,000,000.
        // Math.Max prevents division by zero at the start.
        while(true){var read=await WithInactivityAsync(ct=>source.ReadAsync(buffer,ct).AsTask(),token).ConfigureAwait(false);if(read==0)break;total+=read;if(total>manifest.Size)throw new LauncherFailure(LauncherError.SizeMismatch,false,null);await file.WriteAsync(buffer.AsMemory(0,read),token).ConfigureAwait(false);report(new DownloadProgress(total,manifest.Size,total/Math.Max(0.001,timer.Elapsed.TotalSeconds)));}
        // A short body is retryable because the connection may have ended early, while an
        // oversized body is not.
        if(total!=manifest.Size)throw new LauncherFailure(LauncherError.SizeMismatch,true,null);await file.FlushAsync(token).ConfigureAwait(false);return true;},cancellationToken);

    /// <summary>
    /// Checking the length first avoids hashing a file of the wrong size.
    /// </summary>
    internal static async Task VerifyAsync(ReleaseManifest manifest,string path,CancellationToken token){await using var file=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,65536,FileOptions.SequentialScan|FileOptions.Asynchronous);if(file.Length!=manifest.Size)throw new LauncherFailure(LauncherError.SizeMismatch,false,null);
        var hash=await System.Security.Cryptography.SHA256.HashDataAsync(file,token).ConfigureAwait(false);if(!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(hash,manifest.Hash))throw new LauncherFailure(LauncherError.ChecksumMismatch,false,null);}

    private async Task<T>RetryAsync<T>(Func<CancellationToken,Task<T>>attempt,CancellationToken token){for(int retry=0;;retry++){token.ThrowIfCancellationRequested();
        // The delays are 2 << retry seconds, that is 2, 4 and 8. When retry reaches 3 the filter
        // fails and the error propagates, giving four attempts in total. onRetry receives the
        // 1-based retry number.
        try{return await attempt(token).ConfigureAwait(false);}catch(LauncherFailure error) when(error.Retryable&&retry<3&&!token.IsCancellationRequested){onRetry(error.Error,retry+1);await Task.Delay(TimeSpan.FromSeconds(2<<retry),clock,token).ConfigureAwait(false);}}}
    /// <summary>
    /// Each call starts a fresh timer, so the limit measures idle time for a single step.
    /// </summary>
    private async Task<T>WithInactivityAsync<T>(Func<CancellationToken,Task<T>>operation,CancellationToken token){using var timeout=new CancellationTokenSource(DownloadInactivity,clock);using var linked=CancellationTokenSource.CreateLinkedTokenSource(token,timeout.Token);
        try{return await operation(linked.Token).ConfigureAwait(false);}catch(OperationCanceledException error) when(!token.IsCancellationRequested){throw new LauncherFailure(LauncherError.DownloadFailed,true,error);}catch(IOException error){throw new LauncherFailure(LauncherError.DownloadFailed,true,error);}catch(HttpRequestException error){throw NetworkFailure(LauncherError.DownloadFailed,error);}}
    /// <summary>
    /// ResponseHeadersRead returns once headers arrive, so the body can be streamed. Only 200
    /// succeeds, and 408, 429 and the listed 5xx codes count as transient.
    /// </summary>
    private async Task<HttpResponseMessage>SendAsync(Uri uri,LauncherError category,CancellationToken token){using var request=new HttpRequestMessage(HttpMethod.Get,uri);var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,token).ConfigureAwait(false);if(response.StatusCode==HttpStatusCode.OK)return response;int status=(int)response.StatusCode;response.Dispose();throw new LauncherFailure(category,status is 408 or 429 or 500 or 502 or 503 or 504,null);}
    /// <summary>
    /// Only connection-level failures are retryable; protocol or other request errors are not.
    /// </summary>
    private static LauncherFailure NetworkFailure(LauncherError category,HttpRequestException error)=>new(category,error.HttpRequestError is HttpRequestError.Unknown or HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError or HttpRequestError.ResponseEnded,error);
}
