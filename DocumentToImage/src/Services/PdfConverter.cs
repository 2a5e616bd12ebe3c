/*
 * Renders the pages of a PDF file into image files, one per page, and records every path written.
 * Convert opens the file twice: once through PdfiumViewer's PdfDocument for the page count and
 * page sizes, and once through PdfiumNative for the handle that is rendered with a form-fill
 * environment. Pages are scaled by the configured DPI and named with a zero-padded page number.
 * GetUniqueFilePath keeps existing files from being overwritten. A page is watermarked only when
 * stitching is off. The native form environment and document are released on both the success path
 * and the exception path.
 */
using System.Collections.Generic;
using System.Drawing;
using DocumentToImage.Models;
using PdfiumViewer;

namespace DocumentToImage.Services
{
    public class PdfConverter
    {
        private readonly ConversionOptions _options;
        /// <summary>
        /// Never cleared, so it collects paths from every Convert call on this instance. Convert's
        /// success check also counts paths from earlier calls.
        /// </summary>
        private List<string> _generatedImages = new List<string>();

        public PdfConverter(ConversionOptions options)
        {
            _options = options;
        }

        /// <summary>
        /// Returns directory/fileName if nothing exists there; otherwise appends _1, _2, … before
        /// the extension until a free name is found, e.g. with a.png and a_1.png present it returns
        /// a_2.png. It only checks existence and creates no file.
        /// </summary>
        internal static string GetUniqueFilePath(string directory, string fileName)
        {
            string filePath = Path.Combine(directory, fileName);

            if (!File.Exists(filePath))
            {
                return filePath;
            }

            string baseName = Path.GetFileNameWithoutExtension(fileName);
            string ext = Path.GetExtension(fileName);
            int counter = 1;
            string newName;

            do
            {
                newName = $"{baseName}_{counter}{ext}";
                counter++;
            } while (File.Exists(Path.Combine(directory, newName)));

            return Path.Combine(directory, newName);
        }

        public bool Convert(string inputPath)
        {
            if (!File.Exists(inputPath))
            {
                return false;
            }

            DebugLog.Write($"[PDF转换器] AddWatermark = {_options.AddWatermark}");
            nint pdfHandle = IntPtr.Zero;
            try
            {
                // CreateDirectory does nothing if the folder already exists, so it is safe to call
                // before every conversion.
                Directory.CreateDirectory(_options.OutputPath);

                using (PdfDocument pdfDocument = PdfDocument.Load(inputPath))
                {
                    // The native handle is zero if pdfium cannot open the file; RenderPage then
                    // returns null for each page and nothing is saved.
                    pdfHandle = PdfiumNative.LoadDocument(inputPath);
                    PdfiumNative.InitFormFill(pdfHandle);

                    int pageCount = pdfDocument.PageCount;
                    // A clamped value of zero or less means no limit. Example: with 5 and a 3-page
                    // file, 3 pages are rendered; with 0, all pages are.
                    int configuredMaxPages = LicenseGate.ClampPages(_options.MaxPages);
                    int targetPages = configuredMaxPages > 0
                        ? Math.Min(configuredMaxPages, pageCount)
                        : pageCount;

                    string baseName = !string.IsNullOrEmpty(_options.BaseFileName)
                        ? _options.BaseFileName
                        : Path.GetFileNameWithoutExtension(inputPath);

                    for (int i = 0; i < targetPages; i++)
                    {
                        // Page sizes are in PDF points (72 per inch), so a 612-point-wide page at
                        // 150 DPI gives 612*150/72 = 1275 pixels.
                        int width = (int)(pdfDocument.PageSizes[i].Width * _options.Dpi / 72.0f);
                        int height = (int)(pdfDocument.PageSizes[i].Height * _options.Dpi / 72.0f);

                        // D3 pads the page number, so page 1 of "report" becomes
                        // report_page_001.png.
                        string fileName = $"{baseName}_page_{i + 1:D3}.{_options.Format}";
                        string filePath = GetUniqueFilePath(_options.OutputPath, fileName);

                        using (Bitmap? bitmap = PdfiumNative.RenderPage(pdfHandle, i, width, height))
                        {
                            if (bitmap != null)
                            {
                                // Unrecognised formats fall through to PNG encoding, but the file
                                // keeps the extension taken from Format.
                                switch (_options.Format.ToLowerInvariant())
                                {
                                    case "jpg":
                                    case "jpeg":
                                        bitmap.Save(filePath, System.Drawing.Imaging.ImageFormat.Jpeg);
                                        break;

                                    case "bmp":
                                        bitmap.Save(filePath, System.Drawing.Imaging.ImageFormat.Bmp);
                                        break;

                                    case "png":
                                    default:
                                        bitmap.Save(filePath, System.Drawing.Imaging.ImageFormat.Png);
                                        break;
                                }

                                _generatedImages.Add(filePath);

                                // When stitching is enabled, the individual pages are not
                                // watermarked here.
                                if (_options.AddWatermark && !(_options.Stitch?.Enabled ?? false))
                                {
                                    WatermarkService.Instance.ApplyWatermark(
                                        filePath, _options.Watermark,
                                        new Models.WatermarkContext
                                        {
                                            PageIndex = i,
                                            PageCount = targetPages,
                                            SourceFileName = baseName
                                        });
                                }
                            }
                        }
                    }

                    // Form environment first, then the document, because the form handle is looked
                    // up by the document handle.
                    PdfiumNative.ExitFormFill(pdfHandle);
                    PdfiumNative.CloseDocument(pdfHandle);
                    return _generatedImages.Count > 0;
                }
            }
            catch (Exception ex)
            {
                DebugLog.Write($"[PDF转换错误] {ex.GetType().Name}: {ex.Message}");
                // Both helpers ignore a zero handle, so this is harmless when the failure happened
                // before LoadDocument.
                PdfiumNative.ExitFormFill(pdfHandle);
                PdfiumNative.CloseDocument(pdfHandle);
                return false;
            }
        }

        /// <summary>
        /// Returns the live list itself, so the caller sees and can change this converter's state.
        /// </summary>
        public List<string> GetGeneratedImages() => _generatedImages;
    }
}
