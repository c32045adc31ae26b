/*
 * Tests the PDF render options: the conformance standard, AES encryption, file attachments and
 * Factur-X invoices, plus a custom renderer and the validation that refuses contradictory options.
 * Each test renders the shared Invoice document with different PdfRenderOptions and reads the
 * result as raw Latin-1 text or through PdfPig's object structure. Resolve, Get and Attachments
 * walk the catalog's dictionaries, following indirect references. AssertNoHolesInXref checks that
 * every object number in the last cross-reference table is written.
 */
using System.Text;
using System.Text.RegularExpressions;
using Ellerel.Core;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Filters;
using UglyToad.PdfPig.Tokens;

namespace Ellerel.Tests;

public class PdfOptionsTests
{
    /// <summary>
    /// Built once and shared by every test; its one paragraph is the text that the page checks
    /// expect.
    /// </summary>
    private static readonly Document Invoice = Document.Create(d => d.PageSize(PageSize.A4)
        .Metadata(new DocumentMetadata("Invoice 42", "Ann Author", "Billing"))
        .Paragraph(p => p.Text("Invoice body text")));

    private static readonly byte[] InvoiceXml = Encoding.UTF8.GetBytes(
        "<?xml version=\"1.0\"?><rsm:CrossIndustryInvoice xmlns:rsm=\"urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100\"/>");

    /// <summary>
    /// A shared attachment that the validation test copies with 'with', breaking one field at a
    /// time.
    /// </summary>
    private static readonly PdfAttachment Data = new("data.csv", "a,b\n1,2\n"u8.ToArray(), "text/csv", PdfAttachmentRelationship.SUPPLEMENT, "Raw data");

    private static byte[] Render(PdfRenderOptions options) => Invoice.Render(OutputFormat.PDF, options);

    /// <summary>
    /// The first 8 bytes are the version header, such as %PDF-1.7.
    /// </summary>
    private static string Header(byte[] pdf) => Encoding.ASCII.GetString(pdf, 0, 8);

    /// <summary>
    /// An indirect reference is followed to the object it points to, and direct tokens pass through
    /// unchanged.
    /// </summary>
    private static IToken Resolve(PdfDocument pdf, IToken token) =>
        token is IndirectReferenceToken reference ? pdf.Structure.GetObject(reference.Data).Data : token;

    /// <summary>
    /// Returns null when the key is absent, and throws InvalidCastException naming the key when the
    /// resolved token has another type.
    /// </summary>
    private static T Get<T>(PdfDocument pdf, DictionaryToken dictionary, string key) where T : class, IToken =>
        dictionary.TryGet(NameToken.Create(key), out var token) ? Resolve(pdf, token) as T ?? throw new InvalidCastException(key) : null!;

    /// <summary>
    /// Returns empty when there is no XMP stream, so the DoesNotContain checks still pass.
    /// </summary>
    private static string Xmp(PdfDocument pdf) => pdf.TryGetXmpMetadata(out var xmp) ? xmp.GetXDocument().ToString() : "";

    /// <summary>Every object number from 1 to the trailer's /Size - 1 is in use: the xref has no free entry but 0.</summary>
    private static void AssertNoHolesInXref(byte[] pdf)
    {
        var text = Encoding.Latin1.GetString(pdf);
        // Slices the last xref section, between the final "\nxref" and the final "trailer".
        var xref = text[text.LastIndexOf("\nxref", StringComparison.Ordinal)..text.LastIndexOf("trailer", StringComparison.Ordinal)];
        // Each entry is a 10-digit offset, a 5-digit generation and n or f, and exactly one f
        // entry is allowed: object 0.
        Assert.Single(Regex.Matches(xref, @"\d{10} \d{5} f"));
        var size = int.Parse(Regex.Match(text[text.LastIndexOf("trailer", StringComparison.Ordinal)..], @"/Size (\d+)").Groups[1].Value);
        // Objects 1 to Size - 1 must all be in use; with /Size 12 that is 11 n entries.
        Assert.Equal(size - 1, Regex.Matches(xref, @"\d{10} \d{5} n").Count);
    }

