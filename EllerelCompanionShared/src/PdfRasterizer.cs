using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia.Media.Imaging;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Ellerel.Companion.Shared
{
/// <summary>
/// Renders each page of a PDF with PDFium, either to PNG bytes or to an
/// Avalonia <see cref="Bitmap"/>.
/// </summary>
public static class PdfRasterizer
{
    /// <summary>The page size <c>FPDF_GetPageSizeByIndex</c> reports is in points: 72 per inch.</summary>
    private const float POINTS_PER_INCH = 72f;

    /// <summary>
    /// Opaque white, the colour of a printed page, used to back every render.
    /// Where a page's content leaves an area unpainted PDFium keeps what is
    /// already there: a blank or vector PDF with no background rectangle would
    /// otherwise come out on black and lose its text.
    /// </summary>
    private const uint PAGE_BACKGROUND = 0xFFFFFFFF;

    /// <summary>
    /// The default rasterization density.
    /// </summary>
    public const int DEFAULT_DPI = 300;

    /// <summary>
    /// Read and written only while RenderLock is held, so FPDF_InitLibrary runs once per process.
    /// </summary>
    private static bool _libraryInitialized;

    /// <summary>
    /// Rasterizes <paramref name="pdfBytes"/> and wraps each page as an Avalonia
    /// <see cref="Bitmap"/>.
    ///
    /// Bitmaps are not disposed here: owning callers should dispose them when
    /// done.
    /// </summary>
    /// <param name="pdfBytes">The whole PDF, held in memory for its full lifetime.</param>
    /// <param name="pixelsPerPoint">
    /// Rasterized pixels per PDF point; the render density is 72 times this,
    /// and never less than 1 dpi.
    /// </param>
    /// <param name="password">The PDF's user password, or <c>null</c> for none.</param>
    public static List<Bitmap> RasterizePages(
        byte[] pdfBytes,
        double pixelsPerPoint,
        string password = null)
    {
        // For example, 1.5 pixels per point gives 108 dpi. A tiny factor such as 0.001 rounds to 0
        // and is raised to 1, so the dpi range check below never throws for this caller.
        int dpi = Math.Max(1, (int)Math.Round(POINTS_PER_INCH * pixelsPerPoint));

        var bitmaps = new List<Bitmap>();
        foreach (byte[] png in RasterizePagesToPng(pdfBytes, dpi, password))
        {
            using var stream = new MemoryStream(png, writable: false);
            bitmaps.Add(new Bitmap(stream));
        }

        return bitmaps;
    }

    /// <summary>
    /// Rasterizes every page of <paramref name="pdfBytes"/> to a PNG.
    /// </summary>
    /// <remarks>
    /// PNG is lossless, so every pixel survives the round trip exactly.
    /// </remarks>
    public static List<byte[]> RasterizePagesToPng(
        byte[] pdfBytes,
        int dpi = DEFAULT_DPI,
        string password = null)
    {
        ArgumentNullException.ThrowIfNull(pdfBytes);
        ArgumentOutOfRangeException.ThrowIfLessThan(dpi, 1);

        // The document is pinned for the whole method because PDFium reads it in place until
        // FPDF_CloseDocument. If the GC moved it, PDFium would read stale memory.
        GCHandle pin = GCHandle.Alloc(pdfBytes, GCHandleType.Pinned);
        IntPtr document = IntPtr.Zero;
        try
        {
            int pageCount;
            // The lock is taken for each step, not the whole method. Other callers can then
            // interleave their own work between this document's pages.
            using (RenderLock.EnterScope())
            {
                if (!_libraryInitialized)
                {
                    Pdfium.FPDF_InitLibrary();
                    _libraryInitialized = true;
                }

                document = Pdfium.FPDF_LoadMemDocument64(
                    pin.AddrOfPinnedObject(),
                    (nuint)pdfBytes.Length,
                    password);
                if (document == IntPtr.Zero)
                {
                    throw new InvalidOperationException(
                        $"PDFium could not load the document (error {Pdfium.FPDF_GetLastError()}).");
                }

                pageCount = Pdfium.FPDF_GetPageCount(document);
            }

            // A document with zero pages yields an empty list.
            var encoded = new List<byte[]>(pageCount);
            for (int index = 0; index < pageCount; index++)
            {
                PageBuffer buffer;
                using (RenderLock.EnterScope())
                {
                    buffer = RenderPage(document, index, dpi);
                }

                // Encoded outside the lock: it touches no PDFium state.
                using Image<Bgra32> image = Image.LoadPixelData<Bgra32>(buffer.Pixels, buffer.Width, buffer.Height);
                using var stream = new MemoryStream();
                image.SaveAsPng(stream);
                encoded.Add(stream.ToArray());
            }

            return encoded;
        }
        finally
        {
            // Closing touches PDFium, so it needs the lock again. It runs on every exit path,
            // including after a thrown exception.
            if (document != IntPtr.Zero)
            {
                using (RenderLock.EnterScope())
                {
                    Pdfium.FPDF_CloseDocument(document);
                }
            }

            // The pin is freed only after the document is closed, because PDFium needs the buffer
            // until then.
            pin.Free();
        }
    }

    /// <summary>
    /// Renders one page into a fresh page-sized BGRA buffer that PDFium paints
    /// directly. The caller owns the library-level serialization
    /// (<see cref="RenderLock"/>).
    /// </summary>
    private static PageBuffer RenderPage(IntPtr document, int index, int dpi)
    {
        if (Pdfium.FPDF_GetPageSizeByIndex(document, index, out double widthPt, out double heightPt) == 0)
        {
            throw new InvalidOperationException(
                $"PDFium could not read the size of page {index} (error {Pdfium.FPDF_GetLastError()}).");
        }

        // The bitmap is cut to whole pixels; the render size below is rounded up,
        // so the page keeps its scale and PDFium clips the overhang.
        // Multiplying before dividing keeps an exact product exact: a 612×792 pt page at 300 dpi
        // is 2550×3300 px.
        double widthPx = widthPt * dpi / POINTS_PER_INCH;
        double heightPx = heightPt * dpi / POINTS_PER_INCH;
        // The width is capped at int.MaxValue / 4 because the stride is width × 4 and must still
        // fit in an int.
        if (!double.IsFinite(widthPx) || !double.IsFinite(heightPx)
            || widthPx >= int.MaxValue / 4 || heightPx >= int.MaxValue)
        {
            throw new InvalidOperationException(
                $"Page {index} is too large to render at {dpi} dpi.");
        }

        // Truncation drops the partial pixel, so 100.7 becomes 100. The floor of 1 keeps
        // zero-sized pages on a valid bitmap.
        int bitmapWidth = Math.Max(1, (int)widthPx);
        int bitmapHeight = Math.Max(1, (int)heightPx);

        // Exactly one pixel array per rendered page.
        int stride = bitmapWidth * 4;
        // Multiplying in long keeps an oversized page from overflowing before the size check.
        if ((long)stride * bitmapHeight > Array.MaxLength)
        {
            throw new InvalidOperationException(
                $"Page {index} is too large to render at {dpi} dpi.");
        }

        var pixels = new byte[stride * bitmapHeight];

        // Pinned so PDFium can paint straight into the array for the whole render.
        GCHandle pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        IntPtr bitmap = IntPtr.Zero;
        IntPtr page = IntPtr.Zero;
        try
        {
            bitmap = Pdfium.FPDFBitmap_CreateEx(
                bitmapWidth,
                bitmapHeight,
                Pdfium.BITMAP_FORMAT_BGRA,
                pin.AddrOfPinnedObject(),
                stride);
            if (bitmap == IntPtr.Zero)
            {
                throw new InvalidOperationException(
                    $"PDFium could not allocate a {bitmapWidth}×{bitmapHeight} bitmap for page {index}.");
            }

            // The fill must come before the render so that every area the page leaves unpainted
            // stays white.
            if (Pdfium.FPDFBitmap_FillRect(bitmap, 0, 0, bitmapWidth, bitmapHeight, PAGE_BACKGROUND) == 0)
            {
                throw new InvalidOperationException(
                    $"PDFium could not paint the background of page {index}.");
            }

            page = Pdfium.FPDF_LoadPage(document, index);
            if (page == IntPtr.Zero)
            {
                throw new InvalidOperationException(
                    $"PDFium could not load page {index} (error {Pdfium.FPDF_GetLastError()}).");
            }

            // Rounding up matches the page scale exactly. For example, 100.7 renders at 101 px
            // into a 100-px bitmap, and the last partial column is clipped.
            Pdfium.FPDF_RenderPageBitmap(
                bitmap,
                page,
                startX: 0,
                startY: 0,
                sizeX: (int)Math.Ceiling(widthPx),
                sizeY: (int)Math.Ceiling(heightPx),
                rotate: 0,
                flags: 0);
        }
        finally
        {
            // Cleanup order matters. The page is closed first, then the bitmap is destroyed, and
            // the pin is freed last because the bitmap points into pixels.
            if (page != IntPtr.Zero)
            {
                Pdfium.FPDF_ClosePage(page);
            }

            if (bitmap != IntPtr.Zero)
            {
                Pdfium.FPDFBitmap_Destroy(bitmap);
            }

            pin.Free();
        }

        // By this point PDFium holds no reference to the array, so it is safe for the GC to move
        // it.
        return new PageBuffer(pixels, bitmapWidth, bitmapHeight);
    }

    /// <summary>
    /// Serializes calls into PDFium, which is not safe to call concurrently.
    /// Only library init and document load, page rendering and document close
    /// take the lock; PNG encoding runs outside it.
    /// </summary>
    private static readonly Lock RenderLock = new();

    /// <summary>A rendered page's BGRA pixels and its size in pixels.</summary>
    private readonly record struct PageBuffer(byte[] Pixels, int Width, int Height);
}
}
