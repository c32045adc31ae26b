/*
 * Assembles a complete PDF file as a byte array from pages and resources that have already been
 * rendered. The constructor fixes the document-wide settings. Build then gets an object number for
 * every object from a PdfObjectLayout and writes them in this order: catalog, page tree, pages
 * with their content streams, fonts, images, form XObjects, link annotations, ExtGStates,
 * shadings, attachments, outline, XMP/ICC, Info and Encrypt. Every cross-reference is taken from
 * the layout, so the counts given to the layout must match exactly what the helper methods write.
 * Strings and most stream bytes go through Lit, Txt or Enc, which encrypt them only when an
 * encryptor exists.
 */
using System.IO.Compression;
using System.Text;
using Ellerel.Core;

namespace Ellerel.Renderers.Pdf;

/// <summary>
/// PDF-bestandsopbouwer: schrijft pagina's, fonts, afbeeldingen, annotaties,
/// bijlagen, bladwijzers en metadata als PDF-objecten.
/// </summary>
internal sealed class PdfFileBuilder
{
    private readonly PdfStandard standard;
    /// <summary>
    /// May be null; the creation and modification dates then fall back to the build time, and
    /// Title, Author and Subject are left out.
    /// </summary>
    private readonly Core.DocumentMetadata? metadata;
    private readonly IReadOnlyList<Core.PdfAttachment> attachments;
    private readonly FacturXProfile? facturXProfile;
    /// <summary>
    /// Used only as the catalog /Lang value; when null, no /Lang entry is written.
    /// </summary>
    private readonly string? hyphenationLanguage;
    /// <summary>
    /// When set, Build creates one PdfEncryptor from it, and that encryptor is used for every
    /// encrypted string and stream.
    /// </summary>
    private readonly Core.PdfEncryption? encryption;

    public PdfFileBuilder(
        PdfStandard standard,
        Core.DocumentMetadata? metadata,
        IReadOnlyList<Core.PdfAttachment> attachments,
        FacturXProfile? facturXProfile,
        string? hyphenationLanguage = null,
        Core.PdfEncryption? encryption = null)
    {
        this.standard = standard;
        this.metadata = metadata;
        this.attachments = attachments;
        this.facturXProfile = facturXProfile;
        this.hyphenationLanguage = hyphenationLanguage;
        this.encryption = encryption;
    }

