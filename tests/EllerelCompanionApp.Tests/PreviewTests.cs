/*
 * These tests push documents built with the library to the app's DocumentServer and check what
 * arrives. PushAsync starts a server on a free port and hands back the first envelope the server
 * reports, so each test sees the PDF, pages, tree, hitboxes and issues one push produced. Walk
 * flattens the element tree so hitbox and issue ids can be matched to nodes. The last test only
 * redirects standard error and checks the warnings written when no server or a foreign one
 * answers.
 */
using System.Net;
using System.Runtime.CompilerServices;
using Ellerel.Companion;
using Ellerel.Companion.App.Services;
using Ellerel.Core;
using Envelope = Ellerel.CompanionProtocol.DocumentEnvelope;
using TreeNode = Ellerel.CompanionProtocol.TreeNodeDto;

namespace Ellerel.Companion.App.Tests;

/// <summary>The library's preview pushed to the app's own server.</summary>
public class PreviewTests
{
    /// <summary>
    /// The compiler fills in the caller's line number, so a test can record where it calls a
    /// builder method.
    /// </summary>
    private static int Line([CallerLineNumber] int line = 0) => line;

    private static async Task<Envelope> PushAsync(Document document)
    {
        var port = TestSupport.FreePort();
        var received = new TaskCompletionSource<Envelope>();
        // TrySetResult lets any later envelopes pass without throwing once the first one has
        // completed the task.
        using var server = new DocumentServer(port, envelope => received.TrySetResult(envelope));
        server.Start();
        await document.ShowInCompanionAsync(new CompanionOptions { Port = port, LaunchIfNotRunning = false });
        // The ten-second limit makes a missing push fail the test instead of hanging it.
        return await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Pre-order: each node comes before its descendants, depth first, so the root is the first
    /// item.
    /// </summary>
    private static IEnumerable<TreeNode> Walk(TreeNode node) => node.Children.SelectMany(Walk).Prepend(node);

    [Fact]
    public async Task ShowInCompanion_PushesPdfTreeHitboxesAndSourceLines()
    {
        var line = 0;
        var document = Document.Create(doc =>
        {
            // Line() returns this line's number, so adding one gives the line of the Paragraph
            // call below; the test expects the paragraph node to report that line and this file's
            // path.
            line = Line() + 1;
            doc.PageSize(PageSize.A4).Paragraph(p => p.Text("Hello preview"));
        });

        var envelope = await PushAsync(document);

        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(envelope.PdfBase64), 0, 4));
        // A4 in PDF points is 595 by 842, and the single paragraph must fit on one page.
        Assert.Equal(new Ellerel.CompanionProtocol.PageDto(595, 842), Assert.Single(envelope.Pages));
        var nodes = Walk(envelope.Tree!).ToList();
        var ids = nodes.Select(n => n.Id).ToHashSet();
        Assert.NotEmpty(envelope.Hitboxes);
        // Every hitbox must point at a node that really exists in the pushed tree.
        Assert.All(envelope.Hitboxes, h => Assert.Contains(h.ElementId, ids));
        var paragraph = Assert.Single(nodes, n => n.Kind == "Paragraph");
        Assert.Equal((CallerFile(), line), (paragraph.SourceFile, paragraph.SourceLine));
    }

    private static string CallerFile([CallerFilePath] string file = "") => file;

    [Fact]
    public async Task OverWideTable_ComesWithAHorizontalOverflowIssue()
    {
        var document = Document.Create(doc => doc
            .PageSize(PageSize.A4)
            .Table(t => t.Columns(c => c.FixedColumn(400).FixedColumn(400)).Row(r => r.Cell("a").Cell("b"))));

        var envelope = await PushAsync(document);

        var table = Assert.Single(Walk(envelope.Tree!), n => n.Kind == "Table");
        Assert.Contains(envelope.Issues, issue => issue.ElementId == table.Id && issue.Kind == "HorizontalOverflow");
    }

    [Fact]
    public async Task NothingOrAnotherProgramListening_SkipsThePreviewWithAWarning()
    {
        var error = new StringWriter();
        // Standard error is captured here and put back in the finally block so later tests write
        // to the real stream.
        var previous = Console.Error;
        Console.SetError(error);
        var port = TestSupport.FreePort();
        using var other = new HttpListener();
        other.Prefixes.Add($"http://127.0.0.1:{port}/");
        other.Start();
        // The listener answers one request with a body that is not JSON, acting as an unrelated
        // program that holds the port.
        _ = Task.Run(async () =>
        {
            var context = await other.GetContextAsync();
            await context.Response.OutputStream.WriteAsync("not json"u8.ToArray());
            context.Response.Close();
        });
        try
        {
            // A second free port with nothing bound to it covers the nothing-listening case.
            await Document.Create(doc => doc.Paragraph(p => p.Text("x")))
                .ShowInCompanionAsync(new CompanionOptions { Port = TestSupport.FreePort(), LaunchIfNotRunning = false });
            await Document.Create(doc => doc.Paragraph(p => p.Text("x")))
                .ShowInCompanionAsync(new CompanionOptions { Port = port, LaunchIfNotRunning = false });
        }
        finally
        {
            Console.SetError(previous);
        }

        Assert.Contains("Preview skipped", error.ToString());
        Assert.Contains($"port {port} is in use by another process", error.ToString());
    }
}
