// Stand-in for the PdfiumViewer library (not served by a registry): only the members the add-in
// calls. Page count and rendering are handed to Debian's poppler-utils (pdfinfo, pdftoppm).
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;

namespace PdfiumViewer
{
    public class PdfDocument : IDisposable
    {
        private readonly string _path;

        private PdfDocument(string path, int pageCount)
        {
            _path = path;
            PageCount = pageCount;
        }

        public int PageCount { get; }

        public static PdfDocument Load(string path)
        {
            Match m = Regex.Match(Run("pdfinfo", Quote(path)), @"^Pages:\s+(\d+)", RegexOptions.Multiline);
            if (!m.Success) throw new IOException("Không đọc được tệp PDF: " + path);
            return new PdfDocument(path, int.Parse(m.Groups[1].Value));
        }

        /// <summary>Renders the zero-based page at the given resolution.</summary>
        public Image Render(int page, float dpiX, float dpiY, bool forPrinting) => RenderPng(page, $"-rx {(int)dpiX} -ry {(int)dpiY}");

        /// <summary>Renders the zero-based page stretched to width x height pixels, tagged with the given resolution.</summary>
        public Image Render(int page, int width, int height, float dpiX, float dpiY, bool forPrinting)
        {
            var bmp = (Bitmap)RenderPng(page, $"-scale-to-x {width} -scale-to-y {height}");
            bmp.SetResolution(dpiX, dpiY);
            return bmp;
        }

        private Image RenderPng(int page, string size)
        {
            string prefix = Path.Combine(Path.GetTempPath(), "pdfpage_" + Guid.NewGuid().ToString("N"));
            int n = page + 1;
            Run("pdftoppm", $"-f {n} -l {n} -singlefile -png {size} {Quote(_path)} {Quote(prefix)}");
            string png = prefix + ".png";
            try
            {
                using (var img = Image.FromFile(png)) return new Bitmap(img);
            }
            finally { File.Delete(png); }
        }

        public void Dispose() { }

        private static string Quote(string s) => "\"" + s.Replace("\"", "\\\"") + "\"";

        private static string Run(string exe, string args)
        {
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new IOException(exe + ": " + p.StandardError.ReadToEnd());
                return output;
            }
        }
    }
}
