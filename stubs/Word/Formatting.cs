// Stand-in for Word's character and paragraph formatting, inline pictures and equations (part of
// the Microsoft.Office.Interop.Word stand-in). Font over a range reads and writes each character's
// w:rPr (a mixed value reads as wdUndefined, 9999999; true reads as -1 as in Word); a Font of Find
// or Replacement is a set of wanted values. Styles are not applied, except the document's default
// run properties. OMaths.Add makes an equation of linear text; BuildUp and Linearize change it between that
// text and its structures (MathLinear.cs), and the saved .docx keeps it as OMML in the form it is in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Microsoft.Office.Interop.Word;

namespace WordStandIn
{
    /// <summary>
    /// FontImpl either reads and writes the run properties of a range's characters, or, when built
    /// without a range, records wanted values for Find or Replacement and turns Format on.
    /// ParagraphFormatImpl edits the pPr of each paragraph mark in its range. InlineShapesImpl adds
    /// a picture by storing its bytes as a package part, adding a relationship and inserting one
    /// drawing character. OMathImpl switches a MathGroup between its linear text and OMML and
    /// rebuilds its characters through Story.Reform.
    /// </summary>
    internal sealed class FontImpl : Font
    {
        static readonly XNamespace w = Ns.W;
        internal const int Undefined = 9999999;
        readonly RangeImpl r;
        internal readonly Dictionary<string, object> Wanted;
        readonly Action onSet;

        public FontImpl(RangeImpl r) { this.r = r; }
        public FontImpl(Dictionary<string, object> wanted, Action onSet) { Wanted = wanted; this.onSet = onSet; }

        static readonly string[] highlights = { "none", "black", "blue", "cyan", "green", "magenta", "red", "yellow", "white", "darkBlue", "darkCyan", "darkGreen", "darkMagenta", "darkRed", "darkYellow", "darkGray", "lightGray" };
        static readonly string[] indexColors = { "auto", "000000", "0000FF", "00FFFF", "00FF00", "FF00FF", "FF0000", "FFFF00", "FFFFFF", "000080", "008080", "008000", "800080", "800000", "808000", "808080", "C0C0C0" };

        /// <summary>The value of one property for a character: bold/italic -1 or 0, colours as numbers, size in points.</summary>
        internal static object Value(Ch c, string key, XElement dflt)
        {
            XElement Pick(string n) => c.R?.Element(w + n) ?? dflt?.Element(w + n);
            string Att(XElement e, string a = "val") => (string)e?.Attribute(w + a);
            switch (key)
            {
                case "Bold": case "Italic":
                    var e = Pick(key == "Bold" ? "b" : "i");
                    return e != null && !new[] { "0", "false", "off" }.Contains(Att(e)) ? -1 : 0;
                case "Color": return Xml.Bgr(Att(Pick("color")));
                case "ColorIndex":
                    int i = Array.IndexOf(indexColors, (Att(Pick("color")) ?? "auto").ToUpperInvariant().Replace("AUTO", "auto"));
                    return i < 0 ? Undefined : i;
                case "Name": return Att(Pick("rFonts"), "ascii") ?? Att(Pick("rFonts"), "hAnsi") ?? "";
                // With no sz in the run or the document defaults, this stub reports 10 points and
                // never consults styles, whereas Word reports the size the applied styles give.
                case "Size": return float.TryParse(Att(Pick("sz")), out var hp) ? hp / 2f : 10f;
                case "Underline":
                    var u = Att(Pick("u"));
                    // Only none, single and double are told apart here. Word's other underline
                    // kinds, such as wdUnderlineDotted, read as single (1) and are written back as
                    // single.
                    return u == null || u == "none" ? 0 : u == "double" ? 3 : 1;
                case "Highlight": return HighlightIndex(c.R);
            }
            throw new ArgumentException(key);
        }

        internal static int HighlightIndex(XElement rPr)
        {
            int i = Array.IndexOf(highlights, (string)rPr?.Element(w + "highlight")?.Attribute(w + "val") ?? "none");
            return i < 0 ? 0 : i;
        }

