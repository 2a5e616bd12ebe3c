/*
 * Calls the pdfium native library directly to render a page together with its interactive form
 * fields into a System.Drawing bitmap. A static constructor points the runtime at a bundled
 * pdfium.dll, and the library is initialised lazily on the first LoadDocument. InitFormFill builds
 * an unmanaged callback block per document and keeps the resulting form handle and block in
 * dictionaries keyed by document handle. RenderPage finds that form handle for the same document.
 * The expected order is LoadDocument, InitFormFill, RenderPage for each page, ExitFormFill, then
 * CloseDocument. During rendering, a thread-static field hands the page currently being drawn back
 * to pdfium through a callback.
 */
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;

namespace DocumentToImage.Services
{
    internal static class PdfiumNative
    {
        /// <summary>
        /// The import resolver matches this name case-insensitively.
        /// </summary>
        private const string Dll = "pdfium.dll";

        /// <summary>
        /// Passed to both render calls so annotations are drawn along with the page content.
        /// </summary>
        private const int FPDF_ANNOT = 0x01;
        private const int FPDF_LCD_TEXT = 0x02;
        /// <summary>
        /// BGRA byte order matches the in-memory layout of GDI+ Format32bppArgb, so pdfium can
        /// write straight into the locked bitmap.
        /// </summary>
        private const int FPDFBitmap_BGRA = 4;

        /// <summary>
        /// Set after the first FPDF_InitLibrary so later loads skip it.
        /// </summary>
        private static bool _initialized;

        /// <summary>
        /// Number of pointer-sized callback slots written after the 8-byte header of the block
        /// InitFormFill allocates.
        /// </summary>
        private const int FormFillInfoSlots = 64;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int StubCallback(nint a, nint b, nint c, nint d, nint e, nint f);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate nint GetPageCallback(nint pThis, nint document, int pageIndex);

        /// <summary>
        /// Held in static fields so the delegates are never collected while native code still holds
        /// their function pointers.
        /// </summary>
        private static readonly StubCallback _stub = StubImpl;
        private static readonly GetPageCallback _getPage = GetPageImpl;
        private static readonly nint _stubPtr = Marshal.GetFunctionPointerForDelegate<StubCallback>(_stub);
        private static readonly nint _getPagePtr = Marshal.GetFunctionPointerForDelegate<GetPageCallback>(_getPage);

        /// <summary>
        /// Each thread sees only the page it is rendering; GetPageImpl returns this value to
        /// pdfium.
        /// </summary>
        [ThreadStatic] private static nint t_currentPage;

        [DllImport(Dll)] private static extern nint FPDFDOC_InitFormFillEnvironment(nint document, nint formInfo);
        [DllImport(Dll)] private static extern void FPDFDOC_ExitFormFillEnvironment(nint handle);
        [DllImport(Dll)] private static extern void FORM_OnAfterLoadPage(nint page, nint handle);
        [DllImport(Dll)] private static extern void FORM_OnBeforeClosePage(nint page, nint handle);
        [DllImport(Dll)] private static extern void FPDF_FFLDraw(nint handle, nint bitmap, nint page,
            int startX, int startY, int sizeX, int sizeY, int rotate, int flags);

        [DllImport(Dll)]
        private static extern void FPDF_InitLibrary(nint config);

        [DllImport(Dll, CharSet = CharSet.Ansi)]
        private static extern nint FPDF_LoadDocument(string filePath, string? password);

        [DllImport(Dll)]
        private static extern void FPDF_CloseDocument(nint document);

        [DllImport(Dll)]
        private static extern nint FPDF_LoadPage(nint document, int pageIndex);

        [DllImport(Dll)]
        private static extern void FPDF_ClosePage(nint page);

        [DllImport(Dll)]
        private static extern nint FPDFBitmap_CreateEx(int width, int height, int format, nint firstScan, int stride);

        [DllImport(Dll)]
        private static extern void FPDFBitmap_FillRect(nint bitmap, int left, int top, int width, int height, uint color);

        [DllImport(Dll)]
        private static extern void FPDF_RenderPageBitmap(nint bitmap, nint page,
            int startX, int startY, int sizeX, int sizeY, int rotate, int flags);

        [DllImport(Dll)]
        private static extern void FPDFBitmap_Destroy(nint bitmap);

        /// <summary>
        /// The resolver handles only pdfium.dll and returns zero for other names so that default
        /// resolution applies. It tries the x64 folder, the base folder, then
        /// runtimes/win-x64/native, and the first file that exists and loads wins.
        /// </summary>
        static PdfiumNative()
        {
            NativeLibrary.SetDllImportResolver(typeof(PdfiumNative).Assembly,
                (name, assembly, searchPath) =>
                {
                    if (!name.Equals(Dll, StringComparison.OrdinalIgnoreCase)) return 0;
                    string[] candidates = [
                        Path.Combine(AppContext.BaseDirectory, "x64", Dll),
                        Path.Combine(AppContext.BaseDirectory, Dll),
                        Path.Combine(AppContext.BaseDirectory, "runtimes", "win-x64", "native", Dll),
                    ];
                    foreach (var p in candidates)
                        if (File.Exists(p) && NativeLibrary.TryLoad(p, out var h)) return h;
                    return 0;
                });
        }

        private static void EnsureInitialized()
        {
            if (_initialized) return;
            FPDF_InitLibrary(0);
            _initialized = true;
        }

        public static nint LoadDocument(string path)
        {
            EnsureInitialized();
            return FPDF_LoadDocument(path, null);
        }

        /// <summary>
        /// Ignores zero so callers can close unconditionally, even after a failed load.
        /// </summary>
        public static void CloseDocument(nint doc)
        {
            if (doc != 0) FPDF_CloseDocument(doc);
        }

