// Stand-in for MathType's Word command "Toggle TeX" (the macro MTCommand_TeXToggle that MathType's
// Word command template adds; part of the Microsoft.Office.Interop.Word stand-in, registered by
// WordApplication in Macros). It acts on the selection: each TeX formula in the selected text,
// between $…$, $$…$$, \(…\) or \[…\] and within one paragraph, becomes an inline Equation.DSMT4
// object (w:object with a VML shape and an o:OLEObject, as Word keeps OLE objects) that keeps its
// TeX; each selected Equation.DSMT4 object becomes its TeX again ($…$ inline, \[…\] display). A
// formula whose braces do not balance is left as text, as MathType leaves TeX it cannot read.
// InlineShape.OLEFormat reads the object's ProgID.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Office.Interop.Word;

namespace WordStandIn
{
    internal static class MathTypeTeXToggle
    {
        internal const string ProgId = "Equation.DSMT4";
        static readonly XNamespace v = "urn:schemas-microsoft-com:vml";
        static readonly XNamespace o = "urn:schemas-microsoft-com:office:office";
        static readonly Regex tex = new Regex(@"\$\$(?<d>[^$\r\a\u0001]+?)\$\$|\\\[(?<d>[^\r\a\u0001]+?)\\\]|\\\((?<i>[^\r\a\u0001]+?)\\\)|\$(?<i>[^$\r\a\u0001]+?)\$");

        public static object Run(Application app, object[] args)
        {
            var sel = ((SelectionImpl)app.Selection).R;
            var S = sel.S;
            int a = sel.s, b = sel.e;
            var edits = new List<(int s, int e, List<Ch> with)>();
            string flat = S.Flat();
            // Equations back to TeX.
            for (int i = a; i < b; i++)
            {
                string t = TexOf(S.Chars[i]);
                if (t != null) edits.Add((i, i + 1, S.MakeChars(t, i, i + 1)));
            }
            // TeX to equations (the text between objects only).
            foreach (Match m in tex.Matches(flat.Substring(a, b - a)))
            {
                bool display = m.Groups["d"].Success;
                string body = (display ? m.Groups["d"] : m.Groups["i"]).Value.Trim();
                if (body.Length == 0 || !Balanced(body)) continue;
                if (body.StartsWith("{") && body.EndsWith("}") && Balanced(body.Substring(1, body.Length - 2))) body = body.Substring(1, body.Length - 2).Trim();
                int s = a + m.Index;
                var c = new Ch { C = '\u0001', K = K.Obj, R = S.Chars[s].R, X = Make(S.Doc, body, display) };
                edits.Add((s, s + m.Length, new List<Ch> { c }));
            }
            foreach (var (s, e, with) in edits.OrderByDescending(x => x.s))
                new RangeImpl(S, s, e).Put(with);
            return null;
        }

        static bool Balanced(string t)
        {
            int depth = 0;
            for (int i = 0; i < t.Length; i++)
            {
                if (t[i] == '\\') { i++; continue; }
                if (t[i] == '{') depth++;
                else if (t[i] == '}' && --depth < 0) return false;
            }
            return depth == 0;
        }

        static XElement Make(DocumentImpl doc, string body, bool display)
        {
            int n = doc.Main.Chars.Count(c => c.X?.Name == Ns.W + "object") + 1;
            string style = string.Format(CultureInfo.InvariantCulture, "width:{0}pt;height:{1}pt", Math.Max(12, 6 * body.Length), display ? 20 : 16);
            return new XElement(Ns.W + "object", new XAttribute(XNamespace.Xmlns + "v", v), new XAttribute(XNamespace.Xmlns + "o", o),
                new XElement(v + "shape", new XAttribute("id", "_x0000_i" + (1024 + n)), new XAttribute("type", "#_x0000_t75"), new XAttribute("style", style),
                    new XAttribute("alt", display ? @"\[" + body + @"\]" : "$" + body + "$"), new XAttribute(o + "ole", "")),
                new XElement(o + "OLEObject", new XAttribute("Type", "Embed"), new XAttribute("ProgID", ProgId),
                    new XAttribute("ShapeID", "_x0000_i" + (1024 + n)), new XAttribute("DrawAspect", "Content"), new XAttribute("ObjectID", "_" + (1700000000 + n))));
        }

        internal static string ProgIdOf(Ch c) => c.K == K.Obj ? (string)c.X?.Element(o + "OLEObject")?.Attribute("ProgID") : null;

        /// <summary>The TeX an equation this command made keeps (null for other characters).</summary>
        internal static string TexOf(Ch c) => ProgIdOf(c) == ProgId ? (string)c.X.Element(v + "shape")?.Attribute("alt") : null;
    }

    internal sealed class OLEFormatImpl : OLEFormat
    {
        readonly Ch c;
        public OLEFormatImpl(Ch c) { this.c = c; }
        public string ProgID => MathTypeTeXToggle.ProgIdOf(c) ?? throw new COMException("This is not an OLE object.", unchecked((int)0x800A1769));
    }
}
