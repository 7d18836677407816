/*
 * Finds an MT6.dll on disk and loads it into the process, returning its path, or null when none
 * loads. Candidates come first from MathType registry entries, version 7 before 6 and machine-wide
 * before per-user, then from fixed folders under the system directory and Program Files. The first
 * file that exists and loads wins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace MtWorker32
{
    internal static class MtDllLocator
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetDllDirectory(string lpPathName);

        public static string FindAndLoadMt6Dll()
        {
            var candidates = new List<string>();
            // The order matters: DSMT7 keys are tried before DSMT6, so version 7 is chosen when
            // both are registered.
            string[] versionKeys = { "DSMT7", "DSMT6" };

            foreach (string version in versionKeys)
            {
                AddFromRegistry(candidates, Registry.LocalMachine, @"SOFTWARE\Design Science\" + version + @"\Directories");
                AddFromRegistry(candidates, Registry.CurrentUser, @"SOFTWARE\Design Science\" + version + @"\Directories");
            }

            string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string systemDir = Environment.SystemDirectory;

            candidates.Add(Path.Combine(systemDir, "MT6.dll"));
            // GetFolderPath returns an empty string when the folder isn't defined, and these paths
            // are then skipped.
            if (!string.IsNullOrEmpty(programFilesX86))
            {
                candidates.Add(Path.Combine(programFilesX86, @"MathType\System\MT6.dll"));
                candidates.Add(Path.Combine(programFilesX86, @"MathType\Office Support\32\MT6.dll"));
            }
            if (!string.IsNullOrEmpty(programFiles))
            {
                candidates.Add(Path.Combine(programFiles, @"MathType\System\MT6.dll"));
            }

            foreach (string candidate in candidates)
            {
                if (string.IsNullOrWhiteSpace(candidate) || !File.Exists(candidate)) continue;
                string dir = Path.GetDirectoryName(candidate);
                // Puts the DLL's folder on the search path before loading so that libraries it
                // depends on in that folder can be found; each later candidate replaces the
                // previous directory.
                if (!string.IsNullOrEmpty(dir)) SetDllDirectory(dir);
                IntPtr h = LoadLibrary(candidate);
                // A file that exists but fails to load is skipped, and the next candidate is
                // tried.
                if (h != IntPtr.Zero) return candidate;
            }
            return null;
        }

        /// <summary>
        /// Adds three candidate paths under the key's AppDir value. A missing key or a non-string
        /// or blank value adds nothing, and any registry error is ignored.
        /// </summary>
        private static void AddFromRegistry(List<string> list, RegistryKey root, string subKeyPath)
        {
            try
            {
                using (RegistryKey key = root.OpenSubKey(subKeyPath))
                {
                    if (key == null) return;
                    string appDir = key.GetValue("AppDir") as string;
                    if (!string.IsNullOrWhiteSpace(appDir))
                    {
                        list.Add(Path.Combine(appDir, @"System\MT6.dll"));
                        list.Add(Path.Combine(appDir, @"Office Support\32\MT6.dll"));
                        list.Add(Path.Combine(appDir, "MT6.dll"));
                    }
                }
            }
            catch { }
        }
    }
}
