// Stand-in for Word's Find and Replacement (part of the Microsoft.Office.Interop.Word stand-in).
// A Find belongs to the range it was read from and starts from Word's defaults. Execute searches
// the range (a collapsed range, or the range a previous Execute moved onto a match: on to the end
// of the story), moves the range onto the match and returns whether one was found; Replace none,
// one or all. Special codes ^p ^13 ^l ^11 ^t ^9 ^& ^^ ^m ^? ^# ^$ ^w ^nnn; wildcards (always
// case-sensitive) ? * [a-z] [!x] {n,m} @ < > ( ) \x and \1 in the replacement, translated to .NET
// regular expressions. Formatting (Font, Highlight) narrows the search while Format is true, which
// setting any formatting turns on.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Word;

namespace WordStandIn
{
    /// <summary>
    /// FindImpl searches the flat text of its range's story and, optionally, replaces what it
    /// finds. Execute copies any optional arguments it was given onto the properties and then calls
    /// Run. Run picks the span to search: inside the range, or from the range onward when the range
    /// is collapsed or is still the last match. Matches yields regex hits, or formatting-only runs
    /// when there is no text. ReplaceAt writes the expanded replacement text and its formatting.
    /// Pattern turns Word patterns into .NET regexes and keeps them in a cache shared by all
    /// instances.
    /// </summary>
    internal sealed class FindImpl : Find
    {
        readonly RangeImpl r;
        internal readonly Dictionary<string, object> Wanted = new Dictionary<string, object>();
        readonly ReplacementImpl repl;
        int lastS = -1, lastE = -1;
        int highlight = FontImpl.Undefined;

        public FindImpl(RangeImpl r) { this.r = r; repl = new ReplacementImpl(this); }

        public string Text { get; set; } = "";
        public bool Forward { get; set; } = true;
        public WdFindWrap Wrap { get; set; } = WdFindWrap.wdFindStop;
        public bool Format { get; set; }
        public bool MatchCase { get; set; }
        public bool MatchWholeWord { get; set; }
        public bool MatchWildcards { get; set; }
        public bool MatchSoundsLike { get; set; }
        public bool MatchAllWordForms { get; set; }
        /// <summary>Whether the last Execute on this range found something (the range keeps it, as Word's does).</summary>
        public bool Found => r.Found;
        public int Highlight { get => highlight; set { highlight = value; Format = true; } }
        public Font Font => new FontImpl(Wanted, () => Format = true);
        public Replacement Replacement => repl;
        public dynamic Parent => r;

        public void ClearFormatting() { Wanted.Clear(); highlight = FontImpl.Undefined; Format = repl.Wanted.Count > 0; }

        /// <summary>
        /// MatchKashida, MatchDiacritics, MatchAlefHamza and MatchControl are accepted but ignored
        /// in this stub, whereas Word applies them when searching right-to-left and diacritic text.
        /// </summary>
        public bool Execute(ref object FindText, ref object MatchCase, ref object MatchWholeWord, ref object MatchWildcards, ref object MatchSoundsLike,
            ref object MatchAllWordForms, ref object Forward, ref object Wrap, ref object Format, ref object ReplaceWith, ref object Replace,
            ref object MatchKashida, ref object MatchDiacritics, ref object MatchAlefHamza, ref object MatchControl)
        {
            if (Arg.Has(FindText)) Text = (string)FindText;
            if (Arg.Has(MatchCase)) this.MatchCase = Convert.ToBoolean(MatchCase);
            if (Arg.Has(MatchWholeWord)) this.MatchWholeWord = Convert.ToBoolean(MatchWholeWord);
            if (Arg.Has(MatchWildcards)) this.MatchWildcards = Convert.ToBoolean(MatchWildcards);
            // MatchSoundsLike and MatchAllWordForms are stored but never read when searching, so
            // the text matches only literally; Word widens the search to similar-sounding words
            // and other word forms when they are true.
            if (Arg.Has(MatchSoundsLike)) this.MatchSoundsLike = Convert.ToBoolean(MatchSoundsLike);
            if (Arg.Has(MatchAllWordForms)) this.MatchAllWordForms = Convert.ToBoolean(MatchAllWordForms);
            if (Arg.Has(Forward)) this.Forward = Convert.ToBoolean(Forward);
            if (Arg.Has(Wrap)) this.Wrap = Arg.Get(Wrap, WdFindWrap.wdFindStop);
            if (Arg.Has(Format)) this.Format = Convert.ToBoolean(Format);
            if (Arg.Has(ReplaceWith)) repl.Text = (string)ReplaceWith;
            var mode = Arg.Get(Replace, WdReplace.wdReplaceNone);
            return r.Found = Run(mode);
        }