    /// <param name="images">Optionele afbeeldingen aangeleverd door de renderer.</param>
    /// <param name="pageAnnotations">Per pagina een lijst hyperlink-annotaties.</param>
    public byte[] Build(
        IReadOnlyList<PdfPage> pages,
        IReadOnlyList<PdfImageData>? images,
        IReadOnlyList<IReadOnlyList<HyperlinkAnnotation>>? pageAnnotations,
        IReadOnlyDictionary<byte, string>? extGStateNames,
        IReadOnlyCollection<LoadedFont> loadedFonts,
        IReadOnlyList<PdfOutlineNode>? outline = null,
        IReadOnlyList<PdfShadingData>? shadings = null,
        IReadOnlyList<PdfFormXObjectData>? formXObjects = null)
    {
        // The annotation fallback below builds one empty list per page, so allAnnots[i] can be
        // read for every page. A supplied list must have at least one entry per page.
        int pageCount = pages.Count;
        int imageCount = images?.Count ?? 0;
        IReadOnlyList<IReadOnlyList<HyperlinkAnnotation>> allAnnots =
            pageAnnotations ?? Enumerable.Repeat<IReadOnlyList<HyperlinkAnnotation>>(Array.Empty<HyperlinkAnnotation>(), pageCount).ToArray();
        int totalAnnotations = allAnnots.Sum(a => a.Count);
        // Sorting by the alpha byte gives each alpha a fixed index g. Page resources, form XObject
        // resources and the ExtGState objects all map that index to layout.ExtGState(g).
        var orderedGs = extGStateNames == null
            ? new List<KeyValuePair<byte, string>>()
            : extGStateNames.OrderBy(kv => kv.Key).ToList();

        // The ordinal sort by resource name fixes index f. Both the resource dictionary and the
        // font embedding loop use layout.Font(f), so their references agree.
        LoadedFont[] usedFonts = loadedFonts
            .OrderBy(f => f.PdfResourceName, StringComparer.Ordinal)
            .ToArray();

        // The soft-mask count is the number of images with SoftMaskBytes. WriteImageObjects
        // numbers masks with a counter over the same images. For example, 3 images of which 2 have
        // masks reserve 2 mask slots.
        var layout = new PdfObjectLayout(
            pageCount,
            usedFonts.Length,
            imageCount,
            imageCount == 0 ? 0 : images!.Count(i => i.SoftMaskBytes != null),
            totalAnnotations,
            orderedGs.Count,
            shadings?.Count ?? 0,
            attachments.Count,
            outline?.Count ?? 0,
            // PDF/A-4 has no Info dictionary; plain PDF 2.0 has no PDF/A metadata, output intent
            // or ICC profile.
            includeInfoDictionary: standard != PdfStandard.PDF_A4,
            includePdfAScaffolding: standard != PdfStandard.PDF20,
            includeEncrypt: encryption is not null,
            formXObjectCount: formXObjects?.Count ?? 0);
        // Read once, so that when metadata lacks both dates they get the same timestamp.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        DateTimeOffset creationDate = metadata?.CreationDate ?? now;
        DateTimeOffset modificationDate = metadata?.ModificationDate ?? now;

        PdfEncryptor? enc = encryption is null ? null : new PdfEncryptor(encryption);

        // PDF/A-4 and plain PDF 2.0 get the "2.0" version string; every other standard gets "1.7".
        var writer = new PdfObjectWriter(layout.TotalObjects, standard is PdfStandard.PDF_A4 or PdfStandard.PDF20 ? "2.0" : "1.7");

        // The name-tree entry, like the outline, metadata, Info and Encrypt entries, is emitted
        // only when the layout assigned a number to it.
        string namesEntry = layout.EmbeddedFilesNameTree is int en
            ? $" /Names << /EmbeddedFiles {en} 0 R >>"
            : "";

        string outlinesEntry = layout.Outlines is int oe
            ? $" /Outlines {oe} 0 R /PageMode /UseOutlines"
            : "";
        // /Lang marks the text language for tooling that reads the structure
        // (validators, screen readers, accessibility checks).
        string langEntry = hyphenationLanguage is null
            ? ""
            : " /Lang " + Lit(enc, hyphenationLanguage);
        // /AF lists the file specification of each attachment, in attachment order.
        string afEntries = attachments.Count == 0
            ? ""
            : " /AF [" + string.Join(" ", Enumerable.Range(0, attachments.Count)
                .Select(i => $"{layout.FileSpec(i)} 0 R")) + "]";

        // The metadata stream and the output intent are referenced together, keyed on the layout
        // having a Metadata number.
        string metadataEntry = layout.Metadata is int me
            ? $" /Metadata {me} 0 R /OutputIntents [{layout.OutputIntent} 0 R]"
            : "";
        writer.WriteObject(layout.Catalog,
            $"<< /Type /Catalog /Pages {layout.PagesRoot} 0 R{metadataEntry}{namesEntry}{afEntries}{outlinesEntry}{langEntry} >>");

        // /Kids lists the page objects in page order, and /Count equals the number of pages.
        string pageRefs = string.Join(" ", Enumerable.Range(0, pageCount).Select(i => $"{layout.Page(i)} 0 R"));
        writer.WriteObject(layout.PagesRoot, $"<< /Type /Pages /Kids [{pageRefs}] /Count {pageCount} >>");

        // Pagina- en contentobjecten
        WritePageObjects(writer, layout, pages, images, allAnnots, usedFonts, orderedGs, shadings, formXObjects, enc);

        // Fonts
        for (int f = 0; f < usedFonts.Length; f++)
            PdfFontEmbedder.Embed(writer, usedFonts[f], layout.Font(f), enc);

        // Afbeeldingen
        WriteImageObjects(writer, layout, images, enc);
        // Herbruikbare vormen (Form XObjects)
        WriteFormXObjectObjects(writer, layout, formXObjects, orderedGs, enc);

        // Link-annotaties
        WriteAnnotationObjects(writer, layout, allAnnots, enc);

        // Alpha-waarden als ExtGState-objecten
        WriteExtGStateObjects(writer, layout, orderedGs);

        // Axiale verloopschildering (shading) als type-2 shadingobjecten
        WriteShadingObjects(writer, layout, shadings);

        // Embedded files (factuurbijlagen + Factur-X XML + PDF/A-bijlage-relaties)
        WriteAttachmentObjects(writer, layout, attachments, modificationDate, enc);

        // Outline / bladwijzerboom
        WriteOutlineObjects(writer, layout, outline, enc);

        // Metadata streams, XMP en embedded ICC profile (PDF/A)
        WriteMetadataAndColorProfile(writer, layout, creationDate, modificationDate);

        // Info-dictionary
        WriteInfoDictionary(writer, layout, creationDate, modificationDate, enc);

        // Encryptie-dictionary
        if (layout.Encrypt is int ei)
            writer.WriteObject(ei, enc!.BuildEncryptDictionary());

        // The trailer gets /Info only when an Info object exists (not for PDF/A-4) and /Encrypt
        // only when encryption is active.
        string infoEntry = layout.Info is int ie ? $" /Info {ie} 0 R" : "";
        string encryptEntry = layout.Encrypt is int ee ? $" /Encrypt {ee} 0 R" : "";
        return writer.Finish(layout.Catalog, infoEntry + encryptEntry);
    }

