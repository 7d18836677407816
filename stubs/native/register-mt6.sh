#!/bin/sh
# Points MtDllLocator's registry value (HKCU\SOFTWARE\Design Science\DSMT7\Directories, AppDir;
# Mono keeps it under ~/.mono/registry) at the folder holding the MT6.dll stand-in: the folder given,
# or the worker's Debug build output. Needs Mono's csharp shell (Debian package mono-csharp-shell).
dir=$(cd "${1:-$(dirname "$0")/../../MtWorker32/bin/Debug/net48}" && pwd) || exit 1
exec csharp -e "Microsoft.Win32.Registry.SetValue(@\"HKEY_CURRENT_USER\\SOFTWARE\\Design Science\\DSMT7\\Directories\", \"AppDir\", @\"$dir\");"
