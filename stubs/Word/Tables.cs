// Stand-in for Word's tables, borders and shading (part of the Microsoft.Office.Interop.Word
// stand-in). A table is the run of characters pointing to one TableInfo; each cell ends with a
// cell mark and each row with a row mark. Properties live in w:tblPr, w:tcPr and w:tr as in the file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Microsoft.Office.Interop.Word;

namespace WordStandIn
{
    internal sealed class TablesImpl : Tables
    {
        static readonly XNamespace w = Ns.W;
        readonly RangeImpl r;
        public TablesImpl(RangeImpl r) { this.r = r; }

        /// <summary>The tables the range meets, in order (a collapsed range: the table it is in).</summary>
        internal static List<TableInfo> Of(RangeImpl r)
        {
            var l = new List<TableInfo>();
            TableInfo last = null;
            for (int i = r.s; i < Math.Max(r.e, r.s + 1) && i < r.S.Length; i++)
            {
                var t = r.Chars[i].T;
                if (t != null && t != last && !l.Contains(t)) l.Add(t);
                last = t;
            }
            return l;
        }

        public int Count => Of(r).Count;
        public Table this[int i]
        {
            get
            {
                var l = Of(r);
                if (i < 1 || i > l.Count) throw new COMException("The requested member of the collection does not exist.", unchecked((int)0x800A16AF));
                return new TableImpl(r.S, l[i - 1]);
            }
        }
        public IEnumerator GetEnumerator() => Of(r).Select(t => (Table)new TableImpl(r.S, t)).ToList().GetEnumerator();

        internal static TableInfo NewTable(DocumentImpl doc, int cols)
        {
            var sp = doc.BodySectPr;
            int width = ((int?)sp.Element(w + "pgSz")?.Attribute(w + "w") ?? 11906) - ((int?)sp.Element(w + "pgMar")?.Attribute(w + "left") ?? 1440)
                - ((int?)sp.Element(w + "pgMar")?.Attribute(w + "right") ?? 1440);
            var borders = new XElement(w + "tblBorders", "top left bottom right insideH insideV".Split(' ').Select(n => Side(n, "single")));
            var grid = new XElement(w + "tblGrid");
            for (int i = 0; i < cols; i++) grid.Add(new XElement(w + "gridCol", new XAttribute(w + "w", width / cols)));
            return new TableInfo
            {
                TblPr = new XElement(w + "tblPr", new XElement(w + "tblW", new XAttribute(w + "w", 0), new XAttribute(w + "type", "auto")), borders,
                    new XElement(w + "tblLook", new XAttribute(w + "val", "04A0"))),
                Grid = grid,
            };
        }

        internal static XElement Side(string name, string val) => new XElement(w + name, new XAttribute(w + "val", val),
            new XAttribute(w + "sz", 4), new XAttribute(w + "space", 0), new XAttribute(w + "color", "auto"));

        internal static Ch CellMark(TableInfo t, Ch para, int cols)
        {
            var p = Wml.Copy(para.P);
            p?.Element(w + "sectPr")?.Remove();
            int width = (int?)t.Grid?.Elements(w + "gridCol").FirstOrDefault()?.Attribute(w + "w") ?? 9000 / cols;
            return new Ch { C = '\a', K = K.Cell, T = t, P = p, R = para.R,
                X = new XElement(w + "tcPr", new XElement(w + "tcW", new XAttribute(w + "w", width), new XAttribute(w + "type", "dxa"))) };
        }

