// STAND-IN: a small replacement for the PdfiumViewer package (not served by NuGet here).
// It holds only what PdfConverter calls — PdfDocument.Load(path), PageCount, PageSizes (points)
// and Dispose — and reads them from the real pdfium library, the same native file that
// DocumentToImage.Services.PdfiumNative loads ("pdfium.dll", from the bblanchon.PDFium packages).
using System.Drawing;
using System.Runtime.InteropServices;

namespace PdfiumViewer;

public sealed class PdfDocument : IDisposable
{
    private const string Dll = "pdfium.dll";

    [DllImport(Dll)] private static extern void FPDF_InitLibrary(nint config);
    [DllImport(Dll)] private static extern nint FPDF_LoadMemDocument(nint data, int size, string? password);
    [DllImport(Dll)] private static extern void FPDF_CloseDocument(nint document);
    [DllImport(Dll)] private static extern int FPDF_GetPageCount(nint document);
    [DllImport(Dll)] private static extern int FPDF_GetPageSizeByIndex(nint document, int pageIndex, out double width, out double height);
    [DllImport(Dll)] private static extern uint FPDF_GetLastError();

    private static readonly object InitGate = new();
    private static bool _initialized;

    /// <summary>Page sizes in PDF points (1/72 inch).</summary>
    public IList<SizeF> PageSizes { get; }

    public int PageCount => PageSizes.Count;

    private PdfDocument(IList<SizeF> pageSizes) => PageSizes = pageSizes;

    /// <summary>Reads the page count and sizes; the file is not held open afterwards.</summary>
    public static PdfDocument Load(string path)
    {
        lock (InitGate)
        {
            if (!_initialized) { FPDF_InitLibrary(0); _initialized = true; }
        }

        var bytes = File.ReadAllBytes(path);
        var pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try
        {
            var doc = FPDF_LoadMemDocument(pin.AddrOfPinnedObject(), bytes.Length, null);
            if (doc == 0)
                throw new InvalidDataException($"pdfium could not open {path} (error {FPDF_GetLastError()})");
            try
            {
                var sizes = new List<SizeF>();
                int count = FPDF_GetPageCount(doc);
                for (int i = 0; i < count; i++)
                {
                    FPDF_GetPageSizeByIndex(doc, i, out var width, out var height);
                    sizes.Add(new SizeF((float)width, (float)height));
                }
                return new PdfDocument(sizes);
            }
            finally
            {
                FPDF_CloseDocument(doc);
            }
        }
        finally
        {
            pin.Free();
        }
    }

    public void Dispose()
    {
    }
}
