// Builds a small document, writes it as PDF, DOCX, XLSX and HTML to the folder given, and with
// --preview shows it in the companion.
using Ellerel.Companion;
using Ellerel.Core;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: Ellerel.Example <output folder> [--preview]");
    return 1;
}

// A 2x2 PNG, so the example needs no file of its own.
byte[] logo = Convert.FromBase64String(
    "iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAIAAAD91JpzAAAAEElEQVR4nGM4IScHRAwQCgAfJgQRoo8irwAAAABJRU5ErkJggg==");

var document = Document.Create(doc => doc
    .Metadata(new DocumentMetadata(Title: "Quarterly report", Author: "Ellerel"))
    .PageSize(PageSize.A4)
    .Margin(40)
    .Footer(footer => footer.Paragraph(p => p.PageXofY()))
    .Paragraph(p => p.Text("Quarterly report", new TextStyle(FontSize: 18, FontWeight: FontWeight.BOLD))).Heading(1)
    .Paragraph(p => p.Text("Revenue grew in every region; ").Span("the north", new TextStyle(Italic: true)).Span(" led."))
    .Table(t => t
        .Columns(2)
        .Header(r => r.Cell("Region").Cell("Revenue"))
        .Row(r => r.Cell("North").Cell("1,200"))
        .Row(r => r.Cell("South").Cell("950")))
    .List(l => l.Kind(ListKind.ORDERED).Item("Open new stores").Item("Hire two engineers"))
    .Image(logo, width: 40));

Directory.CreateDirectory(args[0]);
foreach (var format in new[] { OutputFormat.PDF, OutputFormat.DOCX, OutputFormat.XLSX, OutputFormat.HTML })
{
    var path = Path.Combine(args[0], "report." + format.ToString().ToLowerInvariant());
    File.WriteAllBytes(path, document.Render(format));
    Console.WriteLine(path);
}

if (args.Contains("--preview"))
{
    document.ShowInCompanion();
}

return 0;