    /// <summary>Letterlijke PDF-tekenreeks, versleuteld als encryptie actief is.</summary>
    private static string Lit(PdfEncryptor? enc, string value) =>
        enc is null ? "(" + PdfSyntax.EscapePdfString(value) + ")" : enc.EncryptAsciiString(value);

    /// <summary>
    /// Produces a text-string encoding, used for fields that can hold any Unicode text: titles, /UF
    /// file names, descriptions and outline titles.
    /// </summary>
    private static string Txt(PdfEncryptor? enc, string value) =>
        enc is null ? PdfSyntax.EncodePdfTextString(value) : enc.EncryptTextString(value);

    /// <summary>Stream-inhoud versleutelen (identiteit zonder encryptie).</summary>
    private static byte[] Enc(PdfEncryptor? enc, byte[] data) =>
        enc is null ? data : enc.EncryptBytes(data);

    private static void WritePageObjects(
        PdfObjectWriter writer,
        PdfObjectLayout layout,
        IReadOnlyList<PdfPage> pages,
        IReadOnlyList<PdfImageData>? images,
        IReadOnlyList<IReadOnlyList<HyperlinkAnnotation>> allAnnots,
        LoadedFont[] usedFonts,
        List<KeyValuePair<byte, string>> orderedGs,
        IReadOnlyList<PdfShadingData>? shadings, IReadOnlyList<PdfFormXObjectData>? formXObjects, PdfEncryptor? enc)
    {
        // Built once and shared by every page, so each page lists every font, image, form XObject,
        // ExtGState and shading, whether or not it uses them.
        string resources = BuildResourcesDictionary(layout, images, usedFonts, orderedGs, shadings, formXObjects);

        // Annotation numbers run on from FirstAnnotation across the pages in page order. For
        // example, with 2 links on page 0 and 1 link on page 1, page 0 gets first and first+1 and
        // page 1 gets first+2. WriteAnnotationObjects walks the same order.
        int firstAnnot = layout.FirstAnnotation;
        for (int i = 0; i < pages.Count; i++)
        {
            PdfPage page = pages[i];
            var annots = allAnnots[i];
            string annotsEntry = annots.Count == 0
                ? ""
                : " /Annots [" + string.Join(" ", Enumerable.Range(firstAnnot, annots.Count)
                    .Select(id => $"{id} 0 R")) + "]";
            firstAnnot += annots.Count;

            writer.WriteObject(layout.Page(i),
                $"<< /Type /Page /Parent {layout.PagesRoot} 0 R /MediaBox [0 0 {PdfSyntax.FormatNumber(page.Width)} {PdfSyntax.FormatNumber(page.Height)}] " +
                $"/Resources << {resources} >> /Contents {layout.PageContent(i)} 0 R{annotsEntry} >>");

            // Remove trailing newline
            string content = page.Content.EndsWith('\n') ? page.Content[..^1] : page.Content;
            // Encoding.ASCII turns any non-ASCII character into '?', so content must be pure
            // ASCII. Encryption comes after encoding, and /Length is the encrypted length.
            byte[] contentBytes = Enc(enc, Encoding.ASCII.GetBytes(content));
            writer.WriteStreamObject(layout.PageContent(i), $"<< /Length {contentBytes.Length} >>", contentBytes);
        }
    }