    [Theory]
    [InlineData(PdfStandard.PDF_A2, "%PDF-1.7", "2")]
    [InlineData(PdfStandard.PDF_A4, "%PDF-2.0", "4")]
    [InlineData(PdfStandard.PDF20, "%PDF-2.0", null)]
    public void Standard_SetsTheHeaderXmpIdentificationAndOutputIntent(PdfStandard standard, string header, string? part)
    {
        var bytes = Render(new PdfRenderOptions { Standard = standard });

        Assert.Equal(header, Header(bytes));
        AssertNoHolesInXref(bytes);
        using var pdf = PdfDocument.Open(bytes);
        Assert.Equal("Invoice body text", string.Join(" ", pdf.GetPage(1).GetWords().Select(w => w.Text)));
        var catalog = pdf.Structure.Catalog.CatalogDictionary;
        var intents = Get<ArrayToken>(pdf, catalog, "OutputIntents");
        // Plain PDF 2.0 has no part number, so it carries no output intent and no PDF/A
        // identification.
        if (part is null)
        {
            Assert.Null(intents);
            Assert.DoesNotContain("pdfaid", Xmp(pdf));
            return;
        }

        Assert.Contains($"<pdfaid:part>{part}</pdfaid:part>", Xmp(pdf));
        var intent = (DictionaryToken)Resolve(pdf, Assert.Single(intents.Data));
        // GTS_PDFA1 is the output intent subtype that all PDF/A parts use.
        Assert.Equal("GTS_PDFA1", Get<NameToken>(pdf, intent, "S").Data);
        var profile = (StreamToken)Resolve(pdf, intent.Data["DestOutputProfile"]);
        var icc = profile.Decode(DefaultFilterProvider.Instance).ToArray();
        // An ICC profile has its signature "acsp" at offset 36 and its colour space at offset 16,
        // here RGB.
        Assert.Equal("acsp", Encoding.ASCII.GetString(icc, 36, 4));
        Assert.Equal("RGB ", Encoding.ASCII.GetString(icc, 16, 4));
    }

    [Fact]
    public void Encryption_NeedsAPasswordToOpen_AndCarriesAes256WithThePermissionsSet()
    {
        var bytes = Render(new PdfRenderOptions
        {
            Standard = PdfStandard.PDF20,
            Encryption = new PdfEncryption { UserPassword = "user", OwnerPassword = "owner", Permissions = PdfPermissions.PRINT | PdfPermissions.COPY_CONTENT },
        });

        // Without a password PdfPig fails to read the page; any exception type is accepted.
        Assert.ThrowsAny<Exception>(() => PdfDocument.Open(bytes).GetPage(1));
        foreach (var password in new[] { "user", "owner" })
        {
            using var pdf = PdfDocument.Open(bytes, new ParsingOptions { Password = password });
            Assert.Equal("Invoice body text", string.Join(" ", pdf.GetPage(1).GetWords().Select(w => w.Text)));
        }

        var text = Encoding.Latin1.GetString(bytes);
        // Matches lazily from the Standard security handler's filter to the end of its object,
        // without crossing a % sign.
        var encrypt = Regex.Match(text, @"/Filter /Standard[^%]*?endobj").Value;
        // V 5, R 6 and the AESV3 crypt filter together mean 256-bit AES.
        Assert.Contains("/V 5", encrypt);
        Assert.Contains("/R 6", encrypt);
        Assert.Contains("/CFM /AESV3", encrypt);
        var permissions = int.Parse(Regex.Match(encrypt, @"/P (-?\d+)").Groups[1].Value);
        // The mask keeps the permission bits with values 4 to 2048 except 64 and 128. Only print
        // (4) and copy (16) may be set, so the masked value is 20.
        Assert.Equal(4 | 16, permissions & 0b1111_0011_1100);
    }