        /// <summary>Sets one property in a run-properties element.</summary>
        internal static void Apply(XElement rPr, string key, object v)
        {
            switch (key)
            {
                case "Bold": case "Italic":
                    string n = key == "Bold" ? "b" : "i";
                    int iv = Convert.ToInt32(v);
                    if (iv == 9999998) iv = Value(new Ch { R = rPr }, key, null) is int cur && cur != 0 ? 0 : 1;
                    foreach (var x in new[] { n, n + "Cs" })
                        Xml.Put(rPr, iv != 0 ? new XElement(w + x) : Xml.Val(x, 0), Xml.RPr);
                    break;
                case "Color": Xml.Put(rPr, Xml.Val("color", Xml.Hex(Convert.ToInt32(v))), Xml.RPr); break;
                case "ColorIndex":
                    int ci = Convert.ToInt32(v);
                    if (ci >= 0 && ci < indexColors.Length) Xml.Put(rPr, Xml.Val("color", indexColors[ci]), Xml.RPr);
                    break;
                case "Name":
                    var f = Xml.Get(rPr, "rFonts", Xml.RPr);
                    foreach (var a in f.Attributes().Where(a => a.Name.LocalName.EndsWith("Theme")).ToList()) a.Remove();
                    foreach (var a in new[] { "ascii", "hAnsi", "cs", "eastAsia" }) f.SetAttributeValue(w + a, (string)v);
                    break;
                case "Size":
                    int hp = (int)Math.Round(Convert.ToSingle(v) * 2);
                    Xml.Put(rPr, Xml.Val("sz", hp), Xml.RPr); Xml.Put(rPr, Xml.Val("szCs", hp), Xml.RPr);
                    break;
                case "Underline":
                    int u = Convert.ToInt32(v);
                    Xml.Put(rPr, Xml.Val("u", u == 0 ? "none" : u == 3 ? "double" : "single"), Xml.RPr);
                    break;
                case "Highlight":
                    int h = Convert.ToInt32(v);
                    if (h <= 0 || h >= highlights.Length) rPr.Element(w + "highlight")?.Remove();
                    else Xml.Put(rPr, Xml.Val("highlight", highlights[h]), Xml.RPr);
                    break;
            }
        }

        internal static void SetHighlight(XElement rPr, WdColorIndex v) => Apply(rPr, "Highlight", (int)v);

        /// <summary>The characters whose formatting the range reports: its text, else its marks, else the insertion point's.</summary>
        static IEnumerable<Ch> Reported(RangeImpl r)
        {
            var l = r.Chars;
            if (r.s < r.e)
            {
                var text = Enumerable.Range(r.s, r.e - r.s).Select(i => l[i]).Where(c => !c.IsMark).ToList();
                return text.Count > 0 ? text : Enumerable.Range(r.s, r.e - r.s).Select(i => l[i]);
            }
            int p = r.s > 0 && !l[r.s - 1].IsMark ? r.s - 1 : Math.Min(r.s, l.Count - 1);
            return new[] { l[p] };
        }

        internal static int Read(RangeImpl r, Func<Ch, int> f)
        {
            var v = Reported(r).Select(f).Distinct().Take(2).ToList();
            return v.Count == 1 ? v[0] : Undefined;
        }

        /// <summary>Changes the run properties of the range's characters (copied on write; shared copies stay shared).
        /// A collapsed range changes the mark of an empty paragraph, so text typed there takes the format.</summary>
        internal static void Write(RangeImpl r, Action<XElement> f)
        {
            var map = new Dictionary<XElement, XElement>();
            XElement none = null;
            var l = r.Chars;
            int a = r.s, b = r.e;
            if (a == b) { if (a < l.Count && l[a].IsMark) b = a + 1; else return; }
            for (int i = a; i < b; i++)
            {
                var c = l[i];
                XElement n;
                if (c.R == null) { if (none == null) { none = new XElement(w + "rPr"); f(none); } n = none; }
                else if (!map.TryGetValue(c.R, out n)) { n = new XElement(c.R); f(n); map[c.R] = n; }
                c.R = n;
            }
            r.S.Touch();
        }

        object Get(string key)
        {
            if (r == null) return Wanted.TryGetValue(key, out var v) ? v : key == "Name" ? "" : key == "Size" ? (object)(float)Undefined : Undefined;
            var dflt = r.Doc.Defaults;
            var vals = Reported(r).Select(c => Value(c, key, dflt)).Distinct().Take(2).ToList();
            return vals.Count == 1 ? vals[0] : key == "Name" ? "" : key == "Size" ? (object)(float)Undefined : Undefined;
        }

        void Set(string key, object v)
        {
            if (r == null) { Wanted[key] = v; onSet?.Invoke(); }
            else Write(r, x => Apply(x, key, v));
        }

        public int Bold { get => (int)Get("Bold"); set => Set("Bold", value); }
        public int Italic { get => (int)Get("Italic"); set => Set("Italic", value); }
        public WdColor Color { get => (WdColor)(int)Get("Color"); set => Set("Color", (int)value); }
        public WdColorIndex ColorIndex { get => (WdColorIndex)(int)Get("ColorIndex"); set => Set("ColorIndex", (int)value); }
        public string Name { get => (string)Get("Name"); set => Set("Name", value); }
        public float Size { get => Convert.ToSingle(Get("Size")); set => Set("Size", value); }
        public WdUnderline Underline { get => (WdUnderline)(int)Get("Underline"); set => Set("Underline", (int)value); }
    }

