using System;
using System.Runtime.InteropServices;

namespace Ellerel.Companion.Shared
{
internal static partial class Pdfium
{
    // What we expect PDFium to be called.
    private const string LIBRARY = "pdfium";

    // BGRA is the common colour pixel format PDFium supports.
    internal const int BITMAP_FORMAT_BGRA = 4;

    /// <summary>
    /// Must run before any other PDFium call. PdfRasterizer calls it once, behind a flag that is
    /// only touched under its lock.
    /// </summary>
    [LibraryImport(LIBRARY)]
    internal static partial void FPDF_InitLibrary();

    /// <summary>
    /// Call this right after the call that failed, before another PDFium call can replace the code
    /// it reports.
    /// </summary>
    [LibraryImport(LIBRARY)]
    internal static partial uint FPDF_GetLastError();

    // public.h: FPDF_LoadMemDocument64(data_buf, size, password). The buffer must
    // stay alive and in place until the document is closed.
    [LibraryImport(LIBRARY, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial IntPtr FPDF_LoadMemDocument64(IntPtr dataBuf, nuint size, string password);

    [LibraryImport(LIBRARY)]
    internal static partial void FPDF_CloseDocument(IntPtr document);

    [LibraryImport(LIBRARY)]
    internal static partial int FPDF_GetPageCount(IntPtr document);

    /// <summary>
    /// Returns zero on failure. The width and height come back in PDF points.
    /// </summary>
    [LibraryImport(LIBRARY)]
    internal static partial int FPDF_GetPageSizeByIndex(
        IntPtr document,
        int pageIndex,
        out double width,
        out double height);

    /// <summary>
    /// Returns zero on failure. Every page loaded here must be closed with FPDF_ClosePage before
    /// its document is closed.
    /// </summary>
    [LibraryImport(LIBRARY)]
    internal static partial IntPtr FPDF_LoadPage(IntPtr document, int pageIndex);

    [LibraryImport(LIBRARY)]
    internal static partial void FPDF_ClosePage(IntPtr page);

    // Create a Bitmap over the caller's pixel buffer instead of allocating one of
    // our own. PDFium paints straight into `firstScan`.
    [LibraryImport(LIBRARY)]
    internal static partial IntPtr FPDFBitmap_CreateEx(
        int width,
        int height,
        int format,
        IntPtr firstScan,
        int stride);

    // A PDFium Bitmap carries its own alpha plane, so rendering into fresh memory
    // needs an explicit white fill: left alone, a PDF that draws no background
    // rectangle composites onto black and raster text vanishes.
    [LibraryImport(LIBRARY)]
    internal static partial int FPDFBitmap_FillRect(
        IntPtr bitmap,
        int left,
        int top,
        int width,
        int height,
        uint color);

    /// <summary>
    /// A rotate value of 0 keeps the page's own orientation. A flags value of 0 asks for no extra
    /// rendering options.
    /// </summary>
    [LibraryImport(LIBRARY)]
    internal static partial void FPDF_RenderPageBitmap(
        IntPtr bitmap,
        IntPtr page,
        int startX,
        int startY,
        int sizeX,
        int sizeY,
        int rotate,
        int flags);

    /// <summary>
    /// This releases the bitmap wrapper only. A buffer passed in as firstScan still belongs to the
    /// caller, who must free it.
    /// </summary>
    [LibraryImport(LIBRARY)]
    internal static partial void FPDFBitmap_Destroy(IntPtr bitmap);
}
}
