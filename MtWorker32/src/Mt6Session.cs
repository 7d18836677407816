/*
 * Drives MathType's MT6.dll through P/Invoke to turn equation text into MTEF bytes and a WMF
 * picture. The constructor locates and loads the DLL, connects, and applies translation
 * preferences. ConvertMathMl then runs two MTXFormEqn calls on the same source: one into an
 * unmanaged buffer for MTEF, and one into a per-session temp file for WMF, whose header gives the
 * size in points. That temp path is reused by every conversion until Dispose deletes it and
 * disconnects.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace MtWorker32
{
    /// <summary>
    /// Result of one ConvertMathMl call; the arrays and sizes are filled only when Success is true,
    /// otherwise they stay null or zero.
    /// </summary>
    internal sealed class ConvertedEquation
    {
        public bool Success;
        public byte[] MtefBytes;
        public byte[] WmfBytes;
        public int Baseline;
        public double WidthPt;
        public double HeightPt;
    }

    /// <summary>
    /// Sequential layout makes the fields marshal in declared order into the native dims structure
    /// that MTXFormEqn fills by reference.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct MTAPI_DIMS
    {
        public int Baseline;
        /// <summary>
        /// Embedded by value, so the four rectangle ints follow Baseline directly in memory.
        /// </summary>
        public Win32Rect Bounds;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct Win32Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    internal sealed class Mt6Session : IDisposable
    {
        public const short mtinitLAUNCH_NOW = 1;
        public const short mtxfmCLIPBOARD = -2;
        public const short mtxfmLOCAL = -3;
        public const short mtxfmFILE = -4;
        public const short mtxfmMTEF = 4;
        public const short mtxfmHMTEF = 5;
        public const short mtxfmPICT = 6;
        public const short mtxfmTEXT = 7;
        public const short mtxfmHTEXT = 8;

        public const short mtOK = 0;

        /// <summary>
        /// Set only after MTAPIConnect succeeds; Dispose checks and clears it so the disconnect
        /// runs at most once.
        /// </summary>
        private bool _connected;
        /// <summary>
        /// One temp file per session, named with a fresh GUID and shared by every ConvertMathMl
        /// call on it.
        /// </summary>
        private readonly string _tempWmfPath;

        private const short mtxfmPREF_EXISTING = 1;
        private const short mtxfmPREF_MTDEFAULT = 2;
        private const short mtxfmPREF_USER = 3;

        [DllImport("MT6.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int MTAPIConnect(short mtinit, short timeout);

        [DllImport("MT6.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int MTAPIDisconnect();

        [DllImport("MT6.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int MTXFormReset();

        [DllImport("MT6.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int MTXFormSetPrefs(short prefType, [MarshalAs(UnmanagedType.LPStr)] string prefStr);

        [DllImport("MT6.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int MTXFormSetTranslator(ushort options, [MarshalAs(UnmanagedType.LPStr)] string transName);

        [DllImport("MT6.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int MTXFormEqn(
            short src, short srcFmt, byte[] srcData, int srcDataLen,
            short dst, short dstFmt, IntPtr dstData, int dstDataLen,
            [MarshalAs(UnmanagedType.LPStr)] string dstPath,
            ref MTAPI_DIMS dims);

        public Mt6Session(string eqpFilePath = null)
        {
            // Loading the DLL from the found path comes first so that the P/Invoke declarations,
            // which name only MT6.dll, can find it.
            string dllPath = MtDllLocator.FindAndLoadMt6Dll();
            if (string.IsNullOrEmpty(dllPath))
                throw new FileNotFoundException("Không tìm thấy MT6.dll của MathType 6.9 hoặc 7.x.");

            int r = MTAPIConnect(mtinitLAUNCH_NOW, 30);
            if (r != mtOK) throw new InvalidOperationException($"MTAPIConnect thất bại với mã lỗi: {r}");
            _connected = true;

            // Clears earlier translation settings before this session's preferences are applied.
            MTXFormReset();
            if (!string.IsNullOrEmpty(eqpFilePath) && File.Exists(eqpFilePath))
            {
                // Read as ASCII because the text is passed on as an ANSI C string. No session is
                // returned when the read fails, so the connection made above is closed first.
                string eqpContent;
                try { eqpContent = File.ReadAllText(eqpFilePath, Encoding.ASCII); }
                catch { Dispose(); throw; }
                MTXFormSetPrefs(mtxfmPREF_USER, eqpContent);
            }
            else
            {
                // With a null, empty or nonexistent EQP path, MathType's default preferences are
                // used instead.
                MTXFormSetPrefs(mtxfmPREF_MTDEFAULT, null);
            }

            _tempWmfPath = Path.Combine(Path.GetTempPath(), $"mt_w_{Guid.NewGuid():N}.wmf");
        }

        public bool ExportTextToWmf(string text, string outputPath, out MTAPI_DIMS dims)
        {
            // The out parameter must be assigned before the early return, so it starts zeroed.
            dims = new MTAPI_DIMS();
            if (string.IsNullOrEmpty(text)) return false;
            // A trailing null is appended because the native side takes the text as a C string.
            byte[] srcData = Encoding.UTF8.GetBytes(text + "\0");
            // The destination is a picture file at outputPath, so no memory buffer is passed
            // (IntPtr.Zero and 0).
            int result = MTXFormEqn(mtxfmLOCAL, mtxfmTEXT, srcData, srcData.Length, mtxfmFILE, mtxfmPICT, IntPtr.Zero, 0, outputPath, ref dims);
            // Both a non-negative result and an existing file are required, because this call
            // writes its output only to disk.
            return result >= mtOK && File.Exists(outputPath);
        }

        public ConvertedEquation ConvertMathMl(string mathMl)
        {
            var res = new ConvertedEquation { Success = false };
            // Blank input returns the failure result without calling MT6.dll.
            if (string.IsNullOrWhiteSpace(mathMl)) return res;

            byte[] srcData = Encoding.UTF8.GetBytes(mathMl + "\0");
            
            int hMtefSize = 262144; // 256KB buffer allocated (MTEF is usually very small)
            // The native call writes MTEF into this buffer; the finally block frees it on every
            // return path, including the early ones.
            IntPtr hMtef = Marshal.AllocHGlobal(hMtefSize);
            MTAPI_DIMS mtefDims = new MTAPI_DIMS();

            try
            {
                int mtefLength = MTXFormEqn(
                    mtxfmLOCAL, mtxfmTEXT,
                    srcData, srcData.Length,
                    mtxfmLOCAL, mtxfmMTEF,
                    hMtef, hMtefSize,
                    null, ref mtefDims);

                // Diagnostics go to stderr, leaving stdout free for the binary reply stream that
                // Program writes.
                Console.Error.WriteLine($"[DEBUG] r1 = {mtefLength}, dims.Baseline = {mtefDims.Baseline}, Bounds = ({mtefDims.Bounds.Left},{mtefDims.Bounds.Top},{mtefDims.Bounds.Right},{mtefDims.Bounds.Bottom})");

                // MTXFormEqn returns the MTEF length in bytes. Negative results are error codes,
                // and the buffer content is then discarded.
                if (mtefLength < mtOK) return res;

                // A result of zero passes the check above and yields an empty MTEF array that
                // still counts as success.
                byte[] mtefBuffer = new byte[mtefLength];
                Marshal.Copy(hMtef, mtefBuffer, 0, mtefLength);

                MTAPI_DIMS wmfDims = new MTAPI_DIMS();
                // This is a second translation of the same source, this time to a WMF file at the
                // session's temp path.
                int wmfResult = MTXFormEqn(
                    mtxfmLOCAL, mtxfmTEXT,
                    srcData, srcData.Length,
                    mtxfmFILE, mtxfmPICT,
                    IntPtr.Zero, 0,
                    _tempWmfPath, ref wmfDims);

                Console.Error.WriteLine($"[DEBUG] r2 = {wmfResult}, wmfDims.Baseline = {wmfDims.Baseline}, fileExists = {File.Exists(_tempWmfPath)}");

                // The file check also guards the ReadAllBytes call below.
                if (wmfResult < mtOK || !File.Exists(_tempWmfPath)) return res;

                byte[] wmfBytes = File.ReadAllBytes(_tempWmfPath);
                ParseWmfDimensionsPt(wmfBytes, out double widthPt, out double heightPt);

                res.Success = true;
                res.MtefBytes = mtefBuffer;
                res.WmfBytes = wmfBytes;
                // The WMF call's baseline is preferred; a zero there falls back to the value from
                // the MTEF call.
                res.Baseline = wmfDims.Baseline != 0 ? wmfDims.Baseline : mtefDims.Baseline;
                res.WidthPt = widthPt;
                res.HeightPt = heightPt;
                return res;
            }
            finally
            {
                Marshal.FreeHGlobal(hMtef);
            }
        }

        /// <summary>
        /// Reads the size from the 22-byte placeable WMF header: the bounding-box shorts sit at
        /// offsets 6 to 12 and units per inch at 14. For example, right minus left of 1440 with
        /// inch 1440 gives 1440 * 72 / 1440 = 72 pt. Data without that header, or with inch 0,
        /// keeps the 12 x 12 pt default.
        /// </summary>
        private static void ParseWmfDimensionsPt(byte[] wmf, out double widthPt, out double heightPt)
        {
            widthPt = 12;
            heightPt = 12;
            if (wmf.Length >= 22 && BitConverter.ToUInt32(wmf, 0) == 0x9AC6CDD7) // Placeable WMF
            {
                short left = BitConverter.ToInt16(wmf, 6);
                short top = BitConverter.ToInt16(wmf, 8);
                short right = BitConverter.ToInt16(wmf, 10);
                short bottom = BitConverter.ToInt16(wmf, 12);
                ushort inch = BitConverter.ToUInt16(wmf, 14);
                if (inch > 0)
                {
                    // Math.Abs keeps the size positive when the box corners are stored in reverse
                    // order.
                    widthPt = Math.Abs(right - left) * 72.0 / inch;
                    heightPt = Math.Abs(bottom - top) * 72.0 / inch;
                }
            }
        }

        /// <summary>
        /// Returns the length without trailing zero bytes. For [5, 7, 0, 0], pos stops at 1 and 2
        /// is returned. An all-zero buffer gives 1 because pos stops at 0, and an empty array gives
        /// 0.
        /// </summary>
        private static int FindMtefActualLength(byte[] buf)
        {
            int pos = buf.Length - 1;
            while (pos > 0 && buf[pos] == 0) pos--;
            return pos + 1;
        }

        /// <summary>
        /// Also runs from the constructor when reading the EQP file fails. There _tempWmfPath is
        /// still null, File.Exists returns false, and only the disconnect happens.
        /// </summary>
        public void Dispose()
        {
            // Errors are swallowed so that a locked file doesn't prevent the disconnect below.
            try { if (File.Exists(_tempWmfPath)) File.Delete(_tempWmfPath); } catch { }
            if (_connected)
            {
                try { MTAPIDisconnect(); } catch { }
                _connected = false;
            }
        }
    }
}