        /// <summary>
        /// Returns null if the arguments are invalid, the page fails to load, or pdfium cannot wrap
        /// the buffer. Otherwise pdfium draws directly into the locked pixels of a new GDI+ bitmap,
        /// and that bitmap is returned.
        /// </summary>
        public static Bitmap? RenderPage(nint doc, int pageIndex, int width, int height)
        {
            if (doc == 0 || width <= 0 || height <= 0) return null;

            nint page = FPDF_LoadPage(doc, pageIndex);
            if (page == 0) return null;

            // Set before FORM_OnAfterLoadPage so any page callback made during form handling
            // returns this page.
            t_currentPage = page;

            nint form;
            // Absent documents leave form at zero, and the page then renders without form fields.
            lock (_formHandles)
                _formHandles.TryGetValue(doc, out form);

            try
            {
                if (form != 0)
                    FORM_OnAfterLoadPage(page, form);

                var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                var bits = bitmap.LockBits(new Rectangle(0, 0, width, height),
                    ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                Bitmap? failed = null;

                try
                {
                    // Wraps the GDI+ buffer in place using its Scan0 and Stride, so the pixels are
                    // never copied.
                    nint handle = FPDFBitmap_CreateEx(width, height, FPDFBitmap_BGRA, bits.Scan0, bits.Stride);
                    if (handle == 0)
                    {
                        // The finally below unlocks the bits; the bitmap is disposed after that.
                        failed = bitmap;
                        return null;
                    }

                    try
                    {
                        // Fills the whole surface first, so areas the page leaves transparent get
                        // a solid background.
                        FPDFBitmap_FillRect(handle, 0, 0, width, height, 0xFFFFFFFF);
                        FPDF_RenderPageBitmap(handle, page, 0, 0, width, height, 0, FPDF_ANNOT);
                        // Drawn after the page render so form fields appear on top of the page
                        // content.
                        if (form != 0)
                            FPDF_FFLDraw(form, handle, page, 0, 0, width, height, 0, FPDF_ANNOT);
                    }
                    finally
                    {
                        // Destroys only the pdfium wrapper; the pixel memory belongs to the GDI+
                        // bitmap because it was passed in as firstScan.
                        FPDFBitmap_Destroy(handle);
                    }
                }
                finally
                {
                    bitmap.UnlockBits(bits);
                    // Disposed only after UnlockBits, so the bitmap is never freed while still
                    // locked.
                    failed?.Dispose();
                }

                return bitmap;
            }
            finally
            {
                // Runs on every exit after the page loaded, including the null returns. The form
                // is notified before the page closes, and the thread-static is reset so no stale
                // page is handed out.
                if (form != 0)
                    FORM_OnBeforeClosePage(page, form);
                FPDF_ClosePage(page);
                t_currentPage = 0;
            }
        }

        /// <summary>
        /// Every callback slot defaults to this no-op, which returns zero.
        /// </summary>
        private static int StubImpl(nint a, nint b, nint c, nint d, nint e, nint f) => 0;

        private static nint GetPageImpl(nint pThis, nint document, int pageIndex) => t_currentPage;

        /// <summary>
        /// Keyed by document handle. _formInfos keeps each callback block alive until its
        /// environment exits.
        /// </summary>
        private static readonly Dictionary<nint, nint> _formHandles = new();
        private static readonly Dictionary<nint, nint> _formInfos = new();

        /// <summary>
        /// Returns the existing handle if this document already has one. On a 64-bit process the
        /// block is 8 + 64*8 = 520 bytes, zeroed, with 2 written to the leading int and the stub in
        /// every slot. Slots 8 and 9 are then overwritten with the page callback, at byte offsets
        /// 72 and 80.
        /// </summary>
        public static nint InitFormFill(nint doc)
        {
            if (doc == 0) return 0;

            lock (_formHandles)
            {
                if (_formHandles.TryGetValue(doc, out var existing))
                    return existing;
            }

            int structSize = 8 + FormFillInfoSlots * IntPtr.Size;
            nint info = Marshal.AllocHGlobal(structSize);
            Marshal.Copy(new byte[structSize], 0, info, structSize);
            Marshal.WriteInt32(info, 0, 2);
            for (int i = 0; i < FormFillInfoSlots; i++)
                Marshal.WriteIntPtr(info, 8 + i * IntPtr.Size, _stubPtr);
            Marshal.WriteIntPtr(info, 8 + 8 * IntPtr.Size, _getPagePtr);
            Marshal.WriteIntPtr(info, 8 + 9 * IntPtr.Size, _getPagePtr);

            nint handle = FPDFDOC_InitFormFillEnvironment(doc, info);
            // On failure the block is freed at once and nothing is recorded, so RenderPage draws
            // without forms.
            if (handle == 0)
            {
                Marshal.FreeHGlobal(info);
                return 0;
            }

            lock (_formHandles)
            {
                _formHandles[doc] = handle;
                _formInfos[doc] = info;
            }
            return handle;
        }

        /// <summary>
        /// Removes both entries under the lock, calls the native exit outside it, and frees the
        /// callback block only after the environment has shut down. Unknown documents are ignored.
        /// </summary>
        public static void ExitFormFill(nint doc)
        {
            if (doc == 0) return;
            nint handle, info;
            lock (_formHandles)
            {
                if (!_formHandles.TryGetValue(doc, out handle)) return;
                _formInfos.TryGetValue(doc, out info);
                _formHandles.Remove(doc);
                _formInfos.Remove(doc);
            }
            FPDFDOC_ExitFormFillEnvironment(handle);
            if (info != 0) Marshal.FreeHGlobal(info);
        }
    }
}
