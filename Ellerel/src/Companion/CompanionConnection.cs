/*
 * Sends a document envelope to a companion HTTP server on the local machine, and starts the
 * companion process first if it does not answer. SendAsync probes api/ping through
 * IsCompanionListeningAsync. If nothing answers and launching is allowed, TryLaunch starts the
 * executable and WaitUntilListeningAsync polls until the server answers or the connect timeout
 * passes. The envelope is then POSTed as JSON to api/document. All requests share one static
 * HttpClient. Failures are reported through Warn and become false, while caller cancellation
 * reaches the caller as an exception.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Ellerel.CompanionProtocol;

namespace Ellerel.Companion;

// Preview flow: probe -> auto-launch companion -> POST.
internal static class CompanionConnection
{
    // Overrides the companion executable path (tests, non-standard
    // installations); plain name on PATH is the default.
    private const string EXECUTABLE_PATH_ENVIRONMENT_VARIABLE = "ELLEREL_COMPANION_PATH";
    /// <summary>
    /// Serves both as the app name a ping reply must carry and as the last fallback launch path.
    /// </summary>
    private const string EXECUTABLE_NAME = "ellerel-companion";

    /// <summary>
    /// The 30-second timeout bounds the POST; pings get their own shorter limit from a linked
    /// token.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    // Returns false on any failure; diagnostics are written to stderr so a
    // host's captured stdout stays clean.
    public static async Task<bool> SendAsync(DocumentEnvelope envelope, CompanionOptions options, CancellationToken cancellationToken)
    {
        var baseUri = new Uri($"http://127.0.0.1:{options.Port}");

        if (!await IsCompanionListeningAsync(baseUri, cancellationToken).ConfigureAwait(false))
        {
            if (!options.LaunchIfNotRunning)
            {
                Warn($"companion app is not reachable on port {options.Port} and auto-launch is disabled.");
                return false;
            }

            // TryLaunch has already warned when it returns false.
            if (!TryLaunch(options))
                return false;

            // A successful start only means the process exists, not that its server is accepting
            // requests yet, so the port is polled.
            if (!await WaitUntilListeningAsync(baseUri, options.ConnectTimeout, cancellationToken).ConfigureAwait(false))
            {
                Warn($"companion app did not become reachable on port {options.Port} within {options.ConnectTimeout.TotalSeconds:0} seconds.");
                return false;
            }
        }

        try
        {
            // Caller cancellation is not caught here, so it reaches the caller, while HTTP failures
            // and the client timeout become false.
            using var response = await Http.PostAsJsonAsync(new Uri(baseUri, "api/document"), envelope, CompanionJson.Options, cancellationToken).ConfigureAwait(false);
            // Any non-2xx status counts as rejection; a 400 reply, for example, is reported as
            // "HTTP 400".
            if (!response.IsSuccessStatusCode)
            {
                Warn($"companion app rejected the document: HTTP {(int)response.StatusCode}.");
                return false;
            }

            return true;
        }
        catch (Exception exception) when (exception is HttpRequestException || (exception is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            Warn("failed to push the document to the companion app: " + exception.Message);
            return false;
        }
    }

    private static async Task<bool> IsCompanionListeningAsync(Uri baseUri, CancellationToken cancellationToken)
    {
        try
        {
            using var pingTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Each probe is capped at 2 seconds, and the link keeps caller cancellation in effect.
            pingTimeout.CancelAfter(TimeSpan.FromSeconds(2));

            var ping = await Http.GetFromJsonAsync<PingResponse>(new Uri(baseUri, "api/ping"), CompanionJson.Options, pingTimeout.Token).ConfigureAwait(false);
            // A JSON null reply or a different App value means some other server holds the port.
            if (ping?.App != EXECUTABLE_NAME)
            {
                Warn($"port {baseUri.Port} is in use by another process; configure a different port via CompanionOptions.Port.");
                return false;
            }

            return true;
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException)
        {
            // Caller cancellation is rethrown. A refused connection or the 2-second cap gives
            // false without a warning, since an idle port is expected before launch.
            cancellationToken.ThrowIfCancellationRequested();
            return false;
        }
        catch (JsonException)
        {
            // A reply that is not JSON comes from another process too.
            Warn($"port {baseUri.Port} is in use by another process; configure a different port via CompanionOptions.Port.");
            return false;
        }
    }

    private static async Task<bool> WaitUntilListeningAsync(Uri baseUri, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // With a 10-second timeout the deadline is 10000 ms ahead, but a probe started just before
        // it can run up to 2 s past it.
        var deadline = Environment.TickCount64 + (long)timeout.TotalMilliseconds;
        while (Environment.TickCount64 < deadline)
        {
            if (await IsCompanionListeningAsync(baseUri, cancellationToken).ConfigureAwait(false))
                return true;

            // A cancelled delay throws, so cancellation ends the wait instead of returning false.
            await Task.Delay(TimeSpan.FromMilliseconds(250), cancellationToken).ConfigureAwait(false);
        }

        return false;
    }

    private static bool TryLaunch(CompanionOptions options)
    {
        // The explicit option wins, then the environment variable, then the bare name looked up on
        // PATH.
        var path = options.CompanionExecutablePath ?? Environment.GetEnvironmentVariable(EXECUTABLE_PATH_ENVIRONMENT_VARIABLE) ?? EXECUTABLE_NAME;
        try
        {
            // Disposing the Process object only releases its handle; the companion keeps running.
            using var process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = false });
            if (process is null)
            {
                Warn($"could not start the companion app from '{path}'.");
                return false;
            }

            return true;
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Warn($"could not start the companion app from '{path}': {exception.Message} " + $"Set CompanionOptions.CompanionExecutablePath or the {EXECUTABLE_PATH_ENVIRONMENT_VARIABLE} environment variable.");
            return false;
        }
    }

    private static void Warn(string message)
        => Console.Error.WriteLine("[Ellerel] Preview skipped: " + message);
}
