/*
 * Runs a small HTTP endpoint on the loopback address that answers a ping with the app id and
 * protocol version, and accepts posted JSON document envelopes, passing each valid one to the
 * callback given at construction. Start registers the prefix, starts the listener and launches a
 * background accept loop that hands each request to its own task, so the callback can run on
 * thread-pool threads and overlap with itself. Dispose cancels the shared token and stops the
 * listener, which ends the loop.
 */
using Ellerel.CompanionProtocol;

using System.Net;
using System.Text;
using System.Text.Json;

namespace Ellerel.Companion.App.Services;

internal sealed class DocumentServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly CancellationTokenSource _shutdown = new();
    private int _port;
    private Action<DocumentEnvelope>? _onDocument;

    public DocumentServer(int port, Action<DocumentEnvelope> onDocument)
    {
        _port = port;
        _onDocument = onDocument;
    }

    public void Start()
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
        _listener.Start();
        // The loop is started without awaiting it, so Start returns as soon as the listener is
        // listening.
        _ = Task.Run(AcceptLoopAsync);
    }

    private async Task AcceptLoopAsync()
    {
        while (!_shutdown.IsCancellationRequested)
        {
            HttpListenerContext context;
            // Once Dispose stops the listener, the pending accept throws, and the filter turns
            // only that shutdown case into a normal exit from the loop.
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception) when (_shutdown.IsCancellationRequested || !_listener.IsListening)
            {
                break;
            }

            // Each request gets its own task, so a slow callback does not hold up accepting the
            // next request.
            _ = Task.Run(() => HandleRequestAsync(context));
        }
    }

    private async Task HandleRequestAsync(HttpListenerContext context)
    {
        HttpListenerResponse response = context.Response;
        try
        {
            HttpListenerRequest request = context.Request;
            var path = request.Url?.AbsolutePath ?? string.Empty;
            if (request.HttpMethod == "GET" && path == "/api/ping")
            {
                await WriteJsonAsync(response, new PingResponse(CompanionProtocolInfo.APP_ID, CompanionProtocolInfo.VERSION))
                    .ConfigureAwait(false);
                return;
            }
            if (request.HttpMethod == "POST" && path == "/api/document")
            {
                // Browsers add an Origin header to a page's posts; the library's client and curl
                // send none, so a web page cannot push a document.
                if (request.Headers["Origin"] is not null)
                {
                    response.StatusCode = 403;
                    return;
                }
                DocumentEnvelope? document = await JsonSerializer.DeserializeAsync<DocumentEnvelope>(
                        request.InputStream, CompanionJson.Options)
                    .ConfigureAwait(false);
                // Only this protocol version is accepted, the same number the ping reports.
                if (document is null || document.Version != CompanionProtocolInfo.VERSION)
                {
                    response.StatusCode = 400;
                    return;
                }
                // The 204 goes out only after the callback returns; if the callback throws, the
                // request gets 500, or 400 for JSON or I/O exceptions.
                _onDocument!(document);
                response.StatusCode = 204;
                return;
            }
            response.StatusCode = 404;
        }
        catch (Exception exception) when (exception is JsonException or IOException)
        {
            response.StatusCode = 400;
        }
        catch (Exception)
        {
            response.StatusCode = 500;
        }
        finally
        {
            // Every path, including the early returns, closes the response here, which is what
            // sends the status code to the client.
            try { response.Close(); }
            catch (ObjectDisposedException) { }
        }
    }

    private static async Task WriteJsonAsync<T>(HttpListenerResponse response, T payload)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, CompanionJson.Options);
        response.ContentType = "application/json";
        response.ContentEncoding = Encoding.UTF8;
        // The length is set before writing, so the body goes out with a fixed Content-Length.
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
    }

    public void Dispose()
    {
        // Cancelling first makes the accept loop's exception filter see shutdown before Stop makes
        // the pending accept fail.
        _shutdown.Cancel();
        if (_listener.IsListening)
            _listener.Stop();
        _listener.Close();
        _shutdown.Dispose();
    }
}