        /// <summary>
        /// DefaultTableBehavior is never read in this stub, while in Word it chooses between Word 8
        /// and Word 9 table behavior; AutoFitBehavior is applied here only when it is passed.
        /// </summary>
        public Table Add(Range Range, int NumRows, int NumColumns, ref object DefaultTableBehavior, ref object AutoFitBehavior)
        {
            var at = (RangeImpl)Range;
            var S = at.S;
            if (at.s < at.e) S.Replace(at.s, at.e, null);
            int p = Math.Min(at.s, S.Length - 1);
            if (p > 0 && !S.Chars[p - 1].IsMark) p = S.Replace(p, p, S.MakeChars("\r", p, p)) + 1;
            // A table inside a table is refused in this stub, while Word nests the new table
            // inside the cell that holds the range.
            if (S.Chars[p].T != null) throw Arg.Unsupported("a table inside a table");
            var mark = S.Chars[S.MarkAt(p)];
            var t = NewTable(S.Doc, NumColumns);
            var l = new List<Ch>();
            for (int i = 0; i < NumRows; i++)
            {
                for (int j = 0; j < NumColumns; j++) l.Add(CellMark(t, mark, NumColumns));
                l.Add(new Ch { C = '\a', K = K.Row, T = t });
            }
            S.Replace(p, p, l, false);
            var tbl = new TableImpl(S, t);
            if (Arg.Has(AutoFitBehavior)) tbl.AutoFitBehavior(Arg.Get(AutoFitBehavior, WdAutoFitBehavior.wdAutoFitFixed));
            return tbl;
        }
    }

    internal sealed class TableImpl : Table
    {
        static readonly XNamespace w = Ns.W;
        internal readonly Story S;
        internal readonly TableInfo T;
        public TableImpl(Story s, TableInfo t) { S = s; T = t; }

        XElement Pr => T.TblPr ?? (T.TblPr = new XElement(w + "tblPr"));
        void Changed() => S.Touch();

        /// <summary>Rows of the table: each row's mark and its cell marks (character indices).</summary>
        internal List<(int row, List<int> cells)> Layout()
        {
            var (a, b) = S.TableSpan(T);
            var l = new List<(int, List<int>)>();
            var cells = new List<int>();
            for (int i = a; i < b; i++)
                if (S.Chars[i].K == K.Cell) cells.Add(i);
                else if (S.Chars[i].K == K.Row) { l.Add((i, cells)); cells = new List<int>(); }
            return l;
        }

        public Range Range { get { var (a, b) = S.TableSpan(T); return new RangeImpl(S, Math.Max(a, 0), Math.Max(b, 0)); } }

        public Cell Cell(int Row, int Column)
        {
            var l = Layout();
            if (Row < 1 || Row > l.Count || Column < 1 || Column > l[Row - 1].cells.Count)
                throw new COMException("The requested member of the collection does not exist.", unchecked((int)0x800A16AF));
            return new CellImpl(S, l[Row - 1].cells[Column - 1]);
        }

        public Rows Rows => new RowsImpl(S, T, null);
        public Columns Columns => new ColumnsImpl(this);
        public Borders Borders => new BordersImpl(() => new List<XElement> { Xml.Get(Pr, "tblBorders", Xml.TblPr) }, true, S);

        /// <summary>
        /// NestedTables is never read in this stub, while in Word it decides whether tables nested
        /// in the cells are converted to text as well.
        /// </summary>
        public Range ConvertToText(ref object Separator, ref object NestedTables) =>
            ConvertRows(S, T, 0, Layout().Count, Arg.Get(Separator, WdTableFieldSeparator.wdSeparateByTabs));

        /// <summary>Turns rows [first, last) of table t into text; rows after them stay a table of their own.</summary>
        internal static Range ConvertRows(Story S, TableInfo t, int first, int last, WdTableFieldSeparator sep)
        {
            var lay = new TableImpl(S, t).Layout();
            var (ts, te) = S.TableSpan(t);
            int a = first == 0 ? ts : lay[first - 1].row + 1, b = last == 0 ? a : lay[last - 1].row + 1;
            var rest = new TableInfo { TblPr = Wml.Copy(t.TblPr), Grid = Wml.Copy(t.Grid) };
            for (int i = b; i < te; i++) S.Chars[i].T = rest;
            var gone = new TableInfo();
            for (int i = a; i < b; i++) S.Chars[i].T = gone;
            var l = new List<Ch>();
            for (int i = a; i < b; i++)
            {
                var c = S.Chars[i].Clone();
                c.T = null;
                if (c.K == K.Row) continue;
                if (c.K == K.Cell)
                {
                    bool lastInRow = S.Chars[i + 1].K == K.Row;
                    c.X = null;
                    // Only paragraph marks and tabs are written between cells here, so any other
                    // separator Word takes, such as commas or a given character, gives a tab in
                    // this stub.
                    if (sep == WdTableFieldSeparator.wdSeparateByParagraphs || lastInRow) { c.K = K.Para; c.C = '\r'; }
                    else { c.K = K.Text; c.C = '\t'; c.P = null; }
                }
                l.Add(c);
            }
            int at = S.Replace(a, b, l, false);
            return new RangeImpl(S, at, at + l.Count);
        }