    private static string BuildResourcesDictionary(
        PdfObjectLayout layout,
        IReadOnlyList<PdfImageData>? images,
        LoadedFont[] usedFonts,
        List<KeyValuePair<byte, string>> orderedGs,
        IReadOnlyList<PdfShadingData>? shadings, IReadOnlyList<PdfFormXObjectData>? formXObjects)
    {
        // Font names get a '/' added here, whereas image, form, ExtGState and shading names are
        // inserted exactly as given.
        string fontEntries = string.Join(" ", usedFonts.Select((font, p) =>
            $"/{font.PdfResourceName} {layout.Font(p)} 0 R"));

        string fontResources = usedFonts.Length == 0 ? "" : "/Font << " + fontEntries + " >>";

        var xobjectEntries = new List<string>();
        if (images is not null)
            xobjectEntries.AddRange(
                Enumerable.Range(0, images.Count).Select(i => $"{images[i].ResourceName} {layout.Image(i)} 0 R"));
        if (formXObjects is not null)
            xobjectEntries.AddRange(
                Enumerable.Range(0, formXObjects.Count).Select(i => $"{formXObjects[i].ResourceName} {layout.FormXObject(i)} 0 R"));
        string xobjectResources = xobjectEntries.Count == 0
            ? ""
            : "/XObject << " + string.Join(" ", xobjectEntries) + " >>";

        string extGStateResources = orderedGs.Count == 0
            ? ""
            : "/ExtGState << " + string.Join(" ", orderedGs.Select((kv, i) =>
                $"{kv.Value} {layout.ExtGState(i)} 0 R")) + " >>";

        string shadingResources = shadings is not null && shadings.Count > 0
            ? "/Shading << " + string.Join(" ", Enumerable.Range(0, shadings.Count)
                .Select(i => $"{shadings[i].ResourceName} {layout.Shading(i)} 0 R")) + " >>"
            : "";

        // Empty sections are dropped, so a document with no resources yields an empty string and
        // "/Resources << >>".
        return string.Join(" ", new[] { fontResources, xobjectResources, extGStateResources, shadingResources }
            .Where(s => s.Length > 0));
    }

    private static void WriteShadingObjects(PdfObjectWriter writer, PdfObjectLayout layout,
        IReadOnlyList<PdfShadingData>? shadings)
    {
        // Each shading dictionary is written verbatim, without going through the encryptor.
        if (shadings is null) return;
        for (int i = 0; i < shadings.Count; i++)
            writer.WriteObject(layout.Shading(i), shadings[i].Dictionary);
    }

