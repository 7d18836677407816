/* Stands in for MathType's MT6.dll: the MTAPI/MTXForm calls Mt6Session makes. It turns the text of
   the MathML token elements (mi, mn, mo, mtext), or the characters of TeX, into MTEF v5 and hands
   it back in a buffer, or writes a placeable WMF that shows the text and carries the MTEF in an
   AppsMFCC comment. Sizes come from the character count: twips in the WMF, 1/32 pt in the dims. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { int baseline, left, top, right, bottom; } Dims;
typedef struct { unsigned code, face; } Ch;
typedef struct { unsigned char *p; size_t n; } Buf;

enum { LOCAL = -3, TOFILE = -4, MTEF = 4, PICT = 6, TEXT = 7, ERR = -1 };
enum { ADV = 140, HEIGHT = 320, DEPTH = 80, CHUNK = 0x7000 }; /* twips per character, line, below baseline */
enum { fnTEXT = 1, fnVARIABLE = 3, fnSYMBOL = 6, fnNUMBER = 8 };
static const char SIG[] = "Design Science, Inc.";
static int connections;

static void put(Buf *b, const void *s, size_t n) { memcpy(b->p + b->n, s, n); b->n += n; }
static void u8(Buf *b, int v) { b->p[b->n++] = (unsigned char)v; }
static void u16(Buf *b, int v) { u8(b, v & 255); u8(b, (v >> 8) & 255); }
static void u32(Buf *b, unsigned v) { u16(b, v & 0xFFFF); u16(b, v >> 16); }
static unsigned rd32(const unsigned char *p) { return p[0] | p[1] << 8 | p[2] << 16 | (unsigned)p[3] << 24; }
static void rec(Buf *b, int func, int words) { u32(b, words + 3); u16(b, func); }

/* One character of UTF-8 text or XML character reference, advancing *s. */
static unsigned next(const char **s, int xml)
{
    const unsigned char *p = (const unsigned char *)*s;
    static const char *named[] = { "lt;<", "gt;>", "amp;&", "quot;\"", "apos;'" };
    if (xml && *p == '&') {
        char *end;
        unsigned v = p[1] != '#' ? 0 : (p[2] == 'x' || p[2] == 'X') ? strtoul((char *)p + 3, &end, 16)
                                                                     : strtoul((char *)p + 2, &end, 10);
        for (int i = 0; i < 5 && !v; i++)
            if (!strncmp((char *)p + 1, named[i], strlen(named[i]) - 1)) v = (unsigned char)named[i][strlen(named[i]) - 1];
        const char *semi = strchr((char *)p, ';');
        if (v && semi) { *s = semi + 1; return v; }
    }
    int extra = *p >= 0xF0 ? 3 : *p >= 0xE0 ? 2 : *p >= 0xC0 ? 1 : 0;
    unsigned v = extra ? *p & (0x3F >> extra) : *p;
    for (p++; extra-- && (*p & 0xC0) == 0x80; p++) v = v << 6 | (*p & 0x3F);
    *s = (const char *)p;
    return v;
}

static int isspc(unsigned c) { return c == ' ' || c == '\t' || c == '\r' || c == '\n'; }

/* MathML: the text of each mi, mn, mo and mtext element. TeX: every character but spaces. */
static int chars(const char *s, Ch *out)
{
    int n = 0;
    while (isspc((unsigned char)*s)) s++;
    if (*s != '<') {
        while (*s) {
            unsigned c = next(&s, 0);
            int face = (c | 32) >= 'a' && (c | 32) <= 'z' ? fnVARIABLE : c >= '0' && c <= '9' ? fnNUMBER : fnSYMBOL;
            if (!isspc(c)) out[n++] = (Ch){ c, face };
        }
        return n;
    }
    static const struct { const char *tag; int face; } tokens[] = {
        { "mi", fnVARIABLE }, { "mn", fnNUMBER }, { "mo", fnSYMBOL }, { "mtext", fnTEXT } };
    while ((s = strchr(s, '<'))) {
        int face = 0;
        for (int i = 0; i < 4; i++) {
            size_t k = strlen(tokens[i].tag);
            if (!strncmp(s + 1, tokens[i].tag, k) && strchr("> \t\r\n/", s[1 + k])) face = tokens[i].face;
        }
        const char *gt = strchr(s, '>');
        if (!gt) break;
        s = gt + 1;
        if (!face || gt[-1] == '/') continue;
        while (*s && *s != '<') {
            unsigned c = next(&s, 1);
            if (face == fnTEXT || !isspc(c)) out[n++] = (Ch){ c, face };
        }
    }
    return n;
}

/* MTEF v5: header, FULL size, one LINE of CHAR records (MTCode only), END of line, END. */
static void mtef(Buf *b, const Ch *c, int n)
{
    u8(b, 5); u8(b, 1); u8(b, 0); u8(b, 6); u8(b, 9); /* version, Windows, MathType 6.9 */
    put(b, "DSMT6", 6); u8(b, 0);                     /* application key, equation options */
    u8(b, 10); u8(b, 1); u8(b, 0);
    for (int i = 0; i < n; i++) { u8(b, 2); u8(b, 0); u8(b, c[i].face + 128); u16(b, c[i].code); }
    u8(b, 0); u8(b, 0);
}