        public float PreferredWidth
        {
            get { var x = Pr.Element(w + "tblW"); int v = (int?)x?.Attribute(w + "w") ?? 0; return (string)x?.Attribute(w + "type") == "pct" ? v / 50f : v / 20f; }
            set
            {
                var x = Xml.Get(Pr, "tblW", Xml.TblPr);
                bool pct = (string)x.Attribute(w + "type") == "pct";
                x.SetAttributeValue(w + "w", (int)Math.Round(value * (pct ? 50 : 20)));
                if (!pct) x.SetAttributeValue(w + "type", "dxa");
                Changed();
            }
        }

        public WdPreferredWidthType PreferredWidthType
        {
            get => WidthType(Pr.Element(w + "tblW"));
            set { SetWidthType(Xml.Get(Pr, "tblW", Xml.TblPr), value); Changed(); }
        }

        internal static WdPreferredWidthType WidthType(XElement x) =>
            (string)x?.Attribute(w + "type") == "pct" ? WdPreferredWidthType.wdPreferredWidthPercent
            : (string)x?.Attribute(w + "type") == "dxa" ? WdPreferredWidthType.wdPreferredWidthPoints : WdPreferredWidthType.wdPreferredWidthAuto;

        internal static void SetWidthType(XElement x, WdPreferredWidthType t)
        {
            x.SetAttributeValue(w + "type", t == WdPreferredWidthType.wdPreferredWidthPercent ? "pct" : t == WdPreferredWidthType.wdPreferredWidthPoints ? "dxa" : "auto");
            if (x.Attribute(w + "w") == null || t == WdPreferredWidthType.wdPreferredWidthAuto) x.SetAttributeValue(w + "w", 0);
        }

        public bool AllowAutoFit
        {
            get => (string)Pr.Element(w + "tblLayout")?.Attribute(w + "type") != "fixed";
            set { Xml.Put(Pr, new XElement(w + "tblLayout", new XAttribute(w + "type", value ? "autofit" : "fixed")), Xml.TblPr); Changed(); }
        }

        public void AutoFitBehavior(WdAutoFitBehavior Behavior)
        {
            if (Behavior == WdAutoFitBehavior.wdAutoFitWindow)
                Xml.Put(Pr, new XElement(w + "tblW", new XAttribute(w + "w", 5000), new XAttribute(w + "type", "pct")), Xml.TblPr);
            else if (Behavior == WdAutoFitBehavior.wdAutoFitContent)
                Xml.Put(Pr, new XElement(w + "tblW", new XAttribute(w + "w", 0), new XAttribute(w + "type", "auto")), Xml.TblPr);
            AllowAutoFit = Behavior != WdAutoFitBehavior.wdAutoFitFixed;
        }

        public float Spacing
        {
            get => ((int?)Pr.Element(w + "tblCellSpacing")?.Attribute(w + "w") ?? 0) / 20f;
            set { Xml.Put(Pr, new XElement(w + "tblCellSpacing", new XAttribute(w + "w", (int)Math.Round(value * 20)), new XAttribute(w + "type", "dxa")), Xml.TblPr); Changed(); }
        }
    }

    internal sealed class RowsImpl : Rows
    {
        readonly Story S; readonly TableInfo T; readonly RangeImpl filter;
        public RowsImpl(Story s, TableInfo t, RangeImpl filter) { S = s; T = t; this.filter = filter; }