    private static void WriteFormXObjectObjects(PdfObjectWriter writer, PdfObjectLayout layout,
        IReadOnlyList<PdfFormXObjectData>? formXObjects,
        List<KeyValuePair<byte, string>> orderedGs, PdfEncryptor? enc)
    {
        if (formXObjects is null) return;
        for (int i = 0; i < formXObjects.Count; i++)
        {
            PdfFormXObjectData fx = formXObjects[i];
            // Unlike pages, each form gets a resource dictionary limited to the alphas and
            // shadings it uses itself.
            string gsRes = string.Join(" ", fx.UsedAlphas.Select(alpha =>
            {
                // FindIndex turns the alpha byte into its position in orderedGs, and that position
                // selects both the name and the object number. The alpha must be present, because
                // an index of -1 makes the indexer throw.
                int idx = orderedGs.FindIndex(kv => kv.Key == alpha);
                return $"{orderedGs[idx].Value} {layout.ExtGState(idx)} 0 R";
            }));
            // Names are "/Sh" plus the shading index; index 2, for example, gives /Sh2, which
            // points to layout.Shading(2).
            string shRes = string.Join(" ", fx.UsedShadingIndices.Select(s =>
                $"/Sh{s} {layout.Shading(s)} 0 R"));
            string resources = string.Join(" ", new[]
                {(gsRes.Length > 0 ? "/ExtGState << " + gsRes + " >>" : ""),
                 (shRes.Length > 0 ? "/Shading << " + shRes + " >>" : "")}
                .Where(s => s.Length > 0));
            // When the form uses no alphas and no shadings, /Resources is left out completely.
            string resEntry = resources.Length > 0 ? " /Resources << " + resources + " >>" : "";
            // The trailing newline is trimmed as for page content, and the bytes are ASCII-encoded
            // and then encrypted.
            string content = fx.Content.EndsWith('\n') ? fx.Content[..^1] : fx.Content;
            byte[] contentBytes = Enc(enc, Encoding.ASCII.GetBytes(content));
            writer.WriteStreamObject(layout.FormXObject(i),
                $"<< /Type /XObject /Subtype /Form " +
                $"/BBox [0 0 {PdfSyntax.FormatNumber(fx.Width)} {PdfSyntax.FormatNumber(fx.Height)}]{resEntry} " +
                $"/Length {contentBytes.Length} >>", contentBytes);
        }
    }

    private static void WriteImageObjects(PdfObjectWriter writer, PdfObjectLayout layout,
        IReadOnlyList<PdfImageData>? images, PdfEncryptor? enc)
    {
        if (images is null) return;

        // Mask numbers are taken in the order of the images that have masks. For example, if
        // images 0 and 2 have masks, they get SoftMask(0) and SoftMask(1).
        int smaskIndex = 0;
        // Each image stream must name its mask number up front, but the mask streams are written
        // after all images, so the id–image pairs are kept here.
        var smaskObjects = new List<(int Id, PdfImageData Image)>();
        for (int i = 0; i < images.Count; i++)
        {
            PdfImageData img = images[i];
            string smaskEntry = "";
            if (img.SoftMaskBytes is not null)
            {
                int smaskObjectId = layout.SoftMask(smaskIndex++);
                smaskObjects.Add((smaskObjectId, img));
                smaskEntry = $"/SMask {smaskObjectId} 0 R ";
            }
            // DecodeParms, Filter and ColorSpace are inserted verbatim into the dictionary.
            string decodeParms = img.DecodeParms is null ? "" : "/DecodeParms " + img.DecodeParms + " ";
            byte[] bytes = Enc(enc, img.Bytes);
            writer.WriteStreamObject(layout.Image(i),
                $"<< /Type /XObject /Subtype /Image " +
                $"/Width {img.IntrinsicWidth} /Height {img.IntrinsicHeight} " +
                $"/ColorSpace {img.ColorSpace} /BitsPerComponent {img.BitsPerComponent} " +
                $"/Filter {img.Filter} {decodeParms}{smaskEntry}/Length {bytes.Length} >>", bytes);
        }

        foreach ((int smaskObjectId, PdfImageData img) in smaskObjects)
        {
            byte[] m = Enc(enc, img.SoftMaskBytes!);
            // The mask is declared as an 8-bit DeviceGray Flate stream with the same pixel size as
            // its image, so SoftMaskBytes must already be Flate-compressed, one byte per pixel.
            writer.WriteStreamObject(smaskObjectId,
                $"<< /Type /XObject /Subtype /Image " +
                $"/Width {img.IntrinsicWidth} /Height {img.IntrinsicHeight} " +
                $"/ColorSpace /DeviceGray /BitsPerComponent 8 " +
                $"/Filter /FlateDecode /Length {m.Length} >>", m);
        }
    }

