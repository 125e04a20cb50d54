/*
 * Renders one page of a PDF, given as a path or as bytes, to a Bitmap that stays within a limit on
 * its longest side and on its area. Each entry point first calls Core.BcfPdfiumRenderer on a
 * thread-pool thread. Only when that native renderer cannot be loaded or bound does it reload the
 * PDF through Windows.Data.Pdf, and both fallbacks then share RenderDocumentAsync for scaling and
 * decoding. Paths get a 2000-pixel side limit and bytes a 6000-pixel limit.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Lanrilor.Bcf.Navisworks
{
    internal static class PlanPdfRenderer
    {
        /// <summary>
        /// Only the three load-failure exceptions switch to the Windows renderer; any other
        /// exception from the native renderer reaches the caller. The caller owns the returned
        /// Bitmap and must dispose it.
        /// </summary>
        internal static async Task<Bitmap> RenderAsync(string path, int page)
        {
            try
            {
                return await Task.Run(() => RenderPdfium(Path.GetFullPath(path), page, 2000));
            }
            catch (DllNotFoundException) { return await RenderWindowsAsync(path, page, 2000); }
            catch (EntryPointNotFoundException) { return await RenderWindowsAsync(path, page, 2000); }
            catch (BadImageFormatException) { return await RenderWindowsAsync(path, page, 2000); }
        }

        private static async Task<Bitmap> RenderWindowsAsync(string path, int page, int maxDimension)
        {
            var file = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(path));
            PdfDocument document = await PdfDocument.LoadFromFileAsync(file);
            return await RenderDocumentAsync(document, page, maxDimension);
        }

        /// <summary>
        /// The native renderer takes a path, so the bytes are first written to a uniquely named
        /// temporary file. The finally block deletes that file on every path and ignores a failed
        /// delete, while the fallback reads the original bytes from memory instead of the file.
        /// </summary>
        internal static async Task<Bitmap> RenderBytesAsync(byte[] bytes, int page)
        {
            string temporaryPath = Path.Combine(Path.GetTempPath(), "lanrilor-plan-render-" + Guid.NewGuid().ToString("N") + ".pdf");
            try
            {
                File.WriteAllBytes(temporaryPath, bytes);
                return await Task.Run(() => RenderPdfium(temporaryPath, page, 6000));
            }
            catch (DllNotFoundException) { return await RenderWindowsBytesAsync(bytes, page); }
            catch (EntryPointNotFoundException) { return await RenderWindowsBytesAsync(bytes, page); }
            catch (BadImageFormatException) { return await RenderWindowsBytesAsync(bytes, page); }
            finally { try { File.Delete(temporaryPath); } catch { } }
        }

        private static async Task<Bitmap> RenderWindowsBytesAsync(byte[] bytes, int page)
        {
            using (var stream = new InMemoryRandomAccessStream())
            {
                using (var writer = new DataWriter(stream))
                {
                    writer.WriteBytes(bytes);
                    await writer.StoreAsync();
                    await writer.FlushAsync();
                    // Detaching keeps the writer's disposal from closing the in-memory stream,
                    // which the PDF loader still needs.
                    writer.DetachStream();
                }
                // Writing leaves the position at the end, so rewinding lets the loader read from
                // the first byte.
                stream.Seek(0);
                PdfDocument document = await PdfDocument.LoadFromStreamAsync(stream);
                return await RenderDocumentAsync(document, page, 6000);
            }
        }

        private static Bitmap RenderPdfium(string path, int page, int maxDimension)
        {
            return Core.BcfPdfiumRenderer.Render(path, page, maxDimension);
        }

        private static async Task<Bitmap> RenderDocumentAsync(PdfDocument pdf, int page, int maxDimension)
        {
            // page is 1-based, so page 1 maps to index 0, and any value outside 1 to PageCount is
            // rejected before GetPage.
            if (page < 1 || page > pdf.PageCount) throw new ArgumentException("Page PDF introuvable.");
            PdfPage selected = pdf.GetPage((uint)(page - 1));
            using (selected)
            {
                var stream = new InMemoryRandomAccessStream();
                using (stream)
                {
                    // The scale is the smaller of two limits: the longest side at maxDimension,
                    // and width times height at 24,000,000. For an 842 by 595 page with
                    // maxDimension 2000, the first limit gives 2000/842, about 2.375. This is
                    // smaller than √(24,000,000/500,990), about 6.92, so the page renders at 2000
                    // by 1413.
                    double scale = Math.Min(maxDimension / Math.Max(selected.Size.Width, selected.Size.Height), Math.Sqrt(24000000d / (selected.Size.Width * selected.Size.Height)));
                    // Math.Max keeps each destination side at least 1 even when the page size is
                    // tiny.
                    await selected.RenderToStreamAsync(stream, new PdfPageRenderOptions { DestinationWidth = (uint)Math.Max(1, Math.Round(selected.Size.Width * scale)), DestinationHeight = (uint)Math.Max(1, Math.Round(selected.Size.Height * scale)) });
                    stream.Seek(0);
                    DataReader reader = new DataReader(stream.GetInputStreamAt(0));
                    using (reader)
                    {
                        // The whole rendered stream is read into one byte array so GDI+ can decode
                        // it from a MemoryStream.
                        await reader.LoadAsync((uint)stream.Size);
                        byte[] bytes = new byte[(int)stream.Size];
                        reader.ReadBytes(bytes);
                        using (var image = new MemoryStream(bytes))
                        using (var source = new Bitmap(image))
                        {
                            // The same two limits are checked again on the decoded bitmap, capped
                            // at 1 so it is never enlarged. Sizes are floored so rounding cannot
                            // push past either limit. The resized copy outlives the disposed
                            // source and streams.
                            double downscale = Math.Min(1d, Math.Min(maxDimension / (double)Math.Max(source.Width, source.Height), Math.Sqrt(24000000d / (source.Width * (double)source.Height))));
                            return new Bitmap(source, new Size(Math.Max(1, (int)Math.Floor(source.Width * downscale)), Math.Max(1, (int)Math.Floor(source.Height * downscale))));
                        }
                    }
                }
            }
        }
    }
}