        bool Run(WdReplace mode)
        {
            var S = r.S;
            bool fmt = Format && (Wanted.Count > 0 || highlight != FontImpl.Undefined);
            if (string.IsNullOrEmpty(Text) && !fmt) return false;
            var rx = string.IsNullOrEmpty(Text) ? null : Pattern(Text, MatchWildcards, MatchCase, MatchWholeWord);
            int from, to;
            bool again = r.s == lastS && r.e == lastE;
            if (r.s == r.e || again) { from = Forward ? r.e : 0; to = Forward ? S.Length : r.s; }
            else { from = r.s; to = r.e; }
            bool whole = from == 0 && to == S.Length;

            if (mode == WdReplace.wdReplaceAll)
            {
                var all = Matches(rx, fmt, from, to).ToList();
                if (all.Count == 0 && Wrap == WdFindWrap.wdFindContinue && !whole) { all = Matches(rx, fmt, 0, S.Length).ToList(); }
                for (int i = all.Count - 1; i >= 0; i--) ReplaceAt(all[i]);
                return all.Count > 0;
            }
            var m = Forward ? Matches(rx, fmt, from, to).FirstOrDefault() : Matches(rx, fmt, from, to).LastOrDefault();
            // Only wdFindContinue wraps here, so wdFindAsk acts like wdFindStop; Word asks the
            // user whether to continue.
            if (m.Item1 == null && Wrap == WdFindWrap.wdFindContinue && !whole)
                m = Forward ? Matches(rx, fmt, 0, S.Length).FirstOrDefault() : Matches(rx, fmt, 0, S.Length).LastOrDefault();
            if (m.Item1 == null) return false;
            if (mode == WdReplace.wdReplaceOne) { var (a, b) = ReplaceAt(m); r.s = a; r.e = b; }
            else { r.s = m.Item2; r.e = m.Item2 + m.Item3; }
            lastS = r.s; lastE = r.e;
            return true;
        }

        /// <summary>Matches (match, start, length, text) in [from, to), left to right, that meet the formatting wanted.</summary>
        IEnumerable<(Match, int, int, string)> Matches(Regex rx, bool fmt, int from, int to)
        {
            var S = r.S;
            if (rx == null)
            {
                for (int i = from; i < to; i++)
                {
                    if (S.Chars[i].IsMark || !Fits(S.Chars[i])) continue;
                    int j = i;
                    while (j < to && !S.Chars[j].IsMark && Fits(S.Chars[j])) j++;
                    yield return (Match.Empty, i, j - i, S.Flat().Substring(i, j - i));
                    i = j;
                }
                yield break;
            }
            string flat = S.Flat();
            int p = from;
            while (p < to)
            {
                var m = rx.Match(flat, p, to - p);
                if (!m.Success) yield break;
                if (m.Length == 0) { p = m.Index + 1; continue; }
                if (!fmt || Enumerable.Range(m.Index, m.Length).All(i => S.Chars[i].IsMark || Fits(S.Chars[i])))
                {
                    yield return (m, m.Index, m.Length, m.Value);
                    p = m.Index + m.Length;
                }
                else p = m.Index + 1;
            }
        }

        bool Fits(Ch c)
        {
            if (highlight != FontImpl.Undefined && (FontImpl.HighlightIndex(c.R) != 0) != (highlight != 0)) return false;
            var dflt = r.Doc.Defaults;
            foreach (var kv in Wanted)
            {
                var v = FontImpl.Value(c, kv.Key, dflt);
                bool ok = kv.Key == "Bold" || kv.Key == "Italic" ? ((int)v != 0) == (Convert.ToInt32(kv.Value) != 0)
                    : kv.Key == "Size" ? Math.Abs((float)v - Convert.ToSingle(kv.Value)) < 0.01f
                    : kv.Key == "Name" ? string.Equals((string)v, (string)kv.Value, StringComparison.OrdinalIgnoreCase)
                    : Convert.ToInt32(v) == Convert.ToInt32(kv.Value);
                if (!ok) return false;
            }
            return true;
        }

        (int, int) ReplaceAt((Match, int, int, string) m)
        {
            var S = r.S;
            string text = Expand(repl.Text ?? "", m.Item1, m.Item4, MatchWildcards);
            var put = new RangeImpl(S, m.Item2, m.Item2 + m.Item3);
            put.Text = text;
            if (Format && repl.Wanted.Count > 0)
                FontImpl.Write(put, x => { foreach (var kv in repl.Wanted) FontImpl.Apply(x, kv.Key, kv.Value); });
            return (put.s, put.e);
        }

        static readonly Dictionary<string, Regex> cache = new Dictionary<string, Regex>();

        internal static Regex Pattern(string text, bool wild, bool matchCase, bool wholeWord)
        {
            string key = (wild ? "w" : "n") + (matchCase ? "c" : "i") + (wholeWord ? "b" : "-") + text;
            lock (cache)
            {
                if (cache.TryGetValue(key, out var rx)) return rx;
                string p = wild ? Wild(text) : Plain(text);
                if (wholeWord) p = @"(?<!\w)(?:" + p + @")(?!\w)";
                rx = new Regex(p, RegexOptions.CultureInvariant | (wild || matchCase ? RegexOptions.None : RegexOptions.IgnoreCase));
                if (cache.Count > 500) cache.Clear();
                return cache[key] = rx;
            }
        }