    internal sealed class ParagraphFormatImpl : ParagraphFormat
    {
        static readonly XNamespace w = Ns.W;
        readonly RangeImpl r;
        public ParagraphFormatImpl(RangeImpl r) { this.r = r; }

        List<XElement> Props() => new ParagraphsImpl(r).Marks().Select(m => r.Chars[m].P ?? (r.Chars[m].P = new XElement(w + "pPr"))).ToList();
        string Read(string el, string at) => (string)r.Chars[new ParagraphsImpl(r).Marks()[0]].P?.Element(w + el)?.Attribute(w + at);
        float Twips(string el, string at) => int.TryParse(Read(el, at), out var v) ? v / 20f : 0f;
        void Write(string el, params (string at, object v)[] vals)
        {
            foreach (var p in Props())
            {
                var x = Xml.Get(p, el, Xml.PPr);
                foreach (var (at, v) in vals) x.SetAttributeValue(w + at, v);
            }
            r.S.Touch();
        }
        static int T(float pt) => (int)Math.Round(pt * 20);

        public WdParagraphAlignment Alignment
        {
            // Only center, right or end, and both are recognised, and any other jc value reads as
            // left; Word also reports kinds such as wdAlignParagraphDistribute.
            get { var v = Read("jc", "val"); return v == "center" ? WdParagraphAlignment.wdAlignParagraphCenter : v == "right" || v == "end" ? WdParagraphAlignment.wdAlignParagraphRight : v == "both" ? WdParagraphAlignment.wdAlignParagraphJustify : WdParagraphAlignment.wdAlignParagraphLeft; }
            set => Write("jc", ("val", value == WdParagraphAlignment.wdAlignParagraphCenter ? "center" : value == WdParagraphAlignment.wdAlignParagraphRight ? "right" : value == WdParagraphAlignment.wdAlignParagraphJustify ? "both" : "left"));
        }
        public float LeftIndent { get => Twips("ind", "left"); set => Write("ind", ("left", T(value)), ("start", null)); }
        public float RightIndent { get => Twips("ind", "right"); set => Write("ind", ("right", T(value)), ("end", null)); }
        public float FirstLineIndent
        {
            get => Read("ind", "hanging") != null ? -Twips("ind", "hanging") : Twips("ind", "firstLine");
            set => Write("ind", value >= 0 ? ("firstLine", (object)T(value)) : ("hanging", T(-value)), (value >= 0 ? "hanging" : "firstLine", null));
        }
        public float SpaceBefore { get => Twips("spacing", "before"); set => Write("spacing", ("before", T(value)), ("beforeAutospacing", null)); }
        public float SpaceAfter { get => Twips("spacing", "after"); set => Write("spacing", ("after", T(value)), ("afterAutospacing", null)); }
        public float LineSpacing
        {
            get => int.TryParse(Read("spacing", "line"), out var v) ? v / 20f : 12f;
            set => Write("spacing", ("line", T(value)), ("lineRule", Read("spacing", "lineRule") ?? "auto"));
        }
        public WdLineSpacing LineSpacingRule
        {
            // Only single and multiple are reported, and any line value other than 240 counts as
            // multiple whatever lineRule says; Word also reports wdLineSpaceAtLeast,
            // wdLineSpaceExactly, wdLineSpace1pt5 and wdLineSpaceDouble.
            get => (Read("spacing", "line") ?? "240") == "240" ? WdLineSpacing.wdLineSpaceSingle : WdLineSpacing.wdLineSpaceMultiple;
            set { if (value == WdLineSpacing.wdLineSpaceSingle) Write("spacing", ("line", 240), ("lineRule", "auto")); else Write("spacing", ("lineRule", "auto")); }
        }
        public TabStops TabStops => new TabStopsImpl(this);

        sealed class TabStopsImpl : TabStops
        {
            readonly ParagraphFormatImpl f;
            public TabStopsImpl(ParagraphFormatImpl f) { this.f = f; }
            public void ClearAll() { foreach (var p in f.Props()) p.Element(w + "tabs")?.Remove(); f.r.S.Touch(); }
        }
    }