static int wmf(const char *path, const Ch *c, int n, const Buf *m)
{
    int w = n * ADV, h = HEIGHT, sum = 0;
    Buf b = { malloc(m->n + 2 * n + 512 + 64 * (m->n / CHUNK + 1)), 0 };
    u32(&b, 0x9AC6CDD7); u16(&b, 0); u16(&b, 0); u16(&b, 0); u16(&b, w); u16(&b, h); u16(&b, 1440); u32(&b, 0);
    for (int i = 0; i < 20; i += 2) sum ^= b.p[i] | b.p[i + 1] << 8;
    u16(&b, sum);
    size_t head = b.n;
    u16(&b, 1); u16(&b, 9); u16(&b, 0x300); u32(&b, 0); u16(&b, 1); u32(&b, 0); u16(&b, 0);
    rec(&b, 0x0103, 1); u16(&b, 8);             /* SETMAPMODE anisotropic */
    rec(&b, 0x020B, 2); u16(&b, 0); u16(&b, 0); /* SETWINDOWORG */
    rec(&b, 0x020C, 2); u16(&b, h); u16(&b, w); /* SETWINDOWEXT */
    for (size_t off = 0; off < m->n; off += CHUNK) { /* ESCAPE MFCOMMENT chunks */
        size_t k = m->n - off < CHUNK ? m->n - off : CHUNK, bytes = 18 + sizeof SIG + k;
        rec(&b, 0x0626, 2 + (int)(bytes + 1) / 2); u16(&b, 15); u16(&b, (int)bytes);
        put(&b, "AppsMFCC", 8); u16(&b, 1); u32(&b, m->n); u32(&b, k); put(&b, SIG, sizeof SIG);
        put(&b, m->p + off, k);
        if (bytes & 1) u8(&b, 0);
    }
    rec(&b, 0x02FB, 25); u16(&b, -240); u16(&b, 0); u16(&b, 0); u16(&b, 0); u16(&b, 400); /* CREATEFONTINDIRECT */
    u32(&b, 0); u32(&b, 0);
    char face[32] = "Times New Roman";
    put(&b, face, 32);
    rec(&b, 0x012D, 1); u16(&b, 0);  /* SELECTOBJECT */
    rec(&b, 0x0102, 1); u16(&b, 1);  /* SETBKMODE transparent */
    rec(&b, 0x012E, 1); u16(&b, 24); /* SETTEXTALIGN baseline */
    rec(&b, 0x0521, 3 + (n + 1) / 2); u16(&b, n);   /* TEXTOUT */
    for (int i = 0; i < n; i++) u8(&b, c[i].code < 256 ? c[i].code : '?');
    if (n & 1) u8(&b, 0);
    u16(&b, h - DEPTH); u16(&b, 0);
    rec(&b, 0x01F0, 1); u16(&b, 0); /* DELETEOBJECT */
    rec(&b, 0, 0);                  /* EOF */
    unsigned max = 0;
    for (size_t p = head + 18; p < b.n; p += 2 * rd32(b.p + p)) if (rd32(b.p + p) > max) max = rd32(b.p + p);
    Buf hdr = { b.p + head + 6, 0 };
    u32(&hdr, (unsigned)(b.n - head) / 2); u16(&hdr, 1); u32(&hdr, max);
    FILE *f = fopen(path, "wb");
    int ok = f && fwrite(b.p, 1, b.n, f) == b.n;
    if (f && fclose(f)) ok = 0;
    free(b.p);
    return ok ? 0 : ERR;
}

int MTAPIConnect(short mtinit, short timeout) { connections++; return 0; }
int MTAPIDisconnect(void) { if (!connections) return ERR; connections--; return 0; }
int MTXFormReset(void) { return connections ? 0 : ERR; }
int MTXFormSetPrefs(short type, const char *prefs) { return connections && type >= 1 && type <= 3 && (type != 3 || prefs) ? 0 : ERR; }
int MTXFormSetTranslator(unsigned short options, const char *name) { return connections ? 0 : ERR; }

int MTXFormEqn(short src, short srcFmt, const char *srcData, int srcLen, short dst, short dstFmt,
               char *dstData, int dstLen, const char *dstPath, Dims *dims)
{
    if (!connections || src != LOCAL || srcFmt != TEXT || !srcData || srcLen <= 0) return ERR;
    char *text = strndup(srcData, (size_t)srcLen);
    Ch *c = malloc(sizeof(Ch) * ((size_t)srcLen + 1));
    int n = chars(text, c), r = ERR;
    Buf m = { malloc(32 + 5 * (size_t)n), 0 };
    mtef(&m, c, n);
    if (n && dims) *dims = (Dims){ DEPTH * 8 / 5, 0, 0, n * ADV * 8 / 5, HEIGHT * 8 / 5 };
    if (n && dst == LOCAL && dstFmt == MTEF && dstData && (int)m.n <= dstLen) { memcpy(dstData, m.p, m.n); r = (int)m.n; }
    else if (n && dst == TOFILE && dstFmt == PICT && dstPath) r = wmf(dstPath, c, n, &m);
    free(m.p); free(c); free(text);
    return r;
}
