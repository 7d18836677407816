// Stand-in for the printer "Microsoft Print to PDF" (a Windows printer device), reached through the Word
// stand-in's Document.PrintOut with PrintToFile and OutputFileName: it writes a plain PDF 1.4 of the
// document's body text (paragraphs, table cells, field results) on pages of the document's size and
// margins, in Courier (a standard font, not embedded; every glyph 600/1000 wide). Characters outside
// ASCII get codes 128-255 through an /Encoding /Differences array (standard glyph names where a
// letter has one, else uniXXXX) and a /ToUnicode map, so readers extract the real characters.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;

namespace WordStandIn
{
    /// <summary>
    /// Checks that the active printer is the PDF one and that an output file was given, then
    /// flattens the main story into text lines and wraps them by code-point count to the page's
    /// text width. Characters outside printable ASCII are spread over Courier font objects of up to
    /// 128 codes each, and the pages and cross-reference table are written as a single ASCII PDF.
    /// </summary>
    internal static class PdfPrinter
    {
        public const string Name = "Microsoft Print to PDF";
        const float Size = 11f, Leading = 14f;

        public static void PrintOut(DocumentImpl doc, object outputFileName, object printToFile)
        {
            // Any other active printer throws here, whereas Word sends the document to whichever
            // printer is active.
            if (doc.App.ActivePrinter != Name) throw Arg.Unsupported("printing on \"" + doc.App.ActivePrinter + "\"");
            if (!Arg.Get(printToFile, false) || !Arg.Has(outputFileName) || string.IsNullOrEmpty((string)outputFileName))
                throw new COMException("Microsoft Print to PDF: no output file name was given.", unchecked((int)0x800A1066));
            Write(Path.GetFullPath((string)outputFileName), doc);
        }

        /// <summary>The body as lines; "\f" alone on a line starts a new page.</summary>
        static List<string> Lines(Story s)
        {
            var lines = new List<string>();
            var sb = new StringBuilder();
            bool inCode = false;
            foreach (var c in s.Chars)
            {
                if (c.K == K.Fld) { inCode = c.C == '\u0013'; continue; }
                if (inCode || c.K == K.Instr || c.C == '\u0001') continue;
                if (c.K == K.Cell) sb.Append("   ");
                else if (c.IsMark || c.C == '\v') { lines.Add(sb.ToString().TrimEnd()); sb.Clear(); }
                else if (c.C == '\f') { lines.Add(sb.ToString().TrimEnd()); lines.Add("\f"); sb.Clear(); }
                else sb.Append(c.C == '\t' ? ' ' : c.C);
            }
            if (sb.Length > 0) lines.Add(sb.ToString());
            return lines;
        }