    internal sealed class InlineShapesImpl : InlineShapes
    {
        static readonly XNamespace wp = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
        static readonly XNamespace a = "http://schemas.openxmlformats.org/drawingml/2006/main";
        static readonly XNamespace pic = "http://schemas.openxmlformats.org/drawingml/2006/picture";
        readonly RangeImpl r;
        public InlineShapesImpl(RangeImpl r) { this.r = r; }

        internal static bool IsInline(Ch c) => c.K == K.Obj && c.X != null &&
            (c.X.Name == Ns.W + "drawing" && c.X.Element(wp + "inline") != null || c.X.Name == Ns.W + "pict" || c.X.Name == Ns.W + "object");

        List<int> All() => Enumerable.Range(r.s, r.e - r.s).Where(i => IsInline(r.Chars[i])).ToList();
        public int Count => All().Count;
        public InlineShape this[int i]
        {
            get
            {
                var l = All();
                if (i < 1 || i > l.Count) throw new COMException("The requested member of the collection does not exist.", unchecked((int)0x800A16AF));
                return new InlineShapeImpl(new RangeImpl(r.S, l[i - 1], l[i - 1] + 1));
            }
        }
        public IEnumerator GetEnumerator() => All().Select(i => (InlineShape)new InlineShapeImpl(new RangeImpl(r.S, i, i + 1))).ToList().GetEnumerator();

        /// <summary>
        /// LinkToFile and SaveWithDocument are ignored and the image is always embedded, whereas
        /// Word links to the file when LinkToFile is true.
        /// </summary>
        public InlineShape AddPicture(string FileName, ref object LinkToFile, ref object SaveWithDocument, ref object Range)
        {
            var at = Arg.Has(Range) ? (RangeImpl)Range : new RangeImpl(r.S, r.s, r.s);
            var S = at.S; var pkg = S.Doc.Pkg;
            string ext = Path.GetExtension(FileName).ToLowerInvariant();
            byte[] bytes = File.ReadAllBytes(FileName);
            long cx, cy;
            using (var img = System.Drawing.Image.FromStream(new MemoryStream(bytes)))
            {
                cx = (long)(img.Width * 914400.0 / (img.HorizontalResolution > 0 ? img.HorizontalResolution : 96));
                cy = (long)(img.Height * 914400.0 / (img.VerticalResolution > 0 ? img.VerticalResolution : 96));
            }
            string part = pkg.NewName("word/media/image", ext);
            pkg.Parts[part] = bytes;
            pkg.SetType(part, "image/" + (ext == ".jpg" ? "jpeg" : ext.TrimStart('.')));
            string id = pkg.AddRel(S.Part, Ns.RelBase + "image", part);
            int docPr = S.Doc.Main.Chars.Concat(S.Doc.Stories.Values.SelectMany(x => x.Chars)).Count(c => c.X != null) + 1;
            var x = new XElement(Ns.W + "drawing", new XElement(wp + "inline",
                new XElement(wp + "extent", new XAttribute("cx", cx), new XAttribute("cy", cy)),
                new XElement(wp + "docPr", new XAttribute("id", docPr), new XAttribute("name", "Picture " + docPr)),
                new XElement(a + "graphic", new XElement(a + "graphicData", new XAttribute("uri", pic.NamespaceName),
                    new XElement(pic + "pic",
                        new XElement(pic + "nvPicPr", new XElement(pic + "cNvPr", new XAttribute("id", 0), new XAttribute("name", Path.GetFileName(FileName))), new XElement(pic + "cNvPicPr")),
                        new XElement(pic + "blipFill", new XElement(a + "blip", new XAttribute(Ns.R + "embed", id)), new XElement(a + "stretch", new XElement(a + "fillRect"))),
                        new XElement(pic + "spPr", new XElement(a + "xfrm", new XElement(a + "off", new XAttribute("x", 0), new XAttribute("y", 0)),
                            new XElement(a + "ext", new XAttribute("cx", cx), new XAttribute("cy", cy))),
                            new XElement(a + "prstGeom", new XAttribute("prst", "rect"), new XElement(a + "avLst"))))))));
            var c = S.MakeChars("\u0001", at.s, at.e);
            c[0].K = K.Obj; c[0].X = x;
            var put = new RangeImpl(S, at.s, at.e);
            put.Put(c);
            return new InlineShapeImpl(put);
        }
    }

    /// <summary>An inline picture, held by its character; sizes are in points (the file keeps EMUs).</summary>
    internal sealed class InlineShapeImpl : InlineShape
    {
        static readonly XNamespace wp = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
        static readonly XNamespace a = "http://schemas.openxmlformats.org/drawingml/2006/main";
        readonly RangeImpl at;
        public InlineShapeImpl(RangeImpl at) { this.at = at; }
        XElement X => at.Chars[at.s].X;
        public Range Range => new RangeImpl(at.S, at.s, at.s + 1);
        public OLEFormat OLEFormat => new OLEFormatImpl(at.Chars[at.s]);