        /// <summary>The character a ^ code stands for (as a regex piece), moving i past it; null when it is no code.</summary>
        static string Code(string t, ref int i, bool inSet)
        {
            if (i + 1 >= t.Length) return null;
            char c = t[i + 1];
            if (char.IsDigit(c))
            {
                int j = i + 1;
                while (j < t.Length && j < i + 5 && char.IsDigit(t[j])) j++;
                int code = int.Parse(t.Substring(i + 1, j - i - 1), CultureInfo.InvariantCulture);
                i = j - 1;
                return Esc((char)code);
            }
            i++;
            switch (c)
            {
                case 'p': return @"\r";
                case 'l': return @"\x0B";
                case 't': return @"\t";
                case 'm': return @"\f";
                case '^': return @"\^";
                case '?': return inSet ? null : @"[\s\S]";
                case '#': return inSet ? @"0-9" : @"[0-9]";
                case '$': return inSet ? @"\p{L}" : @"\p{L}";
                case 'w': return inSet ? @" \t" : @"[ \t\u00A0]+";
            }
            i--;
            return null;
        }

        static string Esc(char c) => c == '\r' ? @"\r" : c == '\v' ? @"\x0B" : c == '\t' ? @"\t" : c < 32 ? $@"\x{(int)c:X2}" : Regex.Escape(c.ToString()).Replace("]", @"\]").Replace("-", @"\-");

        static string Plain(string t)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < t.Length; i++)
                sb.Append(t[i] == '^' ? Code(t, ref i, false) ?? @"\^" : Esc(t[i]));
            return sb.ToString();
        }

        static string Wild(string t)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                switch (c)
                {
                    case '\\': sb.Append(i + 1 < t.Length ? Esc(t[++i]) : @"\\"); break;
                    case '?': sb.Append(@"[\s\S]"); break;
                    case '*': sb.Append(@"[\s\S]*?"); break;
                    case '@': sb.Append('+'); break;
                    case '<': sb.Append(@"\b(?=\w)"); break;
                    case '>': sb.Append(@"\b(?<=\w)"); break;
                    case '(': case ')': sb.Append(c); break;
                    case '^': sb.Append(Code(t, ref i, false) ?? @"\^"); break;
                    case '{':
                        int close = t.IndexOf('}', i);
                        if (close < 0) { sb.Append(@"\{"); break; }
                        string q = t.Substring(i + 1, close - i - 1).Replace(';', ',');
                        sb.Append('{').Append(q.StartsWith(",") ? "0" + q : q).Append('}');
                        i = close; break;
                    case '[':
                        int j = i + 1;
                        var set = new StringBuilder("[");
                        if (j < t.Length && t[j] == '!') { set.Append('^'); j++; }
                        for (; j < t.Length && (t[j] != ']' || j == i + 1); j++)
                        {
                            if (t[j] == '\\' && j + 1 < t.Length) set.Append(Esc(t[++j]));
                            else if (t[j] == '^') { int k = j; string code = Code(t, ref k, true); set.Append(code ?? @"\^"); j = k; }
                            else if (t[j] == '-') set.Append('-');
                            else set.Append(Esc(t[j]));
                        }
                        sb.Append(set).Append(']');
                        i = j; break;
                    default: sb.Append(Esc(c)); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>The replacement text for one match: ^ codes, ^& (the match) and, with wildcards, \1 to \9.</summary>
        internal static string Expand(string t, Match m, string found, bool wild)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (c == '^' && i + 1 < t.Length)
                {
                    char n = t[i + 1];
                    if (n == '&') { sb.Append(found); i++; continue; }
                    if (char.IsDigit(n))
                    {
                        int j = i + 1;
                        while (j < t.Length && j < i + 5 && char.IsDigit(t[j])) j++;
                        sb.Append((char)int.Parse(t.Substring(i + 1, j - i - 1), CultureInfo.InvariantCulture));
                        i = j - 1; continue;
                    }
                    string s = n == 'p' ? "\r" : n == 'l' ? "\v" : n == 't' ? "\t" : n == 'm' ? "\f" : n == '^' ? "^" : null;
                    if (s != null) { sb.Append(s); i++; continue; }
                }
                if (wild && c == '\\' && i + 1 < t.Length)
                {
                    char n = t[++i];
                    if (n >= '1' && n <= '9' && m != null && m != Match.Empty) sb.Append(m.Groups[n - '0'].Value); else sb.Append(n);
                    continue;
                }
                sb.Append(c);
            }
            return sb.ToString();
        }
    }

    internal sealed class ReplacementImpl : Replacement
    {
        readonly FindImpl find;
        internal readonly Dictionary<string, object> Wanted = new Dictionary<string, object>();
        public ReplacementImpl(FindImpl find) { this.find = find; }
        public string Text { get; set; } = "";
        public Font Font => new FontImpl(Wanted, () => find.Format = true);
        public void ClearFormatting() => Wanted.Clear();
    }
}
