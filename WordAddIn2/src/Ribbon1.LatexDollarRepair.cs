/*
 * Repairs LaTeX written between dollar signs in a Word range, working both on plain strings and
 * through Word's Find on live ranges. String helpers locate unescaped dollars, match braces, skip
 * \text and \mbox groups, and judge whether a stretch is Vietnamese prose or a plain number. With
 * these, TryFindMissingDollarRepair picks where a missing closing dollar belongs in one
 * paragraph's text, and RepairUnclosedLatexDollars applies those positions in the document
 * paragraph by paragraph. NormalizeVietnameseTextCommandsInLatex rewrites or converts formulas
 * holding \text or \mbox, and EnsureFormulasBracedForMathType wraps syntax-free bodies as ${…}$.
 * Each range method swallows every exception and leaves the document as far as it got.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Text.Json;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Net.Http;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Linq;
using Microsoft.Office.Tools.Ribbon;
using Microsoft.Office.Interop.Word;
using Microsoft.Win32;
using System.Runtime.InteropServices.ComTypes;
using WordAddIn2.Properties;

using Office = Microsoft.Office.Core;
using Word = Microsoft.Office.Interop.Word;


namespace WordAddIn2
{
    public partial class Ribbon1
    {
        /// <summary>
        /// Rewrites each $…$ formula that holds \text or \mbox. Distinct candidates are first
        /// gathered from the range text, then each is found literally in the document and replaced
        /// with the text from AnalyzeAndSplitVietnameseTextFormula, or passed to
        /// ConvertToWordEquation when analysis asks for MathType and isMathTypeAvailable is true.
        /// Formulas too long to search for literally are reached again by a wildcard pass limited
        /// to paragraphs holding one of the keywords.
        /// </summary>
        private void NormalizeVietnameseTextCommandsInLatex(
            Microsoft.Office.Interop.Word.Range targetRange,
            bool isMathTypeAvailable)
        {
            if (targetRange == null)
                return;

            try
            {
                string fullText = targetRange.Text ?? "";
                // Cheap text checks come first: without a dollar, or without either keyword, no
                // formula can qualify and the range is left untouched.
                if (string.IsNullOrEmpty(fullText) || !fullText.Contains("$"))
                    return;

                if (!fullText.Contains("\\text") && !fullText.Contains("\\mbox"))
                    return;

                // Each entry holds the formula as it appears, the replacement text or null, and
                // whether MathType conversion was requested.
                var pendingFormulas = new System.Collections.Generic.List<System.Tuple<string, string, bool>>();
                // An ordinal set makes a formula repeated in the range be analysed and searched
                // for only once; the literal Find below reaches every copy anyway.
                var seenFormulas = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
                bool overlengthFormula = false;

                // Matches a dollar not preceded by a backslash, then one or more characters that
                // are not a dollar, carriage return, line feed or \a cell marker, taken lazily,
                // then another unescaped dollar; '$a$ và $b$' therefore yields two matches, not
                // one spanning both.
                foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(
                    fullText,
                    @"(?<!\\)\$([^\$\r\n\a]+?)(?<!\\)\$"))
                {
                    string matchedFormula = match.Value;
                    if (!matchedFormula.Contains("\\text") && !matchedFormula.Contains("\\mbox"))
                        continue;
                    if (!seenFormulas.Add(matchedFormula))
                        continue;

                    // A body wrapped as ${…}$ loses both the dollars and the outer braces before
                    // analysis; otherwise only the dollars go. For '${\text{x}}$' the body is
                    // '\text{x}'.
                    string body = matchedFormula.Length >= 4 && matchedFormula.StartsWith("${") && matchedFormula.EndsWith("}$")
                        ? matchedFormula.Substring(2, matchedFormula.Length - 4).Trim()
                        : matchedFormula.Substring(1, matchedFormula.Length - 2).Trim();

                    string replacementString;
                    bool needsMathType;
                    bool analyzed = AnalyzeAndSplitVietnameseTextFormula(body, out replacementString, out needsMathType);
                    // A formula is kept only if analysis produced a replacement or asked for
                    // MathType; otherwise nothing would be done with it.
                    if (!analyzed && !needsMathType)
                    {
                        continue;
                    }

                    // Length is measured with carets doubled because that is the text handed to
                    // Find below. A formula over 240 characters in that form is not searched for
                    // literally; it sets overlengthFormula so the wildcard pass handles it.
                    if (matchedFormula.Replace("^", "^^").Length > 240)
                    {
                        overlengthFormula = true;
                        continue;
                    }

                    // Storing null when analysis failed lets the replace loop choose MathType
                    // conversion instead of a text rewrite.
                    pendingFormulas.Add(System.Tuple.Create(matchedFormula, analyzed ? replacementString : null, needsMathType));
                }

                if (pendingFormulas.Count == 0 && !overlengthFormula)
                    return;

                foreach (var item in pendingFormulas)
                {
                    string matchedFormula = item.Item1;
                    string replacementString = item.Item2;
                    bool needsMathType = item.Item3;

                    // Word's Find reads '^' as the start of a special code, so each literal caret
                    // is doubled.
                    string findText = matchedFormula.Replace("^", "^^");
                    // A duplicate is searched so targetRange keeps its own bounds; after each hit
                    // workingRange covers the found text and is then collapsed past it.
                    Microsoft.Office.Interop.Word.Range workingRange = targetRange.Duplicate;
                    Microsoft.Office.Interop.Word.Find find = workingRange.Find;

                    find.ClearFormatting();
                    find.Replacement.ClearFormatting();
                    find.MatchWildcards = false;
                    // MatchCase stops a formula that differs only in letter case from being taken
                    // for the same one.
                    find.MatchCase = true;
                    find.Forward = true;
                    find.Wrap = Microsoft.Office.Interop.Word.WdFindWrap.wdFindStop;
                    find.Text = findText;

                    int findLimit = 0;
                    // Start of the previous hit. A later hit at or before that spot means the
                    // search is not moving forward, and the loop ends instead of handling the same
                    // place again.
                    int lastHandledStart = -1;
                    while (find.Execute(Replace: System.Type.Missing))
                    {
                        // At most 200 hits are processed for one formula.
                        if (findLimit++ >= 200)
                            break;

                        // Once collapsed, the range searches on to the end of the document, so a
                        // hit past the target range ends the loop.
                        if (workingRange.End > targetRange.End)
                            break;

                        if (workingRange.Start <= lastHandledStart)
                            break;
                        lastHandledStart = workingRange.Start;

                        // A text rewrite takes precedence. Conversion runs only when there is no
                        // replacement, MathType was asked for and is available. With neither, the
                        // hit is left as it is and the search moves on.
                        if (replacementString != null)
                        {
                            workingRange.Text = replacementString;
                        }
                        else if (needsMathType && isMathTypeAvailable)
                        {
                            ConvertToWordEquation(workingRange, matchedFormula);
                        }

                        // Collapsing to the end moves the search start past the hit, including
                        // past any replacement text, so new text is not matched again.
                        workingRange.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseEnd);
                    }
                }

                if (overlengthFormula)
                {
                    // Keys are paragraph start positions, and the set is shared by both keywords,
                    // so each paragraph gets a single wildcard pass even when it holds several
                    // keywords.
                    var attemptedParagraphs = new System.Collections.Generic.HashSet<int>();
                    foreach (string keyword in new[] { "\\text", "\\mbox" })
                    {
                        Microsoft.Office.Interop.Word.Range workingRange = targetRange.Duplicate;
                        Microsoft.Office.Interop.Word.Find find = workingRange.Find;

                        find.ClearFormatting();
                        find.Replacement.ClearFormatting();
                        find.MatchWildcards = false;
                        find.Forward = true;
                        find.Wrap = Microsoft.Office.Interop.Word.WdFindWrap.wdFindStop;
                        find.Text = keyword;

                        int keywordFindLimit = 0;
                        while (find.Execute(Replace: System.Type.Missing))
                        {
                            if (keywordFindLimit++ >= 200)
                                break;

                            if (workingRange.End > targetRange.End)
                                break;

                            Microsoft.Office.Interop.Word.Paragraph wordParagraph;
                            // Reading the paragraph of a hit can throw; that ends the search for
                            // the current keyword only, and the next keyword is still tried.
                            try
                            {
                                wordParagraph = workingRange.Paragraphs[1];
                            }
                            catch
                            {
                                break;
                            }
                            // A paragraph already handled under either keyword is skipped by
                            // collapsing past the keyword hit.
                            if (wordParagraph == null || !attemptedParagraphs.Add(wordParagraph.Range.Start))
                            {
                                workingRange.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseEnd);
                                continue;
                            }

                            // A duplicate of the paragraph's range is searched so the paragraph
                            // keeps its own bounds while hits are rewritten.
                            Microsoft.Office.Interop.Word.Range paragraphWorkingRange = wordParagraph.Range.Duplicate;
                            Microsoft.Office.Interop.Word.Find longFind = paragraphWorkingRange.Find;
                            longFind.ClearFormatting();
                            longFind.Replacement.ClearFormatting();
                            longFind.MatchWildcards = true;
                            longFind.Forward = true;
                            longFind.Wrap = Microsoft.Office.Interop.Word.WdFindWrap.wdFindStop;
                            // Word wildcard syntax for a dollar, one or more characters other than
                            // a manual line break (^11), a paragraph mark (^13) or a dollar, and a
                            // closing dollar.
                            longFind.Text = "\\$([!^11^13\\$]@)\\$";

                            int longFindLimit = 0;
                            int lastHandledStart = -1;
                            while (longFind.Execute(Replace: System.Type.Missing))
                            {
                                if (longFindLimit++ >= 100)
                                    break;

                                // The collapsed range searches on past this paragraph; later
                                // paragraphs come through the keyword search.
                                if (paragraphWorkingRange.End > wordParagraph.Range.End)
                                    break;

                                // Same progress guard as in the literal pass: a hit that does not
                                // start after the previous one ends the loop.
                                if (paragraphWorkingRange.Start <= lastHandledStart)
                                    break;
                                lastHandledStart = paragraphWorkingRange.Start;

                                // This hit has no length cap. It must hold a keyword and contain
                                // no carriage return, line feed, cell marker or vertical tab
                                // before it is analysed.
                                string matchedFormula = paragraphWorkingRange.Text;
                                if (!string.IsNullOrEmpty(matchedFormula) && matchedFormula.Length >= 2
                                    && (matchedFormula.Contains("\\text") || matchedFormula.Contains("\\mbox"))
                                    && !matchedFormula.Contains("\r") && !matchedFormula.Contains("\n")
                                    && !matchedFormula.Contains('\a') && !matchedFormula.Contains('\v'))
                                {
                                    string body = matchedFormula.StartsWith("${") && matchedFormula.EndsWith("}$") && matchedFormula.Length >= 4
                                        ? matchedFormula.Substring(2, matchedFormula.Length - 4).Trim()
                                        : matchedFormula.Substring(1, matchedFormula.Length - 2).Trim();

                                    string replacementString;
                                    bool needsMathType;
                                    // A successful analysis rewrites the text directly; conversion
                                    // is the fallback when analysis fails but asks for MathType.
                                    if (AnalyzeAndSplitVietnameseTextFormula(body, out replacementString, out needsMathType))
                                    {
                                        paragraphWorkingRange.Text = replacementString;
                                    }
                                    else if (needsMathType && isMathTypeAvailable)
                                    {
                                        ConvertToWordEquation(paragraphWorkingRange, matchedFormula);
                                    }
                                }

                                paragraphWorkingRange.Collapse(
                                    Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseEnd);
                            }

                            // Collapsing past the keyword lets the outer search go on to the next
                            // occurrence; further keywords in the same paragraph are then skipped
                            // through the paragraph set.
                            workingRange.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseEnd);
                        }
                    }
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Membership test against the VietnameseDiacritics character set.
        /// </summary>
        internal static bool IsVietnameseDiacriticChar(char c)
        {
            return VietnameseDiacritics.Contains(c);
        }

        /// <summary>
        /// Returns positions of dollars that are not escaped, in ascending order; a null or empty
        /// string gives an empty list.
        /// </summary>
        internal static System.Collections.Generic.List<int> FindUnescapedDollarIndices(string text)
        {
            var indices = new System.Collections.Generic.List<int>();
            if (string.IsNullOrEmpty(text))
                return indices;

            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] != '$')
                    continue;

                // Counts the run of backslashes directly before the dollar. An even count means
                // the backslashes escape each other, not the dollar. In 'a\$b' the count is 1 and
                // the dollar is dropped; in 'a\\$b' it is 2 and the dollar is kept.
                int slashCount = 0;
                for (int j = i - 1; j >= 0 && text[j] == '\\'; j--)
                    slashCount++;

                if (slashCount % 2 == 0)
                    indices.Add(i);
            }

            return indices;
        }

        /// <summary>
        /// Checks whether one of the TexTextCommands strings starts at index and is followed, after
        /// optional spaces, by an opening brace, whose position goes to braceOpenIndex. Commands
        /// are tried in list order and the first that fits wins; when none fits, braceOpenIndex
        /// stays -1.
        /// </summary>
        private static bool TryConsumeTexTextCommand(string s, int index, out int braceOpenIndex)
        {
            braceOpenIndex = -1;
            foreach (string command in TexTextCommands)
            {
                // The command must leave at least one character after it, since a brace still has
                // to follow.
                if (index + command.Length >= s.Length)
                    continue;
                if (string.Compare(s, index, command, 0, command.Length, StringComparison.Ordinal) != 0)
                    continue;

                // Only spaces, not tabs, may sit between the command and its brace, so '\text {a}'
                // is accepted.
                int p = index + command.Length;
                while (p < s.Length && s[p] == ' ')
                    p++;
                if (p < s.Length && s[p] == '{')
                {
                    braceOpenIndex = p;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Callers pass the index of an opening brace. Scans up to, but not including, limit and
        /// returns the index where brace depth falls back to zero, or -1 if that never happens. A
        /// backslash skips the next character, so '\{' and '\}' are not counted. For '{a{b}c}' from
        /// 0, depth goes 1, 2, 1, 0 and the result is 6.
        /// </summary>
        internal static int FindMatchingCloseBrace(string s, int openBraceIndex, int limit)
        {
            int depth = 0;
            for (int i = openBraceIndex; i < limit; i++)
            {
                char c = s[i];
                if (c == '\\')
                {
                    i++;
                    continue;
                }
                if (c == '{')
                    depth++;
                else if (c == '}')
                {
                    depth--;
                    if (depth == 0)
                        return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// True only when Vietnamese prose appears outside braces that close a \text{} or \mbox{} group.
        /// "{có thể kèm lời bình" inside that group does not by itself need a repair.
        /// </summary>
        internal static bool ContainsVietnameseProseOutsideTexText(string text)
        {
            if (string.IsNullOrEmpty(text))
                return false;

            for (int i = 0; i < text.Length; i++)
            {
                int braceOpen;
                // A \text or \mbox group whose brace closes is skipped whole: i jumps to the
                // closing brace and the loop increment steps past it. If the brace never closes,
                // scanning carries on at the command itself.
                if (TryConsumeTexTextCommand(text, i, out braceOpen))
                {
                    int close = FindMatchingCloseBrace(text, braceOpen, text.Length);
                    if (close > braceOpen)
                    {
                        i = close;
                        continue;
                    }
                }

                char c = text[i];
                // Any character in the diacritic set outside such a group counts as prose at once.
                if (IsVietnameseDiacriticChar(c))
                    return true;

                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'))
                {
                    // A letter right after another letter or a backslash is inside a word or a
                    // command name, and is passed over one character at a time.
                    if (i > 0 && (char.IsLetter(text[i - 1]) || text[i - 1] == '\\'))
                        continue;

                    int wordEnd = i;
                    while (wordEnd < text.Length &&
                           ((text[wordEnd] >= 'a' && text[wordEnd] <= 'z') ||
                            (text[wordEnd] >= 'A' && text[wordEnd] <= 'Z')))
                    {
                        wordEnd++;
                    }

                    int wordLength = wordEnd - i;
                    // Only whole ASCII words of two to six letters are looked up, and only with a
                    // space, tab, period or comma before and a space or tab after. A word at the
                    // very start or end of the text therefore never counts. The lower-cased word
                    // is checked against VietnameseAsciiConnectors.
                    if (wordLength >= 2 && wordLength <= 6)
                    {
                        bool boundedBefore = i > 0 && (text[i - 1] == ' ' || text[i - 1] == '\t' ||
                            text[i - 1] == '.' || text[i - 1] == ',');
                        bool boundedAfter = wordEnd < text.Length && (text[wordEnd] == ' ' || text[wordEnd] == '\t');
                        if (boundedBefore && boundedAfter)
                        {
                            string word = text.Substring(i, wordLength).ToLowerInvariant();
                            if (VietnameseAsciiConnectors.Contains(word))
                                return true;
                        }
                    }

                    // Any other word is skipped by moving to its last letter, so the loop resumes
                    // right after it.
                    i = wordEnd - 1;
                    continue;
                }
            }

            return false;
        }

        /// <summary>
        /// True when body is only a plain number, written either as digits with an optional decimal
        /// part or as comma-grouped thousands, and the text after it does not begin with one of the
        /// listed unit words. '15' and '1,500' give true. '1,5', '1 500', an empty body, and '15'
        /// followed by ' kg' give false.
        /// </summary>
        internal static bool LooksLikeStandaloneCurrency(string body, string afterBody)
        {
            string trimmed = (body ?? "").Trim();
            if (trimmed.Length == 0)
                return false;
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                if (!char.IsDigit(c) && c != '.' && c != ',' && c != ' ')
                    return false;
            }

            string trimmedAfter = (afterBody ?? "").TrimStart();
            // The \b after the unit keeps a longer word from matching: 'giờ' matches, but 'go'
            // does not match 'g'.
            if (Regex.IsMatch(trimmedAfter, @"^(mm|cm|dm|km|ha|m|g|kg|lít|lit|giờ|gio|phút|phut|giây|giay|độ|do)\b", RegexOptions.IgnoreCase))
                return false;

            // A comma is accepted only as a thousands separator between groups of three digits.
            if (trimmed.Contains(",") && !Regex.IsMatch(trimmed, @"^\d{1,3}(,\d{3})+$"))
                return false;

            return Regex.IsMatch(trimmed, @"^\d+(\.\d+)?$|^\d{1,3}(,\d{3})+$");
        }

        /// <summary>
        /// Finds the first place in one line where a closing dollar is missing. It returns the
        /// insert position, the text to insert, and an anchor of up to 24 characters ending at that
        /// spot but starting no earlier than the opening dollar; the anchor lets the spot be found
        /// by text when offsets don't line up. Unescaped dollars are walked in order, and a pair
        /// judged to be a whole formula is skipped as a pair.
        /// </summary>
        internal static bool TryFindMissingDollarRepair(
            string line,
            out int insertPos,
            out string insertText,
            out string anchorSnippet)
        {
            insertPos = -1;
            insertText = null;
            anchorSnippet = null;

            if (string.IsNullOrEmpty(line) || !line.Contains("$"))
                return false;

            var indices = FindUnescapedDollarIndices(line);
            if (indices.Count == 0)
                return false;

            for (int idx = 0; idx < indices.Count; idx++)
            {
                int open = indices[idx];
                // A formula can reach at most the next unescaped dollar, or the end of the line
                // for the last dollar.
                int searchLimit = idx + 1 < indices.Count ? indices[idx + 1] : line.Length;

                if (idx + 1 < indices.Count)
                {
                    string body = line.Substring(open + 1, searchLimit - open - 1);
                    // Case of '${…}' followed by more text before the next dollar. If the text
                    // after the outer brace is prose, or starts with something other than ^, _, an
                    // operator or a parenthesis, the formula ends at that brace. For '${x}là số$'
                    // the dollar goes at index 4, giving '${x}$là số$'.
                    if (body.Length > 0 && body[0] == '{')
                    {
                        int braceClose = FindMatchingCloseBrace(body, 0, body.Length);
                        // braceClose < body.Length - 1 requires at least one character after the
                        // brace.
                        if (braceClose > 0 && braceClose < body.Length - 1)
                        {
                            string outside = body.Substring(braceClose + 1);
                            bool outsideLooksFormulaOnly = outside.TrimStart().Length > 0 &&
                                                           outside.TrimStart()[0] != '^' &&
                                                           outside.TrimStart()[0] != '_' &&
                                                           "+-*/=<>()".IndexOf(outside.TrimStart()[0]) < 0;
                            if (ContainsVietnameseProseOutsideTexText(outside) || outsideLooksFormulaOnly)
                            {
                                insertPos = open + 1 + braceClose + 1;
                                insertText = "$";
                                int anchorStart = Math.Max(open, insertPos - 24);
                                anchorSnippet = line.Substring(anchorStart, insertPos - anchorStart);
                                return true;
                            }
                        }
                    }

                    // A pair with no prose between its dollars is a finished formula. idx++ plus
                    // the loop increment skip its closing dollar, so that dollar is not taken as
                    // an opener.
                    if (!ContainsVietnameseProseOutsideTexText(body))
                    {
                        idx++;
                        continue;
                    }
                }

                // Reached for a pair holding prose, or for the last dollar with no partner; the
                // search stays before the next dollar. If no end is found here, the following
                // dollar is tried as an opener.
                if (FindUnclosedFormulaEnd(line, open, searchLimit, out insertPos, out insertText))
                {
                    int anchorStart = Math.Max(open, insertPos - 24);
                    anchorSnippet = line.Substring(anchorStart, insertPos - anchorStart);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// searchLimit is the next unescaped "$" so \text{ GM}[Cl^-] never absorbs "$15".
        /// </summary>
        private static bool FindUnclosedFormulaEnd(
            string line,
            int openPos,
            int searchLimit,
            out int insertPos,
            out string insertText)
        {
            // Finds where the formula opened at openPos should end within searchLimit: right after
            // an outer brace group, before the first prose word, or at the limit. It then trims
            // trailing spacing, punctuation and a unit word. insertText becomes '}$' when exactly
            // one brace is still open in the body, else '$'. Returns false for an empty body or a
            // plain number.
            insertPos = -1;
            insertText = "$";
            if (openPos + 1 >= searchLimit)
                return false;

            // Fast path for '${…}'. When the group closes before the limit and the next non-space
            // character is not ^, _ or an arithmetic or comparison sign, the dollar goes right
            // after the group. In '${a}^2 là' the caret shows the formula continues, so the scan
            // below runs instead.
            if (line[openPos + 1] == '{')
            {
                int braceClose = FindMatchingCloseBrace(line, openPos + 1, searchLimit);
                if (braceClose > openPos + 1)
                {
                    int afterClose = braceClose + 1;
                    while (afterClose < searchLimit && line[afterClose] == ' ')
                        afterClose++;
                    char nextContinuation = afterClose < searchLimit ? line[afterClose] : '\0';
                    if (afterClose >= searchLimit || "^_+-*/=<>".IndexOf(nextContinuation) < 0)
                    {
                        insertPos = braceClose + 1;
                        insertText = "$";
                        return true;
                    }
                }
            }

            // depth counts open braces and parenDepth open parentheses; closers never push either
            // below zero. end stays at the limit unless prose is found.
            int depth = 0;
            int parenDepth = 0;
            int end = searchLimit;
            bool endFoundFromProse = false;

            for (int i = openPos + 1; i < searchLimit; i++)
            {
                int braceOpen;
                // \text and \mbox groups are skipped whole, so prose inside them does not end the
                // formula.
                if (TryConsumeTexTextCommand(line, i, out braceOpen))
                {
                    int close = FindMatchingCloseBrace(line, braceOpen, searchLimit);
                    if (close > braceOpen)
                    {
                        i = close;
                        continue;
                    }
                }

                char c = line[i];

                // A backslash and the character after it are skipped, so an escaped brace or
                // parenthesis is not counted.
                if (c == '\\')
                {
                    i++;
                    continue;
                }
                if (c == '{')
                {
                    depth++;
                    continue;
                }
                if (c == '}')
                {
                    if (depth > 0)
                        depth--;
                    continue;
                }
                if (c == '(')
                {
                    parenDepth++;
                    continue;
                }
                if (c == ')')
                {
                    if (parenDepth > 0)
                        parenDepth--;
                    continue;
                }

                // The first diacritic outside a text group marks prose. start walks back to the
                // first letter of the word holding it. If that word follows a backslash it is a
                // command name, and the scan goes on.
                if (IsVietnameseDiacriticChar(c))
                {
                    int start = i;
                    while (start > openPos + 1 &&
                           (char.IsLetter(line[start - 1]) ||
                            IsVietnameseDiacriticChar(line[start - 1])))
                    {
                        start--;
                    }
                    if (start > openPos + 1 && line[start - 1] == '\\')
                        continue;

                    // Earlier space-separated words are pulled into the prose while they appear in
                    // VietnameseAsciiConnectors exactly as written; this lookup is not
                    // lower-cased. Pulling stops at a word with no space after it, at a word
                    // starting right after the opening dollar, or at a word that follows a
                    // backslash.
                    bool stripped = true;
                    while (stripped && start > openPos + 1)
                    {
                        stripped = false;
                        int spaceEnd = start - 1;
                        while (spaceEnd > openPos + 1 && line[spaceEnd] == ' ')
                            spaceEnd--;

                        // spaceEnd >= start - 1 means no space precedes start, and spaceEnd <=
                        // openPos + 1 means only the formula's first character remains. Either way
                        // stripped is still false, so continue ends the loop.
                        if (spaceEnd >= start - 1 || spaceEnd <= openPos + 1)
                            continue;
                        if (!char.IsLetter(line[spaceEnd]))
                            continue;

                        int connectorStart = spaceEnd;
                        while (connectorStart > openPos + 1 && char.IsLetter(line[connectorStart - 1]))
                            connectorStart--;
                        if (connectorStart <= openPos + 1 || line[connectorStart - 1] == '\\')
                            continue;

                        string connector = line.Substring(connectorStart, spaceEnd - connectorStart + 1);
                        if (!VietnameseAsciiConnectors.Contains(connector))
                            continue;

                        start = connectorStart;
                        stripped = true;
                    }

                    // An opening parenthesis just before the prose (spaces allowed) goes with the
                    // prose while parentheses are still open. With à counted as a diacritic, '$x
                    // (là' gets its dollar after 'x', giving '$x$ (là'.
                    int openParen = start - 1;
                    while (openParen > openPos + 1 && line[openParen] == ' ')
                        openParen--;
                    if (openParen > openPos + 1 && line[openParen] == '(' && parenDepth > 0)
                    {
                        start = openParen;
                        parenDepth--;
                    }

                    end = start;
                    endFoundFromProse = true;
                    break;
                }

                // An ASCII word ends the formula when it is two to six letters long, starts after
                // a character that is neither a letter nor a backslash, has a space, tab, period
                // or comma before and a space or tab after, and its lower-cased form is in
                // VietnameseAsciiConnectors. A letter right after the opening dollar is never
                // checked.
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'))
                {
                    if (i > openPos + 1 && !char.IsLetter(line[i - 1]) && line[i - 1] != '\\')
                    {
                        int wordEnd = i;
                        while (wordEnd < searchLimit &&
                               ((line[wordEnd] >= 'a' && line[wordEnd] <= 'z') ||
                                (line[wordEnd] >= 'A' && line[wordEnd] <= 'Z')))
                        {
                            wordEnd++;
                        }

                        int wordLength = wordEnd - i;
                        if (wordLength >= 2 && wordLength <= 6)
                        {
                            bool boundedBefore = line[i - 1] == ' ' || line[i - 1] == '\t' ||
                                                 line[i - 1] == '.' || line[i - 1] == ',';
                            bool boundedAfter = wordEnd < searchLimit &&
                                                (line[wordEnd] == ' ' || line[wordEnd] == '\t');
                            if (boundedBefore && boundedAfter)
                            {
                                string word = line.Substring(i, wordLength).ToLowerInvariant();
                                if (VietnameseAsciiConnectors.Contains(word))
                                {
                                    end = i;
                                    endFoundFromProse = true;
                                    break;
                                }
                            }
                        }

                        // A word that does not end the formula is skipped to its last letter.
                        i = wordEnd - 1;
                    }
                }
            }

            if (!endFoundFromProse && searchLimit == line.Length)
            {
                end = searchLimit;
            }

            // Trailing spaces and tabs are dropped, then sentence punctuation, then spaces again,
            // so '$x+1 . ' ends right after '1'.
            int trimEnd = end;
            while (trimEnd > openPos + 1 && (line[trimEnd - 1] == ' ' || line[trimEnd - 1] == '\t'))
                trimEnd--;
            while (trimEnd > openPos + 1 && ".,;:?!".IndexOf(line[trimEnd - 1]) >= 0)
                trimEnd--;
            while (trimEnd > openPos + 1 && (line[trimEnd - 1] == ' ' || line[trimEnd - 1] == '\t'))
                trimEnd--;

            string candidateBody = trimEnd > openPos + 1 ? line.Substring(openPos + 1, trimEnd - openPos - 1) : "";
            // A final unit such as ' cm' or ' kg' is left outside the formula when something
            // precedes it that does not end in a backslash. '$5 cm' gives body '5', and since the
            // unit rules out a bare price the result is '$5$ cm'.
            var unitSuffix = Regex.Match(candidateBody, @"\s+(mm|cm|dm|km|ha|kg|ml|m|g|l)$", RegexOptions.IgnoreCase);
            if (unitSuffix.Success && unitSuffix.Index > 0)
            {
                string beforeUnit = candidateBody.Substring(0, unitSuffix.Index).TrimEnd();
                if (beforeUnit.Length > 0 && !beforeUnit.EndsWith("\\"))
                    trimEnd = openPos + 1 + beforeUnit.Length;
            }

            if (trimEnd <= openPos + 1)
                return false;

            string body = line.Substring(openPos + 1, trimEnd - openPos - 1);
            string afterBody = trimEnd < line.Length ? line.Substring(trimEnd) : "";
            // A bare number such as a price is not treated as an open formula, so '$15' yields no
            // repair; afterBody lets a following unit override this.
            if (LooksLikeStandaloneCurrency(body, afterBody))
                return false;

            // Counts braces left open in the chosen body, skipping escaped characters. With
            // exactly one open brace it is closed along with the dollar, so '${x+1 là' becomes
            // '${x+1}$ là' when à is a listed diacritic. With two or more open, only '$' is
            // inserted.
            int braceDepth = 0;
            for (int i = openPos + 1; i < trimEnd; i++)
            {
                if (line[i] == '\\')
                {
                    i++;
                    continue;
                }
                if (line[i] == '{')
                    braceDepth++;
                else if (line[i] == '}' && braceDepth > 0)
                    braceDepth--;
            }

            insertPos = trimEnd;
            insertText = braceDepth == 1 ? "}$" : "$";
            return true;
        }

        /// <summary>
        /// Finds paragraphs of the range that contain a dollar and inserts the closing dollars
        /// TryFindMissingDollarRepair reports, up to three per paragraph, re-reading the paragraph
        /// after each insertion. Nothing is done unless HasOddOrBrokenDollarLine accepts at least
        /// one piece of the range text.
        /// </summary>
        private void RepairUnclosedLatexDollars(Microsoft.Office.Interop.Word.Range targetRange)
        {
            if (targetRange == null)
                return;

            try
            {
                string rangeText = targetRange.Text;
                if (string.IsNullOrEmpty(rangeText) || !rangeText.Contains("$"))
                    return;

                // Quick gate over the text split at '\r', '\n' and '\a'; the document is searched
                // only if some piece passes HasOddOrBrokenDollarLine.
                bool anyOddLine = false;
                foreach (string line in rangeText.Split('\r', '\n', '\a'))
                {
                    if (HasOddOrBrokenDollarLine(line))
                    {
                        anyOddLine = true;
                        break;
                    }
                }
                if (!anyOddLine)
                    return;

                Microsoft.Office.Interop.Word.Document wordDoc = targetRange.Document;
                // searchFrom is the document position where the next dollar search starts.
                // dollarFindLimit caps the loop at 2000 searches, and lastInspectedParagraphStart
                // makes each paragraph be scanned once even when it holds several dollars.
                int searchFrom = targetRange.Start;
                int dollarFindLimit = 0;
                int lastInspectedParagraphStart = -1;

                while (searchFrom < targetRange.End && dollarFindLimit < 2000)
                {
                    dollarFindLimit++;

                    // A fresh range from searchFrom to the end of targetRange is built each time,
                    // so the Find settings are set again on every pass.
                    Microsoft.Office.Interop.Word.Range searchRange = wordDoc.Range(
                        searchFrom,
                        targetRange.End);
                    Microsoft.Office.Interop.Word.Find find = searchRange.Find;
                    find.ClearFormatting();
                    find.Replacement.ClearFormatting();
                    find.MatchWildcards = false;
                    find.Forward = true;
                    find.Wrap = Microsoft.Office.Interop.Word.WdFindWrap.wdFindStop;
                    find.Text = "$";

                    if (!find.Execute())
                        break;

                    // After a hit searchRange covers the found dollar, so its End lies just past
                    // it.
                    int dollarEnd = searchRange.End;
                    Microsoft.Office.Interop.Word.Paragraph paragraph = null;
                    try
                    {
                        paragraph = searchRange.Paragraphs[1];
                    }
                    catch
                    {
                        break;
                    }

                    if (paragraph == null)
                        break;

                    if (paragraph.Range.Start > lastInspectedParagraphStart)
                    {
                        lastInspectedParagraphStart = paragraph.Range.Start;

                        int guard = 0;
                        // Up to three repairs per paragraph. Each pass re-reads the text, so a
                        // dollar just inserted is seen by the next scan.
                        while (guard < 3)
                        {
                            guard++;
                            string paragraphText = paragraph.Range.Text ?? "";
                            // The paragraph mark, or the '\r\a' that ends a table cell, is cut
                            // off, so the scanned content and the insert offsets cover only the
                            // paragraph's text.
                            int suffixLength = 0;
                            if (paragraphText.EndsWith("\r\a"))
                                suffixLength = 2;
                            else if (paragraphText.EndsWith("\r") || paragraphText.EndsWith("\n") || paragraphText.EndsWith("\a"))
                                suffixLength = 1;

                            string contentForScan = suffixLength > 0 && paragraphText.Length >= suffixLength
                                ? paragraphText.Substring(0, paragraphText.Length - suffixLength)
                                : paragraphText;

                            int insertPos;
                            string insertText;
                            string anchorSnippet;
                            if (!TryFindMissingDollarRepair(contentForScan, out insertPos, out insertText, out anchorSnippet))
                                break;

                            bool patched = false;
                            // Direct offsets are used only when the text length equals the range
                            // length, or is one longer for a cell ending in '\r\a'. A paragraph
                            // holding any field also takes the anchor route.
                            int paragraphRangeLength = paragraph.Range.End - paragraph.Range.Start;
                            bool lengthsMatch = paragraphRangeLength == paragraphText.Length ||
                                                (paragraphText.EndsWith("\r\a") && paragraphRangeLength == paragraphText.Length - 1);
                            bool paragraphIsPlainTextSafe = paragraph.Range.Fields.Count == 0 && lengthsMatch;

                            if (paragraphIsPlainTextSafe && insertPos >= 0 && insertPos <= contentForScan.Length)
                            {
                                try
                                {
                                    // insertPos counts from the paragraph's first character, so
                                    // adding the range start gives the document position.
                                    // Inserting into an empty range there puts the text exactly at
                                    // that spot.
                                    int absolutePos = paragraph.Range.Start + insertPos;
                                    wordDoc.Range(absolutePos, absolutePos).InsertBefore(insertText);
                                    patched = true;
                                }
                                catch
                                {
                                    patched = false;
                                }
                            }

                            // Fallback: the anchor, which ends at the insert position, is searched
                            // for in the paragraph without its final mark, and the text goes after
                            // the hit. If the anchor occurs more than once, the first occurrence
                            // is the one used.
                            if (!patched && !string.IsNullOrEmpty(anchorSnippet))
                            {
                                try
                                {
                                    Microsoft.Office.Interop.Word.Range anchorSearch = paragraph.Range.Duplicate;
                                    if (suffixLength > 0)
                                        anchorSearch.MoveEnd(Microsoft.Office.Interop.Word.WdUnits.wdCharacter, -1);

                                    Microsoft.Office.Interop.Word.Find anchorFind = anchorSearch.Find;
                                    anchorFind.ClearFormatting();
                                    anchorFind.MatchWildcards = false;
                                    anchorFind.Forward = true;
                                    anchorFind.Wrap = Microsoft.Office.Interop.Word.WdFindWrap.wdFindStop;
                                    // A literal caret is doubled, as Find reads "^" as a special code.
                                    anchorFind.Text = anchorSnippet.Replace("^", "^^");
                                    if (anchorFind.Execute())
                                    {
                                        anchorSearch.InsertAfter(insertText);
                                        patched = true;
                                    }
                                }
                                catch
                                {
                                    patched = false;
                                }
                            }

                            // When neither route can insert, this paragraph is left and the outer
                            // loop moves on.
                            if (!patched)
                                break;
                        }
                    }

                    // The next search starts after the found dollar and after the current
                    // paragraph, and always at least one position further, so the loop cannot stay
                    // on one spot.
                    searchFrom = Math.Max(searchFrom + 1, Math.Max(dollarEnd, paragraph.Range.End));
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Wraps $…$ bodies that contain no TeX syntax characters in braces, giving ${…}$.
        /// </summary>
        private void EnsureFormulasBracedForMathType(Microsoft.Office.Interop.Word.Range targetRange)
        {
            if (targetRange == null)
                return;

            try
            {
                // A regex scan of the range text first decides whether any $…$ body lacks outer
                // braces and contains none of the TeX syntax characters listed below. If no body
                // qualifies, Find is never run.
                string rangeText = targetRange.Text;
                if (string.IsNullOrEmpty(rangeText) || !rangeText.Contains("$"))
                    return;

                System.Text.RegularExpressions.MatchCollection mathMatches =
                    System.Text.RegularExpressions.Regex.Matches(rangeText, @"(?<!\\)\$([^\$\r\n]+?)(?<!\\)\$");
                if (mathMatches.Count == 0)
                    return;

                bool needsBracing = false;
                foreach (System.Text.RegularExpressions.Match match in mathMatches)
                {
                    string body = match.Groups[1].Value.Trim();
                    if (body.Length == 0)
                        continue;
                    // A body already wrapped as {…} is left as it is.
                    if (body.StartsWith("{") && body.EndsWith("}"))
                        continue;

                    bool hasTexSyntax = false;
                    for (int i = 0; i < body.Length; i++)
                    {
                        if ("^_+-*/=()<>{}\\".IndexOf(body[i]) >= 0)
                        {
                            hasTexSyntax = true;
                            break;
                        }
                    }
                    if (!hasTexSyntax)
                    {
                        needsBracing = true;
                        break;
                    }
                }

                if (!needsBracing)
                    return;

                // The rewrite pass uses the same Word wildcard pattern as the normalising pass: a
                // dollar, one or more characters other than a manual line break, paragraph mark or
                // dollar, and a closing dollar.
                Microsoft.Office.Interop.Word.Range workingRange = targetRange.Duplicate;
                Microsoft.Office.Interop.Word.Find find = workingRange.Find;
                find.ClearFormatting();
                find.Replacement.ClearFormatting();
                find.MatchWildcards = true;
                find.Forward = true;
                find.Wrap = Microsoft.Office.Interop.Word.WdFindWrap.wdFindStop;
                find.Text = @"\$([!^11^13\$]@)\$";

                int guard = 0;
                int lastHandledStart = -1;
                while (find.Execute(Replace: System.Type.Missing))
                {
                    // At most 5000 hits are processed.
                    if (guard++ >= 5000)
                        break;

                    // Once collapsed, the range searches on to the end of the document, so a hit
                    // past the target range ends the loop.
                    if (workingRange.End > targetRange.End)
                        break;

                    // A hit that does not start after the previous one ends the loop. The prose
                    // case below steps forward one character, so its next hit still passes this
                    // check.
                    if (workingRange.Start <= lastHandledStart)
                        break;
                    lastHandledStart = workingRange.Start;

                    string matched = workingRange.Text;
                    // Hits spanning breaks or cell markers, and hits already in ${…}$ form, are
                    // not changed.
                    if (!string.IsNullOrEmpty(matched) && matched.Length >= 2
                        && !matched.Contains("\r") && !matched.Contains("\n") && !matched.Contains('\a') && !matched.Contains('\v')
                        && !(matched.StartsWith("${") && matched.EndsWith("}$")))
                    {
                        string body = matched.Substring(1, matched.Length - 2).Trim();
                        if (body.Length > 0)
                        {
                            // Prose between two dollars is not a formula: step past the opening
                            // dollar and search again from there.
                            if (ContainsVietnameseProseOutsideTexText(body))
                            {
                                workingRange.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseStart);
                                workingRange.Move(Microsoft.Office.Interop.Word.WdUnits.wdCharacter, 1);
                                continue;
                            }

                            bool hasTexSyntax = false;
                            for (int i = 0; i < body.Length; i++)
                            {
                                if ("^_+-*/=()<>{}\\".IndexOf(body[i]) >= 0)
                                {
                                    hasTexSyntax = true;
                                    break;
                                }
                            }

                            // '$AB$' becomes '${AB}$', while '$x^2$' and '$(a)$' stay as they are
                            // because each holds a syntax character.
                            if (!hasTexSyntax)
                                workingRange.Text = "${" + body + "}$";
                        }
                    }

                    // Collapsing to the end continues after the hit, including after the two
                    // braces just added.
                    workingRange.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseEnd);
                }
            }
            catch
            {
                // ignore
            }
        }

    }
}
