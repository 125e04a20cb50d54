/*
 * Gives each test class instance its own empty folder under the system temp folder, created in the
 * constructor and deleted with its content on Dispose. Tests build every path with PathOf, so runs
 * never share files. Two helpers write tiny but valid inputs for Core: a small PNG with one red
 * pixel, and a one-page PDF built by hand with correct cross-reference offsets.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace Lanrilor.Bcf.Tests.Core
{
    /// <summary>A temporary folder per test, and the small files the tests feed Core.</summary>
    public abstract class CoreTestFiles : IDisposable
    {
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "lanrilor-tests", Guid.NewGuid().ToString("N"));

        protected CoreTestFiles() { Directory.CreateDirectory(Root); }

        /// <summary>
        /// Errors are swallowed, so a folder that is locked or already gone never fails a test
        /// during cleanup.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Root, true); } catch { } }

        protected string PathOf(string name) { return Path.Combine(Root, name); }

        protected static string WritePng(string path, int width = 4, int height = 3)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The red pixel sits at (1, 1), so width and height must each be at least 2.
            using (var bitmap = new Bitmap(width, height)) { bitmap.SetPixel(1, 1, Color.Red); bitmap.Save(path, ImageFormat.Png); }
            return path;
        }

        /// <summary>A one-page 200 x 100 pt PDF with a filled rectangle, its xref offsets counted.</summary>
        protected static string WritePdf(string path)
        {
            var content = "0 0 1 rg 20 20 100 50 re f";
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 100] /Contents 4 0 R /Resources << >> >>",
                "<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new int[objects.Length];
            // Offsets are taken before each object is appended, and counting characters gives byte
            // offsets only because all the text is ASCII; the first object starts at 9, just after
            // the nine characters of the header line.
            for (int i = 0; i < objects.Length; i++) { offsets[i] = pdf.Length; pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n"); }
            var xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
            // Each offset is padded to ten digits, so the first entry reads 0000000009, matching
            // the fixed-width cross-reference format that follows the free entry for object 0.
            foreach (var offset in offsets) pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            File.WriteAllBytes(path, Encoding.ASCII.GetBytes(pdf.ToString()));
            return path;
        }
    }
}
