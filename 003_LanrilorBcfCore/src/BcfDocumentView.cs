/*
 * Validates a PNG, JPEG or PDF source file, then either renders one PDF page through the native
 * PDFium library or scales an image down, and stores the result as a PNG snapshot for a
 * non-spatial BCF viewpoint. InspectAsync and ImportAsync both read the file through ReadSource,
 * which checks the extension and size. Images then go through ReadImage and ResizeImage, while
 * PDFs go to BcfPdfiumRenderer. The caller inspects first to learn the page count, then imports
 * one page to get a saved snapshot and a viewpoint, then calls AppendToTopic to attach it. All
 * PDFium calls share one lock, so only one document is open in the native library at a time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Lanrilor.Bcf.Core
{
    /// <summary>
    /// Result of InspectAsync: the file name, whether the extension is .pdf, and the page count,
    /// which is always 1 for images.
    /// </summary>
    public sealed class BcfDocumentViewSource { public string FileName { get; internal set; } public bool IsPdf { get; internal set; } public int PageCount { get; internal set; } }
    /// <summary>
    /// Result of ImportAsync: the new viewpoint and the full path of its saved PNG snapshot;
    /// AppendToTopic requires that file to still exist.
    /// </summary>
    public sealed class BcfDocumentViewImportResult { public BcfViewpoint Viewpoint { get; internal set; } public string SnapshotPath { get; internal set; } }

    public static class BcfDocumentViewImportService
    {
        /// <summary>
        /// Source files must be 1 byte to 20 MiB (20 × 1024 × 1024 = 20,971,520 bytes), and
        /// ReadSource checks this before any decoding.
        /// </summary>
        public const long MaxSourceBytes = 20L * 1024L * 1024L;
        /// <summary>
        /// Longest side, in pixels, of the snapshot for both images and PDF pages.
        /// </summary>
        public const int MaxDimension = 2400;
        /// <summary>
        /// Limit on decoded image area: an 8000 × 5000 image (40,000,000 pixels) passes, while 8000
        /// × 5001 is rejected.
        /// </summary>
        private const long MaxSourcePixels = 40000000L;
        /// <summary>
        /// Limit on the written PNG, checked after saving because the encoded size is only known
        /// then.
        /// </summary>
        private const long MaxSnapshotBytes = 24L * 1024L * 1024L;

        /// <summary>
        /// Reads and validates the file on a pool thread and keeps no output beyond the page count.
        /// For images the decode in ReadImage only rejects unreadable or oversized content early,
        /// and the image is disposed at once.
        /// </summary>
        public static Task<BcfDocumentViewSource> InspectAsync(string path, CancellationToken token)
        {
            return Task.Run(() => {
                token.ThrowIfCancellationRequested();
                byte[] data = ReadSource(path);
                bool pdf = IsPdfPath(path);
                int pages = 1;
                if (pdf) pages = BcfPdfiumRenderer.GetPageCount(data);
                else using (var ms = new MemoryStream(data, false)) using (ReadImage(ms)) { }
                token.ThrowIfCancellationRequested();
                return new BcfDocumentViewSource { FileName = Path.GetFileName(path), IsPdf = pdf, PageCount = pages };
            }, token);
        }

        /// <summary>Creates a deliberately non-spatial BCF document viewpoint.</summary>
        public static Task<BcfDocumentViewImportResult> ImportAsync(string path, int page, string displayName,
            ProjectRepository repository, CancellationToken token)
        {
            if (repository == null) throw new ArgumentNullException("repository");
            // The file is read again rather than reusing bytes from InspectAsync, so every check
            // also holds if the file changed in between.
            return Task.Run(() => {
                token.ThrowIfCancellationRequested();
                byte[] data = ReadSource(path);
                bool pdf = IsPdfPath(path);
                // Pages are 1-based and an image has only page 1; a PDF page above the page count
                // is rejected later inside RenderCore.
                if (page < 1 || (!pdf && page != 1)) throw new ArgumentException("La page choisie n'existe pas.", "page");
                Bitmap source;
                // PDF pages come back from RenderCore already within MaxDimension, so only images
                // go through ResizeImage.
                if (pdf) source = BcfPdfiumRenderer.Render(data, page, MaxDimension);
                else using (var ms = new MemoryStream(data, false)) using (var img = ReadImage(ms)) source = ResizeImage(img);
                using (source)
                {
                    token.ThrowIfCancellationRequested();
                    // One GUID names both the snapshot file and the viewpoint, which lets
                    // AppendToTopic detect a repeated import.
                    string guid = Guid.NewGuid().ToString("D");
                    string file = "document-" + guid + ".png";
                    string dest = repository.GetSnapshotPath(file);
                    // Writing to a .tmp file and then moving it means dest only appears once the
                    // file is complete and within the size limit.
                    string temp = dest + ".tmp";
                    // On any failure, including cancellation or the size check, the finally block
                    // deletes the temp file; after a successful move the temp file is gone, so
                    // nothing is removed.
                    try
                    {
                        // CreateNew fails if the temp file already exists instead of overwriting
                        // it.
                        using (var fs = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                            source.Save(fs, ImageFormat.Png);
                        if (new FileInfo(temp).Length > MaxSnapshotBytes)
                            throw new InvalidDataException("La vue rendue dépasse la limite d'image du portail. Réduisez le document avant l'import.");
                        token.ThrowIfCancellationRequested();
                        // File.Move throws if dest already exists, so an existing snapshot is
                        // never replaced.
                        File.Move(temp, dest);
                        return new BcfDocumentViewImportResult {
                            SnapshotPath = dest,
                            Viewpoint = new BcfViewpoint {
                                Guid = guid, SnapshotFile = file, SnapshotOnly = true, ContextKind = "document2d", Camera = null,
                                DisplayName = string.IsNullOrWhiteSpace(displayName) ? DefaultDisplayName(path, pdf, page) : displayName.Trim()
                            }};
                    }
                    finally { if (File.Exists(temp)) File.Delete(temp); }
                }
            }, token);
        }

        /// <summary>
        /// For a PDF the page number is appended, so report.pdf with page 3 gives "report — page
        /// 3"; an image gives only its name without extension.
        /// </summary>
        public static string DefaultDisplayName(string path, bool isPdf, int page)
        {
            return Path.GetFileNameWithoutExtension(path) + (isPdf ? " — page " + page : string.Empty);
        }

        /// <summary>
        /// Adds the imported viewpoint to the topic and stamps the modification time and author.
        /// Refuses an import that is not snapshot-only or whose snapshot file is missing. A second
        /// call with the same import adds nothing and leaves the modification fields unchanged.
        /// </summary>
        public static void AppendToTopic(BcfTopic topic, BcfDocumentViewImportResult import, string author)
        {
            if (topic == null) throw new ArgumentNullException("topic");
            if (import == null || import.Viewpoint == null || !import.Viewpoint.SnapshotOnly || !File.Exists(import.SnapshotPath))
                throw new InvalidDataException("La vue documentaire n'a pas été préparée.");
            // A null list is created on first use.
            if (topic.AdditionalViewpoints == null) topic.AdditionalViewpoints = new List<BcfViewpoint>();
            if (topic.AdditionalViewpoints.Exists(v => v != null && v.Guid == import.Viewpoint.Guid)) return;
            topic.AdditionalViewpoints.Add(import.Viewpoint);
            topic.ModifiedDate = DateTime.UtcNow;
            // A null author is stored as an empty string.
            topic.ModifiedAuthor = author ?? string.Empty;
        }

        /// <summary>
        /// Chooses PDF handling by extension alone, ignoring case; ReadSource separately checks
        /// that the content starts with %PDF-.
        /// </summary>
        private static bool IsPdfPath(string path) { return string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// Returns the whole file as bytes after checking the extension, the size and, for PDFs,
        /// the header. The extension is checked before the file is opened, so other file types are
        /// never read.
        /// </summary>
        private static byte[] ReadSource(string path)
        {
            string ext = Path.GetExtension(path ?? string.Empty).ToLowerInvariant();
            if (ext != ".png" && ext != ".jpg" && ext != ".jpeg" && ext != ".pdf") throw new InvalidDataException("Choisissez une image PNG/JPEG ou un PDF.");
            using (var stream = new FileStream(Path.GetFullPath(path), FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The length is checked on the open stream, so the int cast below stays within
                // range because 20 MiB fits easily.
                if (stream.Length <= 0 || stream.Length > MaxSourceBytes) throw new InvalidDataException("Le document doit contenir entre 1 octet et 20 Mio.");
                var bytes = new byte[(int)stream.Length]; int read = 0;
                // Read may return fewer bytes than asked, so it loops; reaching end of file before
                // the expected length means the file shrank after it was opened.
                while (read < bytes.Length) { int n = stream.Read(bytes, read, bytes.Length - read); if (n == 0) throw new InvalidDataException("Le document a changé pendant sa lecture."); read += n; }
                // Only the first five bytes are checked here; the rest of the PDF is validated by
                // PDFium when the document is opened.
                if (ext == ".pdf" && (bytes.Length < 5 || System.Text.Encoding.ASCII.GetString(bytes, 0, 5) != "%PDF-")) throw new InvalidDataException("Le fichier n'est pas un PDF valide.");
                return bytes;
            }
        }

        /// <summary>
        /// Decodes with embedded colour management and data validation on. It then accepts only PNG
        /// or JPEG content, whatever the extension, and only images from 1 pixel up to 40 million
        /// pixels. The caller owns the returned image, and its stream must stay open while the
        /// image is used.
        /// </summary>
        private static Image ReadImage(Stream stream)
        {
            Image image = null;
            try
            {
                image = Image.FromStream(stream, true, true);
                if (image.RawFormat.Guid != ImageFormat.Png.Guid && image.RawFormat.Guid != ImageFormat.Jpeg.Guid) throw new InvalidDataException("Le contenu doit être une image PNG ou JPEG.");
                if (image.Width < 1 || image.Height < 1 || (long)image.Width * image.Height > MaxSourcePixels)
                    throw new InvalidDataException("L'image dépasse 40 millions de pixels. Réduisez-la avant de l'importer.");
                return image;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is OutOfMemoryException)
            {
                if (image != null) image.Dispose();
                throw new InvalidDataException("L'image est illisible ou trop volumineuse.", ex);
            }
            catch { if (image != null) image.Dispose(); throw; }
        }

        /// <summary>
        /// Scales the image so its longer side is at most MaxDimension and never enlarges it: 4800
        /// × 3000 gives scale 0.5 and 2400 × 1500, while 1200 × 800 stays as is. Each side is at
        /// least 1 pixel, and transparent PNG areas come out white because of the cleared
        /// background.
        /// </summary>
        private static Bitmap ResizeImage(Image source)
        {
            double scale = Math.Min(1.0, MaxDimension / (double)Math.Max(source.Width, source.Height));
            var result = new Bitmap(Math.Max(1, (int)Math.Round(source.Width * scale)), Math.Max(1, (int)Math.Round(source.Height * scale)), PixelFormat.Format32bppArgb);
            // Fixes the saved PNG at 96 DPI, whatever the source resolution.
            result.SetResolution(96f, 96f);
            using (var graphics = Graphics.FromImage(result))
            {
                graphics.Clear(Color.White); graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                graphics.DrawImage(source, new Rectangle(0, 0, result.Width, result.Height));
            }
            return result;
        }
    }

    /// <summary>Renders one PDF page to a bitmap through the native PDFium library.</summary>
    public static class BcfPdfiumRenderer
    {
        /// <summary>
        /// Serialises every PDFium call in this class, including the one-time library
        /// initialisation and every open, render and close.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Set after FPDF_InitLibrary returns; read and written only while Gate is held.
        /// </summary>
        private static bool _initialized;

        /// <summary>
        /// Opens the PDF from its path and returns the page count, rejecting a document with no
        /// pages; the document is always closed.
        /// </summary>
        public static int GetPageCount(string path)
        {
            lock (Gate)
            {
                IntPtr document = Open(path);
                try { int count = Native.FPDF_GetPageCount(document); if (count < 1) throw new InvalidDataException("Le PDF ne contient aucune page lisible."); return count; }
                finally { Native.FPDF_CloseDocument(document); }
            }
        }

        public static int GetPageCount(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) throw new ArgumentException("Le PDF est vide.");
            // The array is pinned so the garbage collector cannot move it while PDFium reads from
            // its address; it is unpinned only after the document is closed.
            var pinned = System.Runtime.InteropServices.GCHandle.Alloc(bytes, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                lock (Gate)
                {
                    IntPtr document = OpenMemory(pinned.AddrOfPinnedObject(), bytes.Length);
                    try { int count = Native.FPDF_GetPageCount(document); if (count < 1) throw new InvalidDataException("Le PDF ne contient aucune page lisible."); return count; }
                    finally { Native.FPDF_CloseDocument(document); }
                }
            }
            finally { pinned.Free(); }
        }

        /// <summary>
        /// Same rendering as the byte overload, except that PDFium opens the file itself.
        /// </summary>
        public static Bitmap Render(string path, int page, int maxDimension)
        {
            return RenderCore(delegate { return Open(path); }, page, maxDimension);
        }

        public static Bitmap Render(byte[] bytes, int page, int maxDimension)
        {
            if (bytes == null || bytes.Length == 0) throw new ArgumentException("Le PDF est vide.");
            var pinned = System.Runtime.InteropServices.GCHandle.Alloc(bytes, System.Runtime.InteropServices.GCHandleType.Pinned);
            try { return RenderCore(delegate { return OpenMemory(pinned.AddrOfPinnedObject(), bytes.Length); }, page, maxDimension); }
            finally { pinned.Free(); }
        }

        /// <summary>
        /// Opens the document through the supplied delegate, loads the 1-based page, and renders it
        /// into a native BGRA bitmap. That bitmap is then copied into a GDI+ bitmap that the caller
        /// must dispose. Native handles are released in reverse order of creation by nested finally
        /// blocks, all under Gate.
        /// </summary>
        private static Bitmap RenderCore(Func<IntPtr> open, int page, int maxDimension)
        {
            if (maxDimension < 1 || maxDimension > 6000) throw new ArgumentOutOfRangeException("maxDimension");
            lock (Gate)
            {
                IntPtr document = open();
                try
                {
                    // page is 1-based here and becomes PDFium's 0-based index on the next line.
                    if (page < 1 || page > Native.FPDF_GetPageCount(document)) throw new ArgumentException("Page PDF introuvable.");
                    IntPtr pdfPage = Native.FPDF_LoadPage(document, page - 1);
                    if (pdfPage == IntPtr.Zero) throw new InvalidDataException("La page PDF ne peut pas être ouverte.");
                    try
                    {
                        double sourceWidth = Native.FPDF_GetPageWidth(pdfPage), sourceHeight = Native.FPDF_GetPageHeight(pdfPage);
                        if (double.IsNaN(sourceWidth) || double.IsInfinity(sourceWidth) || sourceWidth <= 0 || double.IsNaN(sourceHeight) || double.IsInfinity(sourceHeight) || sourceHeight <= 0)
                            throw new InvalidDataException("Dimensions de page PDF non valides.");
                        const double MaxRenderPixels = 24000000d;
                        // The scale fits the longer side to maxDimension and keeps the area under
                        // 24 million pixels. A 612 × 792 page with maxDimension 2400 gives
                        // min(2400/792 ≈ 3.03, √(24,000,000/484,704) ≈ 7.04) = 3.03, so the output
                        // is 1855 × 2400. Unlike ResizeImage, small pages are enlarged.
                        double scale = Math.Min(maxDimension / Math.Max(sourceWidth, sourceHeight), Math.Sqrt(MaxRenderPixels / (sourceWidth * sourceHeight)));
                        int width = Math.Max(1, (int)Math.Round(sourceWidth * scale)), height = Math.Max(1, (int)Math.Round(sourceHeight * scale));
                        // A null buffer and stride 0 let PDFium allocate and own the pixel memory,
                        // which FPDFBitmap_Destroy frees.
                        const int FormatBGRA = 4, RenderAnnotations = 0x01, LcdText = 0x02, LimitedImageCache = 0x200; IntPtr nativeBitmap = Native.FPDFBitmap_CreateEx(width, height, FormatBGRA, IntPtr.Zero, 0);
                        if (nativeBitmap == IntPtr.Zero) throw new InvalidOperationException("Mémoire insuffisante pour l'aperçu PDF.");
                        try
                        {
                            // The page is drawn over opaque white, so transparent parts of the
                            // page come out white.
                            Native.FPDFBitmap_FillRect(nativeBitmap, 0, 0, width, height, 0xFFFFFFFF);
                            Native.FPDF_RenderPageBitmap(nativeBitmap, pdfPage, 0, 0, width, height, 0, RenderAnnotations | LcdText | LimitedImageCache);
                            IntPtr buffer = Native.FPDFBitmap_GetBuffer(nativeBitmap); int stride = Native.FPDFBitmap_GetStride(nativeBitmap);
                            // Each row must hold at least width × 4 bytes, since that many bytes
                            // are read per row.
                            if (buffer == IntPtr.Zero || stride < width * 4) throw new InvalidDataException("Aperçu PDF vide.");
                            var result = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                            try
                            {
                                result.SetResolution(96f, 96f);
                                var data = result.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                                // The copy goes row by row because the PDFium stride and the GDI+
                                // stride may differ. Both use 4 bytes per pixel in B, G, R, A
                                // order, so no conversion is needed.
                                try { var row = new byte[width * 4]; for (int y = 0; y < height; y++) { System.Runtime.InteropServices.Marshal.Copy(IntPtr.Add(buffer, y * stride), row, 0, row.Length); System.Runtime.InteropServices.Marshal.Copy(row, 0, IntPtr.Add(data.Scan0, y * data.Stride), row.Length); } }
                                finally { result.UnlockBits(data); }
                                return result;
                            }
                            catch { result.Dispose(); throw; }
                        }
                        finally { Native.FPDFBitmap_Destroy(nativeBitmap); }
                    }
                    finally { Native.FPDF_ClosePage(pdfPage); }
                }
                finally { Native.FPDF_CloseDocument(document); }
            }
        }

        /// <summary>
        /// Initialises PDFium on first use and opens the document from its full path, passed as
        /// null-terminated UTF-8 bytes. A null handle becomes InvalidDataException, with the
        /// password message when the last error is 4. A missing or incompatible pdfium.dll surfaces
        /// as DllNotFoundException. Callers must hold Gate.
        /// </summary>
        private static IntPtr Open(string path)
        {
            try
            {
                if (!_initialized) { Native.FPDF_InitLibrary(); _initialized = true; }
                IntPtr document = Native.FPDF_LoadDocument(System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(path) + "\0"), null);
                if (document == IntPtr.Zero) throw new InvalidDataException(Native.FPDF_GetLastError() == 4 ? "Ce PDF est protégé par un mot de passe. Importez une copie non protégée." : "Ce PDF est illisible ou endommagé.");
                return document;
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException || ex is BadImageFormatException)
            { throw new DllNotFoundException("Le moteur PDF local est indisponible. Réinstallez le paquet LANRILOR complet, ou importez une image PNG/JPEG.", ex); }
        }

        /// <summary>
        /// Same as Open but reads from a memory buffer of the given length, which must stay pinned
        /// until the document is closed.
        /// </summary>
        private static IntPtr OpenMemory(IntPtr buffer, int length)
        {
            try
            {
                if (!_initialized) { Native.FPDF_InitLibrary(); _initialized = true; }
                IntPtr document = Native.FPDF_LoadMemDocument64(buffer, (UIntPtr)(uint)length, null);
                if (document == IntPtr.Zero) throw new InvalidDataException(Native.FPDF_GetLastError() == 4 ? "Ce PDF est protégé par un mot de passe. Importez une copie non protégée." : "Ce PDF est illisible ou endommagé.");
                return document;
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException || ex is BadImageFormatException)
            { throw new DllNotFoundException("Le moteur PDF local est indisponible. Réinstallez le paquet LANRILOR complet, ou importez une image PNG/JPEG.", ex); }
        }

        /// <summary>
        /// P/Invoke declarations for pdfium.dll using Cdecl. Every handle returned here is released
        /// by the matching close or destroy call in the methods above.
        /// </summary>
        private static class Native
        {
            [System.Runtime.InteropServices.DllImport("pdfium.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)] internal static extern void FPDF_InitLibrary();
            [System.Runtime.InteropServices.DllImport("pdfium.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)] internal static extern IntPtr FPDF_LoadDocument(byte[] path, string password);
            [System.Runtime.InteropServices.DllImport("pdfium.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)] internal static extern IntPtr FPDF_LoadMemDocument64(IntPtr buffer, UIntPtr size, string password);
            [System.Runtime.InteropServices.DllImport("pdfium.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)] internal static extern uint FPDF_GetLastError();
            [System.Runtime.InteropServices.DllImport("pdfium.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)] internal static extern void FPDF_CloseDocument(IntPtr document);
            [System.Runtime.InteropServices.DllImport("pdfium.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)] internal static extern int FPDF_GetPageCount(IntPtr document);
            [System.Runtime.InteropServices.DllImport("pdfium.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)] internal static extern IntPtr FPDF_LoadPage(IntPtr document, int index);
            [System.Runtime.InteropServices.DllImport("pdfium.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)] internal static extern void FPDF_ClosePage(IntPtr page);
            [System.Runtime.InteropServices.DllImport("pdfium.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)] internal static extern double FPDF_GetPageWidth(IntPtr page);
            [System.Runtime.InteropServices.DllImport("pdfium.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)] internal static extern double FPDF_GetPageHeight(IntPtr page);
            [System.Runtime.InteropServices.DllImport("pdfium.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)] internal static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr buffer, int stride);
            [System.Runtime.InteropServices.DllImport("pdfium.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)] internal static extern void FPDFBitmap_Destroy(IntPtr bitmap);
            [System.Runtime.InteropServices.DllImport("pdfium.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)] internal static extern void FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
            [System.Runtime.InteropServices.DllImport("pdfium.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)] internal static extern IntPtr FPDFBitmap_GetBuffer(IntPtr bitmap);
            [System.Runtime.InteropServices.DllImport("pdfium.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)] internal static extern int FPDFBitmap_GetStride(IntPtr bitmap);
            [System.Runtime.InteropServices.DllImport("pdfium.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)] internal static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int x, int y, int width, int height, int rotate, int flags);
        }
    }
}