        float Get(string dim)
        {
            var ext = X.Descendants(wp + "extent").FirstOrDefault();
            if (ext != null) return (long)ext.Attribute(dim) / 12700f;
            var m = System.Text.RegularExpressions.Regex.Match((string)X.Descendants().FirstOrDefault(e => e.Attribute("style") != null)?.Attribute("style") ?? "",
                (dim == "cx" ? "width" : "height") + @":\s*([\d.]+)pt");
            return m.Success ? float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : 0f;
        }

        void Set(string dim, float pt)
        {
            long emu = (long)Math.Round(pt * 12700);
            var ext = X.Descendants(wp + "extent").FirstOrDefault();
            // Word can resize VML pictures as well; this stub throws for them.
            if (ext == null) throw Arg.Unsupported("resizing a VML picture");
            ext.SetAttributeValue(dim, emu);
            foreach (var e in X.Descendants(a + "ext").Where(e => e.Attribute(dim) != null)) e.SetAttributeValue(dim, emu);
            at.S.Touch();
        }

        public float Width { get => Get("cx"); set => Set("cx", value); }
        public float Height { get => Get("cy"); set => Set("cy", value); }
    }

    internal sealed class OMathsImpl : OMaths
    {
        readonly RangeImpl r;
        public OMathsImpl(RangeImpl r) { this.r = r; }
        List<MathGroup> All() => Enumerable.Range(r.s, Math.Max(r.e, r.s + 1) - r.s).Where(i => i < r.S.Length).Select(i => r.Chars[i].M)
            .Where(m => m != null).Distinct().ToList();
        public int Count => All().Count;
        public OMath this[int i]
        {
            get
            {
                var l = All();
                if (i < 1 || i > l.Count) throw new COMException("The requested member of the collection does not exist.", unchecked((int)0x800A16AF));
                return new OMathImpl(r.S, l[i - 1]);
            }
        }
        public IEnumerator GetEnumerator() => All().Select(g => (OMath)new OMathImpl(r.S, g)).ToList().GetEnumerator();

        public Range Add(Range Range)
        {
            var at = (RangeImpl)Range;
            var g = new MathGroup { Text = "" };
            for (int i = at.s; i < at.e; i++) if (at.Chars[i].K == K.Text) at.Chars[i].M = g;
            at.S.Touch();
            return at.Duplicate;
        }
    }

    internal sealed class OMathImpl : OMath
    {
        readonly Story S; readonly MathGroup g;
        public OMathImpl(Story s, MathGroup g) { S = s; this.g = g; }
        public Range Range
        {
            get
            {
                int a = S.Chars.FindIndex(c => c.M == g), b = S.Chars.FindLastIndex(c => c.M == g) + 1;
                return new RangeImpl(S, Math.Max(a, 0), Math.Max(b, 0));
            }
        }
        (int, int) Span() => (S.Chars.FindIndex(c => c.M == g), S.Chars.FindLastIndex(c => c.M == g) + 1);

        /// <summary>The linear text (the equation's characters) becomes the structures it describes.</summary>
        public void BuildUp()
        {
            var (a, b) = Span();
            if (a < 0 || g.Xml != null && S.Text(a, b) == g.Text && MathLinear.BuiltUp(g.Xml)) return;
            var x = MathLinear.BuildUp(S.Text(a, b));
            string text = string.Concat(x.Descendants(Ns.M + "t").Select(t => t.Value));
            if (text.Length == 0) return;
            g.Xml = g.Display ? new XElement(Ns.M + "oMathPara", x) : x;
            Reform(a, b, text);
        }

        /// <summary>A built-up equation becomes its linear text.</summary>
        public void Linearize()
        {
            var (a, b) = Span();
            if (a < 0 || g.Xml == null || S.Text(a, b) != g.Text) return;
            string text = MathLinear.Linearize(g.Xml);
            g.Xml = null;
            Reform(a, b, text);
        }

        void Reform(int a, int b, string text)
        {
            var first = S.Chars[a];
            g.Text = text;
            S.Reform(a, b, text.Select(c => new Ch { C = c, K = K.Text, R = first.R, M = g, Wrap = first.Wrap, T = first.T }).ToList());
        }
        public WdOMathType Type { get => g.Type == 1 || !g.Display ? WdOMathType.wdOMathInline : WdOMathType.wdOMathDisplay; set { g.Type = (int)value; S.Touch(); } }
    }
}