        /// <summary>1-based numbers of the rows in the collection: all, or those the range meets.</summary>
        List<int> Numbers()
        {
            var lay = new TableImpl(S, T).Layout();
            var (ts, _) = S.TableSpan(T);
            var l = new List<int>();
            for (int i = 0; i < lay.Count; i++)
            {
                int a = i == 0 ? ts : lay[i - 1].row + 1, b = lay[i].row + 1;
                if (filter == null || (a < Math.Max(filter.e, filter.s + 1) && b > filter.s)) l.Add(i + 1);
            }
            return l;
        }

        public int Count => Numbers().Count;
        public Row this[int i]
        {
            get
            {
                var n = Numbers();
                if (i < 1 || i > n.Count) throw new COMException("The requested member of the collection does not exist.", unchecked((int)0x800A16AF));
                return new RowImpl(S, new TableImpl(S, T).Layout()[n[i - 1] - 1].row);
            }
        }
        public IEnumerator GetEnumerator() => Enumerable.Range(1, Count).Select(i => this[i]).ToList().GetEnumerator();

        public WdRowAlignment Alignment
        {
            get { var v = (string)T.TblPr?.Element(Ns.W + "jc")?.Attribute(Ns.W + "val"); return v == "center" ? WdRowAlignment.wdAlignRowCenter : v == "right" || v == "end" ? WdRowAlignment.wdAlignRowRight : WdRowAlignment.wdAlignRowLeft; }
            set
            {
                Xml.Put(T.TblPr ?? (T.TblPr = new XElement(Ns.W + "tblPr")), Xml.Val("jc", value == WdRowAlignment.wdAlignRowCenter ? "center" : value == WdRowAlignment.wdAlignRowRight ? "right" : "left"), Xml.TblPr);
                S.Touch();
            }
        }

        public Range ConvertToText(ref object Separator, ref object NestedTables)
        {
            var n = Numbers();
            return TableImpl.ConvertRows(S, T, n[0] - 1, n[n.Count - 1], Arg.Get(Separator, WdTableFieldSeparator.wdSeparateByTabs));
        }
    }

    internal sealed class RowImpl : Row
    {
        readonly RangeImpl mark;
        public RowImpl(Story s, int rowMark) { mark = new RangeImpl(s, rowMark, rowMark + 1); }
        int Start()
        {
            var S = mark.S; var t = S.Chars[mark.s].T;
            int i = mark.s - 1;
            while (i >= 0 && S.Chars[i].T == t && S.Chars[i].K != K.Row) i--;
            return i + 1;
        }
        public Range Range => new RangeImpl(mark.S, Start(), mark.s + 1);
        public Shading Shading => new ShadingImpl(() => Enumerable.Range(Start(), mark.s - Start()).Where(i => mark.S.Chars[i].K == K.Cell).Select(i => CellImpl.Pr(mark.S.Chars[i])).ToList(), mark.S);
    }

    internal sealed class ColumnsImpl : Columns
    {
        readonly TableImpl t;
        public ColumnsImpl(TableImpl t) { this.t = t; }
        public int Count => t.Layout().Select(r => r.cells.Count).DefaultIfEmpty(0).Max();
        public Column this[int i] => i < 1 || i > Count ? throw new COMException("The requested member of the collection does not exist.", unchecked((int)0x800A16AF)) : new ColumnImpl(t, i);
    }

    internal sealed class ColumnImpl : Column
    {
        static readonly XNamespace w = Ns.W;
        readonly TableImpl t; readonly int i;
        public ColumnImpl(TableImpl t, int i) { this.t = t; this.i = i; }
        IEnumerable<XElement> Widths() => t.Layout().Where(r => r.cells.Count >= i).Select(r => Xml.Get(CellImpl.Pr(t.S.Chars[r.cells[i - 1]]), "tcW", Xml.TcPr)).ToList();

