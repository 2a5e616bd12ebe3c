using System;

using DocumentToImage.Models;



namespace DocumentToImage.Services

{

    /// <summary>

    /// License feature gate. Pure read-only logic (IsLicensed only, does NOT persist), keeps the stitch/multi-page feature branches readable.

    /// 

    /// Unlicensed (trial) users are limited in pages per file, files per batch and directory import.

    /// Watermark and stitch stay available to everyone.

    /// </summary>

    public static class LicenseGate

    {

        /// <summary>
        /// Also reported by MaxPagesPerFile for unlicensed users.
        /// </summary>
        public const int TrialMaxPagesPerFile = 5;

        /// <summary>
        /// Also reported by MaxFilesPerBatch for unlicensed users.
        /// </summary>
        public const int TrialMaxFilesPerBatch = 5;



        /// <summary>Whether the app is licensed.</summary>

        public static bool IsLicensed => LicenseService.Instance.IsLicensed;



        /// <summary>Trial = not licensed.</summary>

        public static bool IsTrial => !IsLicensed;



        /// <summary>Directory import is allowed only when licensed.</summary>

        public static bool IsDirectoryImportAllowed => IsLicensed;



        /// <summary>Watermark allowed (no trial gate).</summary>

        public static bool AllowWatermark => true;



        /// <summary>Image watermark allowed (no trial gate).</summary>

        public static bool AllowImageWatermark => true;



        /// <summary>Stitch allowed (no trial gate).</summary>

        public static bool AllowStitch => true;



        /// <summary>
        /// Clones rather than passes through, so gated options never share state with the caller.
        /// </summary>
        public static StitchOptions? ClampStitch(StitchOptions? stitch)

        {

            // AllowStitch is always true here, so only a null stitch yields null.
            if (stitch == null || !AllowStitch)

                return null;

            return stitch.Clone();

        }



        /// <summary>
        /// Returns a clone so later edits by the converter cannot alter the settings the user is
        /// still editing.
        /// </summary>
        public static WatermarkOptions? ClampWatermark(WatermarkOptions? watermark)

        {

            if (watermark == null) return null;

            return watermark.Clone();

        }



        /// <summary>Batch file count cap: TrialMaxFilesPerBatch when unlicensed, unlimited (int.MaxValue) when licensed.</summary>

        public static int MaxFilesPerBatch => !IsLicensed ? TrialMaxFilesPerBatch : int.MaxValue;



        /// <summary>Pages per file: TrialMaxPagesPerFile when unlicensed, 0 = all pages (unlimited) when licensed.</summary>

        public static int MaxPagesPerFile => !IsLicensed ? TrialMaxPagesPerFile : 0;



        /// <summary>Clamp requested pages: unchanged when licensed, at most TrialMaxPagesPerFile otherwise (0 = all pages becomes the trial cap).</summary>

        public static int ClampPages(int requestedPages)

        {

            // Licensed users get their value as given, including 0 for all pages.
            if (IsLicensed) return requestedPages;

            // A positive request is only shrunk, never raised: 3 stays 3, while 12 becomes 5.
            if (requestedPages > 0) return Math.Min(requestedPages, TrialMaxPagesPerFile);

            // Zero or a negative request means all pages, which in trial becomes the cap rather
            // than staying unlimited.
            return TrialMaxPagesPerFile;

        }



        public static ConversionOptions Apply(ConversionOptions options)

        {

            // The clamp runs on every conversion, so a licensed request of 0 still reaches the
            // converter as all pages.
            int maxPages = ClampPages(options.MaxPages);

            var watermark = ClampWatermark(options.Watermark);

            var stitch = ClampStitch(options.Stitch);



            // A new options object is built so the caller's instance is never changed by the gate.
            return new ConversionOptions

            {

                OutputPath = options.OutputPath,

                Dpi = options.Dpi,

                Format = options.Format,

                MaxPages = maxPages,

                BaseFileName = options.BaseFileName,

                AddWatermark = watermark != null && watermark.Enabled && options.AddWatermark && AllowWatermark,

                Watermark = watermark,

                Stitch = stitch

            };

        }

    }

}
