/*
 * Renders a document to PDF, builds its element tree and page geometry, and sends them together as
 * one envelope to a companion process. The tree build must come first, because its element-to-id
 * map is handed to the geometry step. Null options fall back to a default CompanionOptions.
 */
using Ellerel.CompanionProtocol;
using Ellerel.Core;
using Ellerel.Layout;

namespace Ellerel.Companion;

public sealed record CompanionOptions
{
    public int Port { get; init; } = CompanionProtocolInfo.DEFAULT_PORT;
    public string? CompanionExecutablePath { get; init; }
    public bool LaunchIfNotRunning { get; init; } = true;
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(10);
}

public static class CompanionPreview
{
    public static void ShowInCompanion(this Document document, CompanionOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Blocks the caller until the push finishes; GetResult rethrows the task's exception
        // directly rather than wrapped in an AggregateException.
        PushAsync(document, options, CancellationToken.None).GetAwaiter().GetResult();
    }

    public static Task ShowInCompanionAsync(
        this Document document,
        CompanionOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        return PushAsync(document, options, cancellationToken);
    }

    private static async Task PushAsync(
        Document document,
        CompanionOptions? options,
        CancellationToken cancellationToken)
    {
        var pdf = DocumentRenderer.Render(document, OutputFormat.PDF);
        var (tree, ownIds) = ElementTreeBuilder.Build(document);
        var geometry = CompanionGeometry.Compute(document, ownIds);
        // The title falls back from the document metadata to the entry assembly's name, which can
        // be null in some hosts, and then to a fixed string.
        var envelope = new DocumentEnvelope(
            Version: CompanionProtocolInfo.VERSION,
            Title: document.Metadata?.Title ?? System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? "Ellerel Document",
            PdfBase64: Convert.ToBase64String(pdf),
            Pages: geometry.Pages,
            Tree: tree,
            Hitboxes: geometry.Hitboxes,
            Issues: geometry.Issues);

        await CompanionConnection
            .SendAsync(envelope, options ?? new CompanionOptions(), cancellationToken)
            .ConfigureAwait(false);
    }
}