        public WdPreferredWidthType PreferredWidthType
        {
            get => TableImpl.WidthType(Widths().FirstOrDefault());
            set { foreach (var x in Widths()) TableImpl.SetWidthType(x, value); t.S.Touch(); }
        }

        public float Width
        {
            get => ((int?)Widths().FirstOrDefault()?.Attribute(w + "w") ?? 0) / 20f;
            set
            {
                int v = (int)Math.Round(value * 20);
                foreach (var x in Widths()) { x.SetAttributeValue(w + "w", v); x.SetAttributeValue(w + "type", "dxa"); }
                var col = t.T.Grid?.Elements(w + "gridCol").ElementAtOrDefault(i - 1);
                col?.SetAttributeValue(w + "w", v);
                t.S.Touch();
            }
        }
    }

    internal sealed class CellsImpl : Cells
    {
        readonly RangeImpl r;
        public CellsImpl(RangeImpl r) { this.r = r; }

        List<int> Marks()
        {
            var S = r.S; var l = new List<int>();
            for (int i = r.s; i < r.e; i++) if (S.Chars[i].K == K.Cell) l.Add(i);
            int last = Math.Min(Math.Max(r.s, r.e - 1), S.Length - 1);
            if ((r.s == r.e || S.Chars[last].K != K.Cell) && S.Chars[last].T != null)
            {
                int i = last;
                while (i < S.Length && S.Chars[i].K != K.Cell && S.Chars[i].K != K.Row) i++;
                if (i < S.Length && S.Chars[i].K == K.Cell && !l.Contains(i)) l.Add(i);
            }
            if (l.Count == 0) throw new COMException("The range is not in a table.", unchecked((int)0x800A1767));
            return l;
        }

        public int Count => Marks().Count;
        public Cell this[int i]
        {
            get
            {
                var m = Marks();
                if (i < 1 || i > m.Count) throw new COMException("The requested member of the collection does not exist.", unchecked((int)0x800A16AF));
                return new CellImpl(r.S, m[i - 1]);
            }
        }
        public IEnumerator GetEnumerator() => Marks().Select(m => (Cell)new CellImpl(r.S, m)).ToList().GetEnumerator();
    }

    /// <summary>A cell, held by its end-of-cell mark.</summary>
    internal sealed class CellImpl : Cell
    {
        readonly RangeImpl mark;
        public CellImpl(Story s, int cellMark) { mark = new RangeImpl(s, cellMark, cellMark + 1); }
        internal static XElement Pr(Ch c) => c.X ?? (c.X = new XElement(Ns.W + "tcPr"));
        public Range Range
        {
            get
            {
                var S = mark.S; var t = S.Chars[mark.s].T;
                int i = mark.s - 1;
                while (i >= 0 && S.Chars[i].T == t && S.Chars[i].K != K.Row && S.Chars[i].K != K.Cell) i--;
                return new RangeImpl(S, i + 1, mark.s + 1);
            }
        }
        public Borders Borders => new BordersImpl(() => new List<XElement> { Xml.Get(Pr(mark.S.Chars[mark.s]), "tcBorders", Xml.TcPr) }, false, mark.S);
    }

    /// <summary>Borders of tables (w:tblBorders), cells (w:tcBorders) or paragraphs (w:pBdr).</summary>
    internal sealed class BordersImpl : Borders
    {
        static readonly XNamespace w = Ns.W;
        readonly Func<List<XElement>> sets; readonly bool table; readonly Story S;
        public BordersImpl(Func<List<XElement>> sets, bool table, Story s) { this.sets = sets; this.table = table; S = s; }
        static readonly string[] outside = { "top", "left", "bottom", "right" };
        string[] Inside(XElement set) => set.Name == w + "pBdr" ? new[] { "between" } : table ? new[] { "insideH", "insideV" } : new string[0];

        internal static XElement Side(XElement set, string name) => set.Element(w + name) ?? Xml.Put(set, TablesImpl.Side(name, "none"), Xml.Bdr);
        /// <summary>
        /// Every line style other than none is written as single in this stub, while Word keeps
        /// double, dotted and its other line styles.
        /// </summary>
        internal static string Style(WdLineStyle s) => s == WdLineStyle.wdLineStyleNone ? "none" : "single";