    private static IReadOnlyList<(string Name, DictionaryToken Spec, byte[] Bytes, string Subtype)> Attachments(PdfDocument pdf)
    {
        var catalog = pdf.Structure.Catalog.CatalogDictionary;
        // Reads the catalog's /AF array in order. Each file spec gives the name in /F and the
        // stream under /EF /F, and that stream's /Subtype holds the MIME type.
        return Get<ArrayToken>(pdf, catalog, "AF").Data.Select(reference =>
        {
            var spec = (DictionaryToken)Resolve(pdf, reference);
            var stream = (StreamToken)Resolve(pdf, Get<DictionaryToken>(pdf, spec, "EF").Data["F"]);
            return (Get<StringToken>(pdf, spec, "F").Data, spec, stream.Decode(DefaultFilterProvider.Instance).ToArray(),
                Get<NameToken>(pdf, stream.StreamDictionary, "Subtype").Data);
        }).ToList();
    }

    [Theory]
    [InlineData(PdfStandard.PDF_A3)]
    [InlineData(PdfStandard.PDF20)]
    public void Attachments_AreListedWithTheirMetadataAndComeBackUnchanged(PdfStandard standard)
    {
        var photo = new PdfAttachment("photo.png", Images.Png(), "image/png", PdfAttachmentRelationship.SOURCE);
        var bytes = Render(new PdfRenderOptions { Standard = standard, Attachments = [Data, photo] });

        AssertNoHolesInXref(bytes);
        using var pdf = PdfDocument.Open(bytes);
        var attachments = Attachments(pdf);
        // The order in /AF follows the order of Attachments.
        Assert.Equal(["data.csv", "photo.png"], attachments.Select(a => a.Name));
        Assert.Equal(Data.Content, attachments[0].Bytes);
        Assert.Equal(photo.Content, attachments[1].Bytes);
        Assert.Equal(["text/csv", "image/png"], attachments.Select(a => a.Subtype));
        Assert.Equal(["Supplement", "Source"], attachments.Select(a => Get<NameToken>(pdf, a.Spec, "AFRelationship").Data));
        // Desc may be a literal or a hex string, so it is read through the shared string-data
        // interface.
        Assert.Equal("Raw data", Get<IDataToken<string>>(pdf, attachments[0].Spec, "Desc").Data);
        // PdfPig's own embedded-file lookup finds both files as well.
        Assert.True(pdf.Advanced.TryGetEmbeddedFiles(out var embedded));
        Assert.Equal(2, embedded.Count);
    }

    [Theory]
    [InlineData(FacturXProfile.EN16931, "factur-x.xml", "EN 16931")]
    [InlineData(FacturXProfile.X_RECHNUNG, "xrechnung.xml", "XRECHNUNG")]
    public void FacturX_AttachesTheInvoiceFirstAsAlternative_AndNamesTheProfileInXmp(FacturXProfile profile, string fileName, string level)
    {
        var bytes = Render(new PdfRenderOptions { Standard = PdfStandard.PDF_A3, FacturX = new FacturXOptions(InvoiceXml, profile), Attachments = [Data] });

        AssertNoHolesInXref(bytes);
        using var pdf = PdfDocument.Open(bytes);
        var attachments = Attachments(pdf);
        // The invoice XML comes first, under the file name its profile requires, ahead of the
        // user's attachments.
        Assert.Equal([fileName, "data.csv"], attachments.Select(a => a.Name));
        Assert.Equal(InvoiceXml, attachments[0].Bytes);
        Assert.Equal("Alternative", Get<NameToken>(pdf, attachments[0].Spec, "AFRelationship").Data);
        var xmp = Xmp(pdf);
        Assert.Contains($"<fx:DocumentFileName>{fileName}</fx:DocumentFileName>", xmp);
        Assert.Contains($"<fx:ConformanceLevel>{level}</fx:ConformanceLevel>", xmp);
        // The fx schema is also declared through a pdfaSchema extension entry.
        Assert.Contains("<pdfaSchema:prefix>fx</pdfaSchema:prefix>", xmp);
    }