    private static void WriteAnnotationObjects(PdfObjectWriter writer, PdfObjectLayout layout,
        IReadOnlyList<IReadOnlyList<HyperlinkAnnotation>> allAnnots, PdfEncryptor? enc)
    {
        // The numbering runs in the same page-then-link order that WritePageObjects used for the
        // /Annots arrays.
        int annotId = layout.FirstAnnotation;
        foreach (var annots in allAnnots)
        {
            foreach (HyperlinkAnnotation annot in annots)
            {
                writer.WriteObject(annotId++, BuildAnnotationObject(annot, enc));
            }
        }
    }

    /// <summary>
    /// Bouw een PDF Link-annotatieobject als dictionary-string.
    /// Bevat /Rect (rechthoek), /A (URI-actie) en /F 4 (print-vlag).
    /// </summary>
    private static string BuildAnnotationObject(HyperlinkAnnotation annot, PdfEncryptor? enc)
    {
        // /Rect runs from (X, PdfY) to (X+Width, PdfY+Height); X=10, PdfY=700, Width=50 and
        // Height=12 give [10 700 60 712]. /Border [0 0 0] draws no border, and the URL is a
        // literal string that is encrypted when active.
        return $"<< /Type /Annot /Subtype /Link " +
               $"/Rect [{PdfSyntax.FormatNumber(annot.X)} {PdfSyntax.FormatNumber(annot.PdfY)} {PdfSyntax.FormatNumber(annot.X + annot.Width)} {PdfSyntax.FormatNumber(annot.PdfY + annot.Height)}] " +
               $"/A << /Type /Action /S /URI /URI {Lit(enc, annot.Url)} >> " +
               $"/F 4 " +          // 4 = Print (annotation is printed)
               $"/Border [0 0 0] >>";
    }

    private static void WriteExtGStateObjects(PdfObjectWriter writer, PdfObjectLayout layout,
        List<KeyValuePair<byte, string>> orderedGs)
    {
        for (int g = 0; g < orderedGs.Count; g++)
        {
            // The alpha byte is scaled to 0–1, so 128 becomes 128/255 ≈ 0.502. The same value sets
            // both fill (/ca) and stroke (/CA) opacity.
            string alpha = PdfSyntax.FormatNumber(orderedGs[g].Key / 255f);
            writer.WriteObject(layout.ExtGState(g), $"<< /Type /ExtGState /ca {alpha} /CA {alpha} >>");
        }
    }

