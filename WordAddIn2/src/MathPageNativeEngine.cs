using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WordAddIn2
{
    public static class MathPageNativeEngine
    {
        private static readonly Guid IID_IOleObject = new Guid("00000112-0000-0000-C000-000000000046");

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);

        [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
        private static extern int CreateILockBytesOnHGlobal(IntPtr hGlobal, bool fDeleteOnRelease, out IntPtr ppLkbyt);

        [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
        private static extern int StgCreateDocfileOnILockBytes(IntPtr plkbyt, uint grfMode, uint reserved, out IntPtr ppstgOpen);

        [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
        private static extern int OleLoad(IntPtr pStorage, [In] ref Guid riid, IntPtr pClientSite, out IntPtr ppvObj);

        [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
        private static extern int OleRun(IntPtr pUnknown);

        // STGM flags
        private const uint STGM_READWRITE = 0x00000002;
        private const uint STGM_SHARE_EXCLUSIVE = 0x00000010;
        private const uint STGM_CREATE = 0x00001000;

        // Delegates for MathPage.wll
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int MTSetEqnFromLangStrDelegate(
            IntPtr lpStorage,
            short nLang,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I1)] byte[] lpLangStr,
            int nSize);

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int MTCloseOleObjectDelegate(int nSave, IntPtr lpStorage);

        // Module-level handles and function pointers
        private static IntPtr _hMathPage = IntPtr.Zero;
        private static MTSetEqnFromLangStrDelegate _fnSetEqn = null;
        private static MTCloseOleObjectDelegate _fnCloseOle = null;
        private static volatile bool _initAttempted = false;
        private static bool _isAvailable = false;
        private static readonly object _syncLock = new object();

        public static bool IsAvailable
        {
            get
            {
                EnsureInitialized();
                return _isAvailable;
            }
        }

        private static void EnsureInitialized()
        {
            if (_initAttempted) return;
            lock (_syncLock)
            {
                if (_initAttempted) return;

                try
                {
                    bool is64Bit = IntPtr.Size == 8;
                    string userWll = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Word\STARTUP\MathPage.wll");
                    string[] paths = {
                        userWll,
                        is64Bit ? @"C:\Program Files (x86)\MathType\MathPage\64\MathPage.wll"
                                : @"C:\Program Files (x86)\MathType\MathPage\32\MathPage.wll",
                        is64Bit ? @"C:\Program Files\MathType\MathPage\64\MathPage.wll"
                                : @"C:\Program Files\MathType\MathPage\32\MathPage.wll",
                    };

                    string dllPath = null;
                    foreach (var p in paths)
                    {
                        if (File.Exists(p))
                        {
                            dllPath = p;
                            break;
                        }
                    }

                    if (!string.IsNullOrEmpty(dllPath))
                    {
                        _hMathPage = LoadLibrary(dllPath);
                        if (_hMathPage != IntPtr.Zero)
                        {
                            IntPtr ptrSet = GetProcAddress(_hMathPage, "MTSetEqnFromLangStr");
                            IntPtr ptrClose = GetProcAddress(_hMathPage, "MTCloseOleObject");
                            if (ptrSet != IntPtr.Zero && ptrClose != IntPtr.Zero)
                            {
                                _fnSetEqn = (MTSetEqnFromLangStrDelegate)Marshal.GetDelegateForFunctionPointer(ptrSet, typeof(MTSetEqnFromLangStrDelegate));
                                _fnCloseOle = (MTCloseOleObjectDelegate)Marshal.GetDelegateForFunctionPointer(ptrClose, typeof(MTCloseOleObjectDelegate));
                                _isAvailable = true;
                            }
                        }
                    }
                }
                catch
                {
                    _isAvailable = false;
                }
                // Set only once loading is over, so a thread that sees it also sees _isAvailable.
                _initAttempted = true;
            }
        }


    }
}
