/* Stands in for the kernel32/user32 functions on the jobs' path (LoadLibrary, SetDllDirectory,
   GetProcAddress, FreeLibrary, SetForegroundWindow, EnumWindows), over dlopen/dlsym. Mono maps kernel32.dll and
   user32.dll here through dllmap; Windows path separators become '/'. */
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>

static char dll_dir[4096];

/* UTF-16 (as Mono passes CharSet.Unicode strings) to UTF-8. */
static void narrow(const unsigned short *w, char *out, size_t cap)
{
    size_t n = 0;
    for (; *w && n + 4 < cap; w++) {
        unsigned c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++w - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 63)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 63)); out[n++] = (char)(0x80 | (c & 63)); }
        else { out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | (c >> 12 & 63)); out[n++] = (char)(0x80 | (c >> 6 & 63)); out[n++] = (char)(0x80 | (c & 63)); }
    }
    out[n] = 0;
    for (char *p = out; *p; p++) if (*p == '\\') *p = '/';
}

/* A bare name is looked for in the SetDllDirectory folder first, then where dlopen looks. */
static void *load(const char *path)
{
    char full[8192];
    if (!strchr(path, '/') && dll_dir[0]) {
        snprintf(full, sizeof full, "%s/%s", dll_dir, path);
        void *h = dlopen(full, RTLD_NOW);
        if (h) return h;
    }
    return dlopen(path, RTLD_NOW);
}

void *LoadLibraryW(const unsigned short *name) { char p[4096]; narrow(name, p, sizeof p); return load(p); }

void *LoadLibraryA(const char *name)
{
    char p[4096];
    snprintf(p, sizeof p, "%s", name);
    for (char *q = p; *q; q++) if (*q == '\\') *q = '/';
    return load(p);
}

int SetDllDirectoryW(const unsigned short *dir) { if (dir) narrow(dir, dll_dir, sizeof dll_dir); else dll_dir[0] = 0; return 1; }
void *GetProcAddress(void *module, const char *name) { return dlsym(module, name); }
int FreeLibrary(void *module) { return dlclose(module) == 0; }
int SetForegroundWindow(void *hwnd) { return 1; }
/* The host has no native top-level windows (its WinForms windows are not Win32 ones): nothing to enumerate. */
int EnumWindows(void *callback, void *lparam) { return 1; }
