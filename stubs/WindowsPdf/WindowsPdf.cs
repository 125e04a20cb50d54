/*
 * Stand-in for the WinRT PDF and storage types (Windows.Data.Pdf, Windows.Storage,
 * Windows.Storage.Streams) that the Navisworks plan renderer falls back to. No served package
 * holds them, so this small assembly gives the members it calls, rendering pages through PDFium
 * (Core's BcfPdfiumRenderer) and keeping streams in memory. Async members return Tasks.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using Lanrilor.Bcf.Core;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Storage
{
    public sealed class StorageFile
    {
        private StorageFile(string path) { Path = path; }

        public string Path { get; }

        public static Task<StorageFile> GetFileFromPathAsync(string path)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("Fichier introuvable.", path);
            return Task.FromResult(new StorageFile(path));
        }
    }
}

namespace Windows.Storage.Streams
{
    public interface IInputStream
    {
        Stream Stream { get; }
    }

    public sealed class InMemoryRandomAccessStream : IInputStream, IDisposable
    {
        public Stream Stream { get; } = new MemoryStream();
        public ulong Size { get { return (ulong)Stream.Length; } }
        public void Seek(ulong position) { Stream.Position = (long)position; }

        public IInputStream GetInputStreamAt(ulong position)
        {
            Stream.Position = (long)position;
            // Returns this same object after moving its one shared position, so later reads or
            // seeks on either side affect the other, unlike WinRT, which gives a separate input
            // stream and leaves the original's position alone.
            return this;
        }

        public void Dispose() { Stream.Dispose(); }
    }

    public sealed class DataWriter : IDisposable
    {
        private InMemoryRandomAccessStream _stream;

        public DataWriter(InMemoryRandomAccessStream stream) { _stream = stream; }

        public void WriteBytes(byte[] bytes) { _stream.Stream.Write(bytes, 0, bytes.Length); }
        /// <summary>
        /// Returns the whole length of the stream, not the bytes stored by this call as WinRT does.
        /// </summary>
        public Task<uint> StoreAsync() { return Task.FromResult((uint)_stream.Stream.Length); }
        public Task<bool> FlushAsync() { _stream.Stream.Flush(); return Task.FromResult(true); }
        public InMemoryRandomAccessStream DetachStream() { var stream = _stream; _stream = null; return stream; }
        public void Dispose() { _stream?.Dispose(); }
    }

    public sealed class DataReader : IDisposable
    {
        private readonly IInputStream _input;

        public DataReader(IInputStream input) { _input = input; }

        public Task<uint> LoadAsync(uint count) { return Task.FromResult(count); }

        public void ReadBytes(byte[] buffer)
        {
            var read = 0;
            while (read < buffer.Length)
            {
                var count = _input.Stream.Read(buffer, read, buffer.Length - read);
                if (count == 0) throw new EndOfStreamException();
                read += count;
            }
        }

        public void Dispose() { }
    }
}

namespace Windows.Data.Pdf
{
    public sealed class PdfDocument
    {
        private readonly byte[] _bytes;

        private PdfDocument(byte[] bytes)
        {
            _bytes = bytes;
            PageCount = (uint)BcfPdfiumRenderer.GetPageCount(bytes);
        }

        public uint PageCount { get; }

        public static Task<PdfDocument> LoadFromFileAsync(StorageFile file)
        {
            return Task.FromResult(new PdfDocument(File.ReadAllBytes(file.Path)));
        }

        public static Task<PdfDocument> LoadFromStreamAsync(InMemoryRandomAccessStream stream)
        {
            var bytes = new byte[stream.Stream.Length - stream.Stream.Position];
            new DataReader(stream).ReadBytes(bytes);
            return Task.FromResult(new PdfDocument(bytes));
        }

        public PdfPage GetPage(uint index)
        {
            if (index >= PageCount) throw new ArgumentOutOfRangeException(nameof(index));
            return new PdfPage(_bytes, (int)index + 1);
        }
    }

    public sealed class PdfPage : IDisposable
    {
        // PDFium renders a page so that its longest side takes the given number of pixels; at
        // this size the bitmap gives the page's proportions.
        private const int ProbeDimension = 1000;
        private readonly byte[] _bytes;
        private readonly int _page;

        internal PdfPage(byte[] bytes, int page)
        {
            _bytes = bytes;
            _page = page;
            using (var probe = BcfPdfiumRenderer.Render(bytes, page, ProbeDimension)) Size = new PdfPageSize(probe.Width, probe.Height);
        }

        /// <summary>
        /// Holds the pixel size of the probe render, 1000 on the longest side, so only the ratio of
        /// width to height matches the page, unlike WinRT, which gives the page size in
        /// device-independent pixels.
        /// </summary>
        public PdfPageSize Size { get; }

        /// <summary>Renders the page as a PNG of the asked size into the stream.</summary>
        public Task RenderToStreamAsync(InMemoryRandomAccessStream stream, PdfPageRenderOptions options)
        {
            var width = (int)options.DestinationWidth;
            var height = (int)options.DestinationHeight;
            using (var rendered = BcfPdfiumRenderer.Render(_bytes, _page, Math.Max(width, height)))
            using (var sized = new Bitmap(rendered, new System.Drawing.Size(width, height)))
            {
                sized.Save(stream.Stream, ImageFormat.Png);
            }
            return Task.CompletedTask;
        }

        public void Dispose() { }
    }

    public sealed class PdfPageSize
    {
        internal PdfPageSize(double width, double height) { Width = width; Height = height; }
        public double Width { get; }
        public double Height { get; }
    }

    public sealed class PdfPageRenderOptions
    {
        public uint DestinationWidth { get; set; }
        public uint DestinationHeight { get; set; }
    }
}
