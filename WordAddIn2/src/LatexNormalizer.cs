using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace WordAddIn2
{
    public static class LatexNormalizer
    {
        /// <summary>
        /// Step 2 adds the backslash only when the name is not already preceded by a backslash or a
        /// letter. So "dfrac (" is fixed, but "\dfrac(" and "xfrac(" are left alone.
        /// </summary>
        public static string FixBrokenLatexCommands(string input)
        {
            if (string.IsNullOrEmpty(input)) return input;
            // Bước 1: bóc vỏ \text{cmd} -> \cmd cho các lệnh toán học hợp lệ
            string step1 = Regex.Replace(input,
                @"\\text\{\s*(left|right|dfrac|frac|sqrt|geq|leq|neq|approx|equiv|pm|mp|times|div|cdot|in|notin|subset|cup|cap|Delta|infty|circ|angle|perp|parallel)\s*\}",
                "\\$1");
            // Bước 2: dfrac/frac/sqrt ở dạng tham chiếu không có dấu {}
            // Bỏ qua khoảng trắng, chỉ convert nếu có dấu ngoặc đơn ngay sau
            string step2 = Regex.Replace(step1,
                @"(^|[^\\A-Za-z])(dfrac|frac|sqrt)\s*(?=\()",
                "$1\\$2");
            // Bước 3: \cmd(arg) và \cmd {a}{b} -> \cmd{arg} và \cmd{a}{b}
            return ConvertParenArgs(step2);
        }

        private static string ConvertParenArgs(string input)
        {
            var cmdRe = new Regex(@"\\(dfrac|frac|sqrt)\s*\(");
            var sb = new StringBuilder(input.Length);
            int i = 0;
            while (i < input.Length)
            {
                var m = cmdRe.Match(input, i);
                if (!m.Success) { sb.Append(input, i, input.Length - i); break; }
                sb.Append(input, i, m.Index - i);
                string cmd = m.Groups[1].Value;
                // \sqrt takes one parenthesized argument, \frac and \dfrac take two. \frac(a)(b)
                // becomes \frac{a}{b}, while \frac(a) with no second group stays as written.
                int argsNeeded = cmd == "sqrt" ? 1 : 2;
                // p starts on the '(' the pattern ended with. Later arguments may be preceded by
                // spaces only, not tabs or newlines.
                int p = m.Index + m.Length - 1;
                var args = new List<string>(argsNeeded);
                for (int a = 0; a < argsNeeded; a++)
                {
                    while (p < input.Length && input[p] == ' ') p++;
                    if (p >= input.Length || input[p] != '(') break;
                    // depth starts at 0, and the '(' at p raises it to 1. The loop stops on the
                    // matching ')'.
                    int start = p + 1, depth = 0;
                    while (p < input.Length)
                    {
                        char c = input[p];
                        if (c == '(') depth++;
                        else if (c == ')') { depth--; if (depth == 0) break; }
                        p++;
                    }
                    // An unclosed '(' ends the scan, so the command then has too few arguments.
                    if (depth != 0) break;
                    args.Add(input.Substring(start, p - start));
                    p++;
                }
                if (args.Count == argsNeeded)
                {
                    sb.Append('\\').Append(cmd);
                    // Arguments are converted recursively, so \frac(\sqrt(x))(2) becomes
                    // \frac{\sqrt{x}}{2}.
                    foreach (var arg in args) sb.Append('{').Append(ConvertParenArgs(arg)).Append('}');
                    i = p;
                }
                else
                {
                    // Only the command name and '(' are copied, and scanning resumes after them.
                    // This means the loop always advances, and commands inside the unconverted
                    // text can still be converted.
                    sb.Append(input, m.Index, m.Length);
                    i = m.Index + m.Length;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Fix malformed HTML <table>: ensure every <tr> has the same cell count.
        /// </summary>
        public static string NormalizeHtmlTables(string html)
        {
            if (string.IsNullOrEmpty(html)) return html;
            return System.Text.RegularExpressions.Regex.Replace(html, @"(?is)<table\b[^>]*>.*?</table>", tableMatch =>
            {
                string tableContent = tableMatch.Value;
                var rowMatches = System.Text.RegularExpressions.Regex.Matches(tableContent, @"(?is)<tr\b[^>]*>.*?</tr>");
                if (rowMatches.Count == 0) return tableContent;

                // Starting at 1 means rows with no cells at all still get one padding cell.
                int maxCells = 1;
                var rowData = new System.Collections.Generic.List<Tuple<string, int>>(rowMatches.Count);
                // Columns that a rowspan cell of an earlier row takes up in the row with this index.
                var spannedCells = new Dictionary<int, int>();
                foreach (System.Text.RegularExpressions.Match rowMatch in rowMatches)
                {
                    string rowContent = rowMatch.Value;
                    var cellMatches = System.Text.RegularExpressions.Regex.Matches(rowContent, @"(?is)<(?:td|th)\b[^>]*>");
                    spannedCells.TryGetValue(rowData.Count, out int currentCells);
                    foreach (System.Text.RegularExpressions.Match cellMatch in cellMatches)
                    {
                        var colspanMatch = System.Text.RegularExpressions.Regex.Match(cellMatch.Value, @"(?i)colspan\s*=\s*[""']?(\d+)[""']?");
                        // A colspan counts as that many columns. A value of 0, or one too large
                        // for int, counts as one. For example, a colspan="2" cell plus one plain
                        // cell gives 3.
                        int width = colspanMatch.Success && int.TryParse(colspanMatch.Groups[1].Value, out int cs) ? Math.Max(1, cs) : 1;
                        currentCells += width;
                        // A rowspan cell also fills its columns in the rows below it, up to the last row.
                        var rowspanMatch = System.Text.RegularExpressions.Regex.Match(cellMatch.Value, @"(?i)rowspan\s*=\s*[""']?(\d+)[""']?");
                        if (rowspanMatch.Success && int.TryParse(rowspanMatch.Groups[1].Value, out int rs))
                            for (int r = rowData.Count + 1; r < rowMatches.Count && r - rowData.Count < rs; r++)
                                spannedCells[r] = (spannedCells.TryGetValue(r, out int w) ? w : 0) + width;
                    }
                    if (currentCells > maxCells) maxCells = currentCells;
                    rowData.Add(Tuple.Create(rowContent, currentCells));
                }

                string newTable = tableContent;
                foreach (var row in rowData)
                {
                    if (row.Item2 < maxCells)
                    {
                        // Rows of 3, 2 and 1 cells get 0, 1 and 2 padding cells.
                        int diff = maxCells - row.Item2;
                        // Each padding cell "<td>&nbsp;</td>" is 15 characters long.
                        var padBuilder = new System.Text.StringBuilder(diff * 15);
                        for (int d = 0; d < diff; d++) padBuilder.Append("<td>&nbsp;</td>");
                        // The row match ends at its first </tr>, so the padding goes right before
                        // that tag.
                        string newRowContent = System.Text.RegularExpressions.Regex.Replace(row.Item1, @"(?i)</tr>", padBuilder + "</tr>");
                        // Only the first remaining copy of the row is replaced. Identical rows are
                        // still padded one by one, because a padded row no longer contains its
                        // original text.
                        int idx = newTable.IndexOf(row.Item1, StringComparison.Ordinal);
                        if (idx >= 0)
                            newTable = newTable.Substring(0, idx) + newRowContent + newTable.Substring(idx + row.Item1.Length);
                    }
                }
                return newTable;
            });
        }

        /// <summary>
        /// Normalize whole OCR text block: handle tables and LaTeX.
        /// The text is not HTML-decoded here.
        /// </summary>
        public static string NormalizeDocumentText(string input)
        {
            // Unlike the other entry points, this method turns null into "".
            if (string.IsNullOrEmpty(input)) return input ?? "";

            // Step 1: protect whole <table>...</table> blocks by temporarily replacing with placeholders,
            // normalizing the math inside each cell separately.
            var tableMatches = new List<string>();
            // The match runs to the </table> that closes the outer table, past any table nested in its cells.
            string protectedTables = Regex.Replace(input, @"(?is)<table\b[^>]*>(?:(?!</?table\b).|<table\b[^>]*>(?<d>)|</table>(?<-d>))*(?(d)(?!))</table>", m =>
            {
                string normalized = NormalizeHtmlTables(m.Value);
                // Within-table math text fixing (each cell content when it's not another table)
                normalized = Regex.Replace(normalized, @"(?is)(<(?:td|th)\b[^>]*>)(.*?)(</(?:td|th)>)",
                    cellM => {
                        string inner = cellM.Groups[2].Value;
                        // Each cell is normalized on its own, so dollar pairing and tokens never
                        // cross cell boundaries. Cells holding a nested table are left untouched.
                        if (!string.IsNullOrWhiteSpace(inner) && !inner.Contains("<table"))
                            inner = NormalizeLatexString(inner);
                        return cellM.Groups[1].Value + inner + cellM.Groups[3].Value;
                    });
                int idx = tableMatches.Count;
                tableMatches.Add(normalized);
                // The newlines keep the placeholder on its own line while the text is normalized.
                // The restored table keeps those newlines.
                return $"\n[[OCR_TABLE_PLACEHOLDER_{idx}]]\n";
            });

            // Step 2: normalize LaTeX math in the remaining text (outside tables)
            string processed = NormalizeLatexString(protectedTables);

            // Step 3: restore normalized tables from placeholders
            return Regex.Replace(processed, @"\[\[OCR_TABLE_PLACEHOLDER_(\d+)\]\]", m => {
                // A placeholder number that was not produced here stays as written.
                if (int.TryParse(m.Groups[1].Value, out int idx) && idx >= 0 && idx < tableMatches.Count)
                    return tableMatches[idx];
                return m.Value;
            });
        }

        public static string NormalizeLatexString(string input)
        {
            // Both null and empty input give "".
            if (string.IsNullOrEmpty(input)) return "";
            string s = FixBrokenLatexCommands(input);

            // Basic cleaning
            s = Regex.Replace(s, @"([A-Za-z0-9])[\u2018\u2019\u2032]", "$1'");
            s = s.Replace("\\!", "");
            s = s.Replace("\\'", "'");
            // \text{} empty + apostrophe (OCR derivative artifact: y\text{}' -> y')
            s = Regex.Replace(s, @"\\text\{\s*\}\s*'+", "'");
            s = Regex.Replace(s, @"\\text\{\s*\}", " ");
            s = Regex.Replace(s, @"([a-zA-Z0-9])'+", "$1'");

            // Infinity normalization: \text{infinity}, efinfinity, \infin, infinity, -oo -> \infty
            s = Regex.Replace(s, @"(?i)\\text\{\s*infinity\s*\}", @"\infty");
            s = Regex.Replace(s, @"(?i)([+-])\s*\\text\{\s*infinity\s*\}", @"$1\infty");
            s = Regex.Replace(s, @"(?i)\\text\{\s*([+-]?)\s*\\?infty\s*\}", @"$1\infty");
            s = Regex.Replace(s, @"(?i)([+-])\s*\\?infinity\b", @"$1\infty");
            s = Regex.Replace(s, @"(?i)\b(?<!\\)infinity\b", @"\infty");
            s = Regex.Replace(s, @"([+-])\s*oo\b", @"$1\infty");
            s = Regex.Replace(s, @"(?i)\\infin\b", @"\infty");
            s = Regex.Replace(s, @"(?i)efinfinity\b", @"\infty");
            // \end{cases} OCR corruption: ef{cases} -> \end{cases}
            s = Regex.Replace(s, @"(?i)\\?ef\{cases\}", @"\end{cases}");
            // Direct OCR fixes for efleq/efgeq (for \leq/\geq)
            s = Regex.Replace(s, @"(?i)efleq\b", @"\leq");
            s = Regex.Replace(s, @"(?i)efgeq\b", @"\geq");
            // After \infty, insert \quad so signs are not blurred
            s = Regex.Replace(s, @"-\\infty\s*-\s*(\d+)", @"-\infty \quad -$1");
            s = Regex.Replace(s, @"-\\infty\s+(\d+)", @"-\infty \quad $1");
            s = Regex.Replace(s, @"(\d+)\s*\+\\infty", @"$1 \quad +\infty");

            // Braced lists inside inline math: ${f}, g$ -> $f$, $g$ and ${a}; {b}$ -> $a; b$
            s = Regex.Replace(s, @"\$\{([^{}]+)\},\s*([A-Za-z0-9_]+)\$", @"$$$1$$, $$$2$$");
            s = Regex.Replace(s, @"\$\{([^{}]+)\};\s*\{([^{}]+)\}\$", @"$$$1; $2$$");
            s = Regex.Replace(s, @"\$\{([^{}]+)\},\s*\{([^{}]+)\}\$", @"$$$1, $2$$");

            // OCR LaTeX pattern "${expr^{\circ}}}$"
            s = Regex.Replace(s, @"\$\{([^{}$]*?\^(?:\\circ|\{\\circ\}))\s*\}\s*\}\$", @"$$$1$$");

            // Strip trailing stray \end{cases}
            s = Regex.Replace(s, @"(\s*\\end\{cases\}\s*)+$", "");
            // Strip \end{cases} OCR artifacts before punctuation or Vietnamese conjunctions
            s = Regex.Replace(s, @"(?i)(\s*\\end\{cases\}\s*)+(?=[.?!,;]|\s+và\b|\s+với\b)", " ");
            // OCR artifact: a second \begin{cases} where the closing \end{cases} was expected
            s = Regex.Replace(s, @"(\\begin\{cases\}[\s\S]*?)\\begin\{cases\}(\s*[\}\$]+)", @"$1\end{cases}$2");
            // A second opener elsewhere is also turned into \end{cases}, but only if no
            // \end{cases} lies between the two.
            s = Regex.Replace(s, @"(\\begin\{cases\}[\s\S]*?)\\begin\{cases\}", m => {
                string inner = m.Groups[1].Value;
                if (Regex.Matches(inner, @"\\end\{cases\}").Count == 0)
                    return inner + @"\end{cases}";
                return m.Value;
            });
            // Vietnamese wording fix (only when the text contains Vietnamese characters)
            if (VietnameseCharRegex.IsMatch(s))
            {
                s = Regex.Replace(s, @"(?i)\bnghiệm\s+unique\b", "nghiệm duy nhất");
                s = Regex.Replace(s, @"(?i)\bunique\b", "duy nhất");
            }

            // Unclosed \begin{cases} inside inline math: close the cases block before the first narrative
            // part (a \text{} with Vietnamese characters, "(x \text{...", or \right.) and move the narrative
            // out of the math, wrapping the non-text pieces in their own $...$.
            s = Regex.Replace(s, @"\$\$?([\s\S]*?\\begin\{cases\}[\s\S]*?)\$\$?", m =>
            {
                string content = m.Groups[1].Value;
                if (Regex.IsMatch(content, @"\\end\{cases\}")) return m.Value; // Already balanced, send to normal processing
                int beginIdx = content.IndexOf(@"\begin{cases}", StringComparison.Ordinal);
                if (beginIdx < 0) return m.Value;
                string inner = content.Substring(beginIdx + "\\begin{cases}".Length);
                // The narrative starts at the first of three markers: "(x \text{", a \text{}
                // holding a Vietnamese letter, or \right. Everything before it stays inside the
                // cases block.
                var ns = new Regex(@"(\(\s*[a-zA-Z]\s*\\text\{|\\text\{[^}]*[àáạảãâầấậẩẫăằắặẳẵèéẹẻẽêềếệểễìíịỉĩòóọỏõôồốộổỗơờớợởỡùúụủũưừứựửữỳýỵỷỹđÀÁẠẢÃÂẦẤẬẨẪĂẰẮẶẲẴÈÉẸẺẼÊỀẾỆỂỄÌÍỊỈĨÒÓỌỎÕÔỒỐỘỔỖƠỜỚỢỞỠÙÚỤỦŨƯỪỨỰỬỮỲÝỴỶỸĐ][^}]*\}|\\right\.)");
                var nsM = ns.Match(inner);
                if (!nsM.Success) return m.Value;
                string formulas = inner.Substring(0, nsM.Index).Trim();
                string narrative = inner.Substring(nsM.Index).Trim();
                // \right. is kept when the narrative has a \left it may belong to.
                if (!Regex.IsMatch(narrative, @"\\left\b"))
                    narrative = Regex.Replace(narrative, @"\\right\.", "").Trim();
                // "(x \text{ abc})" becomes " ($x$ abc)".
                narrative = Regex.Replace(narrative, @"\(\s*([a-zA-Z])\s*\\text\{([^{}]*)\}\s*\)", @" ($$$1$$$2)");
                var narrativeParts = Regex.Split(narrative, @"(\\text\{[^{}]*\})");
                var outNarr = new StringBuilder();
                foreach (var part in narrativeParts)
                {
                    var textMatch = Regex.Match(part, @"^\\text\{([^{}]*)\}$");
                    if (textMatch.Success) outNarr.Append(textMatch.Groups[1].Value);
                    else if (!string.IsNullOrWhiteSpace(part))
                    {
                        // Pieces that already hold a dollar are kept as written so they are not
                        // wrapped twice. Other non-blank pieces are wrapped, with their outer
                        // spaces kept outside the dollars.
                        if (part.Contains("$")) outNarr.Append(part);
                        else { string pre = Regex.Match(part, @"^\s*").Value, post = Regex.Match(part, @"\s*$").Value; outNarr.Append(pre).Append('$').Append(part.Trim()).Append('$').Append(post); }
                    }
                    else outNarr.Append(part);
                }
                return $"$\\begin{{cases}} {formulas} \\end{{cases}}$ {outNarr.ToString().Trim()}";
            });

            // OCR-misplaced \right.: when \right. appears inside inline math without any \left, remove it
            s = Regex.Replace(s, @"\$([^\$]+?)\$", m =>
            {
                string inner = m.Groups[1].Value;
                if (Regex.IsMatch(inner, @"\\right\.") && !Regex.IsMatch(inner, @"\\left\b"))
                    return "$" + Regex.Replace(inner, @"\\right\.", "").Trim() + "$";
                return m.Value;
            });

            // Inline math ${...\begin{cases}...}$ with missing \end{cases}: append the missing ones.
            s = Regex.Replace(s, @"\$\{([\s\S]*?\\begin\{cases\}[\s\S]*?)\}\$", m => {
                string inner = m.Groups[1].Value;
                int bCount = Regex.Matches(inner, @"\\begin\{cases\}").Count;
                int eCount = Regex.Matches(inner, @"\\end\{cases\}").Count;
                if (bCount > eCount)
                {
                    string fixedInner = inner.Trim();
                    for (int i = 0; i < bCount - eCount; i++) fixedInner += " \\end{cases}";
                    return "${" + fixedInner + "}$";
                }
                return m.Value;
            });

            // Special markup: \left\{ \begin{aligned}...\end{aligned} \right. or similar
            s = Regex.Replace(s, @"\\left\\\{\s*\\begin\{(?:align|aligned)\*?\}([\s\S]*?)\\end\{(?:align|aligned)\*?\}\s*\\right\.?", m =>
            {
                string body = NormalizeCasesLines(m.Groups[1].Value);
                return @"\begin{cases}" + body + @"\end{cases}";
            });
            // This is rewritten only when the body has a \\ row break and no \begin{.
            s = Regex.Replace(s, @"\\left\\\{\s*([\s\S]*?)\s*\\right\.?", m =>
            {
                string body = m.Groups[1].Value;
                if (body.Contains(@"\\") && !body.Contains(@"\begin{"))
                {
                    return @"\begin{cases}" + NormalizeCasesLines(body) + @"\end{cases}";
                }
                return m.Value;
            });

            s = Regex.Replace(s, @"\\begin\{(?:align|eqnarray)\*?\}", @"\begin{aligned}");
            s = Regex.Replace(s, @"\\end\{(?:align|eqnarray)\*?\}", @"\end{aligned}");

            // Phá vỡ $x = ${latex}$ lồng ghép ngược (nested backwards math markers)
            s = Regex.Replace(s, @"(\$[A-Za-z0-9_\\^()+\-*\/=<>.,;:\s]{0,40}[=<>+\-*\/(,;:])\s*\$\{([^\n$]+?)\}\$\$?", @"$1 $2$");
            // Unwrap ${...}$ -> $...$
            s = Regex.Replace(s, @"\$\{([\s\S]*?)\}\$", m => "$" + m.Groups[1].Value + "$");
            // Drop the extra dollars of $...$$$ -> $...$
            s = Regex.Replace(s, @"\$([^$\n]+?)\$\$\$", @"$$$1$$");
            // Only trailing braces are dropped, and only while closing braces outnumber opening
            // ones: "$x^{2}}$" becomes "$x^{2}$".
            s = Regex.Replace(s, @"\$([^\$]+?)\$", m => {
                string innerContent = m.Groups[1].Value;
                int open = 0, close = 0;
                foreach (char c in innerContent) { if (c == '{') open++; else if (c == '}') close++; }
                string cleaned = innerContent;
                while (close > open && Regex.IsMatch(cleaned, @"\}\s*$"))
                {
                    cleaned = Regex.Replace(cleaned, @"\}\s*$", "");
                    close--;
                }
                return "$" + cleaned + "$";
            });
            // "5\text{cm}}" becomes "$5\text{cm}$".
            s = Regex.Replace(s, @"((?:\d+(?:[.,]\d+)?\s*)?\\text\{[^{}]*\})\}", @"$$$1$$");

            // Stray closing brace after a single letter outside any group: x} -> $x$
            s = Regex.Replace(s, @"(\b[A-Za-z][']?)\}(?=[\s.,;?!)]|$)", m => {
                int idx = m.Index;
                int start = Math.Max(0, idx - 40);
                // This reads s, which still holds the text this Replace is scanning, so m.Index
                // lines up with it. Only the 40 characters before the letter are checked. An
                // unclosed '{' there marks the brace as a real group closer, and the match is left
                // as it is.
                string precedingText = s.Substring(start, idx - start);
                if (precedingText.LastIndexOf('{') > precedingText.LastIndexOf('}')) return m.Value;
                return "$" + m.Groups[1].Value + "$";
            });

            // Convert `\(...\)` -> `$...$` and `\[...\]` -> `$$...$$`
            s = Regex.Replace(s, @"\\\(([\s\S]*?)\\\)", m => "$" + m.Groups[1].Value + "$");
            s = Regex.Replace(s, @"\\\[([\s\S]*?)\\\]", m => "$$" + m.Groups[1].Value + "$$");

            // Cases: normalize line breaks between cases lines to " \\ " (also single \ and ;)
            s = Regex.Replace(s, @"\\begin\{cases\}([\s\S]*?)\\end\{cases\}", m => {
                string p = Regex.Replace(m.Groups[1].Value, @"\\\\+", @" \\ ");
                p = Regex.Replace(p, @"([^\\&])\\\s+(?=[A-Za-z0-9\(\[\-\+\\])", @"$1 \\ ");
                p = Regex.Replace(p, @";\s*(?=[A-Za-z0-9\(\[\-\+\\])", @" \\ ");
                return $"\\begin{{cases}}{p.Trim()}\\end{{cases}}";
            });

            // Join line breaks before $, \begin{cases|aligned} or \left\{ and after \end{cases|aligned} or \right.
            s = Regex.Replace(s, @"([^\r\n])\s*\r?\n\s*(\$|\\begin\{(?:cases|aligned)\}|\\left\\\{)", "$1 $2");
            s = Regex.Replace(s, @"(\\end\{(?:cases|aligned)\}|\\right\.)\s*\r?\n\s*([^\r\n])", "$1 $2");

            // Protect contents already inside math ($...$, $$...$$, \begin{cases}...\end{cases},
            // \begin{aligned}...\end{aligned} and similar environments) as placeholders so the later
            // steps do not touch them. Original tokens are restored at the end.
            var tokens = new List<string>();
            string ToToken(string innerMath, bool isDisplay = false)
            {
                // The index is read before Add, so placeholder n always names tokens[n]. Trim('$')
                // drops every outer dollar, so callers may pass a span with or without its
                // delimiters.
                string ph = $"___MATH_TOKEN_{tokens.Count}___";
                string trimmedInner = innerMath.Trim('$');
                tokens.Add(isDisplay ? $"$${trimmedInner}$$" : $"${trimmedInner}$");
                return ph;
            }
            // Display math is tokenized first. Otherwise the single-dollar pattern would pair the
            // inner dollars of $$a$$ and leave stray ones behind.
            s = Regex.Replace(s, @"\$\$([\s\S]*?)\$\$", m => ToToken(m.Groups[1].Value, true));
            s = Regex.Replace(s, @"\$([^\$]+?)\$", m => ToToken(m.Groups[1].Value));
            // Environments found outside dollars come back as inline math, because ToToken wraps
            // them in single dollars.
            s = Regex.Replace(s, @"(\\begin\{(?:cases|aligned|matrix|pmatrix|bmatrix|vmatrix|array)\}[\s\S]*?\\end\{(?:cases|aligned|matrix|pmatrix|bmatrix|vmatrix|array)\})",
                m => ToToken(m.Value));

            // Stray \textbf{} fix from OCR: \text{\textbf{ }} or \textbf{ } -> \mathbf{ }
            s = Regex.Replace(s, @"\\text\{\\textbf\{([^{}]+)\}\}", @"\mathbf{$1}");
            s = Regex.Replace(s, @"\\textbf\{([^{}]+)\}", @"\mathbf{$1}");

            // Plain-text parenthesized ranges with infinity, e.g. ( -\infty; -\infty ) without
            // leading $, -> wrap as $( -\infty; -\infty )$
            s = Regex.Replace(s, @"([\(\[]\s*[-+]?\\infty\s*;\s*[-+]?\\infty\s*[\)\]])", m => ToToken(m.Value));
            s = Regex.Replace(s, @"([\(\[]\s*[-+]?\\infty\s*;\s*[^$)\],;]+[\)\]])", m => ToToken(m.Value));
            s = Regex.Replace(s, @"([\(\[]\s*[^$([,;]+\s*;\s*[-+]?\\infty\s*[\)\]])", m => ToToken(m.Value));

            // Vector/Matrix equation \mathbf{A} = (a, b).
            s = Regex.Replace(s, @"((\\mathbf|\\vec)\{[a-zA-Z0-9']+\}\s*=\s*\([^$()]+\))", m => ToToken(m.Value));
            // Plain-text \vec{...} or \mathbf{...} remaining outside math (OCR slip: text outside $).
            s = Regex.Replace(s, @"((\\mathbf|\\vec|\\overrightarrow)\{[^{}$]+\})", m => ToToken(m.Value));
            // Standalone -\infty or +\infty
            s = Regex.Replace(s, @"([-+]?\\infty)", m => ToToken(m.Value));
            // Vector names: AB' etc.
            s = Regex.Replace(s, @"\b([A-Z]{3,6}\.[A-Z]{3,6}[']+)(?!\w)", m => ToToken(m.Value));

            // Math inside dollars is already tokenized, so only bare commands are wrapped here.
            s = WrapNestedCommands(s, expr => ToToken(expr));

            // Safety net: any leftover string containing LaTeX commands like \geq or \times that was not
            // wrapped in $...$ (e.g. "v \geq 121") gets wrapped. Avoid matching already-tokenized
            // text (___MATH_TOKEN_), and only the listed commands count.
            s = Regex.Replace(s, @"(?<![A-Za-z0-9().,+\-*\/^_{} ])[A-Za-z0-9().,+\-*\/^_{} ]{0,120}\\[A-Za-z]+[^\r\n$.,;?!]*", m => {
                if (!Regex.IsMatch(m.Value, @"\\(?:geq|leq|neq|approx|equiv|pm|mp|times|div|cdot|in|notin|subset|subseteq|cup|cap|perp|parallel|angle|circ)\b")) return m.Value;
                string val = m.Value.Trim();
                // The leading run may contain letters, digits and underscores, so it can cover a
                // placeholder. Such matches are left alone so one token is never wrapped inside
                // another.
                if (string.IsNullOrEmpty(val) || val.Contains("___MATH_TOKEN_")) return m.Value;
                string pre = Regex.Match(m.Value, @"^\s*").Value;
                string post = Regex.Match(m.Value, @"\s*$").Value;
                return pre + ToToken(val) + post;
            });

            // Restore protected math tokens. Replace \textbf{..} inside math with \mathbf{..}, and move
            // Vietnamese \text{...} chunks out of the math.
            s = Regex.Replace(s, @"___MATH_TOKEN_(\d+)___", m => {
                int idx = int.Parse(m.Groups[1].Value);
                string t = tokens[idx];
                // A span tokenized around earlier math (a bare \frac{$a$}{2}, say) holds their
                // placeholders, which have lower numbers; each comes back as its math without dollars.
                string Unnest(string text, int below) => Regex.Replace(text, @"___MATH_TOKEN_(\d+)___", inner =>
                {
                    int j = int.Parse(inner.Groups[1].Value);
                    return j < below ? Unnest(tokens[j].Trim('$'), j) : inner.Value;
                });
                t = Unnest(t, idx);
                t = Regex.Replace(t, @"\\text\{\\textbf\{([^{}]+)\}\}", @"\mathbf{$1}");
                t = Regex.Replace(t, @"\\textbf\{([^{}]+)\}", @"\mathbf{$1}");
                // Split Vietnamese \text{...} chunks out as plain text, keeping the rest as math
                if (VietnameseCharRegex.IsMatch(t))
                {
                    bool isDisplay = t.StartsWith("$$", StringComparison.Ordinal);
                    string wrapper = isDisplay ? "$$" : "$";
                    string content = isDisplay && t.Length >= 4 ? t.Substring(2, t.Length - 4) : (t.Length >= 2 ? t.Substring(1, t.Length - 2) : t);
                    var splitMath = Regex.Split(content, @"(\\text\{[^{}]*\})");
                    var outBuilder = new StringBuilder();
                    var pending = new StringBuilder();
                    foreach (var part in splitMath)
                    {
                        var textMatch = Regex.Match(part, @"^\\text\{([^{}]*)\}$");
                        // Only \text{} chunks that hold a Vietnamese letter leave the math; other
                        // chunks stay with the pending math. Example: "$x>0 \text{ với mọi } y$"
                        // becomes "$x>0$ với mọi $y$".
                        if (textMatch.Success && VietnameseCharRegex.IsMatch(textMatch.Groups[1].Value))
                        {
                            if (pending.Length > 0 && !string.IsNullOrWhiteSpace(pending.ToString()))
                            {
                                outBuilder.Append(wrapper).Append(pending.ToString().Trim()).Append(wrapper);
                                pending.Clear();
                            }
                            outBuilder.Append(textMatch.Groups[1].Value);
                        }
                        else pending.Append(part);
                    }
                    if (pending.Length > 0 && !string.IsNullOrWhiteSpace(pending.ToString()))
                        outBuilder.Append(wrapper).Append(pending.ToString().Trim()).Append(wrapper);
                    // If every piece was blank, the token is kept as it was.
                    if (outBuilder.Length > 0) t = outBuilder.ToString();
                }
                return t;
            });

            return s;
        }

        /// <summary>
        /// Cleans a formula body given without dollars. Null or whitespace input gives "", and the
        /// result is trimmed.
        /// </summary>
        public static string NormalizeInnerMath(string innerLatex)
        {
            if (string.IsNullOrWhiteSpace(innerLatex)) return "";
            string s = FixBrokenLatexCommands(innerLatex.Trim());
            s = Regex.Replace(s, @"([A-Za-z0-9])[\u2018\u2019\u2032]", "$1'");
            s = s.Replace("\\!", "").Replace("\\'", "'");
            s = Regex.Replace(s, @"\\text\{\s*\}\s*'+", "'");
            s = Regex.Replace(s, @"\\text\{\s*\}", " ");
            s = Regex.Replace(s, @"([a-zA-Z0-9])'+", "$1'");

            // Infinity normalization inside math (same rules as NormalizeLatexString)
            s = Regex.Replace(s, @"(?i)\\text\{\s*infinity\s*\}", @"\infty");
            s = Regex.Replace(s, @"(?i)([+-])\s*\\text\{\s*infinity\s*\}", @"$1\infty");
            s = Regex.Replace(s, @"(?i)\\text\{\s*([+-]?)\s*\\?infty\s*\}", @"$1\infty");
            s = Regex.Replace(s, @"(?i)([+-])\s*\\?infinity\b", @"$1\infty");
            s = Regex.Replace(s, @"(?i)\b(?<!\\)infinity\b", @"\infty");
            s = Regex.Replace(s, @"([+-])\s*oo\b", @"$1\infty");
            s = Regex.Replace(s, @"(?i)\\infin\b", @"\infty");
            s = Regex.Replace(s, @"(?i)efinfinity\b", @"\infty");
            s = Regex.Replace(s, @"(?i)\\?ef\{cases\}", @"\end{cases}");

            // Drop redundant \left\{ / \right\} delimiters around cases blocks
            s = Regex.Replace(s, @"^(?:\\left)?\\\{\s*\\begin\{cases\}", @"\begin{cases}");
            s = Regex.Replace(s, @"\\end\{cases\}\s*(?:\\right)?(?:\\\}|\.)$", @"\end{cases}");
            s = Regex.Replace(s, @"\\end\{cases\}\s*(?:\\right)?\\\}", @"\end{cases}");

            s = Regex.Replace(s, @"\\left\\\{\s*\\begin\{(?:align|aligned)\*?\}([\s\S]*?)\\end\{(?:align|aligned)\*?\}\s*\\right\.?", match =>
            {
                string normalizedBody = NormalizeCasesLines(match.Groups[1].Value);
                return @"\begin{cases}" + normalizedBody + @"\end{cases}";
            });

            int casesBeginCount = Regex.Matches(s, @"\\begin\{cases\}").Count;
            int casesEndCount = Regex.Matches(s, @"\\end\{cases\}").Count;
            // One \end{cases} is appended at the end for each unmatched opener.
            if (casesBeginCount > casesEndCount)
            {
                for (int i = 0; i < casesBeginCount - casesEndCount; i++)
                    s = s.Trim() + @" \end{cases}";
            }

            s = Regex.Replace(s, @"\\begin\{(?:align|eqnarray)\*?\}", @"\begin{aligned}");
            s = Regex.Replace(s, @"\\end\{(?:align|eqnarray)\*?\}", @"\end{aligned}");

            // Remove unmatched trailing closing braces where their count exceeds open braces.
            int oc = 0, clc = 0;
            foreach (char c in s) { if (c == '{') oc++; else if (c == '}') clc++; }
            while (clc > oc && Regex.IsMatch(s, @"\}\s*$")) { s = Regex.Replace(s, @"\}\s*$", ""); clc--; }

            s = Regex.Replace(s, @"\\begin\{cases\}([\s\S]*?)\\end\{cases\}", match =>
            {
                string p = Regex.Replace(match.Groups[1].Value, @"\\\\+", @" \\ ");
                p = Regex.Replace(p, @"([^\\&])\\\s+(?=[A-Za-z0-9\(\[\-\+\\])", @"$1 \\ ");
                p = Regex.Replace(p, @";\s*(?=[A-Za-z0-9\(\[\-\+\\])", @" \\ ");
                return $"\\begin{{cases}}{p.Trim()}\\end{{cases}}";
            });

            // This runs after the row rewrite above, which leaves a trailing \\ just before the
            // closer; that \\ is removed here.
            s = Regex.Replace(s, @"\\\\\s*(\\end\{(?:aligned|cases)\})", @"$1");
            return s.Trim();
        }

        /// <summary>
        /// Drops a trailing \\, strips a leading &amp; from each row, discards empty rows and joins
        /// the rest with " \\ ". Example: "&amp; x&gt;1 \\ &amp; y&lt;2 \\" becomes "x&gt;1 \\
        /// y&lt;2".
        /// </summary>
        private static string NormalizeCasesLines(string body)
        {
            string cleaned = Regex.Replace(body, @"\\\\\s*$", "").Trim();
            string[] segments = cleaned.Split(new string[] { @"\\" }, StringSplitOptions.None);
            var outLines = new List<string>(segments.Length);
            foreach (string seg in segments)
            {
                string content = Regex.Replace(seg.Trim(), @"^&\s*", "");
                if (!string.IsNullOrWhiteSpace(content)) outLines.Add(content);
            }
            return string.Join(@" \\ ", outLines);
        }

        /// <summary>
        /// Each bare macro becomes one token together with its brace arguments and any letters,
        /// digits or . + - * / right before it. So "2\sqrt{3}" is one token, but in "x =
        /// \frac{1}{2}" the space stops the prefix.
        /// </summary>
        private static string WrapNestedCommands(string input, Func<string, string> tokenBuilder)
        {
            var macroRegex = new Regex(@"\\(?:dfrac|frac|sqrt|overset|widehat|overrightarrow)\b");
            var sb = new StringBuilder(input.Length);
            int i = 0;
            while (i < input.Length)
            {
                var m = macroRegex.Match(input, i);
                if (!m.Success) { sb.Append(input, i, input.Length - i); break; }
                int start = m.Index;
                while (start > i && IsExprPrefixChar(input[start - 1])) start--;
                sb.Append(input, i, start - i);
                int pos = m.Index + m.Length;
                // An optional [..] argument, as in \sqrt[3]{x}, is skipped. If the ']' is missing,
                // nothing is skipped.
                if (pos < input.Length && input[pos] == '[')
                {
                    int br = input.IndexOf(']', pos);
                    if (br != -1) pos = br + 1;
                }
                int consumed = 0;
                // Fewer brace groups are accepted if the next non-space character is not '{'.
                while (consumed < (m.Value == @"\frac" || m.Value == @"\dfrac" || m.Value == @"\overset" ? 2 : 1) && pos < input.Length)
                {
                    while (pos < input.Length && input[pos] == ' ') pos++;
                    if (pos >= input.Length || input[pos] != '{') break;
                    int depth = 0;
                    // A '{' that never closes runs pos to the end, so the expression takes the
                    // rest of the input.
                    while (pos < input.Length)
                    {
                        if (input[pos] == '{') depth++;
                        else if (input[pos] == '}') { depth--; if (depth == 0) { pos++; break; } }
                        pos++;
                    }
                    consumed++;
                }
                if (consumed > 0)
                {
                    string expr = input.Substring(start, pos - start);
                    sb.Append(tokenBuilder(expr));
                    i = pos;
                }
                else { sb.Append(input, start, m.Index + m.Length - start); i = m.Index + m.Length; }
            }
            return sb.ToString();
        }

        private static bool IsExprPrefixChar(char c) =>
            (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') ||
            c == '.' || c == '+' || c == '-' || c == '*' || c == '/';

        /// <summary>
        /// This only matches letters with Vietnamese diacritics, or đ and Đ. Text written without
        /// these marks is not detected.
        /// </summary>
        private static readonly Regex VietnameseCharRegex = new Regex(
            @"[àáạảãâầấậẩẫăằắặẳẵèéẹẻẽêềếệểễìíịỉĩòóọỏõôồốộổỗơờớợởỡùúụủũưừứựửữỳýỵỷỹđ" +
            @"ÀÁẠẢÃÂẦẤẬẨẪĂẰẮẶẲẴÈÉẸẺẼÊỀẾỆỂỄÌÍỊỈĨÒÓỌỎÕÔỒỐỘỔỖƠỜỚỢỞỠÙÚỤỦŨƯỪỨỰỬỮỲÝỴỶỸĐ]",
            RegexOptions.Compiled);
    }
}
