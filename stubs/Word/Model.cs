// Stand-in for Word's document engine (part of the Microsoft.Office.Interop.Word stand-in): a plain
// model of a .docx. A story (the body, a header, a footer) is a flat list of characters, one per
// Word character position: text, '\t', '\v' (line break), '\f' (page break), '\r' (paragraph mark),
// '\a' (end-of-cell and end-of-row marks: one position, read back as "\r\a"), '\u0001' (a picture
// or other object kept as its XML), field characters 0x13/0x14/0x15. Each character carries its
// run properties (w:rPr, shared and copied on write); marks carry w:pPr; table characters point to
// their table. Wml reads and writes WordprocessingML; Package holds the .docx parts (ZipArchive)
// and converts to and from Flat OPC.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace WordStandIn
{
    internal static class Ns
    {
        public static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        public static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        public static readonly XNamespace M = "http://schemas.openxmlformats.org/officeDocument/2006/math";
        public static readonly XNamespace Pr = "http://schemas.openxmlformats.org/package/2006/relationships";
        public static readonly XNamespace Ct = "http://schemas.openxmlformats.org/package/2006/content-types";
        public static readonly XNamespace Pkg = "http://schemas.microsoft.com/office/2006/xmlPackage";
        public const string RelBase = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";
        public const string CtBase = "application/vnd.openxmlformats-officedocument.wordprocessingml.";
    }

    internal enum K : byte { Text, Para, Cell, Row, Obj, ParaObj, BlockObj, Fld, Instr }

    internal sealed class TableInfo { public XElement TblPr, Grid; }

    internal sealed class MathGroup { public XElement Xml; public string Text; public bool Display; public int Type = -1; }

    internal sealed class Ch
    {
        public char C;
        public K K;
        public XElement R;          // w:rPr (for marks: the mark's run properties)
        public XElement P;          // w:pPr of a paragraph or cell mark
        public XElement X;          // object XML; w:tcPr of a cell mark; w:tr shell of a row mark; w:fldChar
        public TableInfo T;
        public MathGroup M;
        public XElement Wrap;       // hyperlink, ins, sdt, fldSimple... shell holding this character
        public List<XElement> Pre;  // zero-width elements (bookmarks) written before this character
        public bool IsMark => K == K.Para || K == K.Cell || K == K.Row;
        /// <summary>A copy that owns its w:pPr and object XML (run properties stay shared: they are copied on write).</summary>
        public Ch Clone() { var c = (Ch)MemberwiseClone(); c.P = Wml.Copy(P); c.X = Wml.Copy(X); return c; }
    }

    /// <summary>A list of characters with the live ranges over it (Word moves ranges with edits).</summary>
    internal sealed class Story
    {
        public readonly List<Ch> Chars = new List<Ch>();
        public readonly DocumentImpl Doc;
        public readonly string Part;     // the part it is written to
        public XDocument Xml;            // header/footer part document (root kept, children rebuilt)
        readonly List<WeakReference<RangeImpl>> live = new List<WeakReference<RangeImpl>>();
        public int Version;
        int[] marks; int marksVersion = -1;

        public Story(DocumentImpl doc, string part) { Doc = doc; Part = part; }
        public int Length => Chars.Count;

        public void Track(RangeImpl r)
        {
            if (live.Count >= prune) { live.RemoveAll(w => !w.TryGetTarget(out _)); prune = Math.Max(256, 2 * live.Count); }
            live.Add(new WeakReference<RangeImpl>(r));
        }
        int prune = 256;

        /// <summary>Indices of paragraph-ending characters ('\r' and cell/row marks), ascending.</summary>
        public int[] Marks
        {
            get
            {
                if (marksVersion != Version)
                {
                    var l = new List<int>();
                    string f = Flat();
                    for (int i = f.IndexOfAny(markChars); i >= 0; i = f.IndexOfAny(markChars, i + 1)) l.Add(i);
                    marks = l.ToArray(); marksVersion = Version;
                }
                return marks;
            }
        }
        static readonly char[] markChars = { '\r', '\a' };

        /// <summary>Index of the mark ending the paragraph that holds position p.</summary>
        public int MarkAt(int p)
        {
            int i = Math.Max(0, Math.Min(p, Length - 1));
            while (i < Length - 1 && !Chars[i].IsMark) i++;
            return i;
        }

        public int ParaStart(int mark)
        {
            int i = mark - 1;
            while (i >= 0 && !Chars[i].IsMark) i--;
            return i + 1;
        }

        public void Touch() { Version++; Doc.Saved = false; }

        /// <summary>Span [start, end) of the table t, or (-1, -1).</summary>
        public (int, int) TableSpan(TableInfo t, int hint = 0)
        {
            int i = hint >= 0 && hint < Length && Chars[hint].T == t ? hint : Chars.FindIndex(c => c.T == t);
            if (i < 0) return (-1, -1);
            int a = i, b = i;
            while (a > 0 && Chars[a - 1].T == t) a--;
            while (b < Length && Chars[b].T == t) b++;
            return (a, b);
        }

        /// <summary>
        /// Replaces [a, b) by ins as Word does: the story's last paragraph mark stays, cell and row
        /// marks stay unless their whole table goes, a paragraph mark before a kept table stays.
        /// Inserted text (inherit) joins the table of the character it goes before.
        /// Returns where ins went; live ranges move with the edit.
        /// </summary>
        public int Replace(int a, int b, IList<Ch> ins, bool inherit = true)
        {
            a = Math.Max(0, Math.Min(a, Length - 1)); b = Math.Max(a, Math.Min(b, Length - 1));
            var keep = new bool[b - a];
            var whole = new HashSet<TableInfo>();
            for (int i = a; i < b; i++)
            {
                var c = Chars[i];
                if (c.T != null && (c.K == K.Cell || c.K == K.Row) && !whole.Contains(c.T))
                {
                    var (ts, te) = TableSpan(c.T, i);
                    if (ts >= a && te <= b) whole.Add(c.T); else keep[i - a] = true;
                }
            }
            for (int i = a; i < b; i++)
            {
                var c = Chars[i];
                if (c.K == K.Para && c.T == null && i + 1 < Length && Chars[i + 1].T != null && !(i + 1 < b && whole.Contains(Chars[i + 1].T)))
                    keep[i - a] = true;
            }
            // Zero-width elements (bookmarks) of deleted characters stay, on what follows.
            var pre = new List<XElement>();
            for (int i = a; i < b; i++) if (!keep[i - a] && Chars[i].Pre != null) pre.AddRange(Chars[i].Pre);
            // Delete from the back, so indices before stay valid; each deleted run moves ranges.
            for (int i = b - 1; i >= a;)
            {
                if (keep[i - a]) { i--; continue; }
                int j = i;
                while (j - 1 >= a && !keep[j - 1 - a]) j--;
                Chars.RemoveRange(j, i + 1 - j);
                mirror?.Remove(j, i + 1 - j);
                Shift(j, i + 1 - j, 0);
                i = j - 1;
            }
            int at = a;   // before the first kept character, if any
            if (ins != null && ins.Count > 0)
            {
                while (at < Length && Chars[at].K == K.Row) at--;
                if (inherit)
                {
                    var t = at < Length ? Chars[at].T : null;
                    foreach (var c in ins) c.T = t;
                }
                Chars.InsertRange(at, ins);
                mirror?.Insert(at, new string(ins.Select(c => c.C).ToArray()));
                Shift(at, 0, ins.Count);
            }
            if (pre.Count > 0)
            {
                var c = Chars[at] = Chars[at].Clone();
                c.Pre = pre.Concat(c.Pre ?? Enumerable.Empty<XElement>()).ToList();
            }
            Touch();
            return at;
        }

        /// <summary>Replaces [a, b) by ins as an equation changes form: ranges over the old characters cover the new ones.</summary>
        public void Reform(int a, int b, List<Ch> ins)
        {
            Chars.RemoveRange(a, b - a);
            Chars.InsertRange(a, ins);
            mirror?.Remove(a, b - a);
            mirror?.Insert(a, new string(ins.Select(c => c.C).ToArray()));
            int d = ins.Count - (b - a);
            foreach (var w in live)
                if (w.TryGetTarget(out var r))
                {
                    r.s = r.s >= b ? r.s + d : Math.Min(r.s, a);
                    r.e = r.e >= b ? r.e + d : r.e > a ? a + ins.Count : r.e;
                }
            Touch();
        }

        void Shift(int p, int removed, int added)
        {
            foreach (var w in live)
            {
                if (!w.TryGetTarget(out var r)) continue;
                int s = r.s, e = r.e;
                if (removed > 0)
                {
                    s = s <= p ? s : Math.Max(p, s - removed);
                    e = e <= p ? e : Math.Max(p, e - removed);
                }
                if (added > 0)
                {
                    bool moveEnd = e > p || (e == p && s >= p);
                    if (s >= p) s += added;
                    if (moveEnd) e += added;
                }
                r.s = s; r.e = e;
            }
        }

        /// <summary>Characters for text: "\r", "\n" and "\r\n" make paragraphs, "\v" line breaks, "\f" page breaks.</summary>
        public List<Ch> MakeChars(string text, int a, int b)
        {
            // Formatting: the first replaced character, else the one before in the paragraph, else the next.
            Ch fmt = a < b && a < Length && !Chars[a].IsMark ? Chars[a]
                : a > 0 && a - 1 < Length && !Chars[a - 1].IsMark ? Chars[a - 1]
                : Chars[Math.Min(a, Length - 1)];
            Ch para = Chars[MarkAt(Math.Min(a, Length - 1))];
            var l = new List<Ch>();
            for (int i = 0; i < (text ?? "").Length; i++)
            {
                char c = text[i];
                if (c == '\a' || (c == '\n' && i > 0 && text[i - 1] == '\r')) continue;
                if (c == '\r' || c == '\n')
                    l.Add(new Ch { C = '\r', K = K.Para, R = para.R, P = para.P == null ? null : new XElement(para.P) });
                else
                    l.Add(new Ch { C = c, K = K.Text, R = fmt.R });
            }
            return l;
        }

        /// <summary>Text as Word reports it: a cell or row mark reads "\r\a".</summary>
        public string Text(int a, int b)
        {
            var sb = new StringBuilder(b - a + 8);
            for (int i = a; i < b && i < Length; i++)
            {
                if (Chars[i].K == K.Cell || Chars[i].K == K.Row) sb.Append('\r');
                sb.Append(Chars[i].C);
            }
            return sb.ToString();
        }

        string flat; int flatVersion = -1;
        StringBuilder mirror;   // the characters' C, kept in step by Replace once made

        /// <summary>One character per position (a cell mark is '\a'), as Find searches it.</summary>
        public string Flat()
        {
            if (mirror == null) { mirror = new StringBuilder(Length + 16); foreach (var c in Chars) mirror.Append(c.C); }
            if (flatVersion != Version) { flat = mirror.ToString(); flatVersion = Version; }
            return flat;
        }
    }

    /// <summary>WordprocessingML to characters and back.</summary>
    internal static class Wml
    {
        static readonly XNamespace w = Ns.W;
        static readonly HashSet<string> wraps = new HashSet<string> { "hyperlink", "ins", "smartTag", "customXml", "fldSimple", "dir", "bdo", "moveTo" };
        static readonly HashSet<string> zeroWidth = new HashSet<string> { "bookmarkStart", "bookmarkEnd", "commentRangeStart", "commentRangeEnd",
            "permStart", "permEnd", "moveFromRangeStart", "moveFromRangeEnd", "moveToRangeStart", "moveToRangeEnd" };

        public static XElement Copy(XElement e) => e == null ? null : new XElement(e);

        public static void ReadBlocks(IEnumerable<XElement> els, List<Ch> o, TableInfo t, ref XElement sectPr)
        {
            List<XElement> pre = null;
            foreach (var e in els)
            {
                string n = e.Name.LocalName;
                if (e.Name == w + "p") { int i = o.Count; ReadParagraph(e, o, t); Attach(o, i, ref pre); }
                else if (e.Name == w + "tbl" && t == null) { int i = o.Count; ReadTable(e, o); Attach(o, i, ref pre); }
                else if (e.Name == w + "sdt") ReadBlocks(e.Elements(w + "sdtContent").Elements(), o, t, ref sectPr);
                else if (e.Name == w + "customXml") ReadBlocks(e.Elements(), o, t, ref sectPr);
                else if (e.Name == w + "sectPr") sectPr = e;
                else if (e.Name.Namespace == w && zeroWidth.Contains(n)) (pre = pre ?? new List<XElement>()).Add(Copy(e));
                else { int i = o.Count; o.Add(new Ch { C = '\u0001', K = K.BlockObj, X = Copy(e), T = t }); Attach(o, i, ref pre); }
            }
            if (pre != null) o.Add(new Ch { C = '\r', K = K.Para, T = t, Pre = pre });
        }

        static void Attach(List<Ch> o, int i, ref List<XElement> pre)
        {
            if (pre == null || i >= o.Count) return;
            (o[i].Pre = o[i].Pre ?? new List<XElement>()).InsertRange(0, pre); pre = null;
        }

        public static void ReadParagraph(XElement p, List<Ch> o, TableInfo t)
        {
            var pPr = Copy(p.Element(w + "pPr"));
            var markR = pPr?.Element(w + "rPr"); markR?.Remove();
            var pre = new List<XElement>();
            foreach (var e in p.Elements()) if (e.Name != w + "pPr") ReadInline(e, o, null, t, pre);
            o.Add(new Ch { C = '\r', K = K.Para, P = pPr, R = markR, T = t, Pre = pre.Count > 0 ? pre : null });
        }

        static void Add(List<Ch> o, Ch c, List<XElement> pre)
        {
            if (pre.Count > 0) { c.Pre = new List<XElement>(pre); pre.Clear(); }
            o.Add(c);
        }

        static void ReadInline(XElement e, List<Ch> o, XElement wrap, TableInfo t, List<XElement> pre)
        {
            string n = e.Name.LocalName;
            if (e.Name == w + "r")
            {
                var rPr = e.Element(w + "rPr");
                foreach (var c in e.Elements())
                {
                    string cn = c.Name.Namespace == w ? c.Name.LocalName : "";
                    Ch Mk(char ch, K k = K.Text, XElement x = null) => new Ch { C = ch, K = k, R = rPr, X = x, Wrap = wrap, T = t };
                    switch (cn)
                    {
                        case "rPr": case "lastRenderedPageBreak": break;
                        case "t": foreach (char ch in c.Value) if (ch != '\a') Add(o, Mk(ch == '\r' || ch == '\n' ? ' ' : ch), pre); break;
                        case "instrText": foreach (char ch in c.Value) Add(o, Mk(ch, K.Instr), pre); break;
                        case "tab": Add(o, Mk('\t'), pre); break;
                        case "cr": Add(o, Mk('\v'), pre); break;
                        case "br":
                            string bt = (string)c.Attribute(w + "type");
                            Add(o, Mk(bt == "page" ? '\f' : bt == "column" ? '\u000e' : '\v', K.Text, c.HasAttributes ? Copy(c) : null), pre); break;
                        case "noBreakHyphen": Add(o, Mk('\u001e'), pre); break;
                        case "softHyphen": Add(o, Mk('\u001f'), pre); break;
                        case "fldChar":
                            string ft = (string)c.Attribute(w + "fldCharType");
                            Add(o, Mk(ft == "begin" ? '\u0013' : ft == "separate" ? '\u0014' : '\u0015', K.Fld, Copy(c)), pre); break;
                        default: Add(o, Mk('\u0001', K.Obj, Copy(c)), pre); break;
                    }
                }
            }
            else if (e.Name.Namespace == w && (wraps.Contains(n) || n == "sdt"))
            {
                var shell = new XElement(e.Name, e.Attributes(), n == "sdt" ? e.Elements().Where(x => x.Name != w + "sdtContent").Select(Copy) : null);
                var kids = n == "sdt" ? e.Elements(w + "sdtContent").Elements() : e.Elements();
                if (n == "fldSimple" && !kids.Any()) { Add(o, new Ch { C = '\u0001', K = K.ParaObj, X = Copy(e), T = t }, pre); return; }
                foreach (var k in kids) ReadInline(k, o, shell, t, pre);
            }
            else if (e.Name.Namespace == w && zeroWidth.Contains(n)) pre.Add(Copy(e));
            else if (e.Name == w + "proofErr") { }
            else if (e.Name == Ns.M + "oMath" || e.Name == Ns.M + "oMathPara")
            {
                string text = string.Concat(e.Descendants(Ns.M + "t").Select(x => x.Value));
                if (text.Length == 0) { Add(o, new Ch { C = '\u0001', K = K.ParaObj, X = Copy(e), T = t }, pre); return; }
                var g = new MathGroup { Xml = Copy(e), Text = text, Display = n == "oMathPara" };
                foreach (char ch in text) Add(o, new Ch { C = ch, K = K.Text, M = g, Wrap = wrap, T = t }, pre);
            }
            else Add(o, new Ch { C = '\u0001', K = K.ParaObj, X = Copy(e), Wrap = wrap, T = t }, pre);
        }

        static void ReadTable(XElement tbl, List<Ch> o)
        {
            var t = new TableInfo { TblPr = Copy(tbl.Element(w + "tblPr")), Grid = Copy(tbl.Element(w + "tblGrid")) };
            foreach (var tr in tbl.Elements(w + "tr"))
            {
                foreach (var tc in tr.Elements(w + "tc"))
                {
                    int first = o.Count;
                    XElement none = null;
                    var cell = new List<Ch>();
                    foreach (var b in tc.Elements().Where(x => x.Name != w + "tcPr"))
                    {
                        if (b.Name == w + "tbl") { cell.Add(new Ch { C = '\u0001', K = K.BlockObj, X = Copy(b), T = t }); }
                        else ReadBlocks(new[] { b }, cell, t, ref none);
                    }
                    if (cell.Count == 0 || cell[cell.Count - 1].K != K.Para) cell.Add(new Ch { C = '\r', K = K.Para, T = t });
                    var m = cell[cell.Count - 1];
                    m.C = '\a'; m.K = K.Cell; m.X = Copy(tc.Element(w + "tcPr"));
                    o.AddRange(cell);
                }
                var shell = new XElement(tr.Name, tr.Attributes(), tr.Elements().Where(x => x.Name != w + "tc").Select(Copy));
                o.Add(new Ch { C = '\a', K = K.Row, X = shell, T = t });
            }
        }

        // ---- writing ----

        public static List<XElement> WriteBlocks(List<Ch> ch, int from, int to)
        {
            var o = new List<XElement>();
            int i = from;
            while (i < to)
            {
                if (ch[i].T != null)
                {
                    var t = ch[i].T; int j = i;
                    while (j < to && ch[j].T == t) j++;
                    o.Add(WriteTable(ch, i, j, t));
                    i = j; continue;
                }
                int m = i;
                while (m < to && ch[m].K != K.Para && ch[m].T == null) m++;
                if (m >= to || ch[m].K != K.Para) { o.Add(WriteParagraph(ch, i, m, null, o)); i = m; continue; }
                o.Add(WriteParagraph(ch, i, m, ch[m], o));
                i = m + 1;
            }
            return o;
        }

        static XElement WriteTable(List<Ch> ch, int a, int b, TableInfo t)
        {
            var rows = new List<XElement>();
            int cols = 0, rowStart = a;
            var tr = new List<XElement>();
            int cellStart = a;
            for (int i = a; i < b; i++)
            {
                var c = ch[i];
                if (c.K == K.Cell)
                {
                    var tc = new XElement(w + "tc", Copy(c.X));
                    int k = cellStart;
                    // Paragraphs of the cell; the last one ends with the cell mark.
                    var inner = new List<XElement>();
                    for (int j = cellStart; j < i; j++)
                        if (ch[j].K == K.Para) { inner.Add(WriteParagraph(ch, k, j, ch[j], inner)); k = j + 1; }
                    inner.Add(WriteParagraph(ch, k, i, c, inner));
                    tc.Add(inner);
                    tr.Add(tc); cellStart = i + 1;
                }
                else if (c.K == K.Row)
                {
                    var row = c.X != null ? new XElement(c.X) : new XElement(w + "tr");
                    row.Add(tr); rows.Add(row);
                    cols = Math.Max(cols, tr.Count); tr = new List<XElement>(); cellStart = i + 1;
                }
            }
            var tbl = new XElement(w + "tbl", Copy(t.TblPr) ?? new XElement(w + "tblPr", new XElement(w + "tblW", new XAttribute(w + "w", 0), new XAttribute(w + "type", "auto"))));
            var grid = t.Grid;
            // When the stored grid is missing or its column count no longer matches the widest
            // row, each column here gets an equal share of one fixed total width. Word instead
            // builds the grid from the table's actual layout and cell widths.
            if (grid == null || grid.Elements(w + "gridCol").Count() != cols)
            {
                grid = new XElement(w + "tblGrid");
                for (int i = 0; i < cols; i++) grid.Add(new XElement(w + "gridCol", new XAttribute(w + "w", 9000 / Math.Max(1, cols))));
                t.Grid = grid;
            }
            tbl.Add(Copy(grid), rows);
            return tbl;
        }

        static XElement WriteParagraph(List<Ch> ch, int a, int m, Ch mark, List<XElement> blocksBefore)
        {
            var p = new XElement(w + "p");
            XElement pPr = Copy(mark?.P);
            if (mark?.R != null && mark.R.HasElements)
            {
                pPr = pPr ?? new XElement(w + "pPr");
                Xml.Put(pPr, Copy(mark.R), Xml.PPr);
            }
            if (pPr != null) p.Add(pPr);
            XElement cont = p, wrap = null, run = null, rPr = null;
            void Flush() { run = null; }
            for (int i = a; i < m; i++)
            {
                var c = ch[i];
                if (c.K == K.BlockObj) { blocksBefore.Add(Copy(c.X)); continue; }
                if (c.Pre != null) { Flush(); foreach (var x in c.Pre) cont.Add(Copy(x)); }
                if (c.Wrap != wrap)
                {
                    Flush(); wrap = c.Wrap;
                    if (wrap == null) cont = p; else { cont = new XElement(wrap); p.Add(cont); }
                }
                if (c.M != null)
                {
                    Flush();
                    int j = i; var sb = new StringBuilder();
                    while (j < m && ch[j].M == c.M && ch[j].Wrap == wrap) sb.Append(ch[j++].C);
                    cont.Add(MathXml(c.M, sb.ToString()));
                    i = j - 1; continue;
                }
                if (c.K == K.ParaObj) { Flush(); cont.Add(Copy(c.X)); continue; }
                if (run == null || !Xml.Same(rPr, c.R))
                {
                    run = new XElement(w + "r"); rPr = c.R;
                    if (rPr != null && (rPr.HasElements || rPr.HasAttributes)) run.Add(Copy(rPr));
                    cont.Add(run);
                }
                if (IsText(c))
                {
                    var sb = new StringBuilder();
                    int j = i;
                    while (j < m && IsText(ch[j]) && ch[j].K == c.K && ch[j].X == null && ch[j].M == null && ch[j].Wrap == wrap
                        && (j == i || ch[j].Pre == null) && Xml.Same(rPr, ch[j].R)) sb.Append(ch[j++].C);
                    run.Add(new XElement(w + (c.K == K.Instr ? "instrText" : "t"), new XAttribute(XNamespace.Xml + "space", "preserve"), sb.ToString()));
                    i = j - 1; continue;
                }
                if (c.X != null) { run.Add(Copy(c.X)); continue; }
                switch (c.C)
                {
                    case '\t': run.Add(new XElement(w + "tab")); break;
                    case '\v': run.Add(new XElement(w + "br")); break;
                    case '\f': run.Add(new XElement(w + "br", new XAttribute(w + "type", "page"))); break;
                    case '\u000e': run.Add(new XElement(w + "br", new XAttribute(w + "type", "column"))); break;
                    case '\u001e': run.Add(new XElement(w + "noBreakHyphen")); break;
                    case '\u001f': run.Add(new XElement(w + "softHyphen")); break;
                }
            }
            if (mark?.Pre != null) foreach (var x in mark.Pre) p.Add(Copy(x));
            return p;
        }

        static bool IsText(Ch c) => c.K == K.Instr || c.K == K.Text && c.X == null && "\t\v\f\u000e\u001e\u001f".IndexOf(c.C) < 0;

        static XElement MathXml(MathGroup g, string text)
        {
            if (g.Xml != null && text == g.Text)
            {
                var x = new XElement(g.Xml);
                if (g.Type == 1 && x.Name == Ns.M + "oMathPara") x = new XElement(x.Descendants(Ns.M + "oMath").First());
                return x;
            }
            // Once the characters no longer spell the text that was read, the equation is written
            // back as one plain m:r run inside m:oMath, so fractions, scripts and any other
            // structure are lost. Word keeps an equation's structure and changes only the runs
            // that were edited.
            var om = new XElement(Ns.M + "oMath", new XElement(Ns.M + "r", new XElement(Ns.M + "t", text)));
            return g.Display && g.Type != 1 ? new XElement(Ns.M + "oMathPara", om) : om;
        }
    }

    /// <summary>Property elements in the schema's child order (Word refuses misordered ones).</summary>
    internal static class Xml
    {
        static readonly XNamespace w = Ns.W;
        public static readonly string[] RPr = "rStyle rFonts b bCs i iCs caps smallCaps strike dstrike outline shadow emboss imprint noProof snapToGrid vanish webHidden color spacing w kern position sz szCs highlight u effect bdr shd fitText vertAlign rtl cs em lang eastAsianLayout specVanish oMath".Split(' ');
        public static readonly string[] PPr = "pStyle keepNext keepLines pageBreakBefore framePr widowControl numPr suppressLineNumbers pBdr shd tabs suppressAutoHyphens kinsoku wordWrap overflowPunct topLinePunct autoSpaceDE autoSpaceDN bidi adjustRightInd snapToGrid spacing ind contextualSpacing mirrorIndents suppressOverlap jc textDirection textAlignment textboxTightWrap outlineLvl divId cnfStyle rPr sectPr pPrChange".Split(' ');
        public static readonly string[] TblPr = "tblStyle tblpPr tblOverlap bidiVisual tblStyleRowBandSize tblStyleColBandSize tblW jc tblCellSpacing tblInd tblBorders shd tblLayout tblCellMar tblLook tblCaption tblDescription".Split(' ');
        public static readonly string[] TcPr = "cnfStyle tcW gridSpan hMerge vMerge tcBorders shd noWrap tcMar textDirection tcFitText vAlign hideMark".Split(' ');
        public static readonly string[] SectPr = "headerReference footerReference footnotePr endnotePr type pgSz pgMar paperSrc pgBorders lnNumType pgNumType cols formProt vAlign noEndnote titlePg textDirection bidi rtlGutter docGrid printerSettings".Split(' ');
        public static readonly string[] Bdr = "top left start bottom right end insideH insideV between bar tl2br tr2bl".Split(' ');

        public static bool Same(XElement a, XElement b) =>
            ReferenceEquals(a, b) || (a == null || !a.HasElements) && (b == null || !b.HasElements) || a != null && b != null && XNode.DeepEquals(a, b);

        /// <summary>Puts el into parent in schema order, replacing a child of the same name.</summary>
        public static XElement Put(XElement parent, XElement el, string[] order)
        {
            parent.Element(el.Name)?.Remove();
            int rank = Array.IndexOf(order, el.Name.LocalName);
            var after = parent.Elements().LastOrDefault(x => Array.IndexOf(order, x.Name.LocalName) is int r && r >= 0 && r < rank);
            if (after != null) after.AddAfterSelf(el);
            else if (rank >= 0 && parent.Elements().Any(x => Array.IndexOf(order, x.Name.LocalName) > rank)) parent.AddFirst(el);
            else parent.Add(el);
            return el;
        }

        /// <summary>The child called name, made in its place when missing.</summary>
        public static XElement Get(XElement parent, string name, string[] order) =>
            parent.Element(w + name) ?? Put(parent, new XElement(w + name), order);

        public static XElement Val(string name, object val) => new XElement(w + name, new XAttribute(w + "val", val));

        public static string Hex(int bgr) => bgr == -16777216 ? "auto" : $"{bgr & 0xFF:X2}{(bgr >> 8) & 0xFF:X2}{(bgr >> 16) & 0xFF:X2}";

        public static int Bgr(string hex)
        {
            if (hex == null || hex == "auto" || hex.Length != 6) return -16777216;
            int v = Convert.ToInt32(hex, 16);
            return ((v >> 16) & 0xFF) | (v & 0xFF00) | ((v & 0xFF) << 16);
        }
    }

    /// <summary>The parts of a .docx (OPC package), as bytes, with parsed XML cached.</summary>
    internal sealed class Package
    {
        public readonly Dictionary<string, byte[]> Parts = new Dictionary<string, byte[]>();
        readonly Dictionary<string, XDocument> xml = new Dictionary<string, XDocument>();
        public string Main = "word/document.xml";

        public static Package Load(Stream s)
        {
            var p = new Package();
            using (var z = new ZipArchive(s, ZipArchiveMode.Read))
                foreach (var e in z.Entries)
                {
                    if (e.FullName.EndsWith("/")) continue;
                    using (var es = e.Open()) using (var ms = new MemoryStream()) { es.CopyTo(ms); p.Parts[e.FullName] = ms.ToArray(); }
                }
            p.FindMain();
            return p;
        }

        void FindMain()
        {
            var rels = Has("_rels/.rels") ? Xml("_rels/.rels") : null;
            var t = (string)rels?.Root.Elements(Ns.Pr + "Relationship").FirstOrDefault(r => ((string)r.Attribute("Type")).EndsWith("/officeDocument"))?.Attribute("Target");
            if (t != null) Main = t.TrimStart('/');
        }

        public bool Has(string name) => xml.ContainsKey(name) || Parts.ContainsKey(name);

        public XDocument Xml(string name)
        {
            if (!xml.TryGetValue(name, out var d))
            {
                using (var ms = new MemoryStream(Parts[name])) d = XDocument.Load(ms, LoadOptions.PreserveWhitespace);
                xml[name] = d;
            }
            return d;
        }

        public void SetXml(string name, XDocument d) { xml[name] = d; Parts[name] = null; }

        public byte[] Bytes(string name)
        {
            if (xml.TryGetValue(name, out var d))
                using (var ms = new MemoryStream())
                {
                    using (var xw = System.Xml.XmlWriter.Create(ms, new System.Xml.XmlWriterSettings { Encoding = new UTF8Encoding(false) })) d.Save(xw);
                    return ms.ToArray();
                }
            return Parts[name];
        }

        public void Save(Stream s)
        {
            using (var z = new ZipArchive(s, ZipArchiveMode.Create, true))
                foreach (var n in Parts.Keys.Union(xml.Keys).OrderBy(n => n == "[Content_Types].xml" ? 0 : 1))
                    using (var es = z.CreateEntry(n, CompressionLevel.Optimal).Open()) { var b = Bytes(n); es.Write(b, 0, b.Length); }
        }

        public static string RelsOf(string part)
        {
            int i = part.LastIndexOf('/');
            return part.Substring(0, i + 1) + "_rels/" + part.Substring(i + 1) + ".rels";
        }

        public XDocument Rels(string part)
        {
            string n = RelsOf(part);
            if (!Has(n)) SetXml(n, new XDocument(new XElement(Ns.Pr + "Relationships")));
            return Xml(n);
        }

        /// <summary>The part a relationship of part points to (null for external targets).</summary>
        public string Target(string part, string id, out string type)
        {
            var r = Rels(part).Root.Elements(Ns.Pr + "Relationship").FirstOrDefault(x => (string)x.Attribute("Id") == id);
            type = (string)r?.Attribute("Type");
            if (r == null || (string)r.Attribute("TargetMode") == "External") return null;
            string t = (string)r.Attribute("Target");
            if (t.StartsWith("/")) return t.Substring(1);
            var parts = new List<string>(part.Split('/')); parts.RemoveAt(parts.Count - 1);
            foreach (var s in t.Split('/')) if (s == "..") parts.RemoveAt(parts.Count - 1); else if (s != ".") parts.Add(s);
            return string.Join("/", parts);
        }

        public string AddRel(string part, string type, string targetPart)
        {
            var root = Rels(part).Root;
            int n = 1;
            while (root.Elements().Any(x => (string)x.Attribute("Id") == "rId" + n)) n++;
            string dir = part.Substring(0, part.LastIndexOf('/') + 1);
            string target = targetPart.StartsWith(dir) ? targetPart.Substring(dir.Length) : "/" + targetPart;
            root.Add(new XElement(Ns.Pr + "Relationship", new XAttribute("Id", "rId" + n), new XAttribute("Type", type), new XAttribute("Target", target)));
            return "rId" + n;
        }

        public string NewName(string stem, string ext)
        {
            int n = 1;
            while (Has(stem + n + ext)) n++;
            return stem + n + ext;
        }

        /// <summary>Registers a part's content type ([Content_Types].xml).</summary>
        public void SetType(string part, string type)
        {
            var root = Xml("[Content_Types].xml").Root;
            string ext = Path.GetExtension(part).TrimStart('.').ToLowerInvariant();
            if (root.Elements(Ns.Ct + "Default").Any(d => ((string)d.Attribute("Extension"))?.ToLowerInvariant() == ext && (string)d.Attribute("ContentType") == type)) return;
            root.Elements(Ns.Ct + "Override").Where(o => (string)o.Attribute("PartName") == "/" + part).Remove();
            root.Add(new XElement(Ns.Ct + "Override", new XAttribute("PartName", "/" + part), new XAttribute("ContentType", type)));
        }

        public string TypeOf(string part)
        {
            var root = Xml("[Content_Types].xml").Root;
            string ext = Path.GetExtension(part).TrimStart('.').ToLowerInvariant();
            return (string)root.Elements(Ns.Ct + "Override").FirstOrDefault(o => (string)o.Attribute("PartName") == "/" + part)?.Attribute("ContentType")
                ?? (string)root.Elements(Ns.Ct + "Default").FirstOrDefault(d => ((string)d.Attribute("Extension"))?.ToLowerInvariant() == ext)?.Attribute("ContentType")
                ?? "application/octet-stream";
        }

        /// <summary>A new package holding an empty document (one paragraph, A4 page).</summary>
        public static Package Blank()
        {
            // Word makes a new document from its Normal template, with a settings part, a font
            // table, a theme and built-in styles such as Normal, and takes the page size and
            // margins from that template. This blank has only the body with one empty paragraph
            // and a fixed A4 page with 1440-twip margins. Its styles part holds nothing but run
            // defaults (Calibri, sz 22 half-points) and defines no styles.
            var p = new Package();
            XNamespace w = Ns.W;
            p.SetXml("[Content_Types].xml", new XDocument(new XElement(Ns.Ct + "Types",
                new XElement(Ns.Ct + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                new XElement(Ns.Ct + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
                new XElement(Ns.Ct + "Override", new XAttribute("PartName", "/word/document.xml"), new XAttribute("ContentType", Ns.CtBase + "document.main+xml")),
                new XElement(Ns.Ct + "Override", new XAttribute("PartName", "/word/styles.xml"), new XAttribute("ContentType", Ns.CtBase + "styles+xml")))));
            p.SetXml("_rels/.rels", new XDocument(new XElement(Ns.Pr + "Relationships", new XElement(Ns.Pr + "Relationship",
                new XAttribute("Id", "rId1"), new XAttribute("Type", Ns.RelBase + "officeDocument"), new XAttribute("Target", "word/document.xml")))));
            p.SetXml("word/document.xml", new XDocument(new XElement(w + "document",
                new XAttribute(XNamespace.Xmlns + "w", Ns.W), new XAttribute(XNamespace.Xmlns + "r", Ns.R), new XAttribute(XNamespace.Xmlns + "m", Ns.M),
                new XAttribute(XNamespace.Xmlns + "wp", "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing"),
                new XAttribute(XNamespace.Xmlns + "a", "http://schemas.openxmlformats.org/drawingml/2006/main"),
                new XAttribute(XNamespace.Xmlns + "pic", "http://schemas.openxmlformats.org/drawingml/2006/picture"),
                new XElement(w + "body", new XElement(w + "p"), new XElement(w + "sectPr",
                    new XElement(w + "pgSz", new XAttribute(w + "w", 11906), new XAttribute(w + "h", 16838)),
                    new XElement(w + "pgMar", new XAttribute(w + "top", 1440), new XAttribute(w + "right", 1440), new XAttribute(w + "bottom", 1440),
                        new XAttribute(w + "left", 1440), new XAttribute(w + "header", 708), new XAttribute(w + "footer", 708), new XAttribute(w + "gutter", 0)))))));
            p.SetXml("word/styles.xml", new XDocument(new XElement(w + "styles", new XAttribute(XNamespace.Xmlns + "w", Ns.W),
                new XElement(w + "docDefaults", new XElement(w + "rPrDefault", new XElement(w + "rPr",
                    new XElement(w + "rFonts", new XAttribute(w + "ascii", "Calibri"), new XAttribute(w + "hAnsi", "Calibri"), new XAttribute(w + "cs", "Calibri")),
                    WordStandIn.Xml.Val("sz", 22), WordStandIn.Xml.Val("szCs", 22)))))));
            p.AddRel("word/document.xml", Ns.RelBase + "styles", "word/styles.xml");
            return p;
        }

        /// <summary>Makes the relationships the copied characters use (pictures, links) exist in package to.</summary>
        public static void Relink(Package from, string fromPart, Package to, string toPart, List<Ch> chars)
        {
            var map = new Dictionary<string, string>();
            var done = new HashSet<XElement>();
            var els = chars.SelectMany(c => new[] { c.X, c.Wrap, c.M?.Xml }.Concat(c.Pre ?? Enumerable.Empty<XElement>()));
            foreach (var e in els.Where(x => x != null && done.Add(x)))
                foreach (var at in e.DescendantsAndSelf().Attributes().Where(x => x.Name.Namespace == Ns.R).ToList())
                {
                    if (!map.TryGetValue(at.Value, out var id))
                    {
                        var rel = from.Rels(fromPart).Root.Elements(Ns.Pr + "Relationship").FirstOrDefault(x => (string)x.Attribute("Id") == at.Value);
                        string src = rel == null ? null : from.Target(fromPart, at.Value, out _);
                        if (rel == null) id = at.Value;
                        else if (src == null)
                        {
                            id = to.AddRel(toPart, (string)rel.Attribute("Type"), "x");
                            var nr = to.Rels(toPart).Root.Elements().Last();
                            nr.SetAttributeValue("Target", (string)rel.Attribute("Target")); nr.SetAttributeValue("TargetMode", "External");
                        }
                        else
                        {
                            string dir = src.Substring(0, src.LastIndexOf('/') + 1), file = Path.GetFileNameWithoutExtension(src);
                            string name = to.NewName(dir + file.TrimEnd("0123456789".ToCharArray()), Path.GetExtension(src));
                            to.Parts[name] = from.Bytes(src);
                            to.SetType(name, from.TypeOf(src));
                            id = to.AddRel(toPart, (string)rel.Attribute("Type"), name);
                        }
                        map[at.Value] = id;
                    }
                    at.Value = id;
                }
        }

        // ---- Flat OPC (one XML document holding every part), as Range.WordOpenXML and InsertXML use ----

        public string ToFlatOpc()
        {
            var pk = new XElement(Ns.Pkg + "package", new XAttribute(XNamespace.Xmlns + "pkg", Ns.Pkg));
            foreach (var n in Parts.Keys.Union(xml.Keys).Where(n => n != "[Content_Types].xml").OrderBy(n => n.EndsWith(".rels") ? 0 : 1))
            {
                string type = n.EndsWith(".rels") ? "application/vnd.openxmlformats-package.relationships+xml" : TypeOf(n);
                var part = new XElement(Ns.Pkg + "part", new XAttribute(Ns.Pkg + "name", "/" + n), new XAttribute(Ns.Pkg + "contentType", type));
                if (type.EndsWith("xml")) part.Add(new XElement(Ns.Pkg + "xmlData", Xml(n).Root));
                else part.Add(new XAttribute(Ns.Pkg + "compression", "store"), new XElement(Ns.Pkg + "binaryData", Convert.ToBase64String(Bytes(n))));
                pk.Add(part);
            }
            var d = new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), new XProcessingInstruction("mso-application", "progid=\"Word.Document\""), pk);
            return d.Declaration + d.ToString(SaveOptions.DisableFormatting);
        }

        public static Package FromFlatOpc(string text)
        {
            var p = new Package();
            var types = new XElement(Ns.Ct + "Types",
                new XElement(Ns.Ct + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")));
            foreach (var part in XDocument.Parse(text).Root.Elements(Ns.Pkg + "part"))
            {
                string n = ((string)part.Attribute(Ns.Pkg + "name")).TrimStart('/');
                var x = part.Element(Ns.Pkg + "xmlData")?.Elements().FirstOrDefault();
                if (x != null) p.SetXml(n, new XDocument(x));
                else p.Parts[n] = Convert.FromBase64String((string)part.Element(Ns.Pkg + "binaryData") ?? "");
                if (!n.EndsWith(".rels"))
                    types.Add(new XElement(Ns.Ct + "Override", new XAttribute("PartName", "/" + n), new XAttribute("ContentType", (string)part.Attribute(Ns.Pkg + "contentType"))));
            }
            p.SetXml("[Content_Types].xml", new XDocument(types));
            p.FindMain();
            return p;
        }
    }
}