    private sealed class UpperCaseText : IDocumentRenderer
    {
        /// <summary>
        /// Joins the upper-cased content of each Text child of each top-level paragraph, with no
        /// separators.
        /// </summary>
        public byte[] Render(Document document) => Encoding.UTF8.GetBytes(string.Concat(document.Elements.OfType<Paragraph>()
            .SelectMany(p => p.Children.OfType<Text>()).Select(t => t.Content.ToUpperInvariant())));
    }

    [Fact]
    public void CustomRenderer_ReturnsItsOwnBytes()
    {
        // The one paragraph upper-cases to the expected bytes, so Render returns the renderer's
        // output as it is.
        Assert.Equal("INVOICE BODY TEXT"u8.ToArray(), Invoice.Render(new UpperCaseText()));
    }

    [Fact]
    public void ValidatePdfOptions_RefusesContradictoryOptions_AndPassesValidOnes()
    {
        // Each refused case throws ArgumentException from Render.
        void Refused(OutputFormat format, PdfRenderOptions options) => Assert.Throws<ArgumentException>(() => Invoice.Render(format, options));
        var facturX = new FacturXOptions(InvoiceXml, FacturXProfile.BASIC);

        // PDF options are refused with a non-PDF format.
        Refused(OutputFormat.DOCX, new PdfRenderOptions());
        // PDF/A-3 cannot be encrypted.
        Refused(OutputFormat.PDF, new PdfRenderOptions { Standard = PdfStandard.PDF_A3, Encryption = new PdfEncryption { UserPassword = "u" } });
        // Encryption with neither password set is refused.
        Refused(OutputFormat.PDF, new PdfRenderOptions { Standard = PdfStandard.PDF20, Encryption = new PdfEncryption() });
        // PDF/A-2 takes no attachments.
        Refused(OutputFormat.PDF, new PdfRenderOptions { Standard = PdfStandard.PDF_A2, Attachments = [Data] });
        // Factur-X needs PDF/A-3, not plain PDF 2.0.
        Refused(OutputFormat.PDF, new PdfRenderOptions { Standard = PdfStandard.PDF20, FacturX = facturX });
        // Empty XML, empty or non-ASCII file names, empty content, an empty MIME type and a
        // repeated attachment are each refused.
        Refused(OutputFormat.PDF, new PdfRenderOptions { Standard = PdfStandard.PDF_A3, FacturX = facturX with { XmlContent = [] } });
        Refused(OutputFormat.PDF, new PdfRenderOptions { Standard = PdfStandard.PDF_A3, Attachments = [Data with { FileName = "" }] });
        Refused(OutputFormat.PDF, new PdfRenderOptions { Standard = PdfStandard.PDF_A3, Attachments = [Data with { FileName = "daten-ä.csv" }] });
        Refused(OutputFormat.PDF, new PdfRenderOptions { Standard = PdfStandard.PDF_A3, Attachments = [Data with { Content = [] }] });
        Refused(OutputFormat.PDF, new PdfRenderOptions { Standard = PdfStandard.PDF_A3, Attachments = [Data with { MimeType = "" }] });
        Refused(OutputFormat.PDF, new PdfRenderOptions { Standard = PdfStandard.PDF_A3, Attachments = [Data, Data] });
        // A user attachment may not take the file name that the Factur-X invoice is stored under.
        var collision = Assert.Throws<ArgumentException>(() => Invoice.Render(OutputFormat.PDF,
            new PdfRenderOptions { Standard = PdfStandard.PDF_A3, FacturX = facturX, Attachments = [Data with { FileName = "factur-x.xml" }] }));
        Assert.Contains("reserved by the FacturX option", collision.Message);

        // Valid combinations render: on PDF/A-3, Factur-X with a further attachment; on PDF 2.0,
        // an attachment with only an owner password.
        Assert.NotEmpty(Invoice.Render(OutputFormat.PDF, new PdfRenderOptions
        {
            Standard = PdfStandard.PDF_A3, FacturX = facturX, Attachments = [Data],
        }));
        Assert.NotEmpty(Invoice.Render(OutputFormat.PDF, new PdfRenderOptions
        {
            Standard = PdfStandard.PDF20, Attachments = [Data], Encryption = new PdfEncryption { OwnerPassword = "o" },
        }));
    }
}
