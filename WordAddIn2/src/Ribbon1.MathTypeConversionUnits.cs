/*
 * Turns a Word region into character-offset units for converting $...$ TeX into MathType
 * equations, converts one range formula by formula, and records per-paragraph bold state.
 * BuildSafeMathTypeConversionUnits walks the region's tables, inline shapes and paragraphs whose
 * dollar signs do not pair up. It gives each such cell or paragraph its own unit flagged
 * UsePerFormulaFallback, and groups the remaining text into unflagged slices of around 70
 * formulas. ConvertRangePerFormulaSafely finds each $...$ in a range, selects it and runs the
 * MathType TeX toggle macro, counting and reporting progress through ref parameters and callbacks.
 * CaptureBoldSnapshot reads the range's flat Open XML and measures bold text per paragraph with
 * formula text masked out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Office.Tools.Ribbon;
using Word = Microsoft.Office.Interop.Word;

namespace WordAddIn2
{
    public partial class Ribbon1 : RibbonBase
    {
        /// <summary>
        /// Returns units sorted by Start with offsets clamped to targetRange; an empty or inverted
        /// range yields an empty list. Tables, inline shapes and odd-dollar paragraphs are recorded
        /// as excluded spans, and only the gaps between them are sliced into bulk units, so no span
        /// is converted both ways. Per-cell and per-paragraph units carry UsePerFormulaFallback =
        /// true; bulk slices carry false.
        /// </summary>
        private List<ConversionUnit> BuildSafeMathTypeConversionUnits(Word.Document doc, Word.Range targetRange)
        {
            List<ConversionUnit> units = new List<ConversionUnit>();
            int regionStart = targetRange.Start;
            int regionEnd = targetRange.End;
            if (regionEnd <= regionStart) return units;

            // Keyed by the table's start clamped to the region, so each table is recorded once
            // however many shapes or odd paragraphs lead to it.
            Dictionary<int, Word.Table> tableByStart = new Dictionary<int, Word.Table>();
            // Clamped spans of every inline shape, used later to cut table cells around the
            // shapes.
            List<Tuple<int, int>> shapeRanges = new List<Tuple<int, int>>();
            // Spans kept out of the bulk slices: whole tables, shapes outside tables and
            // odd-dollar paragraphs outside tables. They may overlap; the gap pass tolerates that.
            List<Tuple<int, int>> excludedRanges = new List<Tuple<int, int>>();

            int shapeCountInRegion = 0;
            // If the count cannot be read, it stays 0 and the shape pass is skipped.
            try { shapeCountInRegion = targetRange.InlineShapes.Count; } catch { }
            for (int si = 1; si <= shapeCountInRegion; si++)
            {
                try
                {
                    Word.Range sr = targetRange.InlineShapes[si].Range;
                    int sStart = sr.Start, sEnd = sr.End;
                    // Shapes wholly outside the region are ignored; the rest are clipped to its
                    // bounds.
                    if (sEnd <= regionStart || sStart >= regionEnd) continue;
                    sStart = Math.Max(regionStart, sStart);
                    sEnd = Math.Min(regionEnd, sEnd);
                    shapeRanges.Add(Tuple.Create(sStart, sEnd));

                    bool inTable = false;
                    // A failed Information lookup counts the shape as outside any table.
                    try { inTable = (bool)sr.Information[Word.WdInformation.wdWithInTable]; } catch { }
                    if (inTable)
                    {
                        // A shape inside a table sends the whole enclosing table to per-cell
                        // handling instead of excluding only the shape.
                        Word.Table t = sr.Tables[1];
                        int regTableStart = Math.Max(regionStart, t.Range.Start);
                        int regTableEnd = Math.Min(regionEnd, t.Range.End);
                        if (!tableByStart.ContainsKey(regTableStart))
                        {
                            tableByStart[regTableStart] = t;
                            excludedRanges.Add(Tuple.Create(regTableStart, regTableEnd));
                        }
                    }
                    else
                    {
                        // A shape outside any table is excluded on its own, splitting the
                        // surrounding text into separate gaps.
                        excludedRanges.Add(Tuple.Create(sStart, sEnd));
                    }
                }
                catch { }
            }

            try
            {
                // Tables that hold no inline shape are added here; tables already recorded by the
                // shape pass are skipped via the same clamped-start key.
                int tableCountInRegion = targetRange.Tables.Count;
                for (int ti = 1; ti <= tableCountInRegion; ti++)
                {
                    try
                    {
                        Word.Table t = targetRange.Tables[ti];
                        int regTableStart = Math.Max(regionStart, t.Range.Start);
                        int regTableEnd = Math.Min(regionEnd, t.Range.End);
                        if (tableByStart.ContainsKey(regTableStart)) continue;
                        tableByStart[regTableStart] = t;
                        excludedRanges.Add(Tuple.Create(regTableStart, regTableEnd));
                    }
                    catch { }
                }
            }
            catch { }

            // A cheap text pre-check: the slower paragraph-by-paragraph Find scan below runs only
            // when some line of the region has unbalanced or broken dollar signs.
            string regionText = "";
            try { regionText = targetRange.Text ?? ""; } catch { }
            bool hasOddLine = false;
            if (!string.IsNullOrEmpty(regionText) && regionText.Contains("$"))
            {
                // Char 7 is Word's end-of-cell marker in Range.Text, so each cell is checked as
                // its own line just as paragraphs are.
                string[] lines = regionText.Split(new char[] { '\r', '\n', (char)7 });
                foreach (string line in lines)
                {
                    if (HasOddOrBrokenDollarLine(line)) { hasOddLine = true; break; }
                }
            }

            if (hasOddLine)
            {
                // Dò từng đoạn có ký tự "$": đoạn có $ lẻ/hỏng nằm trong bảng thì đưa cả
                // bảng sang xử lý theo ô; nằm ngoài bảng thì tạo đơn vị per-formula riêng.
                try
                {
                    // p is the scan cursor, and lastParaStart stops one paragraph from being
                    // examined twice when it contains several dollar signs. At most 2000 Find
                    // calls are made.
                    int p = regionStart;
                    int lastParaStart = -1;
                    int iterGuard = 0;
                    while (p < regionEnd && iterGuard < 2000)
                    {
                        iterGuard++;
                        // Each pass searches from the cursor to the region end, with no wrap, for
                        // a literal dollar sign.
                        Word.Range prefRng = doc.Range(p, regionEnd);
                        Word.Find prefFind = prefRng.Find;
                        prefFind.ClearFormatting();
                        prefFind.MatchWildcards = false;
                        prefFind.Forward = true;
                        prefFind.Wrap = Word.WdFindWrap.wdFindStop;
                        prefFind.Text = "$";
                        object prefReplaceWith = Type.Missing, prefReplace = Type.Missing, prefMatchCase = Type.Missing;
                        object prefMatchWholeWord = Type.Missing, prefMatchWildcards = Type.Missing, prefMatchSoundsLike = Type.Missing;
                        object prefMatchAllWordForms = Type.Missing, prefForward = Type.Missing, prefWrap = Type.Missing;
                        object prefFormat = Type.Missing, prefReplaceAll = Type.Missing, prefMatchKashida = Type.Missing;
                        object prefMatchDiacritics = Type.Missing, prefMatchAlefHamza = Type.Missing;
                        // With every argument Type.Missing, Execute uses the settings already on
                        // the Find object; on success prefRng is redefined to the matched
                        // character, and on failure no dollar is left, so the scan ends.
                        if (!prefFind.Execute(ref prefReplaceWith, ref prefReplace, ref prefMatchCase, ref prefMatchWholeWord,
                                ref prefMatchWildcards, ref prefMatchSoundsLike, ref prefMatchAllWordForms, ref prefForward,
                                ref prefWrap, ref prefFormat, ref prefReplaceAll, ref prefMatchKashida,
                                ref prefMatchDiacritics, ref prefMatchAlefHamza))
                            break;

                        // Read before the paragraph lookup; the cursor is later advanced past both
                        // the match and its paragraph.
                        int prefMatchEnd = prefRng.End;
                        Word.Paragraph pp = null;
                        try { pp = prefRng.Paragraphs[1]; } catch { break; }
                        if (pp == null) break;
                        if (pp.Range.Start > lastParaStart)
                        {
                            lastParaStart = pp.Range.Start;
                            string ptText = pp.Range.Text ?? "";
                            // The paragraph mark and cell markers are trimmed before the
                            // odd-dollar test so they do not count as line content.
                            if (HasOddOrBrokenDollarLine(ptText.TrimEnd(new char[] { '\r', '\n', (char)7 })))
                            {
                                bool paraInTable = false;
                                try { paraInTable = (bool)pp.Range.Information[Word.WdInformation.wdWithInTable]; } catch { }
                                if (paraInTable)
                                {
                                    // Đẩy xuống per-cell như một bảng đầy đủ để tách đúng
                                    // ô nào thực sự có ký tự bất đối xứng.
                                    Word.Table pTable = pp.Range.Tables[1];
                                    // The table is treated as if it held a shape: it is recorded
                                    // for per-cell units and excluded from bulk slices, unless
                                    // already recorded.
                                    int regTableStart = Math.Max(regionStart, pTable.Range.Start);
                                    int regTableEnd = Math.Min(regionEnd, pTable.Range.End);
                                    if (!tableByStart.ContainsKey(regTableStart))
                                    {
                                        tableByStart[regTableStart] = pTable;
                                        excludedRanges.Add(Tuple.Create(regTableStart, regTableEnd));
                                    }
                                }
                                else
                                {
                                    // An odd paragraph outside a table is excluded together with
                                    // its paragraph mark, but its unit stops before that mark.
                                    // Example: a paragraph spanning 100 to 120 whose text ends in
                                    // \r gives an excluded span of 100 to 120 and a unit of 100 to
                                    // 119.
                                    int regParaStart = Math.Max(regionStart, pp.Range.Start);
                                    int regParaEnd = Math.Min(regionEnd, pp.Range.End);
                                    excludedRanges.Add(Tuple.Create(regParaStart, regParaEnd));
                                    int effEnd = regParaEnd - (ptText.EndsWith("\r") ? 1 : 0);
                                    // A paragraph left with only its paragraph mark gets no unit,
                                    // though it stays excluded.
                                    if (effEnd > regParaStart)
                                    {
                                        units.Add(new ConversionUnit
                                        {
                                            Start = regParaStart,
                                            End = effEnd,
                                            UsePerFormulaFallback = true
                                        });
                                    }
                                }
                            }
                        }
                        // Vẫn bảo đảm tiến con trỏ dò ngay cả khi paragraph.Start
                        // không tăng (paragraph hiện tại) — tránh vòng lặp vô hạn.
                        p = Math.Max(p + 1, Math.Max(prefMatchEnd, pp.Range.End));
                    }
                }
                catch { }
            }

            // Sorting by start lets each cell walk the shapes left to right and cut itself into
            // the pieces between them.
            shapeRanges.Sort(delegate (Tuple<int, int> a, Tuple<int, int> b) { return a.Item1.CompareTo(b.Item1); });

            // Bảng: mỗi ô có "$" thành đơn vị per-formula riêng, bỏ qua vùng hình inline.
            try
            {
                // Every table found by any of the three passes is split into per-cell units here.
                foreach (KeyValuePair<int, Word.Table> kvp in tableByStart)
                {
                    Word.Table t = kvp.Value;
                    try
                    {
                        foreach (Word.Cell cell in t.Range.Cells)
                        {
                            try
                            {
                                // cell.Range.End includes the end-of-cell marker, hence the -1.
                                // Both ends are clamped to the region.
                                int cs = Math.Max(regionStart, cell.Range.Start);
                                int ce = Math.Min(regionEnd, cell.Range.End - 1);
                                if (ce <= cs) continue;
                                // Strip trailing paragraph marks and cell markers so a unit ends
                                // on the last real character of the cell.
                                while (ce > cs)
                                {
                                    string tail = doc.Range(ce - 1, ce).Text ?? "";
                                    if (tail != "\r" && tail != ((char)7).ToString()) break;
                                    ce--;
                                }
                                if (ce <= cs) continue;
                                // A cell with no dollar sign produces no unit.
                                if (!((doc.Range(cs, ce).Text ?? "").Contains("$"))) continue;
                                int segS = cs;
                                // Cuts the cell around each overlapping shape. Example: cell 40 to
                                // 60 with a shape at 45 to 46 yields sub-units 40 to 45 and 46 to
                                // 60, each kept only if it contains a dollar sign.
                                foreach (Tuple<int, int> shape in shapeRanges)
                                {
                                    if (shape.Item2 <= cs || shape.Item1 >= ce) continue;
                                    if (shape.Item1 > segS) AddCellSubUnit(doc, segS, shape.Item1, units);
                                    segS = Math.Max(segS, shape.Item2);
                                }
                                if (ce > segS) AddCellSubUnit(doc, segS, ce, units);
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
            catch { }

            // Builds the complement of the excluded spans. Example: region 0 to 100 with excluded
            // 10 to 20, 15 to 30 and 50 to 60 gives gaps 0 to 10, 30 to 50 and 60 to 100.
            excludedRanges.Sort(delegate (Tuple<int, int> a, Tuple<int, int> b) { return a.Item1.CompareTo(b.Item1); });
            List<Tuple<int, int>> inlineSegments = new List<Tuple<int, int>>();
            int segCursor = regionStart;
            foreach (Tuple<int, int> seg in excludedRanges)
            {
                if (seg.Item1 > segCursor) inlineSegments.Add(Tuple.Create(segCursor, seg.Item1));
                // Only a span reaching further right moves the cursor, so overlapping or nested
                // excluded spans do not reopen a gap.
                if (seg.Item2 > segCursor) segCursor = seg.Item2;
            }
            // Text after the last excluded span forms the final gap.
            if (regionEnd > segCursor) inlineSegments.Add(Tuple.Create(segCursor, regionEnd));

            foreach (Tuple<int, int> seg in inlineSegments)
            {
                try
                {
                    Word.Range segRange = doc.Range(seg.Item1, seg.Item2);
                    string segText = segRange.Text ?? "";
                    // Counts $...$ pairs with no dollar sign, paragraph mark, line feed or bell
                    // inside; a gap with none gets no unit.
                    int fc = System.Text.RegularExpressions.Regex.Matches(segText, @"\$[^\$\r\n\a]+?\$").Count;
                    if (fc == 0) continue;
                    // Up to 70 pairs become one unit; above that, the gap is cut into
                    // paragraph-aligned slices.
                    if (fc <= 70)
                    {
                        // Segment nhỏ (tối đa 70 cặp $...$): convert một lần, thu hẹp từ đoạn
                        // chứa "$" đầu tiên đến đoạn chứa "$" cuối cùng.

                        int sliceStart = seg.Item1, sliceEnd = seg.Item2;
                        // Narrows the unit from the whole gap to run from the start of the
                        // paragraph holding the first dollar to the end of the paragraph holding
                        // the last. If either search fails, that side keeps the gap's bound.
                        try
                        {
                            // Tìm xuôi từ đầu seg để lấy đoạn chứa "$" đầu tiên.
                            Word.Range frontRng = doc.Range(seg.Item1, seg.Item2);
                            Word.Find frontFind = frontRng.Find;
                            frontFind.ClearFormatting();
                            frontFind.Text = "$";
                            frontFind.MatchWildcards = false;
                            frontFind.Forward = true;
                            frontFind.Wrap = Word.WdFindWrap.wdFindStop;
                            object ltReplaceWith = Type.Missing, ltReplace = Type.Missing, ltMatchCase = Type.Missing;
                            object ltMatchWholeWord = Type.Missing, ltMatchWildcards = Type.Missing, ltMatchSoundsLike = Type.Missing;
                            object ltMatchAllWordForms = Type.Missing, ltForward = Type.Missing, ltWrap = Type.Missing;
                            object ltFormat = Type.Missing, ltReplaceAll = Type.Missing, ltMatchKashida = Type.Missing;
                            object ltMatchDiacritics = Type.Missing, ltMatchAlefHamza = Type.Missing;
                            if (frontFind.Execute(ref ltReplaceWith, ref ltReplace, ref ltMatchCase, ref ltMatchWholeWord,
                                    ref ltMatchWildcards, ref ltMatchSoundsLike, ref ltMatchAllWordForms, ref ltForward,
                                    ref ltWrap, ref ltFormat, ref ltReplaceAll, ref ltMatchKashida,
                                    ref ltMatchDiacritics, ref ltMatchAlefHamza))
                                sliceStart = Math.Max(seg.Item1, frontRng.Paragraphs[1].Range.Start);

                            // Tìm ngược từ cuối seg để lấy đoạn chứa "$" cuối cùng.
                            Word.Range backRng = doc.Range(sliceStart, seg.Item2);
                            // Searches backward from the gap end, starting at the narrowed start,
                            // for the last dollar sign in the gap.
                            Word.Find backFind = backRng.Find;
                            backFind.ClearFormatting();
                            backFind.Text = "$";
                            backFind.MatchWildcards = false;
                            backFind.Forward = false;
                            backFind.Wrap = Word.WdFindWrap.wdFindStop;
                            object gtReplaceWith = Type.Missing, gtReplace = Type.Missing, gtMatchCase = Type.Missing;
                            object gtMatchWholeWord = Type.Missing, gtMatchWildcards = Type.Missing, gtMatchSoundsLike = Type.Missing;
                            object gtMatchAllWordForms = Type.Missing, gtForward = Type.Missing, gtWrap = Type.Missing;
                            object gtFormat = Type.Missing, gtReplaceAll = Type.Missing, gtMatchKashida = Type.Missing;
                            object gtMatchDiacritics = Type.Missing, gtMatchAlefHamza = Type.Missing;
                            if (backFind.Execute(ref gtReplaceWith, ref gtReplace, ref gtMatchCase, ref gtMatchWholeWord,
                                    ref gtMatchWildcards, ref gtMatchSoundsLike, ref gtMatchAllWordForms, ref gtForward,
                                    ref gtWrap, ref gtFormat, ref gtReplaceAll, ref gtMatchKashida,
                                    ref gtMatchDiacritics, ref gtMatchAlefHamza))
                                sliceEnd = Math.Min(seg.Item2, backRng.Paragraphs[1].Range.End);
                        }
                        catch { }
                        // One unflagged unit per small gap.
                        if (sliceEnd > sliceStart) units.Add(new ConversionUnit { Start = sliceStart, End = sliceEnd, UsePerFormulaFallback = false });
                    }
                    else
                    {
                        // Segment lớn: chia theo đoạn thành các lát khoảng 70 công thức,
                        // không cắt ngang một bảng.
                        int sliceStart = -1;
                        // sliceStart is -1 while no paragraph with a dollar sign has joined the
                        // current slice.
                        int sliceEnd = -1;
                        int sliceFormulaCount = 0;
                        // End of a table the slice is inside, clamped to the gap; -1 when not
                        // inside a table. It is set only on the first paragraph of a table.
                        int sliceTableEnd = -1;
                        foreach (Word.Paragraph para in segRange.Paragraphs)
                        {
                            int pStart = para.Range.Start;
                            int pEnd = Math.Min(seg.Item2, para.Range.End);
                            if (sliceTableEnd < 0)
                            {
                                bool inTable = false;
                                try { inTable = (bool)para.Range.Information[Word.WdInformation.wdWithInTable]; } catch { }
                                if (inTable) { try { sliceTableEnd = Math.Min(seg.Item2, para.Range.Tables[1].Range.End); } catch { } }
                            }
                            string pText = para.Range.Text ?? "";
                            int pCount = System.Text.RegularExpressions.Regex.Matches(pText, @"\$[^\$\r\n\a]+?\$").Count;
                            // A paragraph with a stray dollar but no complete pair still extends
                            // the slice, so its text stays inside some unit.
                            if (pCount > 0 || pText.Contains("$"))
                            {
                                if (sliceStart < 0) sliceStart = Math.Max(seg.Item1, pStart);
                                sliceEnd = pEnd;
                            }
                            sliceFormulaCount += pCount;
                            // Inside a table, no slice is closed until its last paragraph, so a
                            // slice never ends midway through the table.
                            if (sliceTableEnd > 0 && pEnd < sliceTableEnd) continue;
                            sliceTableEnd = -1;
                            // Closes the slice once it holds 70 or more pairs. Example: paragraphs
                            // with 40 and 35 pairs close one slice after the second paragraph,
                            // counting 75, and counting restarts at the next paragraph.
                            if (sliceFormulaCount >= 70 && sliceStart >= 0 && sliceEnd > sliceStart)
                            {
                                units.Add(new ConversionUnit { Start = sliceStart, End = sliceEnd, UsePerFormulaFallback = false });
                                sliceStart = -1;
                                sliceEnd = -1;
                                sliceFormulaCount = 0;
                            }
                        }
                        // The trailing slice under 70 pairs is kept only if its text still has a
                        // dollar sign.
                        if (sliceStart >= 0 && sliceEnd > sliceStart && (doc.Range(sliceStart, sliceEnd).Text ?? "").Contains("$"))
                            units.Add(new ConversionUnit { Start = sliceStart, End = sliceEnd, UsePerFormulaFallback = false });
                    }
                }
                catch { }
            }
            // Units were appended group by group (odd paragraphs, cells, then gap slices), so they
            // are put back in document order.
            units.Sort(delegate (ConversionUnit a, ConversionUnit b) { return a.Start.CompareTo(b.Start); });
            return units;
        }

        /// <summary>
        /// Adds a per-formula unit for a cell piece only when the piece is non-empty and contains a
        /// dollar sign.
        /// </summary>
        private static void AddCellSubUnit(Word.Document doc, int start, int end, List<ConversionUnit> units)
        {
            if (end <= start) return;
            if (!((doc.Range(start, end).Text ?? "").Contains("$"))) return;
            units.Add(new ConversionUnit { Start = start, End = end, UsePerFormulaFallback = true });
        }

        /// <summary>
        /// Converts one match at a time and resumes searching after it, so at most 2000 matches are
        /// handled per call. convertedCount is increased in place for each successful toggle, and
        /// wasCancelled is set only when the progress form reports cancellation.
        /// </summary>
        private void ConvertRangePerFormulaSafely(
            Microsoft.Office.Interop.Word.Application wordApp,
            Microsoft.Office.Interop.Word.Range targetRng,
            ref int convertedCount,
            int totalFormulas,
            FormProgressEquationToMathType progressForm,
            Action<int, int> onProgress,
            ref bool wasCancelled)
        {
            // Convert từng công thức inline $...$ bên trong vùng targetRng bằng lệnh
            // TeX Toggle của MathType; nếu vùng nằm gọn trong một ô thì giới hạn trong ô đó.

            Word.Document doc = targetRng.Document;
            // Scan cursor in document offsets. Each loop searches from here to the current limit.
            int currentPos = targetRng.Start;
            int guard = 0;
            Word.Cell cellConvertOnly = null;
            try
            {
                // A range lying in exactly one table cell is pinned to that cell, so a search can
                // never reach past the end-of-cell marker into the next cell.
                if ((bool)targetRng.Information[Word.WdInformation.wdWithInTable]
                    && targetRng.Cells.Count == 1)
                {
                    cellConvertOnly = targetRng.Cells[1];
                }
            }
            catch { }
            while (guard < 2000)
            {
                guard++;
                // Read again on every pass: Word ranges adjust to edits, so the limit follows text
                // changed by earlier conversions.
                int selectionEndLimit = targetRng.End;
                if (cellConvertOnly != null)
                {
                    try
                    {
                        // The -1 keeps the end-of-cell marker out of the search. Math.Max stops
                        // the limit from dropping below the cursor.
                        selectionEndLimit = Math.Min(
                            selectionEndLimit,
                            Math.Max(currentPos, cellConvertOnly.Range.End - 1));
                    }
                    catch { }
                }
                if (currentPos >= selectionEndLimit) break;
                if (progressForm != null && progressForm.IsCancelled)
                {
                    wasCancelled = true;
                    break;
                }

                Word.Range searchRange = doc.Range(currentPos, selectionEndLimit);
                Word.Find find = searchRange.Find;
                find.ClearFormatting();
                // Word wildcard pattern: a dollar, then one or more characters other than codes 11
                // and 13 and the dollar sign, then a closing dollar.
                find.Text = @"\$([!^11^13\$]@)\$";
                find.MatchWildcards = true;
                find.Forward = true;
                find.Wrap = Word.WdFindWrap.wdFindStop;

                object replaceWith = Type.Missing, replace = Type.Missing, matchCase = Type.Missing;
                object matchWholeWord = Type.Missing, matchWildcards = Type.Missing, matchSoundsLike = Type.Missing;
                object matchAllWordForms = Type.Missing, forward = Type.Missing, wrap = Type.Missing;
                object format = Type.Missing, replaceAll = Type.Missing, matchKashida = Type.Missing;
                object matchDiacritics = Type.Missing, matchAlefHamza = Type.Missing;

                bool found = find.Execute(ref replaceWith, ref replace, ref matchCase, ref matchWholeWord,
                    ref matchWildcards, ref matchSoundsLike, ref matchAllWordForms, ref forward,
                    ref wrap, ref format, ref replaceAll, ref matchKashida,
                    ref matchDiacritics, ref matchAlefHamza);
                // No further match before the limit ends the scan.
                if (!found) break;

                // On success Find redefines searchRange to the match itself, so these are the
                // match bounds.
                int mStart = searchRange.Start;
                int mEnd = searchRange.End;
                string foundText = searchRange.Text ?? "";
                string tTrim = foundText.Trim();

                // The text is checked again before converting: it must start with a dollar sign
                // and contain no paragraph mark, line feed, cell marker or vertical tab.
                if (tTrim.Length >= 2 &&
                    (tTrim.StartsWith("$") || tTrim.StartsWith("${")) &&
                    !foundText.Contains("\r") && !foundText.Contains("\n") && !foundText.Contains("\a") && !foundText.Contains("\v"))
                {
                    // For ${...}$ both the braces and the dollars are stripped; otherwise only the
                    // outer dollars. Example: "${a+b}$" gives "a+b" and "$x^2$" gives "x^2".
                    string body = (tTrim.StartsWith("${") && tTrim.EndsWith("}$") && tTrim.Length >= 4)
                        ? tTrim.Substring(2, tTrim.Length - 4)
                        : tTrim.Substring(1, tTrim.Length - 2);
                    // Bodies that ContainsVietnameseProseOutsideTexText flags are skipped, and the
                    // search resumes one character after the match start.
                    if (ContainsVietnameseProseOutsideTexText(body))
                    {
                        // Công thức chứa chữ tiếng Việt ngoài lệnh \text{}: bỏ qua, không convert.
                        currentPos = Math.Max(currentPos + 1, mStart + 1);
                        continue;
                    }
                    try
                    {
                        // The match is selected because the macro acts on the current selection.
                        wordApp.ScreenUpdating = false;
                        searchRange.Select();
                        // Runs the MathType TeX toggle macro by name on the selection. Only a run
                        // that does not throw is counted and reported.
                        wordApp.Run("MTCommand_TeXToggle");
                        convertedCount++;
                        if (progressForm != null) progressForm.UpdateProgress(convertedCount, totalFormulas, null, tTrim);
                        if (onProgress != null) onProgress(convertedCount, totalFormulas);
                        // Resumes one character past the match start, not at mEnd, because mEnd
                        // was read before the toggle changed the text there.
                        currentPos = Math.Max(currentPos + 1, mStart + 1);
                        continue;
                    }
                    catch { }
                    finally
                    {
                        // Screen updating is switched off again after every attempt, whether it
                        // succeeded or threw.
                        try { wordApp.ScreenUpdating = false; } catch { }
                    }
                }
                // Unconverted matches, including toggles that threw, are stepped over by their
                // full length, and the cursor always moves forward by at least one character.
                currentPos = Math.Max(currentPos + 1, mEnd);
            }
        }

        // Chụp trạng thái chữ đậm của từng đoạn (phần ngoài công thức) trong vùng.
        private List<ParaBoldSnapshot> CaptureBoldSnapshot(Word.Range targetRange)
        {
            // A null range gives null, while empty XML gives an empty list from the helper, so
            // callers can tell the two apart.
            if (targetRange == null) return null;
            return ExtractParagraphBoldSnapshots(targetRange.WordOpenXML);
        }

        /// <summary>
        /// Returns one snapshot per w:p under the first w:body, in document order, table-cell
        /// paragraphs included and text-box paragraphs excluded. Paragraphs with no text still
        /// yield a snapshot with zero counts. Malformed XML makes XDocument.Parse throw, and
        /// nothing here catches it.
        /// </summary>
        private static List<ParaBoldSnapshot> ExtractParagraphBoldSnapshots(string flatOpcXml)
        {
            List<ParaBoldSnapshot> result = new List<ParaBoldSnapshot>();
            if (string.IsNullOrEmpty(flatOpcXml)) return result;
            System.Xml.Linq.XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
            System.Xml.Linq.XDocument doc = System.Xml.Linq.XDocument.Parse(flatOpcXml);
            System.Xml.Linq.XElement body = doc.Descendants(w + "body").FirstOrDefault();
            if (body == null) return result;
            foreach (System.Xml.Linq.XElement p in body.Descendants(w + "p"))
            {
                // Paragraphs inside text boxes are left out, matching the run filter below.
                if (p.Ancestors(w + "txbxContent").Any()) continue;

                List<Tuple<string, bool>> tokens = new List<Tuple<string, bool>>();
                StringBuilder paraTextForMask = new StringBuilder();
                foreach (System.Xml.Linq.XElement r in p.Descendants(w + "r"))
                {
                    // Runs inside embedded objects, VML pictures or text boxes are not part of the
                    // paragraph's own text.
                    if (r.Ancestors(w + "object").Any() ||
                        r.Ancestors(w + "pict").Any() ||
                        r.Ancestors(w + "txbxContent").Any()) continue;
                    // Only the direct w:t text of a run counts; runs with no text, such as pure
                    // breaks or tabs, are dropped.
                    string tText = string.Concat(r.Elements(w + "t").Select(t => t.Value));
                    if (string.IsNullOrEmpty(tText)) continue;
                    bool runBold = false;
                    System.Xml.Linq.XElement rPr = r.Element(w + "rPr");
                    if (rPr != null)
                    {
                        System.Xml.Linq.XElement boldEl = rPr.Element(w + "b");
                        if (boldEl != null)
                        {
                            string val = (string)boldEl.Attribute(w + "val");
                            // A w:b with no val, or any val other than "0" or "false"
                            // (case-insensitive), counts as bold.
                            runBold = string.IsNullOrEmpty(val) || (val != "0" && !string.Equals(val, "false", System.StringComparison.OrdinalIgnoreCase));
                        }
                    }
                    tokens.Add(Tuple.Create(tText, runBold));
                    paraTextForMask.Append(tText);
                }

                string fullParaText = paraTextForMask.ToString();
                bool[] isMathMask = new bool[fullParaText.Length];
                // Marks characters inside $$...$$, $...$, \[...\] and \(...\) so formula text
                // never counts toward boldness. Unlike the conversion search, $...$ here may span
                // line feeds.
                MatchCollection matches = Regex.Matches(fullParaText, @"\$\$[\s\S]*?\$\$|\$[^\$]+?\$|\\\[[\s\S]*?\\\]|\\\([\s\S]*?\\\)");
                foreach (Match m in matches)
                {
                    for (int x = m.Index; x < m.Index + m.Length && x < isMathMask.Length; x++)
                    {
                        isMathMask[x] = true;
                    }
                }

                // Example: a bold run "Ex 1. " followed by a plain run "Find $x$" gives 8 non-math
                // non-whitespace characters, 4 of them bold, PlainKey "Ex1.Find", fragment "Ex
                // 1.", HasAnyBold true and IsAllBold false.
                int nonMathChars = 0;
                int boldChars = 0;
                StringBuilder committedTextBuilder = new StringBuilder();
                List<string> boldFrags = new List<string>();
                StringBuilder currentBoldBuilder = new StringBuilder();

                int charIdx = 0;
                // charIdx walks the concatenated run text in step with the mask, so token
                // boundaries do not shift it.
                foreach (Tuple<string, bool> tk in tokens)
                {
                    string tText = tk.Item1;
                    bool tBold = tk.Item2;
                    for (int i = 0; i < tText.Length; i++)
                    {
                        char c = tText[i];
                        // Math characters neither count nor end a bold fragment, so bold text on
                        // both sides of a formula joins into one fragment.
                        if (charIdx < isMathMask.Length && isMathMask[charIdx])
                        {
                            charIdx++;
                            continue; // Bỏ qua hoàn toàn ký tự nằm trong phạm vi công thức
                        }

                        // Counts and PlainKey use only non-whitespace characters, so spacing
                        // differences do not change the key.
                        if (!char.IsWhiteSpace(c))
                        {
                            nonMathChars++;
                            committedTextBuilder.Append(c);
                            if (tBold)
                            {
                                boldChars++;
                            }
                        }

                        // Whitespace inside a bold run is kept in the fragment, and the outer ends
                        // are trimmed when it is flushed.
                        if (tBold)
                        {
                            currentBoldBuilder.Append(c);
                        }
                        else
                        {
                            // A non-bold, non-math character closes the current bold fragment.
                            if (currentBoldBuilder.Length > 0)
                            {
                                string fragVal = currentBoldBuilder.ToString().Trim();
                                // At most 25 fragments are kept per paragraph; later ones are
                                // dropped, though their characters still count.
                                if (fragVal.Length >= 1 && boldFrags.Count < 25)
                                {
                                    boldFrags.Add(fragVal);
                                }
                                currentBoldBuilder.Clear();
                            }
                        }
                        charIdx++;
                    }
                }
                // Flushes a bold fragment that runs to the end of the paragraph.
                if (currentBoldBuilder.Length > 0)
                {
                    string fragVal = currentBoldBuilder.ToString().Trim();
                    if (fragVal.Length >= 1 && boldFrags.Count < 25)
                    {
                        boldFrags.Add(fragVal);
                    }
                }
                // A paragraph holding only formulas or whitespace has NonMathCharCount 0 and is
                // never all bold.
                bool isAllBold = (nonMathChars > 0 && boldChars >= nonMathChars);
                result.Add(new ParaBoldSnapshot
                {
                    PlainKey = committedTextBuilder.ToString(),
                    NonMathCharCount = nonMathChars,
                    BoldCharCount = boldChars,
                    HasAnyBold = boldChars > 0,
                    IsAllBold = isAllBold,
                    BoldFragments = boldFrags
                });
            }
            return result;
        }
    }
}