        void Each(Func<XElement, string[]> sides, Action<XElement> f)
        {
            foreach (var set in sets()) foreach (var n in sides(set)) f(Side(set, n));
            S.Touch();
        }

        public int Enable
        {
            get => sets().All(set => outside.All(n => !new[] { null, "none", "nil" }.Contains((string)set.Element(w + n)?.Attribute(w + "val")))) ? 1 : 0;
            set => Each(set => outside.Concat(Inside(set)).ToArray(), x => { x.SetAttributeValue(w + "val", value != 0 ? "single" : "none"); x.SetAttributeValue(w + "sz", 4); });
        }

        public WdLineStyle OutsideLineStyle
        {
            get => new BorderImpl(this, "top").LineStyle;
            set => Each(_ => outside, x => x.SetAttributeValue(w + "val", Style(value)));
        }

        public WdLineStyle InsideLineStyle
        {
            get => sets().Select(set => Inside(set).FirstOrDefault()).Any() ? new BorderImpl(this, table ? "insideH" : "between").LineStyle : WdLineStyle.wdLineStyleNone;
            set => Each(Inside, x => x.SetAttributeValue(w + "val", Style(value)));
        }

        public WdLineWidth OutsideLineWidth
        {
            get => (WdLineWidth)((int?)sets().FirstOrDefault()?.Element(w + "top")?.Attribute(w + "sz") ?? 4);
            set => Each(_ => outside, x => x.SetAttributeValue(w + "sz", (int)value));
        }

        /// <summary>
        /// Only the top, left, bottom and right borders are served in this stub, while Word's
        /// Borders also gives horizontal, vertical and diagonal borders.
        /// </summary>
        public Border this[WdBorderType Index] => new BorderImpl(this, outside[-(int)Index - 1]);

        internal sealed class BorderImpl : Border
        {
            readonly BordersImpl b; readonly string side;
            public BorderImpl(BordersImpl b, string side) { this.b = b; this.side = side; }
            string Val => (string)b.sets().FirstOrDefault()?.Element(w + side)?.Attribute(w + "val");
            public bool Visible
            {
                get => Val != null && Val != "none" && Val != "nil";
                set => LineStyle = value ? WdLineStyle.wdLineStyleSingle : WdLineStyle.wdLineStyleNone;
            }
            public WdLineStyle LineStyle
            {
                // A visible border always reads back as single in this stub, whatever the file
                // holds, unlike Word, which reports the border's own line style.
                get => Visible ? WdLineStyle.wdLineStyleSingle : WdLineStyle.wdLineStyleNone;
                set => b.Each(_ => new[] { side }, x => x.SetAttributeValue(w + "val", Style(value)));
            }
            public WdColor Color
            {
                get => (WdColor)Xml.Bgr((string)b.sets().FirstOrDefault()?.Element(w + side)?.Attribute(w + "color"));
                set => b.Each(_ => new[] { side }, x => x.SetAttributeValue(w + "color", Xml.Hex((int)value)));
            }
        }
    }

    internal sealed class ShadingImpl : Shading
    {
        readonly Func<List<XElement>> props; readonly Story S;
        public ShadingImpl(Func<List<XElement>> props, Story s) { this.props = props; S = s; }
        public WdColor BackgroundPatternColor
        {
            get => (WdColor)Xml.Bgr((string)props().FirstOrDefault()?.Element(Ns.W + "shd")?.Attribute(Ns.W + "fill"));
            set
            {
                foreach (var p in props())
                    Xml.Put(p, new XElement(Ns.W + "shd", new XAttribute(Ns.W + "val", "clear"), new XAttribute(Ns.W + "color", "auto"), new XAttribute(Ns.W + "fill", Xml.Hex((int)value))), Xml.TcPr);
                S.Touch();
            }
        }
    }
}
