/*
 * Gives fixed object numbers for every PDF object the renderer writes, computed up front from the
 * counts of each resource kind. Objects 1 and 2 are the catalog and the pages root. Then come the
 * page blocks, then each resource block in a set order, then the optional objects. The indexer
 * methods add an index to a block's first number and do not check it against the count.
 */
namespace Ellerel.Renderers.Pdf;

/// <summary>
/// Stable PDF object numbering for the current renderer milestone.
/// Page objects are allocated first so later resource objects can be added
/// without changing how content streams are generated.
/// </summary>
internal sealed class PdfObjectLayout
{
    private const int OBJECTS_PER_PAGE = 2;
    private const int OBJECTS_PER_ATTACHMENT = 2;

    public PdfObjectLayout(
        int pageCount, int fontCount, int imageCount, int softMaskCount,
        int annotationCount, int extGStateCount, int shadingCount,
        int attachmentCount, int outlineItemCount, bool includeInfoDictionary,
        bool includePdfAScaffolding = true, bool includeEncrypt = false,
        int formXObjectCount = 0)
    {
        // Each page takes two objects (page and content stream) from 3 upward. For example, 2
        // pages give 3–6, so fonts start at 7.
        var next = 3 + pageCount * OBJECTS_PER_PAGE;

        FirstFont = next;
        next += fontCount * PdfFontEmbedder.OBJECTS_PER_FONT;
        FirstImage = next;
        next += imageCount;
        FirstSoftMask = next;
        next += softMaskCount;
        FirstFormXObject = next;
        next += formXObjectCount;
        // A block with count 0 still gets a First value, equal to the next block's start. Its
        // indexer is only valid for indexes below its own count.
        FirstAnnotation = next;
        next += annotationCount;
        FirstExtGState = next;
        next += extGStateCount;
        FirstShading = next;
        next += shadingCount;
        FirstEmbeddedFile = next;
        next += attachmentCount * OBJECTS_PER_ATTACHMENT;
        // Optional single objects take the current number and then advance it. An absent object
        // stays null and uses no number.
        EmbeddedFilesNameTree = attachmentCount > 0 ? next++ : null;
        Outlines = outlineItemCount > 0 ? next++ : null;
        FirstOutlineItem = next;
        next += outlineItemCount;
        Metadata = includePdfAScaffolding ? next++ : null;
        OutputIntent = includePdfAScaffolding ? next++ : null;
        IccProfile = includePdfAScaffolding ? next++ : null;
        Info = includeInfoDictionary ? next++ : null;
        Encrypt = includeEncrypt ? next++ : null;
        // next is one past the last number given out, so TotalObjects is the highest id. For
        // example, 2 pages, 1 font and 1 image with PDF/A scaffolding and Info end at Info = 17.
        TotalObjects = next - 1;
    }

    public int Catalog { get; } = 1;
    public int PagesRoot { get; } = 2;
    public int FirstPage { get; } = 3;
    public int FirstFont { get; }
    public int FirstImage { get; }
    public int FirstSoftMask { get; }
    public int FirstFormXObject { get; }
    public int FirstAnnotation { get; }
    public int FirstExtGState { get; }
    public int FirstShading { get; }
    public int FirstEmbeddedFile { get; }
    public int? EmbeddedFilesNameTree { get; }
    public int? Outlines { get; }
    public int FirstOutlineItem { get; }
    public int? Metadata { get; }
    public int? OutputIntent { get; }
    public int? IccProfile { get; }
    public int? Info { get; }
    public int? Encrypt { get; }
    public int TotalObjects { get; }

    public int Page(int pageIndex) => FirstPage + (pageIndex * OBJECTS_PER_PAGE);
    public int PageContent(int pageIndex) => Page(pageIndex) + 1;
    public int Font(int fontIndex) => FirstFont + fontIndex * PdfFontEmbedder.OBJECTS_PER_FONT;
    public int Image(int imageIndex) => FirstImage + imageIndex;
    public int SoftMask(int softMaskIndex) => FirstSoftMask + softMaskIndex;
    public int FormXObject(int formIndex) => FirstFormXObject + formIndex;
    public int ExtGState(int extGStateIndex) => FirstExtGState + extGStateIndex;
    public int Shading(int shadingIndex) => FirstShading + shadingIndex;
    public int EmbeddedFileStream(int attachmentIndex) => FirstEmbeddedFile + attachmentIndex * OBJECTS_PER_ATTACHMENT;
    public int FileSpec(int attachmentIndex) => EmbeddedFileStream(attachmentIndex) + 1;
    public int OutlineItem(int outlineIndex) => FirstOutlineItem + outlineIndex;
}
