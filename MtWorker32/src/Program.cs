/*
 * Runs as a worker process that keeps one Mt6Session for its whole run. With --test it exports a
 * fixed MathML sample and a LaTeX sample to WMF files and prints the results. Otherwise the first
 * argument, if any, is an EQP preferences file; length-prefixed MathML items are read from stdin,
 * converted, and answered on stdout in the same binary style. Any exception is printed to stderr
 * and gives exit code 1.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace MtWorker32
{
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
                        // Each target is probed by creating and deleting an empty file; if that
                        // throws, output goes to the fallback folder instead.
                        string mmlPath = @"D:\test_mml.wmf";
                        string mmlFallbackPath = @"D:\WordAddIn2\test_mml.wmf";
                        string mmlOutputPath = mmlPath;
                        try
                        {
                            File.WriteAllBytes(mmlPath, new byte[0]);
                            File.Delete(mmlPath);
                        }
                        catch
                        {
                            mmlOutputPath = mmlFallbackPath;
                            Console.WriteLine("[NOTE] D:\\ root bị giới hạn quyền ghi Windows. Xuất ra " + mmlOutputPath);
                        }

                        bool mmlSuccess = session.ExportTextToWmf(mathMl, mmlOutputPath, out MTAPI_DIMS mmlDims);
                        Console.WriteLine($"[1. MathML Test] Path: {mmlOutputPath}");
                        Console.WriteLine($"   Success: {mmlSuccess}, Baseline: {mmlDims.Baseline}, Bounds: ({mmlDims.Bounds.Left},{mmlDims.Bounds.Top},{mmlDims.Bounds.Right},{mmlDims.Bounds.Bottom})");
                        if (File.Exists(mmlOutputPath))
                        {
                            var fi = new FileInfo(mmlOutputPath);
                            Console.WriteLine($"   File size: {fi.Length} bytes");
                            // When the fallback was used, a copy to the first path is still
                            // attempted, and any failure is ignored.
                            try { if (mmlOutputPath != mmlPath) File.Copy(mmlOutputPath, mmlPath, true); } catch { }
                        }

                        // The LaTeX sample goes through the same text translation as the MathML
                        // one.
                        string latex = @"$\frac{x}{2}$";
                        string texPath = @"D:\test_tex.wmf";
                        string texFallbackPath = @"D:\WordAddIn2\test_tex.wmf";
                        string texOutputPath = texPath;
                        try
                        {
                            File.WriteAllBytes(texPath, new byte[0]);
                            File.Delete(texPath);
                        }
                        catch
                        {
                            texOutputPath = texFallbackPath;
                            Console.WriteLine("[NOTE] D:\\ root bị giới hạn quyền ghi Windows. Xuất ra " + texOutputPath);
                        }

                        bool texSuccess = session.ExportTextToWmf(latex, texOutputPath, out MTAPI_DIMS texDims);
                        Console.WriteLine($"[2. LaTeX Test] Path: {texOutputPath}");
                        Console.WriteLine($"   Success: {texSuccess}, Baseline: {texDims.Baseline}, Bounds: ({texDims.Bounds.Left},{texDims.Bounds.Top},{texDims.Bounds.Right},{texDims.Bounds.Bottom})");
                        if (File.Exists(texOutputPath))
                        {
                            var fi = new FileInfo(texOutputPath);
                            Console.WriteLine($"   File size: {fi.Length} bytes");
                            try { if (texOutputPath != texPath) File.Copy(texOutputPath, texPath, true); } catch { }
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

            // Any first argument other than --test is taken as the EQP path, and Mt6Session
            // ignores it when the file doesn't exist.
            string eqpPath = args.Length > 0 ? args[0] : null;
            try
            {
                using (var session = new Mt6Session(eqpPath))
                {
                    // With leaveOpen, the standard streams are closed by their own using blocks,
                    // after the reader and writer.
                    using (var stdin = Console.OpenStandardInput())
                    using (var stdout = Console.OpenStandardOutput())
                    using (var reader = new BinaryReader(stdin, Encoding.UTF8, leaveOpen: true))
                    using (var writer = new BinaryWriter(stdout, Encoding.UTF8, leaveOpen: true))
                    {
                        // The request is an Int32 item count, then for each item an Int32 byte
                        // length followed by that many UTF-8 bytes of MathML; BinaryReader reads
                        // the integers little-endian.
                        int itemCount = reader.ReadInt32();
                        // A zero or negative count reads and writes nothing, and the run exits
                        // with 0.
                        for (int i = 0; i < itemCount; i++)
                        {
                            int msgLen = reader.ReadInt32();
                            // ReadBytes returns fewer bytes at end of stream instead of throwing;
                            // the next ReadInt32 then throws EndOfStreamException, which ends the
                            // run with exit code 1.
                            byte[] msgBytes = reader.ReadBytes(msgLen);
                            string mathMl = Encoding.UTF8.GetString(msgBytes);

                            ConvertedEquation result = session.ConvertMathMl(mathMl);
                            // Each reply is a one-byte bool, followed on success by an Int32
                            // baseline, two doubles for width and height in points, then the MTEF
                            // and WMF arrays, each prefixed by its Int32 length. A failed item
                            // writes only the false byte, so the reader must check it before
                            // reading on.
                            writer.Write(result.Success);
                            if (result.Success)
                            {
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
                // The session has been disposed by now, so its temp file is deleted and MathType
                // is disconnected before the exit code is returned.
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.ToString());
                return 1;
            }
        }
    }
}
