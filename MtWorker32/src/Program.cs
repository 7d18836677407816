using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace MtWorker32
{
    /// <summary>
    /// Runs in one of two modes: "--test" writes sample metafiles and prints their results, and any
    /// other call serves framed requests on standard input.
    /// </summary>
    internal static class Program
    {
        [DllImport("user32.dll")]
        private static extern uint RegisterClipboardFormat(string lpszFormat);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool OpenClipboard(IntPtr hWndNewOwner);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool CloseClipboard();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool EmptyClipboard();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalAlloc(uint uFlags, UIntPtr dwBytes);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalUnlock(IntPtr hMem);

        /// <summary>
        /// Returns 0 on success and 1 after writing any exception to stderr. A first argument other
        /// than "--test" is taken as the preferences file path.
        /// </summary>
        private static int Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "--test")
            {
                try
                {
                    using (var session = new Mt6Session())
                    {
                        Console.WriteLine("=== TESTING MTXFormEqn WITH EXACT CONSTANTS ===");
                        string mathMl = @"<math xmlns=""http://www.w3.org/1998/Math/MathML""><mfrac><mi>x</mi><mn>2</mn></mfrac></math>";
                        string path1 = @"D:\test_mml.wmf";
                        string path2 = @"D:\WordAddIn2\test_mml.wmf";
                        string actualPath1 = path1;
                        // Probes write access by creating and deleting an empty file. If that
                        // throws, output goes to the second folder instead.
                        try
                        {
                            File.WriteAllBytes(path1, new byte[0]);
                            File.Delete(path1);
                        }
                        catch
                        {
                            actualPath1 = path2;
                            Console.WriteLine("[NOTE] D:\\ root bị giới hạn quyền ghi Windows. Xuất ra " + actualPath1);
                        }

                        bool res1 = session.ExportTextToWmf(mathMl, actualPath1, out MTAPI_DIMS dims1);
                        Console.WriteLine($"[1. MathML Test] Path: {actualPath1}");
                        Console.WriteLine($"   Success: {res1}, Baseline: {dims1.Baseline}, Bounds: ({dims1.Bounds.Left},{dims1.Bounds.Top},{dims1.Bounds.Right},{dims1.Bounds.Bottom})");
                        if (File.Exists(actualPath1))
                        {
                            var fi = new FileInfo(actualPath1);
                            Console.WriteLine($"   File size: {fi.Length} bytes");
                            // Tries to copy the fallback output back to the first path. A failure
                            // is ignored, so the file may exist only in the fallback folder.
                            try { if (actualPath1 != path1) File.Copy(actualPath1, path1, true); } catch { }
                        }

                        string latex = @"$\frac{x}{2}$";
                        string path3 = @"D:\test_tex.wmf";
                        string path4 = @"D:\WordAddIn2\test_tex.wmf";
                        string actualPath2 = path3;
                        try
                        {
                            File.WriteAllBytes(path3, new byte[0]);
                            File.Delete(path3);
                        }
                        catch
                        {
                            actualPath2 = path4;
                            Console.WriteLine("[NOTE] D:\\ root bị giới hạn quyền ghi Windows. Xuất ra " + actualPath2);
                        }

                        bool res2 = session.ExportTextToWmf(latex, actualPath2, out MTAPI_DIMS dims2);
                        Console.WriteLine($"[2. LaTeX Test] Path: {actualPath2}");
                        Console.WriteLine($"   Success: {res2}, Baseline: {dims2.Baseline}, Bounds: ({dims2.Bounds.Left},{dims2.Bounds.Top},{dims2.Bounds.Right},{dims2.Bounds.Bottom})");
                        if (File.Exists(actualPath2))
                        {
                            var fi = new FileInfo(actualPath2);
                            Console.WriteLine($"   File size: {fi.Length} bytes");
                            try { if (actualPath2 != path3) File.Copy(actualPath2, path3, true); } catch { }
                        }
                    }
                    return 0;
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.ToString());
                    return 1;
                }
            }

            // With no argument, or a path that does not exist, the session loads the default
            // preferences instead.
            string eqpPath = args.Length > 0 ? args[0] : null;
            try
            {
                using (var session = new Mt6Session(eqpPath))
                {
                    // The reader and writer leave the streams open, and the outer usings close
                    // them after the writer has been disposed.
                    using (var stdin = Console.OpenStandardInput())
                    using (var stdout = Console.OpenStandardOutput())
                    using (var reader = new BinaryReader(stdin, Encoding.UTF8, leaveOpen: true))
                    using (var writer = new BinaryWriter(stdout, Encoding.UTF8, leaveOpen: true))
                    {
                        // Input is little-endian: an Int32 item count, then for each item an Int32
                        // byte length and that many UTF-8 bytes. Running out of input mid-header
                        // throws and ends the process with exit code 1.
                        int itemCount = reader.ReadInt32();
                        for (int i = 0; i < itemCount; i++)
                        {
                            int msgLen = reader.ReadInt32();
                            byte[] msgBytes = reader.ReadBytes(msgLen);
                            string mathMl = Encoding.UTF8.GetString(msgBytes);

                            ConvertedEquation result = session.ConvertMathMl(mathMl);
                            // Each reply starts with a one-byte bool. A failed item sends only
                            // that byte, so the reader must not expect any more fields for it.
                            writer.Write(result.Success);
                            if (result.Success)
                            {
                                // Field order is baseline (Int32), width and height (doubles,
                                // points), then MTEF and WMF, each prefixed with an Int32 length.
                                writer.Write(result.Baseline);
                                writer.Write(result.WidthPt);
                                writer.Write(result.HeightPt);
                                writer.Write(result.MtefBytes.Length);
                                writer.Write(result.MtefBytes);
                                writer.Write(result.WmfBytes.Length);
                                writer.Write(result.WmfBytes);
                            }
                        }
                        writer.Flush();
                    }
                }
                return 0;
            }
            catch (Exception ex)
            {
                // Replies already written to stdout stay there, so a reader can see partial output
                // followed by exit code 1.
                Console.Error.WriteLine(ex.ToString());
                return 1;
            }
        }
    }
}