    /// <summary>
    /// Schrijf embedded bestanden, File Specification objecten en de
    /// catalogus Names/EmbeddedFiles naamboom. Per bijlage bestaan twee
    /// PDF-objecten: de Flate-gefilterde file stream en het File-Specification
    /// object (/AF-relatie); de naamboom verwijst naar alle File-Specifications.
    /// </summary>
    private static void WriteAttachmentObjects(PdfObjectWriter writer, PdfObjectLayout layout,
        IReadOnlyList<Core.PdfAttachment> attachments, DateTimeOffset modificationDate, PdfEncryptor? enc)
    {
        // Nothing is written unless the layout assigned a name-tree number.
        if (layout.EmbeddedFilesNameTree is not int nameTree) return;

        for (int i = 0; i < attachments.Count; i++)
        {
            Core.PdfAttachment att = attachments[i];
            // Content is deflated first and then encrypted; /Size records the uncompressed length.
            byte[] data = Enc(enc, PdfSyntax.DeflateCompress(att.Content));

            writer.WriteStreamObject(layout.EmbeddedFileStream(i),
                $"<< /Type /EmbeddedFile /Subtype /{PdfSyntax.EscapePdfName(att.MimeType)} " +
                $"/Filter /FlateDecode " +
                $"/Params << /ModDate {Lit(enc, PdfSyntax.FormatPdfDate(modificationDate))} /Size {att.Content.Length} >> " +
                $"/Length {data.Length} >>", data);

            // The /F and /UF keys in /EF both point to the same embedded stream.
            var fileSpec = new List<string>
            {
                "/Type /Filespec",
                // F holds the name as a literal string, UF as a Unicode text string.
                "/F " + Lit(enc, att.FileName),
                "/UF " + Txt(enc, att.FileName),
                "/AFRelationship /" + FormatRelationship(att.Relationship),
                $"/EF << /F {layout.EmbeddedFileStream(i)} 0 R /UF {layout.EmbeddedFileStream(i)} 0 R >>"
            };
            // /Desc is added only when a description exists.
            if (att.Description is not null)
                fileSpec.Add("/Desc " + Txt(enc, att.Description));
            writer.WriteObject(layout.FileSpec(i), "<< " + string.Join(" ", fileSpec) + " >>");
        }

        // Name-tree keys must be in sorted order, so the entries are sorted ordinally by file name
        // while each keeps the file spec of its own attachment.
        string names = string.Join(" ", Enumerable.Range(0, attachments.Count)
            .OrderBy(i => attachments[i].FileName, StringComparer.Ordinal)
            .Select(i => $"{Lit(enc, attachments[i].FileName)} {layout.FileSpec(i)} 0 R"));
        writer.WriteObject(nameTree, "<< /Names [" + names + "] >>");
    }

    /// <summary>
    /// Any relationship value not listed falls back to "Unspecified".
    /// </summary>
    private static string FormatRelationship(Core.PdfAttachmentRelationship relationship) => relationship switch
    {
        Core.PdfAttachmentRelationship.DATA => "Data",
        Core.PdfAttachmentRelationship.SOURCE => "Source",
        Core.PdfAttachmentRelationship.ALTERNATIVE => "Alternative",
        Core.PdfAttachmentRelationship.SUPPLEMENT => "Supplement",
        _ => "Unspecified"
    };

    /// <summary>
    /// Schrijf metadata stream (XMP), OutputIntent en embedded ICC profile
    /// voor PDF/A-conformiteit. Alleen als layout.Metadata / layout.OutputIntent
    /// / layout.IccProfile alle drie aanwezig zijn.
    /// </summary>
    private void WriteMetadataAndColorProfile(PdfObjectWriter writer, PdfObjectLayout layout,
        DateTimeOffset creationDate, DateTimeOffset modificationDate)
    {
        // Nothing is written unless all three numbers exist, which happens only when PDF/A
        // scaffolding is included.
        if (layout.Metadata is not int metadataId || layout.OutputIntent is not int outputIntentId
            || layout.IccProfile is not int iccProfileId)
            return;

        // The XMP packet is encoded as UTF-8 and written without going through the encryptor. It
        // carries the same dates as the Info dictionary, the producer name, the standard and the
        // Factur-X profile.
        byte[] xmpBytes = Encoding.UTF8.GetBytes(PdfAMetadataBuilder.BuildXmpPacket(new PdfAMetadataValues(
            metadata?.Title, metadata?.Author, metadata?.Subject,
            creationDate, modificationDate, "Ellerel", standard, facturXProfile)));

        writer.WriteStreamObject(metadataId,
            $"<< /Type /Metadata /Subtype /XML /Length {xmpBytes.Length} >>",
            xmpBytes);

        // The output intent declares sRGB and references the ICC stream written just below.
        writer.WriteObject(outputIntentId,
            $"<< /Type /OutputIntent /S /GTS_PDFA1 /OutputConditionIdentifier (sRGB) " +
            $"/Info (sRGB IEC61966-2.1) /DestOutputProfile {iccProfileId} 0 R >>");

        // The profile bytes come from an embedded resource; /N 3 declares three color components,
        // with DeviceRGB as the alternate.
        byte[] iccBytes = EmbeddedResources.ReadByFileName("sRGB.icc");
        writer.WriteStreamObject(iccProfileId,
            $"<< /N 3 /Alternate /DeviceRGB /Length {iccBytes.Length} >>", iccBytes);
    }