        static void Write(string file, DocumentImpl doc)
        {
            XNamespace w = Ns.W;
            var sp = doc.BodySectPr;
            float Tw(string el, string at, float d) => (float?)(int?)sp.Element(w + el)?.Attribute(w + at) / 20f ?? d;
            float pw = Tw("pgSz", "w", 595.3f), ph = Tw("pgSz", "h", 841.9f);
            float top = Tw("pgMar", "top", 72), bottom = Tw("pgMar", "bottom", 72), left = Tw("pgMar", "left", 72), right = Tw("pgMar", "right", 72);
            // Lines are broken by counting code points against the text width in 600-unit Courier
            // glyphs, so line and page breaks ignore the document's own fonts, sizes and layout.
            // Word's printout keeps the document as Word lays it out.
            int perLine = Math.Max(10, (int)((pw - left - right) / (Size * 0.6f)));
            int perPage = Math.Max(1, (int)((ph - top - bottom) / Leading));

            // Lines wrapped at spaces, then cut into pages.
            var pages = new List<List<string>> { new List<string>() };
            // Only the main story is printed, so no header or footer text ever appears, unlike
            // Word's printout, which includes headers and footers.
            foreach (string line in Lines(doc.Main))
            {
                if (line == "\f") { pages.Add(new List<string>()); continue; }
                string rest = line;
                do
                {
                    string part = rest;
                    if (Cps(rest) > perLine)
                    {
                        int cut = CutAt(rest, perLine);
                        int sp2 = rest.LastIndexOf(' ', cut - 1, cut);
                        part = rest.Substring(0, sp2 > 0 ? sp2 : cut);
                    }
                    rest = rest.Substring(part.Length).TrimStart(' ');
                    if (pages[pages.Count - 1].Count >= perPage) pages.Add(new List<string>());
                    pages[pages.Count - 1].Add(part);
                } while (rest.Length > 0);
            }

            // Fonts: each holds ASCII plus up to 128 other characters at codes 128-255.
            var fonts = new List<List<int>>();
            var where = new Dictionary<int, (int font, int code)>();
            foreach (int cp in pages.SelectMany(p => p).SelectMany(CodePoints).Where(c => c > 126 || c < 32).Distinct())
            {
                if (fonts.Count == 0 || fonts[fonts.Count - 1].Count == 128) fonts.Add(new List<int>());
                where[cp] = (fonts.Count - 1, 128 + fonts[fonts.Count - 1].Count);
                fonts[fonts.Count - 1].Add(cp);
            }
            if (fonts.Count == 0) fonts.Add(new List<int>());

            var objs = new List<string>();   // object n is objs[n - 1]
            int Add(string body) { objs.Add(body); return objs.Count; }
            Add("<< /Type /Catalog /Pages 2 0 R >>");
            Add(null);   // the page tree, filled in below
            var fontRefs = fonts.Select((f, i) =>
            {
                var diff = new StringBuilder();
                var cmap = new StringBuilder("/CIDInit /ProcSet findresource begin 12 dict begin begincmap /CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n"
                    + "/CMapName /Adobe-Identity-UCS def /CMapType 2 def 1 begincodespacerange <00> <FF> endcodespacerange\n");
                for (int j = 0; j < f.Count; j++)
                {
                    diff.Append(' ').Append(GlyphName(f[j]));
                    if (j % 100 == 0) cmap.Append(Math.Min(100, f.Count - j)).Append(" beginbfchar\n");
                    cmap.Append('<').Append((128 + j).ToString("X2")).Append("> <")
                        .Append(string.Concat(char.ConvertFromUtf32(f[j]).Select(u => ((int)u).ToString("X4")))).Append(">\n");
                    if (j % 100 == 99 || j == f.Count - 1) cmap.Append("endbfchar\n");
                }
                cmap.Append("endcmap CMapName currentdict /CMap defineresource pop end end");
                string toUnicode = f.Count > 0 ? " /ToUnicode " + Add("<< /Length " + cmap.Length + " >>\nstream\n" + cmap + "\nendstream") + " 0 R" : "";
                return "/F" + (i + 1) + " " + Add("<< /Type /Font /Subtype /Type1 /BaseFont /Courier /FirstChar 32 /LastChar 255 /Widths ["
                    + string.Join(" ", Enumerable.Repeat("600", 224)) + "] /Encoding << /Type /Encoding /BaseEncoding /WinAnsiEncoding"
                    + (f.Count > 0 ? " /Differences [128" + diff + "]" : "") + " >>" + toUnicode + " >>") + " 0 R";
            }).ToList();
            string resources = "<< /Font << " + string.Join(" ", fontRefs) + " >> >>";
            var kids = new List<int>();
            foreach (var page in pages)
            {
                var cs = new StringBuilder("BT\n" + N(Leading) + " TL\n" + N(left) + " " + N(ph - top - Size) + " Td\n");
                foreach (string line in page)
                {
                    int font = -1;
                    var run = new StringBuilder();
                    foreach (int cp in CodePoints(line))
                    {
                        var (f, code) = where.TryGetValue(cp, out var v) ? v : (Math.Max(font, 0), cp);
                        if (f != font)
                        {
                            if (run.Length > 0) cs.Append('(').Append(run).Append(") Tj\n");
                            run.Clear();
                            cs.Append("/F" + (f + 1) + " " + N(Size) + " Tf\n");
                            font = f;
                        }
                        run.Append(code == '(' || code == ')' || code == '\\' ? "\\" + (char)code : code < 32 || code > 126 ? "\\" + Convert.ToString(code, 8).PadLeft(3, '0') : ((char)code).ToString());
                    }
                    if (run.Length > 0) cs.Append('(').Append(run).Append(") Tj\n");
                    cs.Append("T*\n");
                }
                cs.Append("ET");
                int content = Add("<< /Length " + cs.Length + " >>\nstream\n" + cs + "\nendstream");
                kids.Add(Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + N(pw) + " " + N(ph) + "] /Resources " + resources + " /Contents " + content + " 0 R >>"));
            }
            objs[1] = "<< /Type /Pages /Kids [" + string.Join(" ", kids.Select(k => k + " 0 R")) + "] /Count " + kids.Count + " >>";

            // Every byte written is ASCII: offsets are character counts.
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objs.Count; i++) { offsets.Add(pdf.Length); pdf.Append(i + 1).Append(" 0 obj\n").Append(objs[i]).Append("\nendobj\n"); }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objs.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int o in offsets) pdf.Append(o.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objs.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            File.WriteAllBytes(file, Encoding.ASCII.GetBytes(pdf.ToString()));
        }

        static IEnumerable<int> CodePoints(string s)
        {
            for (int i = 0; i < s.Length; i++)
            {
                if (char.IsSurrogatePair(s, i)) { yield return char.ConvertToUtf32(s, i); i++; }
                else yield return s[i];
            }
        }

        static int Cps(string s) => CodePoints(s).Count();

        /// <summary>The index in s after n code points.</summary>
        static int CutAt(string s, int n)
        {
            int i = 0;
            for (int k = 0; k < n && i < s.Length; k++) i += char.IsSurrogatePair(s, i) ? 2 : 1;
            return i;
        }

        static readonly string[] marks = { "\u0300grave", "\u0301acute", "\u0302circumflex", "\u0303tilde", "\u0306breve", "\u0308dieresis", "\u031Bhorn" };

        /// <summary>A standard glyph name for a letter with one accent (â: acircumflex), so the substituted font draws it; else uniXXXX.</summary>
        static string GlyphName(int cp)
        {
            if (cp == 0x110 || cp == 0x111) return cp == 0x110 ? "/Dcroat" : "/dcroat";
            string d = cp <= 0xFFFF ? ((char)cp).ToString().Normalize(NormalizationForm.FormD) : "";
            string mark = d.Length == 2 && d[0] < 128 && char.IsLetter(d[0]) ? marks.FirstOrDefault(m => m[0] == d[1]) : null;
            return mark != null ? "/" + d[0] + mark.Substring(1) : cp <= 0xFFFF ? "/uni" + cp.ToString("X4") : "/u" + cp.ToString("X5");
        }

        static string N(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    }
}
