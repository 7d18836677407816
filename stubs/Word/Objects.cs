// Stand-in for Word's object model (part of the Microsoft.Office.Interop.Word stand-in): managed
// classes behind the interfaces of Interop.cs, over the model of Model.cs. WordApplication is the
// entry point a host creates; Application.Run calls macros registered in WordApplication.Macros.
// Ranges are live: edits elsewhere move them, as in Word.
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
    internal static class Arg
    {
        public static bool Has(object o) => o != null && !(o is System.Reflection.Missing);
        public static T Get<T>(object o, T dflt) => Has(o) ? (T)(typeof(T).IsEnum ? Enum.ToObject(typeof(T), Convert.ToInt32(o)) : Convert.ChangeType(o, typeof(T))) : dflt;
        public static Exception Unsupported(string what) => new NotSupportedException("Word stand-in: " + what + " is beyond what the add-in uses");
    }

    /// <summary>Word's Application: create one, then open or add documents through Documents.</summary>
    public sealed class WordApplication : Application
    {
        internal readonly List<DocumentImpl> Docs = new List<DocumentImpl>();
        internal DocumentImpl Active;
        internal int Counter;
        readonly OptionsImpl options = new OptionsImpl();
        readonly WindowImpl window = new WindowImpl();

        /// <summary>Macros that Application.Run calls by name (case-insensitive); the arguments passed, Missing left out.</summary>
        public readonly Dictionary<string, Func<Application, object[], object>> Macros = new Dictionary<string, Func<Application, object[], object>>(StringComparer.OrdinalIgnoreCase);

        public WordApplication() { Macros["MTCommand_TeXToggle"] = MathTypeTeXToggle.Run; }

        /// <summary>
        /// Does nothing here, whereas Word's Application.Activate brings the Word window to the
        /// front.
        /// </summary>
        public void Activate() { }
        public Document ActiveDocument => Active ?? throw new COMException("This command is not available because no document is open.", unchecked((int)0x800A1098));
        /// <summary>
        /// Starts at this fixed printer name, and setting it only stores the text, whereas Word
        /// reports and switches the printer actually in use.
        /// </summary>
        public string ActivePrinter { get; set; } = "Microsoft Print to PDF";
        public Window ActiveWindow => Active == null ? throw new COMException("This command is not available because no document is open.", unchecked((int)0x800A1098)) : window;
        public float CentimetersToPoints(float cm) => cm * 72f / 2.54f;
        public float LinesToPoints(float lines) => lines * 12f;
        public WdAlertLevel DisplayAlerts { get; set; } = WdAlertLevel.wdAlertsAll;
        public Documents Documents => new DocumentsImpl(this);
        public Options Options => options;
        /// <summary>
        /// Does nothing here, whereas Word redraws its screen.
        /// </summary>
        public void ScreenRefresh() { }
        public bool ScreenUpdating { get; set; } = true;
        public Selection Selection => ((DocumentImpl)ActiveDocument).Selection;

        public dynamic Run(string MacroName, ref object a1, ref object a2, ref object a3, ref object a4, ref object a5, ref object a6,
            ref object a7, ref object a8, ref object a9, ref object a10, ref object a11, ref object a12, ref object a13, ref object a14,
            ref object a15, ref object a16, ref object a17, ref object a18, ref object a19, ref object a20, ref object a21, ref object a22,
            ref object a23, ref object a24, ref object a25, ref object a26, ref object a27, ref object a28, ref object a29, ref object a30)
        {
            string name = MacroName ?? "";
            if (!Macros.TryGetValue(name, out var m) && !Macros.TryGetValue(name.Substring(name.LastIndexOf('.') + 1), out m))
                throw new COMException("Unable to run the specified macro", unchecked((int)0x800A9C68));
            var args = new[] { a1, a2, a3, a4, a5, a6, a7, a8, a9, a10, a11, a12, a13, a14, a15, a16, a17, a18, a19, a20, a21, a22, a23, a24, a25, a26, a27, a28, a29, a30 };
            return m(this, args.Where(Arg.Has).ToArray());
        }

        internal DocumentImpl Adopt(DocumentImpl d) { Docs.Add(d); Active = d; return d; }

        internal void Closed(DocumentImpl d)
        {
            Docs.Remove(d);
            if (Active == d) Active = Docs.LastOrDefault();
        }
    }

    internal sealed class OptionsImpl : Options
    {
        public bool CheckGrammarAsYouType { get; set; } = true;
        public bool CheckSpellingAsYouType { get; set; } = true;
        public bool Pagination { get; set; } = true;
    }

    internal sealed class WindowImpl : Window
    {
        /// <summary>
        /// Always 0 in this stub, whereas Word gives the handle of the document window.
        /// </summary>
        public int Hwnd => 0;
        public int VerticalPercentScrolled { get; set; }
    }

    internal sealed class DocumentsImpl : Documents
    {
        readonly WordApplication app;
        public DocumentsImpl(WordApplication app) { this.app = app; }
        public int Count => app.Docs.Count;
        public Document this[int i] => app.Docs[i - 1];
        public IEnumerator GetEnumerator() => app.Docs.ToList().GetEnumerator();

        public Document Add(ref object Template, ref object NewTemplate, ref object DocumentType, ref object Visible)
        {
            // Visible, NewTemplate and DocumentType are ignored here, unlike Word.
            var pkg = Arg.Has(Template) ? Package.Load(File.OpenRead((string)Template)) : Package.Blank();
            return app.Adopt(new DocumentImpl(app, pkg, null, "Document" + ++app.Counter));
        }

        public Document Open(ref object FileName, ref object a2, ref object a3, ref object a4, ref object a5, ref object a6, ref object a7,
            ref object a8, ref object a9, ref object a10, ref object a11, ref object a12, ref object a13, ref object a14, ref object a15, ref object a16)
        {
            // Only FileName is used here, whereas Word also honours the other arguments, such as
            // ReadOnly, PasswordDocument and Format.
            string path = Path.GetFullPath((string)FileName);
            var open = app.Docs.FirstOrDefault(d => d.FullName == path);
            if (open != null) { app.Active = open; return open; }
            if (!File.Exists(path)) throw new COMException("Sorry, we couldn't find your file. (" + path + ")", unchecked((int)0x800A1436));
            Package pkg;
            using (var f = File.OpenRead(path)) pkg = Package.Load(f);
            return app.Adopt(new DocumentImpl(app, pkg, path, Path.GetFileName(path)));
        }
    }

    internal sealed class DocumentImpl : Document
    {
        static readonly XNamespace w = Ns.W;
        internal readonly WordApplication App;
        internal readonly Package Pkg;
        internal readonly Story Main;
        internal XElement BodySectPr;
        internal readonly Dictionary<string, Story> Stories = new Dictionary<string, Story>();
        internal readonly SelectionImpl Selection;
        string path, name;
        XElement defaults;

        public DocumentImpl(WordApplication app, Package pkg, string path, string name)
        {
            App = app; Pkg = pkg; this.path = path; this.name = name;
            Main = new Story(this, pkg.Main);
            var body = pkg.Xml(pkg.Main).Root.Element(w + "body");
            Wml.ReadBlocks(body.Elements(), Main.Chars, null, ref BodySectPr);
            BodySectPr = Wml.Copy(BodySectPr) ?? new XElement(w + "sectPr");
            EnsureEnd(Main);
            Selection = new SelectionImpl(new RangeImpl(Main, 0, 0));
            Saved = true;
        }

        static void EnsureEnd(Story s)
        {
            if (s.Chars.Count == 0 || s.Chars[s.Length - 1].K != K.Para || s.Chars[s.Length - 1].T != null)
                s.Chars.Add(new Ch { C = '\r', K = K.Para });
        }

        /// <summary>Run properties in force where a run sets none: document defaults, then the Normal style.</summary>
        internal XElement Defaults
        {
            get
            {
                if (defaults != null) return defaults;
                defaults = new XElement(w + "rPr");
                string st = Pkg.Has("word/styles.xml") ? "word/styles.xml" : null;
                if (st != null)
                {
                    var root = Pkg.Xml(st).Root;
                    var normal = root.Elements(w + "style").FirstOrDefault(x => (string)x.Attribute(w + "type") == "paragraph" && (string)x.Attribute(w + "default") == "1");
                    foreach (var src in new[] { root.Element(w + "docDefaults")?.Element(w + "rPrDefault")?.Element(w + "rPr"), normal?.Element(w + "rPr") })
                        if (src != null) foreach (var e in src.Elements()) Xml.Put(defaults, new XElement(e), Xml.RPr);
                }
                var fonts = defaults.Element(w + "rFonts");
                if (fonts?.Attribute(w + "ascii") == null && Pkg.Has("word/theme/theme1.xml"))
                {
                    XNamespace a = "http://schemas.openxmlformats.org/drawingml/2006/main";
                    bool major = ((string)fonts?.Attribute(w + "asciiTheme") ?? "").StartsWith("major");
                    var face = (string)Pkg.Xml("word/theme/theme1.xml").Descendants(a + (major ? "majorFont" : "minorFont")).FirstOrDefault()?.Element(a + "latin")?.Attribute("typeface");
                    if (face != null) Xml.Get(defaults, "rFonts", Xml.RPr).SetAttributeValue(w + "ascii", face);
                }
                return defaults;
            }
        }

        public Application Application => App;
        public Range Content => new RangeImpl(Main, 0, Main.Length);
        public Fields Fields => new FieldsImpl(Content as RangeImpl);
        public string FullName => path ?? name;
        public InlineShapes InlineShapes => new InlineShapesImpl((RangeImpl)Content);
        public string Name => name;
        public PageSetup PageSetup => new PageSetupImpl(this);
        public Paragraphs Paragraphs => Content.Paragraphs;
        public string Path => path == null ? "" : System.IO.Path.GetDirectoryName(path);
        public bool Saved { get; set; }
        public Sections Sections => new SectionsImpl(this);
        public Tables Tables => Content.Tables;
        public bool TrackRevisions { get; set; }

        public Range Range(ref object Start, ref object End)
        {
            int a = Arg.Get(Start, 0), b = Arg.Get(End, Main.Length);
            if (a < 0 || b < 0 || a > Main.Length || b > Main.Length) throw new COMException("The requested member of the collection does not exist.", unchecked((int)0x800A16AF));
            return new RangeImpl(Main, Math.Min(a, b), Math.Max(a, b));
        }

        public void Save()
        {
            // For a document that was never saved this stub throws, where Word would show its Save
            // As dialog.
            if (path == null) throw new COMException("The document has not been saved yet: use SaveAs2.", unchecked((int)0x800A1066));
            Write(path);
        }

        public void SaveAs2(ref object FileName, ref object a2, ref object a3, ref object a4, ref object a5, ref object a6, ref object a7, ref object a8,
            ref object a9, ref object a10, ref object a11, ref object a12, ref object a13, ref object a14, ref object a15, ref object a16, ref object a17)
        {
            // Only FileName is used and the file is always written as a package, whereas Word also
            // honours FileFormat and the other arguments, for example to save as PDF or plain
            // text.
            string p = System.IO.Path.GetFullPath(Arg.Get(FileName, name + ".docx"));
            Write(p);
            path = p; name = System.IO.Path.GetFileName(p);
        }

        void Write(string file)
        {
            using (var f = File.Create(file)) Pkg.Save(Flush(f));
            Saved = true;
        }

        /// <summary>Writes the stories back into their parts.</summary>
        internal T Flush<T>(T pass)
        {
            var root = Pkg.Xml(Pkg.Main).Root;
            root.Element(w + "body").ReplaceNodes(Wml.WriteBlocks(Main.Chars, 0, Main.Length), new XElement(BodySectPr));
            foreach (var s in Stories.Values) s.Xml.Root.ReplaceNodes(Wml.WriteBlocks(s.Chars, 0, s.Length));
            foreach (var x in Stories.Values.Select(s => s.Xml.Root).Append(root))
                foreach (var (prefix, ns) in new[] { ("r", Ns.R), ("m", Ns.M) })
                    if (x.GetNamespaceOfPrefix(prefix) == null && x.GetPrefixOfNamespace(ns) == null) x.SetAttributeValue(XNamespace.Xmlns + prefix, ns.NamespaceName);
            return pass;
        }

        public void Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument)
        {
            // Only wdSaveChanges (-1) saves here; when SaveChanges is omitted or is
            // wdPromptToSaveChanges, Word asks the user about unsaved changes, while this stub
            // closes without saving or asking.
            if (Arg.Get(SaveChanges, 0) == -1 && !Saved) Save();
            App.Closed(this);
        }

        /// <summary>
        /// Only the fourth and eleventh arguments reach the printer here, whereas Word also honours
        /// the others, such as Range, Copies and Pages.
        /// </summary>
        public void PrintOut(ref object a1, ref object a2, ref object a3, ref object a4, ref object a5, ref object a6, ref object a7, ref object a8,
            ref object a9, ref object a10, ref object a11, ref object a12, ref object a13, ref object a14, ref object a15, ref object a16, ref object a17, ref object a18)
            => PdfPrinter.PrintOut(this, a4, a11);

        /// <summary>Section properties, one per section, in order (the last is the body's).</summary>
        internal List<XElement> SectPrs()
        {
            var l = Main.Chars.Where(c => c.K == K.Para && c.P?.Element(w + "sectPr") != null).Select(c => c.P.Element(w + "sectPr")).ToList();
            l.Add(BodySectPr);
            return l;
        }

        /// <summary>The header or footer story of a section, made when the document has none.</summary>
        internal Story HeaderFooter(int section, bool footer, WdHeaderFooterIndex kind)
        {
            string el = footer ? "footerReference" : "headerReference";
            string type = kind == WdHeaderFooterIndex.wdHeaderFooterFirstPage ? "first" : kind == WdHeaderFooterIndex.wdHeaderFooterEvenPages ? "even" : "default";
            var secs = SectPrs();
            XElement Ref(int i) => secs[i].Elements(w + el).FirstOrDefault(x => (string)x.Attribute(w + "type") == type);
            int at = section - 1;
            while (at > 0 && Ref(at) == null) at--;   // linked to the previous section
            string part;
            if (Ref(at) != null) part = Pkg.Target(Pkg.Main, (string)Ref(at).Attribute(Ns.R + "id"), out _);
            else
            {
                string kindName = footer ? "footer" : "header";
                part = Pkg.NewName("word/" + kindName, ".xml");
                Pkg.SetXml(part, new XDocument(new XElement(w + (footer ? "ftr" : "hdr"), new XAttribute(XNamespace.Xmlns + "w", Ns.W),
                    new XAttribute(XNamespace.Xmlns + "r", Ns.R), new XElement(w + "p"))));
                Pkg.SetType(part, Ns.CtBase + kindName + "+xml");
                string id = Pkg.AddRel(Pkg.Main, Ns.RelBase + kindName, part);
                var r = new XElement(w + el, new XAttribute(w + "type", type), new XAttribute(Ns.R + "id", id));
                var last = secs[at].Elements().LastOrDefault(x => x.Name == w + "headerReference" || x.Name == w + "footerReference");
                if (last != null) last.AddAfterSelf(r); else secs[at].AddFirst(r);
            }
            if (!Stories.TryGetValue(part, out var s))
            {
                s = new Story(this, part) { Xml = Pkg.Xml(part) };
                XElement none = null;
                Wml.ReadBlocks(s.Xml.Root.Elements(), s.Chars, null, ref none);
                EnsureEnd(s);
                Stories[part] = s;
            }
            return s;
        }
    }

    internal sealed class SelectionImpl : Selection
    {
        internal readonly RangeImpl R;
        public SelectionImpl(RangeImpl r) { R = r; }
        public void Collapse(ref object Direction) => R.Collapse(ref Direction);
        public Range Range => new RangeImpl(R.S, R.s, R.e);
        public WdSelectionType Type => R.s == R.e ? WdSelectionType.wdSelectionIP : WdSelectionType.wdSelectionNormal;
    }

    /// <summary>Word's Range over a story. Public so that late-bound callers (Find.Parent) reach its members.</summary>
    public sealed class RangeImpl : Range
    {
        internal readonly Story S;
        internal int s, e;
        internal bool Found;   // what the last Find.Execute on this range returned

        internal RangeImpl(Story story, int start, int end)
        {
            S = story; s = Clamp(start); e = Math.Max(s, Clamp(end));
            S.Track(this);
        }

        int Clamp(int p) => Math.Max(0, Math.Min(p, S.Length));
        internal List<Ch> Chars => S.Chars;
        internal DocumentImpl Doc => S.Doc;

        public int Start { get => s; set { s = Clamp(value); if (e < s) e = s; } }
        public int End { get => e; set { e = Clamp(value); if (s > e) s = e; } }
        public void SetRange(int Start, int End) { s = Clamp(Math.Min(Start, End)); e = Clamp(Math.Max(Start, End)); }
        public Document Document => S.Doc;
        public Range Duplicate => new RangeImpl(S, s, e);

        public string Text
        {
            get => S.Text(s, e);
            set => Put(S.MakeChars(value, s, e));
        }

        /// <summary>Replaces the range by chars; the range then covers them.</summary>
        internal void Put(List<Ch> chars, bool inherit = true)
        {
            int at = S.Replace(s, e, null);
            // A table goes in at the start of a paragraph.
            if (!inherit && chars.Count > 0 && chars[0].T != null && at > 0 && !S.Chars[at - 1].IsMark)
                at = S.Replace(at, at, S.MakeChars("\r", at, at)) + 1;
            at = S.Replace(at, at, chars, inherit);
            s = at; e = at + chars.Count;
        }

        public void InsertAfter(string Text)
        {
            int start = s; bool empty = s == e;
            var chars = S.MakeChars(Text, e, e);
            int at = S.Replace(e, e, chars);
            s = empty ? at : start; e = at + chars.Count;
        }

        public void InsertBefore(string Text)
        {
            var chars = S.MakeChars(Text, s, s);
            int at = S.Replace(s, s, chars);
            s = at; e = Math.Max(e, at + chars.Count);
        }

        public void InsertParagraphAfter() => InsertAfter("\r");

        public void InsertBreak(ref object Type)
        {
            var t = Arg.Get(Type, WdBreakType.wdPageBreak);
            var c = S.MakeChars(t == WdBreakType.wdLineBreak ? "\v" : "\f", s, e);
            Put(c);
        }

        public int Delete(ref object Unit, ref object Count)
        {
            int n = Arg.Get(Count, 1);
            // Unit is ignored: a collapsed range loses Count characters, and the result is only 1
            // or 0, whereas Word deletes Count of the given units and returns how many it deleted.
            if (s == e) { if (n > 0) e = Math.Min(S.Length, s + n); else s = Math.Max(0, s + n); }
            int before = S.Length;
            S.Replace(s, e, null);
            e = s;
            return before - S.Length > 0 ? 1 : 0;
        }

        public void Collapse(ref object Direction)
        {
            if (Arg.Get(Direction, WdCollapseDirection.wdCollapseStart) == WdCollapseDirection.wdCollapseStart) e = s; else s = e;
        }

        public int MoveEnd(ref object Unit, ref object Count)
        {
            int n = Arg.Get(Count, 1), old = e;
            var unit = Arg.Get(Unit, WdUnits.wdCharacter);
            // Units other than paragraphs move the end by characters here, whereas Word moves by
            // the given unit, such as words or sentences.
            if (unit == WdUnits.wdParagraph)
                for (int i = 0; i < Math.Abs(n); i++) e = n > 0 ? Math.Min(S.Length, S.MarkAt(e) + 1) : S.ParaStart(S.MarkAt(Math.Max(0, e - 1)));
            else e = Clamp(e + n);
            if (s > e) s = e;
            return unit == WdUnits.wdCharacter ? e - old : Math.Sign(e - old) * Math.Abs(n);
        }

        public int Move(ref object Unit, ref object Count)
        {
            // Unit is ignored and the move is always by characters, unlike Word, which moves by
            // the unit given.
            int n = Arg.Get(Count, 1), moved = 0;
            if (s != e && n != 0) { if (n > 0) s = e; else e = s; moved = Math.Sign(n); n -= Math.Sign(n); }
            int p = Clamp(s + n);
            moved += p - s; s = e = p;
            return moved;
        }

        public void Select()
        {
            var sel = S.Doc.Selection.R;
            // A range outside the main story is not selected at all here, whereas Word can select
            // text in headers and footers.
            if (S != S.Doc.Main) return;
            sel.s = s; sel.e = e;
            S.Doc.App.Active = S.Doc;
        }

        public Characters Characters => new CharactersImpl(this);
        public Paragraphs Paragraphs => new ParagraphsImpl(this);
        public Tables Tables => new TablesImpl(this);
        public Cells Cells => new CellsImpl(this);
        public Rows Rows => TablesImpl.Of(this).Count == 0 ? throw new COMException("The range is not in a table.", unchecked((int)0x800A1767)) : new RowsImpl(S, TablesImpl.Of(this)[0], this);
        public Font Font => new FontImpl(this);
        public ParagraphFormat ParagraphFormat => new ParagraphFormatImpl(this);
        public ListFormat ListFormat => new ListFormatImpl(this);
        public Borders Borders => new BordersImpl(() => new ParagraphsImpl(this).Marks().Select(m =>
            Xml.Get(Chars[m].P ?? (Chars[m].P = new XElement(Ns.W + "pPr")), "pBdr", Xml.PPr)).ToList(), false, S);
        public Find Find => new FindImpl(this);
        public Fields Fields => new FieldsImpl(this);
        public InlineShapes InlineShapes => new InlineShapesImpl(this);
        public OMaths OMaths => new OMathsImpl(this);

        public WdColorIndex HighlightColorIndex
        {
            get => (WdColorIndex)FontImpl.Read(this, c => FontImpl.HighlightIndex(c.R));
            set => FontImpl.Write(this, r => FontImpl.SetHighlight(r, value));
        }

        public InformationIndexer Information => new InformationIndexer(this);

        public dynamic get_Information(WdInformation Type)
        {
            if (Type == WdInformation.wdWithInTable) return s < S.Length && Chars[s].T != null && (s == e || Chars[Math.Max(s, e - 1)].T != null);
            throw Arg.Unsupported("Range.Information[" + Type + "]");
        }

        public Range FormattedText
        {
            get => Duplicate;
            set
            {
                var src = (RangeImpl)value;
                Put(Copy(src.S, src.s, src.e, S), false);
            }
        }

        /// <summary>Copies of the characters [a, b) of from, with their own tables, for pasting into story to.</summary>
        internal static List<Ch> Copy(Story from, int a, int b, Story to)
        {
            var tables = new Dictionary<TableInfo, TableInfo>();
            var groups = new Dictionary<MathGroup, MathGroup>();
            var wraps = new Dictionary<XElement, XElement>();
            var l = new List<Ch>();
            for (int i = a; i < b && i < from.Length; i++)
            {
                var c = from.Chars[i].Clone();
                if (c.T != null && !tables.TryGetValue(c.T, out var t)) tables[c.T] = t = new TableInfo { TblPr = Wml.Copy(c.T.TblPr), Grid = Wml.Copy(c.T.Grid) };
                if (c.T != null) c.T = tables[c.T];
                if (c.M != null && !groups.TryGetValue(c.M, out var g)) groups[c.M] = g = new MathGroup { Xml = Wml.Copy(c.M.Xml), Text = c.M.Text, Display = c.M.Display, Type = c.M.Type };
                if (c.M != null) c.M = groups[c.M];
                if (c.Wrap != null && !wraps.TryGetValue(c.Wrap, out var wr)) wraps[c.Wrap] = wr = new XElement(c.Wrap);
                if (c.Wrap != null) c.Wrap = wraps[c.Wrap];
                if (c.Pre != null) c.Pre = c.Pre.Select(x => new XElement(x)).ToList();
                l.Add(c);
            }
            // A table cut part-way stays text: its marks become paragraph marks.
            foreach (var t in tables.Keys)
            {
                var (ts, te) = from.TableSpan(t);
                if (ts >= a && te <= b) continue;
                foreach (var c in l.Where(x => x.T == tables[t])) { c.T = null; if (c.K == K.Cell) { c.K = K.Para; c.C = '\r'; c.X = null; } }
                l.RemoveAll(x => x.K == K.Row && x.T == null);
            }
            if (from.Doc.Pkg != to.Doc.Pkg) Package.Relink(from.Doc.Pkg, from.Part, to.Doc.Pkg, to.Part, l);
            return l;
        }

        public Table ConvertToTable(ref object Separator, ref object NumRows, ref object NumColumns, ref object a4, ref object a5, ref object a6,
            ref object a7, ref object a8, ref object a9, ref object a10, ref object a11, ref object a12, ref object a13, ref object a14,
            ref object AutoFitBehavior, ref object a16)
        {
            // A single character given as Separator, which Word accepts, goes through an integer
            // conversion here, so a text such as a comma does not convert.
            var sep = Arg.Get(Separator, WdTableFieldSeparator.wdSeparateByTabs);
            int end = e > s && S.Chars[e - 1].K == K.Para ? e - 1 : e;   // the last paragraph's mark ends the last row
            var src = Copy(S, s, end, S);
            // Split into paragraphs, then into cells.
            var paras = new List<List<Ch>> { new List<Ch>() };
            foreach (var c in src) if (c.K == K.Para) paras.Add(new List<Ch>()); else paras[paras.Count - 1].Add(c);
            var cells = new List<List<List<Ch>>>();
            int cols = Arg.Get(NumColumns, 0);
            if (sep == WdTableFieldSeparator.wdSeparateByParagraphs)
            {
                if (cols <= 0) cols = 1;
                for (int i = 0; i < paras.Count; i += cols) cells.Add(paras.Skip(i).Take(cols).ToList());
            }
            else
                foreach (var p in paras)
                {
                    var row = new List<List<Ch>> { new List<Ch>() };
                    // Every separator other than paragraphs splits cells at tabs here, including
                    // wdSeparateByCommas, whereas Word splits at the separator chosen.
                    foreach (var c in p) if (c.C == '\t' && c.K == K.Text) row.Add(new List<Ch>()); else row[row.Count - 1].Add(c);
                    cells.Add(row);
                }
            cols = Math.Max(cols, cells.Max(r => r.Count));
            int rows = Math.Max(Arg.Get(NumRows, 0), cells.Count);
            var mark = S.Chars[S.MarkAt(s)];
            var t = TablesImpl.NewTable(S.Doc, cols);
            var l = new List<Ch>();
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    if (r < cells.Count && c < cells[r].Count) l.AddRange(cells[r][c]);
                    l.Add(TablesImpl.CellMark(t, mark, cols));
                }
                l.Add(new Ch { C = '\a', K = K.Row, T = t });
            }
            foreach (var c in l) c.T = t;
            int at = S.Replace(s, e, null);
            if (at > 0 && !S.Chars[at - 1].IsMark) at = S.Replace(at, at, S.MakeChars("\r", at, at)) + 1;
            S.Replace(at, at, l, false);
            s = at; e = at + l.Count;
            var tbl = new TableImpl(S, t);
            // Of the formatting arguments only AutoFitBehavior is applied here; Word also applies
            // the others, such as the table format and borders.
            if (Arg.Get(AutoFitBehavior, WdAutoFitBehavior.wdAutoFitFixed) != WdAutoFitBehavior.wdAutoFitFixed) tbl.AutoFitBehavior(Arg.Get(AutoFitBehavior, WdAutoFitBehavior.wdAutoFitFixed));
            return tbl;
        }

        public void InsertFile(string FileName, ref object Range, ref object a3, ref object a4, ref object a5)
        {
            Package pkg;
            // Range, ConfirmConversions, Link and Attachment are ignored here; given a bookmark
            // name in Range, Word inserts only that part of the file.
            using (var f = File.OpenRead(FileName)) pkg = Package.Load(f);
            InsertPackage(pkg);
        }

        public void InsertXML(string XML, ref object Transform)
        {
            var t = XML.TrimStart();
            if (t.Contains("<pkg:package") || t.Contains(Ns.Pkg.NamespaceName)) { InsertPackage(Package.FromFlatOpc(XML)); return; }
            throw Arg.Unsupported("InsertXML with a document other than Flat OPC");
        }

        /// <summary>Puts the body of another package here (its last paragraph joins the text after the range).</summary>
        void InsertPackage(Package pkg)
        {
            var tmp = new DocumentImpl(new WordApplication(), pkg, null, "Inserted");
            var src = tmp.Main;
            int end = src.Length - 1;   // the last paragraph mark stays behind
            var l = Copy(src, 0, end, S);
            Put(l, false);
        }

        public string WordOpenXML
        {
            get
            {
                var pkg = Package.Blank();
                var src = S.Doc.Pkg;
                foreach (var part in new[] { "word/styles.xml", "word/numbering.xml", "word/theme/theme1.xml", "word/settings.xml", "word/fontTable.xml" })
                {
                    string own = src.Main.Substring(0, src.Main.LastIndexOf('/') + 1) + part.Substring(5);
                    if (!src.Has(own)) continue;
                    pkg.SetXml(part, new XDocument(src.Xml(own).Root));
                    pkg.SetType(part, src.TypeOf(own));
                    if (part != "word/styles.xml") pkg.AddRel(pkg.Main, src.Rels(src.Main).Root.Elements(Ns.Pr + "Relationship")
                        .Select(r => (string)r.Attribute("Type")).FirstOrDefault(ty => ty.EndsWith("/" + System.IO.Path.GetFileNameWithoutExtension(part))) ?? Ns.RelBase + System.IO.Path.GetFileNameWithoutExtension(part), part);
                }
                var doc = new DocumentImpl(new WordApplication(), pkg, null, "Range");
                doc.Main.Chars.InsertRange(0, Copy(S, s, e, doc.Main));
                if (S == S.Doc.Main) doc.BodySectPr = new XElement(S.Doc.BodySectPr);
                doc.BodySectPr.Elements().Where(x => x.Name.LocalName.EndsWith("Reference")).Remove();
                return doc.Flush(pkg).ToFlatOpc();
            }
        }
    }

    internal sealed class CharactersImpl : Characters
    {
        readonly RangeImpl r;
        public CharactersImpl(RangeImpl r) { this.r = r; }
        public int Count => r.e - r.s;
        public Range this[int i] => i < 1 || i > Count ? throw new COMException("The requested member of the collection does not exist.", unchecked((int)0x800A16AF)) : new RangeImpl(r.S, r.s + i - 1, r.s + i);
    }

    internal sealed class ParagraphsImpl : Paragraphs
    {
        readonly RangeImpl r;
        public ParagraphsImpl(RangeImpl r) { this.r = r; }

        /// <summary>The paragraphs that meet the range: indices [first, last] into the story's marks.</summary>
        (int[] all, int first, int last) Span()
        {
            var all = r.S.Marks;
            int first = Array.BinarySearch(all, r.s);
            if (first < 0) first = ~first;
            int j = Array.BinarySearch(all, r.e - 2);   // a paragraph after the first starts before e
            j = j < 0 ? ~j : j + 1;
            return (all, first, r.e <= r.s ? first : Math.Max(first, Math.Min(j, all.Length - 1)));
        }

        internal List<int> Marks() { var (all, a, b) = Span(); return all.Skip(a).Take(b - a + 1).ToList(); }
        public int Count { get { var (_, a, b) = Span(); return b - a + 1; } }
        public Paragraph First => this[1];
        public Paragraph Last => this[Count];
        public Paragraph this[int i]
        {
            get
            {
                var (all, a, b) = Span();
                if (i < 1 || i > b - a + 1) throw new COMException("The requested member of the collection does not exist.", unchecked((int)0x800A16AF));
                int m = all[a + i - 1];
                return new ParagraphImpl(new RangeImpl(r.S, m, m + 1));
            }
        }
        public IEnumerator GetEnumerator() => Marks().Select(m => (Paragraph)new ParagraphImpl(new RangeImpl(r.S, m, m + 1))).ToList().GetEnumerator();

        public Paragraph Add(ref object Range)
        {
            var at = Arg.Has(Range) ? (RangeImpl)Range : new RangeImpl(r.S, r.e, r.e);
            int p = Math.Min(at.s, r.S.Length - 1);
            int ins = r.S.Replace(p, p, r.S.MakeChars("\r", p, p));
            // The new, empty paragraph; at the end of the story it is the last one, after the inserted mark.
            int mark = at.s >= r.S.Length ? r.S.MarkAt(ins + 1) : ins;
            return new ParagraphImpl(new RangeImpl(r.S, mark, mark + 1));
        }
    }

    /// <summary>A paragraph, held by its mark (it moves with edits).</summary>
    internal sealed class ParagraphImpl : Paragraph
    {
        readonly RangeImpl mark;
        public ParagraphImpl(RangeImpl mark) { this.mark = mark; }
        public Range Range
        {
            get
            {
                var S = mark.S;
                int m = S.MarkAt(Math.Min(mark.s, S.Length - 1));
                return new RangeImpl(S, S.ParaStart(m), m + 1);
            }
        }
    }

    internal sealed class ListFormatImpl : ListFormat
    {
        readonly RangeImpl r;
        public ListFormatImpl(RangeImpl r) { this.r = r; }
        public void RemoveNumbers(ref object NumberType)
        {
            foreach (int m in new ParagraphsImpl(r).Marks()) r.S.Chars[m].P?.Element(Ns.W + "numPr")?.Remove();
            r.S.Touch();
        }
    }

    internal sealed class PageSetupImpl : PageSetup
    {
        readonly DocumentImpl d;
        public PageSetupImpl(DocumentImpl d) { this.d = d; }
        /// <summary>
        /// Reads only the last section's properties, whereas Word gives wdUndefined when the
        /// sections differ.
        /// </summary>
        float Get(string el, string at, float dflt) => (float?)(int?)d.BodySectPr.Element(Ns.W + el)?.Attribute(Ns.W + at) / 20f ?? dflt;
        void Set(string el, string at, object v)
        {
            foreach (var sp in d.SectPrs()) Xml.Get(sp, el, Xml.SectPr).SetAttributeValue(Ns.W + at, v);
            d.Saved = false;
        }
        public float TopMargin { get => Get("pgMar", "top", 72); set => Set("pgMar", "top", (int)Math.Round(value * 20)); }
        public float BottomMargin { get => Get("pgMar", "bottom", 72); set => Set("pgMar", "bottom", (int)Math.Round(value * 20)); }
        public float LeftMargin { get => Get("pgMar", "left", 72); set => Set("pgMar", "left", (int)Math.Round(value * 20)); }
        public float RightMargin { get => Get("pgMar", "right", 72); set => Set("pgMar", "right", (int)Math.Round(value * 20)); }
        public WdPaperSize PaperSize
        {
            // Only A4 is recognised here, so Letter and the other standard sizes read as custom,
            // unlike Word.
            get => Get("pgSz", "w", 0) == 11906 / 20f ? WdPaperSize.wdPaperA4 : (WdPaperSize)41;   // 41: wdPaperCustom
            set
            {
                if (value != WdPaperSize.wdPaperA4) throw Arg.Unsupported("PaperSize " + value);
                Set("pgSz", "w", 11906); Set("pgSz", "h", 16838);
            }
        }
    }

    internal sealed class SectionsImpl : Sections
    {
        readonly DocumentImpl d;
        public SectionsImpl(DocumentImpl d) { this.d = d; }
        public int Count => d.SectPrs().Count;
        public Section this[int i] => i < 1 || i > Count ? throw new COMException("The requested member of the collection does not exist.", unchecked((int)0x800A16AF)) : new SectionImpl(d, i);
        public IEnumerator GetEnumerator() => Enumerable.Range(1, Count).Select(i => this[i]).ToList().GetEnumerator();
    }

    internal sealed class SectionImpl : Section, HeadersFooters
    {
        readonly DocumentImpl d; readonly int i; readonly bool footer;
        public SectionImpl(DocumentImpl d, int i, bool footer = false) { this.d = d; this.i = i; this.footer = footer; }
        public HeadersFooters Headers => new SectionImpl(d, i, false);
        public HeadersFooters Footers => new SectionImpl(d, i, true);
        public HeaderFooter this[WdHeaderFooterIndex k] => new HeaderFooterImpl(() => d.HeaderFooter(i, footer, k));
    }

    internal sealed class HeaderFooterImpl : HeaderFooter
    {
        readonly Func<Story> story;
        public HeaderFooterImpl(Func<Story> story) { this.story = story; }
        public Range Range { get { var s = story(); return new RangeImpl(s, 0, s.Length); } }
    }

    internal sealed class FieldsImpl : Fields
    {
        readonly RangeImpl r;
        public FieldsImpl(RangeImpl r) { this.r = r; }
        public int Count
        {
            get
            {
                var span = r.Chars.Skip(r.s).Take(r.e - r.s).ToList();
                return span.Count(c => c.C == '\u0013' && c.K == K.Fld) + span.Count(c => c.K == K.ParaObj && c.X.Name == Ns.W + "fldSimple")
                    + span.Where(c => c.Wrap?.Name == Ns.W + "fldSimple").Select(c => c.Wrap).Distinct().Count();
            }
        }

        public Field Add(Range Range, ref object Type, ref object Text, ref object PreserveFormatting)
        {
            var at = (RangeImpl)Range;
            var type = Arg.Get(Type, (WdFieldType)(-1));
            string code = type == WdFieldType.wdFieldPage ? "PAGE" : type == WdFieldType.wdFieldNumPages ? "NUMPAGES" : type == (WdFieldType)(-1) ? "" : throw Arg.Unsupported("field type " + type);
            code = (code + " " + Arg.Get(Text, "")).Trim();
            // The field result is always the text 1 here, while Word updates the field on
            // insertion so that PAGE or NUMPAGES shows the real number.
            var l = at.S.MakeChars("\u0013 " + code + " \u0014" + "1" + "\u0015", at.s, at.e);
            int state = 0;
            foreach (var c in l)
            {
                if (c.C == '\u0013' || c.C == '\u0014' || c.C == '\u0015')
                {
                    c.K = K.Fld; state++;
                    c.X = new XElement(Ns.W + "fldChar", new XAttribute(Ns.W + "fldCharType", c.C == '\u0013' ? "begin" : c.C == '\u0014' ? "separate" : "end"));
                }
                else if (state == 1) c.K = K.Instr;
            }
            at.Put(l);
            return new FieldImpl();
        }
    }

    internal sealed class FieldImpl : Field { }
}