    private void WriteInfoDictionary(PdfObjectWriter writer, PdfObjectLayout layout,
        DateTimeOffset creationDate, DateTimeOffset modificationDate, PdfEncryptor? enc)
    {
        // There is no Info number for PDF/A-4, so nothing is written in that case.
        if (layout.Info is not int infoId)
            return;

        var entries = new List<string>
        {
            "/CreationDate " + Lit(enc, PdfSyntax.FormatPdfDate(creationDate)),
            "/ModDate " + Lit(enc, PdfSyntax.FormatPdfDate(modificationDate)),
            "/Producer " + Lit(enc, "Ellerel")
        };
        // Title, Author and Subject are added only when they are not null, as text strings so that
        // non-ASCII text survives.
        if (metadata?.Title is not null) entries.Add("/Title " + Txt(enc, metadata.Title));
        if (metadata?.Author is not null) entries.Add("/Author " + Txt(enc, metadata.Author));
        if (metadata?.Subject is not null) entries.Add("/Subject " + Txt(enc, metadata.Subject));

        writer.WriteObject(infoId, "<< " + string.Join(" ", entries) + " >>");
    }

    /// <summary>
    /// Schrijf de bladwijzerboom als /Type /Outlines met /Type /OutlineItem-
    /// objecten. Geïndexeerde verwijzingen worden eerst omgezet naar echte
    /// objectnummers via <see cref="PdfObjectLayout.OutlineItem"/>.
    /// </summary>
    private static void WriteOutlineObjects(PdfObjectWriter writer, PdfObjectLayout layout,
        IReadOnlyList<PdfOutlineNode>? outline, PdfEncryptor? enc)
    {
        // The outline arrives as a flat list in which Parent, Prev, Next, First and Last are list
        // indices and a negative value means none. Nothing is written for an empty or null list.
        if (layout.Outlines is not int outlinesId || outline is not { Count: > 0 })
            return;

        // A negative index yields an empty string, so a missing link simply leaves the key out.
        string Link(string key, int index) =>
            index < 0 ? "" : $" /{key} {layout.OutlineItem(index)} 0 R";

        // Root items have Parent < 0, and the scan keeps the first and the last of them. For nodes
        // [A root, A1 child, B root], it gives rootFirst 0 and rootLast 2.
        int rootFirst = -1;
        int rootLast = -1;
        for (int i = 0; i < outline.Count; i++)
        {
            if (outline[i].Parent >= 0)
                continue;
            rootFirst = rootFirst < 0 ? i : rootFirst;
            rootLast = i;
        }

        // /Count is the total number of outline items, children included.
        writer.WriteObject(outlinesId,
            $"<< /Type /Outlines /First {layout.OutlineItem(rootFirst)} 0 R " +
            $"/Last {layout.OutlineItem(rootLast)} 0 R /Count {outline.Count} >>");

        for (int i = 0; i < outline.Count; i++)
        {
            PdfOutlineNode node = outline[i];
            string parent = node.Parent < 0
                ? $"{outlinesId} 0 R"
                : $"{layout.OutlineItem(node.Parent)} 0 R";
            // /Count is written only when VisibleDescendants is positive; items without visible
            // descendants leave it out.
            string count = node.VisibleDescendants > 0 ? $" /Count {node.VisibleDescendants}" : "";
            // null als zoomwaarde: de huidige zoom van de viewer blijft behouden.
            string dest = $" /Dest [{layout.Page(node.PageIndex)} 0 R /XYZ 0 " +
                          $"{PdfSyntax.FormatNumber(node.PdfTop)} null]";

            writer.WriteObject(layout.OutlineItem(i),
                "<< /Title " + Txt(enc, node.Title) + " /Parent " + parent +
                Link("Prev", node.Prev) + Link("Next", node.Next) +
                Link("First", node.First) + Link("Last", node.Last) + count + dest + " >>");
        }
    }
}
