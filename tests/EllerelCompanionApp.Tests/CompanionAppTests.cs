/*
 * Tests the companion app's HTTP document server, its main window tabs and its PDF rasterizer.
 * Envelopes and PDFs come from TestSupport. Tests marked AvaloniaFact run on Avalonia's headless
 * UI thread, because they create view models.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using Avalonia.Headless.XUnit;
using Ellerel.Companion.App.Services;
using Ellerel.Companion.App.ViewModels;
using Ellerel.Companion.Shared;
using Ellerel.CompanionProtocol;

namespace Ellerel.Companion.App.Tests;

public class CompanionAppTests
{
    [Fact]
    public async Task DocumentServer_AnswersPingAndTakesOnlyValidEnvelopes()
    {
        // A free local port is used, and every accepted envelope is collected in received.
        var port = TestSupport.FreePort();
        var received = new List<DocumentEnvelope>();
        using var server = new DocumentServer(port, received.Add);
        server.Start();
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };

        Assert.Equal("{\"app\":\"ellerel-companion\",\"protocolVersion\":2}", await http.GetStringAsync("/api/ping"));

        var envelope = TestSupport.Envelope();
        var accepted = await http.PostAsJsonAsync("/api/document", envelope, CompanionJson.Options);
        Assert.Equal(HttpStatusCode.NoContent, accepted.StatusCode);
        Assert.Equal("Test", Assert.Single(received).Title);

        // Only protocol version 2 is accepted, so an envelope tagged 3 gets 400.
        var otherVersion = await http.PostAsJsonAsync("/api/document", envelope with { Version = 3 }, CompanionJson.Options);
        var badJson = await http.PostAsync("/api/document", new StringContent("{not json", Encoding.UTF8, "application/json"));
        var unknown = await http.GetAsync("/api/other");
        var fromPage = new HttpRequestMessage(HttpMethod.Post, "/api/document") { Content = JsonContent.Create(envelope, options: CompanionJson.Options) };
        // A request carrying a web page Origin header is refused with 403.
        fromPage.Headers.Add("Origin", "https://example.com");
        Assert.Equal(HttpStatusCode.Forbidden, (await http.SendAsync(fromPage)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, otherVersion.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, badJson.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        // None of the refused requests reached the callback.
        Assert.Single(received);
    }

    [AvaloniaFact]
    public void ReceivedEnvelope_OpensTabWithRasterizedPagesAndTree()
    {
        var window = new MainWindowViewModel();
        window.LoadDocument(TestSupport.Envelope());

        var tab = Assert.Single(window.Tabs);
        Assert.Same(tab, window.SelectedTab);
        Assert.Equal("Document", tab.RootNodes[0].DisplayText);
        // Pages are rasterized after LoadDocument returns, so the test waits until every page has
        // an image.
        TestSupport.WaitFor(() => tab.Pages.All(page => page.Image is not null));
        Assert.Equal(2, tab.Pages.Count);
        Assert.Equal(612, tab.Pages[0].Image!.PixelSize.Width);
        Assert.Equal(792, tab.Pages[1].DisplayHeight);
    }

    [Fact]
    public void RasterizePagesToPng_GivesOnePngPerPageAndRefusesNonPdf()
    {
        var pages = PdfRasterizer.RasterizePagesToPng(TestSupport.Pdf("One", "Two", "Three"), dpi: 36);

        Assert.Equal(3, pages.Count);
        // Each result starts with the PNG signature.
        Assert.All(pages, png => Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], png[..4]));
        var page = Assert.Single(PdfRasterizer.RasterizePagesToPng(TestSupport.Pdf("One")));
        // PNG stores width and height big-endian at bytes 16 and 20. 2550 × 3300 is what a 612 ×
        // 792 pt page gives at 300 dpi, the result here with no dpi given.
        Assert.Equal((2550, 3300), (BinaryPrimitives.ReadInt32BigEndian(page.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(page.AsSpan(20))));
        Assert.Throws<InvalidOperationException>(() => PdfRasterizer.RasterizePagesToPng("not a pdf"u8.ToArray()));
    }

    [AvaloniaFact]
    public void CloseTab_MovesSelectionToNeighbour()
    {
        var window = new MainWindowViewModel();
        for (var i = 0; i < 3; i++) window.LoadDocument(TestSupport.Envelope());
        var (first, middle, last) = (window.Tabs[0], window.Tabs[1], window.Tabs[2]);

        window.SelectedTab = middle;
        // Closing the selected middle tab selects the tab that followed it.
        window.CloseTabCommand.Execute(middle);
        Assert.Same(last, window.SelectedTab);

        // The last tab has no follower, so the selection moves back to the first.
        window.CloseTabCommand.Execute(last);
        Assert.Same(first, window.SelectedTab);
        Assert.Single(window.Tabs);
        Assert.StartsWith("1 document(s) open", window.Status);
    }
}
