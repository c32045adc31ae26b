/*
 * Shared helpers for the app tests: an Avalonia headless host, free loopback ports, a hand-built
 * PDF, a fixed sample envelope, and a loop that waits on UI work. Envelope embeds the output of
 * Pdf, so its page sizes and hitboxes match that PDF's 612 by 792 pt pages.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using Ellerel.CompanionProtocol;

[assembly: AvaloniaTestApplication(typeof(Ellerel.Companion.App.Tests.TestSupport))]

namespace Ellerel.Companion.App.Tests;

internal static class TestSupport
{
    /// <summary>
    /// Headless drawing is turned off, so rendering goes through Skia.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    public static int FreePort()
    {
        // Port 0 makes the OS pick an unused loopback port; the listener is stopped before
        // returning so the caller can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>A plain PDF with one 612 x 792 pt page per text.</summary>
    public static byte[] Pdf(params string[] pageTexts)
    {
        // Object numbers are list index plus one: 1 is the catalog, 2 is a placeholder for the
        // page tree filled in once all kids are known, 3 is the font.
        var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
        var kids = new List<string>();
        foreach (var text in pageTexts)
        {
            var content = $"BT /F1 24 Tf 72 720 Td ({text}) Tj ET";
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
            // After the stream is added, objects.Count equals its object number; for the first
            // text the stream is object 4 and this page is object 5.
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> /Contents {objects.Count} 0 R >>");
            kids.Add($"{objects.Count} 0 R");
        }
        objects[1] = $"<< /Type /Pages /Kids [{string.Join(' ', kids)}] /Count {kids.Count} >>";

        // Each text is pure ASCII, so StringBuilder lengths equal byte offsets, which the xref
        // table needs.
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Count; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        // Entry 0 is the required free-list head; each offset is padded to ten digits to fit the
        // fixed-width xref format.
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    /// <summary>
    /// Two pages; a table (3) holding a paragraph (4) on page 2, a paragraph (2) on page 1, and an
    /// issue on the nested paragraph plus one on an element the tree does not have.
    /// </summary>
    public static DocumentEnvelope Envelope(string? sourceFile = null)
    {
        // With no source file, source lines are null; otherwise each node's line is its id times
        // ten, e.g. node 4 gets 40.
        TreeNodeDto Node(int id, string kind, string text, params TreeNodeDto[] children) =>
            new(id, kind, text, sourceFile!, sourceFile is null ? null : id * 10, text, children);
        var tree = Node(1, "Document", "",
            Node(2, "Paragraph", "Hello page one"),
            Node(3, "Table", "", Node(4, "Paragraph", "Hello page two")));
        return new DocumentEnvelope(CompanionProtocolInfo.VERSION, "Test", Convert.ToBase64String(Pdf("One", "Two")),
            [new PageDto(612, 792), new PageDto(612, 792)], tree,
            [new HitboxDto(2, 0, 72, 50, 200, 30), new HitboxDto(3, 1, 60, 40, 400, 100), new HitboxDto(4, 1, 72, 50, 150, 30)],
            [new IssueDto(4, IssueKinds.HORIZONTAL_OVERFLOW, "Too wide", 1), new IssueDto(99, IssueKinds.TEXT_OVERFLOW, "Lost", null)]);
    }

    /// <summary>Runs UI jobs until the condition holds, for work that finishes on a pool thread.</summary>
    public static void WaitFor(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            // The deadline is twenty seconds; past it the assertion fails the test.
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            // Running queued dispatcher jobs lets UI-thread continuations posted by pool-thread
            // work execute, so the condition can change.
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
    }
}
