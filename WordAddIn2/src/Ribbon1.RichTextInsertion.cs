/*
 * Inserts answer text into a Word range: HTML tables and pipe-delimited markdown rows become
 * bordered Word tables, and all other lines become plain paragraphs. InsertRichTextWithTables is
 * the entry point. HTML tables go in through a temporary HTML file and InsertFile, and
 * AdvanceRangeAfterInsertedTables then moves the caller's range past them; text around the tables
 * flows through InsertPlainOrMarkdownBlock. That single Word.Range is mutated in place, and every
 * step collapses it to its end before inserting, so later text lands after earlier text.
 * ExecuteLatexToMathTypeOnInsertedRange later rebuilds the inserted span from its start and tail
 * length, turns leftover pipe paragraphs into tables, widens the span over those tables and hands
 * it on for conversion. The file also draws numbered answer tables and keeps a per-day free OCR
 * page count and an API key in the current user's registry.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Office.Tools.Ribbon;
using Word = Microsoft.Office.Interop.Word;
using Microsoft.Win32;
using PdfiumViewer;
using System.Linq;
using Jint;
using System.Xml.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using IOFile = System.IO.File;
using System.IO.Compression;

namespace WordAddIn2
{
    public partial class Ribbon1
    {
        /// <summary>
        /// Vẽ bảng đáp án chuyên nghiệp chia tối đa 15 câu / 1 hàng để không bị tràn khổ giấy trang tài liệu.
        /// </summary>
        private void DrawMasterTable(Word.Document doc, string partName, List<string> keys, int startQ)
        {
            // The part title goes into a paragraph added at the end of the document, bold and
            // blue. A paragraph is then added after it so the first table starts below the title.
            Word.Paragraphs paras = doc.Content.Paragraphs;
            Word.Paragraph para = paras.Add(Type.Missing);
            para.Range.Text = partName;
            para.Range.Font.Bold = 1;
            para.Range.Font.ColorIndex = Word.WdColorIndex.wdBlue;
            para.Range.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphLeft;
            para.Range.InsertParagraphAfter();

            int chunkSize = 15; // Mỗi hàng cách ra tối đa 15 câu
            int totalQ = keys.Count;
            // This is the number of table chunks. For example, 32 keys with chunkSize 15 gives
            // ceil(2.13) = 3 tables holding 15, 15 and 2 questions. An empty keys list gives no
            // tables, only the title.
            int numTables = (int)Math.Ceiling((double)totalQ / chunkSize);

            for (int tIndex = 0; tIndex < numTables; tIndex++)
            {
                // The last chunk holds the remainder. With 32 keys at tIndex 2 this is 32 - 30 = 2
                // answer columns, plus the label column.
                int qInRow = Math.Min(chunkSize, totalQ - tIndex * chunkSize);
                
                // Tạo bảng 2 hàng X (qInRow + 1 cột công)
                Word.Table tbl = doc.Tables.Add(doc.Content.Paragraphs.Last.Range, 2, qInRow + 1, Type.Missing, Type.Missing);
                tbl.Borders.Enable = 1; // Kẻ khung chữ nhật bảng
                tbl.Range.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;

                // Điền Header Hàng
                tbl.Cell(1, 1).Range.Text = "Câu";
                tbl.Cell(2, 1).Range.Text = "Đáp án";
                tbl.Cell(1, 1).Range.Font.Bold = 1;
                tbl.Cell(2, 1).Range.Font.Bold = 1;

                // Nhồi chữ số thứ tự và đáp án tương ứng tự động
                for (int i = 0; i < qInRow; i++)
                {
                    // globalOrder indexes keys across all chunks. With startQ 1, the first cell of
                    // chunk 1 (tIndex 1, i 0) is labelled 16 and shows keys[15].
                    int globalOrder = tIndex * chunkSize + i;
                    tbl.Cell(1, i + 2).Range.Text = (startQ + globalOrder).ToString();
                    tbl.Cell(2, i + 2).Range.Text = keys[globalOrder];
                    tbl.Cell(2, i + 2).Range.Font.Bold = 1;
                }

                // Tự nhồi cột co giãn vừa bề ngang trang Word
                tbl.AutoFitBehavior(Word.WdAutoFitBehavior.wdAutoFitWindow);
                
                // Tạo ô trống hở xuống dòng cuối bảng
                doc.Content.InsertParagraphAfter();
            }
        }

        /// <summary>
        /// Phân tích "a | b | c" thành từng ô — có dấu "|" trong $...$ (vd. m\space\text{|}D\vec v\text{|}) được giữ lại thay vì bị tách sai.
        /// </summary>
        private static string[] SplitMarkdownTableCells(string trimmedLine)
        {
            // Null or empty input gives zero cells, which IsMarkdownTableDataRow and
            // ProcessSingleTable both treat as no row.
            if (string.IsNullOrEmpty(trimmedLine))
                return new string[0];

            // Only one leading and one trailing pipe are removed, so "| a | b |" gives two cells
            // and not empty outer cells.
            string inner = trimmedLine.Trim();
            if (inner.StartsWith("|"))
                inner = inner.Substring(1);
            if (inner.EndsWith("|"))
                inner = inner.Substring(0, inner.Length - 1);

            var cells = new List<string>();
            var sb = new StringBuilder();
            bool inDollar = false;
            for (int i = 0; i < inner.Length; i++)
            {
                char c = inner[i];
                // A character right after a backslash is literal, so "\|" stays in the cell and
                // "\$" does not toggle math. The backslash itself is kept in the cell text.
                bool escaped = i > 0 && inner[i - 1] == '\\';
                // Every unescaped dollar toggles math mode, so a pipe between a pair, as in
                // "$|x|$", stays inside the cell. An odd number of dollars keeps the rest of the
                // line in the current cell.
                if (c == '$' && !escaped)
                {
                    inDollar = !inDollar;
                    sb.Append(c);
                    continue;
                }
                if (c == '|' && !inDollar && !escaped)
                {
                    cells.Add(sb.ToString().Trim());
                    sb.Clear();
                    continue;
                }
                sb.Append(c);
            }
            // The last cell is added after the loop, so "a | b" gives ["a", "b"] and a line with
            // no pipe gives a single cell.
            cells.Add(sb.ToString().Trim());
            return cells.ToArray();
        }

        /// <summary>
        /// Dòng bảng markdown dạng "| a | b |" — phải có ít nhất 2 ô, và không bị nhầm với dòng toán "|x|" đơn lẻ hoặc dòng toán dài có dấu | trong $...$.
        /// </summary>
        private static bool IsMarkdownTableDataRow(string trimmedLine)
        {
            if (string.IsNullOrEmpty(trimmedLine)) return false;
            // Both ends must be pipes and the line must be longer than two characters, so "|" and
            // "||" are rejected.
            if (!trimmedLine.StartsWith("|") || !trimmedLine.EndsWith("|") || trimmedLine.Length <= 2)
                return false;
            // Separator rows such as "|---|:--:|" contain only spaces, pipes, dashes and colons,
            // so they are not data rows.
            if (Regex.IsMatch(trimmedLine, @"^[\s\|\-\:]+$"))
                return false;
            // At least two cells are required, so "|x|" (one cell "x") and "| $|a|$ |" (one cell
            // holding the math) stay as text.
            return SplitMarkdownTableCells(trimmedLine).Length >= 2;
        }

        /// <summary>
        /// Only the content of each td or th cell is rewritten, and inside it only the $...$ spans.
        /// Text outside cells and outside math passes through unchanged.
        /// </summary>
        private static string EscapeMathAnglesInHtmlTable(string html)
        {
            if (string.IsNullOrEmpty(html)) return html;
            // Inside each td/th cell, any $...$ span has its bare < and > turned into &lt; and
            // &gt;, so Word's HTML import does not read "$a<b$" as a tag. Known formatting tags
            // such as <sup> or <br/> are swapped for numbered placeholders first and put back
            // afterwards. For example "$x<sup>2</sup><y$" becomes "$x<sup>2</sup>&lt;y$".
            return Regex.Replace(html, @"(?is)(<(?:td|th)\b[^>]*>)(.*?)(</(?:td|th)>)", m => {
                string cellContent = m.Groups[2].Value;
                // The match is lazy and cannot contain a dollar, so dollars pair up from left to
                // right within a cell.
                string escapedContent = Regex.Replace(cellContent, @"\$([^\$]+?)\$", mm => {
                    var protectedTags = new List<string>();
                    string result = Regex.Replace(mm.Value, @"</?(?:br\s*/?|b|i|u|sub|sup|p|span|strong|em|div)(?:\s[^>]*)?>",
                        tagM => {
                            protectedTags.Add(tagM.Value);
                            // Each protected tag is stored by index, and the placeholder carries
                            // that index so the tag can be put back after the angle brackets are
                            // escaped.
                            return $"___HTMLTAG_{protectedTags.Count - 1}___";
                        }, RegexOptions.IgnoreCase);
                    result = result.Replace("<", "&lt;").Replace(">", "&gt;");
                    return Regex.Replace(result, @"___HTMLTAG_(\d+)___", tagRef => {
                        int idx = int.Parse(tagRef.Groups[1].Value);
                        // A placeholder index outside the list is left as literal text rather than
                        // throwing.
                        return idx >= 0 && idx < protectedTags.Count ? protectedTags[idx] : tagRef.Value;
                    });
                });
                return m.Groups[1].Value + escapedContent + m.Groups[3].Value;
            });
        }

        /// <summary>
        /// Applies single borders, zero cell spacing and fit-to-window, then optional centring and
        /// an optional bold grey first row. Everything runs in one try, so a COM error at any step
        /// silently skips the steps after it.
        /// </summary>
        private static void StyleInsertedWordTable(Word.Table tbl, bool centerTable, bool boldFirstRow = false)
        {
            if (tbl == null) return;
            try
            {
                tbl.Spacing = 0f;
                tbl.Borders.Enable = 1;
                tbl.Borders.InsideLineStyle = Word.WdLineStyle.wdLineStyleSingle;
                tbl.Borders.OutsideLineStyle = Word.WdLineStyle.wdLineStyleSingle;
                tbl.AutoFitBehavior(Word.WdAutoFitBehavior.wdAutoFitWindow);
                if (centerTable)
                {
                    tbl.Rows.Alignment = Word.WdRowAlignment.wdAlignRowCenter;
                    tbl.Range.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
                }
                // Word rows are 1-based, so Rows[1] is the first row.
                if (boldFirstRow && tbl.Rows.Count > 0)
                {
                    tbl.Rows[1].Range.Font.Bold = 1;
                    tbl.Rows[1].Range.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
                    tbl.Rows[1].Shading.BackgroundPatternColor = Word.WdColor.wdColorGray10;
                }
            }
            catch { }
        }

        /// <summary>
        /// InsertFile theo HTML: chữ sau bảng bị kéo theo định dạng bảng (căn giữa, đậm đôi nháp)
        /// nhưng rng vẫn tham chiếu đầu bảng → cleanup xóa lộn vào bảng. Đẩy rng sau bảng + reset căn lề trái.
        /// </summary>
        private static void AdvanceRangeAfterInsertedTables(Word.Document doc, Word.Range rng, int insertAt, int tailChars, bool centerTable)
        {
            // tailChars is the number of characters that followed the insertion point before
            // InsertFile ran. Content end minus tailChars therefore marks where the imported
            // content ends. For example, end 200 with insertAt 100 gives tailChars 100; if the
            // import grows the end to 500, safeEnd is 400.
            if (doc == null || rng == null) return;

            int rangeEnd = doc.Content.End;
            // safeEnd never falls before the range's current end and is clamped to the content
            // end.
            int safeEnd = Math.Max(rng.End, rangeEnd - tailChars);
            if (safeEnd > rangeEnd) safeEnd = rangeEnd;

            Word.Table lastTable = null;
            try
            {
                // If the range sits inside a table after the import, that table is the first
                // candidate for the last inserted table.
                if ((bool)rng.get_Information(Word.WdInformation.wdWithInTable) && rng.Tables.Count > 0)
                    lastTable = rng.Tables[1];
            }
            catch { }

            try
            {
                // The window runs from one character before insertAt to one past safeEnd, so
                // tables touching either edge are found and styled.
                int scanFrom = Math.Max(0, insertAt - 1);
                int scanTo = Math.Min(rangeEnd, Math.Max(scanFrom, safeEnd + 1));
                Word.Range scan = doc.Range(scanFrom, scanTo);
                for (int i = 1; i <= scan.Tables.Count; i++)
                {
                    Word.Table t = scan.Tables[i];
                    StyleInsertedWordTable(t, centerTable, boldFirstRow: false);
                    // The table that ends furthest down is kept, so with several imported tables
                    // the range moves past the last one.
                    if (lastTable == null || t.Range.End > lastTable.Range.End)
                        lastTable = t;
                }
            }
            catch { }

            // Nếu quét theo vùng vừa chèn không thấy bảng, quét ngược vài bảng cuối trong document;
            // bảng nào bắt đầu trong vùng vừa chèn thì coi như bảng của HTML vừa insert.
            if (lastTable == null)
            {
                try
                {
                    int totalTables = doc.Tables.Count;
                    // As a fallback only the last six tables are checked (totalTables down to
                    // totalTables - 5). One counts if it starts within the insert window widened
                    // by two characters on each side.
                    int scanFromTable = Math.Max(1, totalTables - 5);
                    for (int iT = totalTables; iT >= scanFromTable; iT--)
                    {
                        Word.Table t = doc.Tables[iT];
                        if (t.Range.Start >= Math.Max(0, insertAt - 2) && t.Range.Start <= Math.Min(rangeEnd, safeEnd + 2))
                        {
                            StyleInsertedWordTable(t, centerTable, boldFirstRow: false);
                            if (lastTable == null || t.Range.End > lastTable.Range.End)
                                lastTable = t;
                        }
                    }
                }
                catch { }
            }

            if (lastTable != null)
            {
                StyleInsertedWordTable(lastTable, centerTable, boldFirstRow: false);
                // safeEnd is pushed to the table's end, so the range lands after the table even
                // when the tail estimate pointed inside it.
                safeEnd = Math.Max(safeEnd, lastTable.Range.End);
            }

            // The position is clamped to content end minus one, the last spot before the
            // document's final paragraph mark.
            int newStart = Math.Min(Math.Max(0, doc.Content.End - 1), Math.Max(0, safeEnd));
            rng.SetRange(newStart, newStart);

            try
            {
                // If the computed position is still inside a table, for example inside the last
                // cell, the range jumps to that table's end.
                if (lastTable != null && (bool)rng.get_Information(Word.WdInformation.wdWithInTable))
                {
                    int afterTblEnd = Math.Min(Math.Max(0, doc.Content.End - 1), lastTable.Range.End);
                    rng.SetRange(afterTblEnd, afterTblEnd);
                }
            }
            catch { }

            try
            {
                // Text after an imported table picks up the table's centring, so the paragraph at
                // the new position is reset to left alignment.
                rng.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphLeft;
            }
            catch { }
        }

        /// <summary>
        /// Adds a paragraph break at the range's end and leaves the range collapsed after it and
        /// left-aligned. Text inserted next therefore starts in a fresh paragraph below any table.
        /// </summary>
        private static void EnsureTrailingParagraphAfterTable(Word.Document doc, Word.Range rng)
        {
            if (doc == null || rng == null) return;
            try
            {
                rng.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                rng.InsertAfter("\r\n");
                rng.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                rng.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphLeft;
            }
            catch { }
        }

        /// <summary>
        /// Splits on CR and LF with empty entries removed, so blank lines disappear. Consecutive
        /// markdown rows are gathered as tab-separated lines and become one Word table when a text
        /// line or the end of input arrives. Text lines are buffered and inserted before a table
        /// starts or at the end.
        /// </summary>
        private void InsertPlainOrMarkdownBlock(Word.Range rng, string text)
        {
            if (rng == null || string.IsNullOrEmpty(text)) return;

            Word.Document doc = rng.Document;
            string[] lines = text.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            bool isTable = false;
            StringBuilder currentBlock = new StringBuilder();
            StringBuilder currentTable = new StringBuilder();

            foreach (var line in lines)
            {
                string trimmed = line.Trim();
                // Separator rows are skipped completely. They neither end a table block nor appear
                // as text.
                if (Regex.IsMatch(trimmed, @"^[\s\|\-\:]+$") && trimmed.Contains("|")) continue;

                if (IsMarkdownTableDataRow(trimmed))
                {
                    if (!isTable)
                    {
                        // Text collected before the first table row is inserted first, so the
                        // table comes after it in the document.
                        if (currentBlock.Length > 0)
                        {
                            rng.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                            rng.InsertAfter(currentBlock.ToString().TrimEnd('\r', '\n') + "\r\n");
                            rng.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                            currentBlock.Clear();
                        }
                        isTable = true;
                    }

                    string[] rowCells = SplitMarkdownTableCells(trimmed);
                    // Cells are joined with tabs to match the tab separator that
                    // FlushMarkdownTable passes to ConvertToTable.
                    currentTable.Append(string.Join("\t", rowCells)).Append("\r\n");
                    continue;
                }

                // Any non-table line ends the current table block, which is converted before the
                // line is buffered.
                if (isTable) { FlushMarkdownTable(); isTable = false; }
                currentBlock.Append(line).Append("\r\n");
            }

            if (isTable) FlushMarkdownTable();
            if (currentBlock.Length > 0)
            {
                rng.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                rng.InsertAfter(currentBlock.ToString().TrimEnd('\r', '\n') + "\r\n");
                rng.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
            }

            // This local function shares rng, doc and currentTable with the loop above. Clearing
            // currentTable first keeps rows of one table out of the next.
            void FlushMarkdownTable()
            {
                string tableText = currentTable.ToString();
                currentTable.Clear();
                if (string.IsNullOrEmpty(tableText)) return;

                rng.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                // startPos and endPos bracket the inserted tab text, because InsertAfter on the
                // collapsed range extends it over the new characters.
                int startPos = rng.End;
                rng.InsertAfter(tableText);
                int endPos = rng.End;
                try
                {
                    Word.Range tableRng = doc.Range(startPos, endPos);
                    Word.Table tbl = tableRng.ConvertToTable(
                        Word.WdTableFieldSeparator.wdSeparateByTabs,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    StyleInsertedWordTable(tbl, true, boldFirstRow: false);
                    // The range moves to the new table's end, clamped to content end minus one, so
                    // the trailing paragraph goes below the table.
                    int restoreAt = Math.Min(Math.Max(0, doc.Content.End - 1), tbl.Range.End);
                    rng.SetRange(restoreAt, restoreAt);
                }
                catch
                {
                    // If conversion fails, the tab-separated text stays as plain lines and
                    // insertion continues after it.
                    rng.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                }

                // Sau bảng luôn thêm một đoạn trống để rng nằm dưới bảng, chữ chèn tiếp theo không bị dính vào bảng.
                EnsureTrailingParagraphAfterTable(doc, rng);
            }
        }


        /// <summary>
        /// Xử lý chuỗi kết quả trả về từ Dify/Gemini để chèn vào Word.
        /// Bắt được hoàn hảo các định dạng bảng chặt chẽ bắt đầu và kết thúc bằng dấu '|'.
        /// </summary>
        public void InsertRichTextWithTables(Word.Range rng, string text)
        {
            // Null range or empty text does nothing.
            if (rng == null || string.IsNullOrEmpty(text)) return;
            Word.Document doc = rng.Document;
            // Text before lastIndex is already in the document, so a failure inserts only the rest.
            int lastIndex = 0;
            try
            {
                // Text is normalized before table detection, so the HTML test and the markdown
                // parsing see the normalized form.
                text = LatexNormalizer.NormalizeDocumentText(text);
                // Any HTML table switches the whole input to the HTML path. Text between tables
                // still goes through InsertPlainOrMarkdownBlock, but the joining of line breaks
                // inside $...$ further down applies only to the non-HTML path.
                if (Regex.Match(text, @"(?is)<table.*?>.*?</table>").Success)
                {
                    foreach (Match tableMatch in Regex.Matches(text, @"(?is)<table.*?>.*?</table>"))
                    {
                        string before = text.Substring(lastIndex, tableMatch.Index - lastIndex);
                        if (!string.IsNullOrWhiteSpace(before))
                            InsertPlainOrMarkdownBlock(rng, before);
                        // lastIndex moves to the table start once the preceding text is in. If
                        // this table fails, the catch re-inserts the raw table HTML and everything
                        // after it.
                        lastIndex = tableMatch.Index;

                        string tblHtml = EscapeMathAnglesInHtmlTable(LatexNormalizer.NormalizeHtmlTables(tableMatch.Value));
                        // Every opening table tag, nested ones included, is replaced with fixed
                        // attributes: border, padding, collapsed borders, full width and centred
                        // text.
                        tblHtml = Regex.Replace(tblHtml, @"(?is)<table\b[^>]*>", "<table border='1' cellpadding='4' cellspacing='0' style='border-collapse:collapse; width:100%; text-align:center;'>");
                        // The HTML goes to a uniquely named temp file written as UTF-8 with a
                        // charset meta tag, so non-ASCII text is read correctly by InsertFile.
                        string tempHtmlPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".html");
                        string fullHtml = $"<html><head><meta charset='utf-8'></head><body style=\"font-family:'Times New Roman', serif;\">{tblHtml}</body></html>";
                        File.WriteAllText(tempHtmlPath, fullHtml, Encoding.UTF8);

                        rng.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                        int insertAt = rng.Start;
                        // The tail length is measured before InsertFile.
                        // AdvanceRangeAfterInsertedTables then subtracts it from the new content
                        // end to find where the import stopped.
                        int tailChars = Math.Max(0, doc.Content.End - insertAt);
                        rng.InsertFile(tempHtmlPath);
                        // The temp file is deleted at once; a failed delete is ignored and does
                        // not stop insertion.
                        try { File.Delete(tempHtmlPath); } catch { }
                        AdvanceRangeAfterInsertedTables(doc, rng, insertAt, tailChars, centerTable: true);
                        // lastIndex moves past the table only after it is fully placed and styled.
                        lastIndex = tableMatch.Index + tableMatch.Length;
                    }

                    // If nothing but whitespace follows the last table, an empty paragraph is
                    // still added, so the range does not remain next to the table.
                    string rest = text.Substring(lastIndex);
                    if (!string.IsNullOrWhiteSpace(rest))
                        InsertPlainOrMarkdownBlock(rng, rest);
                    else
                        EnsureTrailingParagraphAfterTable(doc, rng);
                    return;
                }

                // Bắt định dạng LaTeX: $x^2 + y=0$ (có thể bị xuống dòng giữa 2 dấu $), gộp lại thành một dòng
                text = Regex.Replace(text, @"\$([^\$]+?)\$", m => m.Value.Replace("\r\n", " ").Replace("\n", " "));

                // Tách văn bản theo dòng để phân loại nội dung (Bảng Markdown hoặc Văn bản thường)
                InsertPlainOrMarkdownBlock(rng, text);
            }
            catch
            {
                // On any failure the text not yet inserted goes in raw, so the answer is never lost,
                // only left unformatted.
                try
                {
                    // This fallback inserts text.Substring(lastIndex) unformatted. Text already
                    // placed before lastIndex is not inserted twice.
                    rng.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                    rng.InsertAfter(text.Substring(lastIndex).TrimEnd('\r', '\n') + "\r\n");
                    rng.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                }
                catch { }
            }
        }

        /// <summary>
        /// Sau InsertFile HTML, bảng có thể kéo dài hơn len văn bản nếu chỉ tính len.
        /// Mở rộng safeEnd nếu có bảng mới sinh ra vùng đó (để cleanup không sót $...$ trong ô bảng).
        /// </summary>
        public Word.Range ResolveInsertedRangeWithTables(Word.Document doc, int startPos, int tailChars, int fallbackEndPos)
        {
            // The start is clamped into the document. The end is the larger of fallbackEndPos and
            // content end minus tailChars: with end 800, tailChars 50 and fallback 700, it is 750.
            int rangeEnd = doc.Content.End;
            int safeStart = Math.Max(0, Math.Min(startPos, rangeEnd));
            int safeEnd = Math.Max(fallbackEndPos, rangeEnd - Math.Max(0, tailChars));
            if (safeEnd < safeStart) safeEnd = safeStart;
            if (safeEnd > rangeEnd) safeEnd = rangeEnd;

            try
            {
                // Tables are visited in document order while safeEnd grows. A table starting
                // inside the span extends it to one past the table end, so a following table that
                // starts within the widened end is caught too.
                for (int i = 1; i <= doc.Tables.Count; i++)
                {
                    Word.Table t = doc.Tables[i];
                    if (t.Range.Start >= safeStart && t.Range.Start <= safeEnd)
                    {
                        int tableEndExclusive = Math.Min(rangeEnd, t.Range.End + 1);
                        if (tableEndExclusive > safeEnd) safeEnd = tableEndExclusive;
                    }
                }
            }
            catch { }

            return doc.Range(safeStart, Math.Min(rangeEnd, safeEnd));
        }

        /// <summary>
        /// Chạy AutoFormatTables trên vùng vừa chèn trước, rồi tính lại range (có tính bảng mới) cho cleanup.
        /// </summary>
        public Word.Range PrepareInsertedRangeWithTables(Word.Document doc, int startPos, int tailChars, int fallbackEndPos)
        {
            // The first pass finds the span. AutoFormatTables then turns pipe paragraphs into
            // tables, which changes the text length. The second pass uses tmp.End, read after that
            // conversion, as the lower bound for the end.
            Word.Range tmp = ResolveInsertedRangeWithTables(doc, startPos, tailChars, fallbackEndPos);
            AutoFormatTables(tmp);
            return ResolveInsertedRangeWithTables(doc, startPos, tailChars, tmp.End);
        }

        /// <summary>
        /// Replaces each double paragraph mark with one across the range. Each replace-all shortens
        /// runs of marks, so the loop repeats while a match is reported, up to 11 Execute calls.
        /// Errors are ignored.
        /// </summary>
        public void CleanExtraBlankParagraphs(Word.Range range)
        {
            if (range == null) return;
            try
            {
                Word.Find f = range.Find;
                f.ClearFormatting();
                f.Replacement.ClearFormatting();
                f.Text = "^p^p";
                f.Replacement.Text = "^p";
                f.Forward = true;
                f.Wrap = Word.WdFindWrap.wdFindStop;
                f.Format = false;

                int guard = 10;
                while (f.Execute(Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        Word.WdReplace.wdReplaceAll, Type.Missing, Type.Missing, Type.Missing, Type.Missing) &&
                    guard-- > 0) { }
            }
            catch { }
        }

        /// <summary>Chuẩn bị range vừa chèn (tự tạo bảng) rồi chuyển LaTeX sang MathType, có progress form + message tuỳ chọn.</summary>
        public bool? ExecuteLatexToMathTypeOnInsertedRange(Word.Application wordApp, Word.Document doc,
            int startPos, int tailChars, int fallbackEndPos, bool showProgressForm = true, bool showSuccessMessage = false, Action<int, int> onProgress = null)
        {
            // Null returns null, which callers can tell apart from a true or false conversion
            // result.
            if (wordApp == null || doc == null) return null;
            Word.Range rng = PrepareInsertedRangeWithTables(doc, startPos, tailChars, fallbackEndPos);
            // An empty span counts as success without running any conversion.
            if (rng.End <= rng.Start) return true;

            // Khi tailChars <= 1 và phần trước startPos chỉ toàn khoảng trắng (hoặc startPos = 0),
            // chuyển đổi trên toàn bộ doc.Content thay vì chỉ rng.
            bool convertWholeDocument = tailChars <= 1;
            if (convertWholeDocument && startPos > 0)
            {
                try
                {
                    Word.Range fallback = doc.Range(0, Math.Min(startPos, doc.Content.End));
                    convertWholeDocument = string.IsNullOrWhiteSpace(fallback.Text ?? "");
                }
                catch { convertWholeDocument = false; }
            }

            if (convertWholeDocument)
                return ExecuteLatexToMathTypeConversion(wordApp, doc.Content, false,
                    showProgressForm, showSuccessMessage, onProgress);

            // The span is selected before range conversion; a failed selection is ignored.
            try { rng.Select(); } catch { }

            return ExecuteLatexToMathTypeConversion(wordApp, rng, true,
                showProgressForm, showSuccessMessage, onProgress);
        }

        /// <summary>
        /// Walks paragraphs from last to first, so replacing a run with a table does not renumber
        /// paragraphs not yet visited. tableStartPara is the highest index in a run and
        /// tableEndPara the lowest. For example, with pipe rows at 3 to 5 and plain text at 2, the
        /// range from the start of paragraph 3 to the end of paragraph 5 is converted.
        /// </summary>
        public void AutoFormatTables(Word.Range scanRange)
        {
            try
            {
                int paraCount = scanRange.Paragraphs.Count;
                int tableStartPara = -1;
                int tableEndPara = -1;

                for (int i = paraCount; i >= 1; i--)
                {
                    Word.Paragraph para = scanRange.Paragraphs[i];
                    string line = para.Range.Text.Trim();

                    // Unlike IsMarkdownTableDataRow, this test accepts separator rows: "|---|---|"
                    // splits into two "---" cells. They stay inside the run, and
                    // ProcessSingleTable later drops them.
                    if (line.StartsWith("|") && line.EndsWith("|") && SplitMarkdownTableCells(line).Length >= 2)
                    {
                        if (tableStartPara == -1) tableStartPara = i;
                        tableEndPara = i;
                    }
                    else
                    {
                        if (tableStartPara != -1 && tableEndPara != -1)
                        {
                            // A run is converted only when start exceeds end, which means at least
                            // two consecutive pipe paragraphs; a lone one stays as text.
                            if (tableStartPara > tableEndPara)
                            {
                                int activeStart = scanRange.Paragraphs[tableEndPara].Range.Start;
                                int activeEnd = scanRange.Paragraphs[tableStartPara].Range.End;
                                ProcessSingleTable(scanRange.Document, activeStart, activeEnd);
                            }
                        }
                        tableStartPara = -1;
                        tableEndPara = -1;
                    }
                }

                // A run that reaches the first paragraph has no plain paragraph above it, so it is
                // converted after the loop.
                if (tableStartPara != -1 && tableEndPara != -1)
                {
                    if (tableStartPara > tableEndPara)
                    {
                        int activeStart = scanRange.Paragraphs[tableEndPara].Range.Start;
                        int activeEnd = scanRange.Paragraphs[tableStartPara].Range.End;
                        ProcessSingleTable(scanRange.Document, activeStart, activeEnd);
                    }
                }
            }
            catch { }
        }


        /// <summary>
        /// Splits the block on CR, LF and vertical tab (Word's manual line break), keeping only
        /// pipe lines that are not separators. The column count is the widest row; shorter rows
        /// leave their trailing cells empty.
        /// </summary>
        private void ProcessSingleTable(Word.Document doc, int startPos, int endPos)
        {
            Word.Range tbRange = doc.Range(startPos, endPos);
            string fullText = tbRange.Text;
            string[] lines = fullText.Split(new[] { '\r', '\n', '\v' }, StringSplitOptions.RemoveEmptyEntries);

            List<string[]> rows = new List<string[]>();
            int maxCols = 0;

            foreach (var line in lines)
            {
                string trimmed = line.Trim();
                if (!trimmed.Contains("|") || Regex.IsMatch(trimmed, @"^[\s\|\-\:]+$")) continue;
                
                string[] cells = SplitMarkdownTableCells(trimmed);
                if (cells.Length > 0)
                {
                    if (cells.Length > maxCols) maxCols = cells.Length;
                    rows.Add(cells);
                }
            }

            if (rows.Count > 0 && maxCols > 0)
            {
                // The markdown text is removed first, so the new table takes its place in the same
                // range.
                tbRange.Text = "";
                Word.Table tb = doc.Tables.Add(tbRange, rows.Count, maxCols, Type.Missing, Type.Missing);
                tb.Borders.Enable = 1;
                tb.Borders.InsideLineStyle = Word.WdLineStyle.wdLineStyleSingle;
                tb.Borders.OutsideLineStyle = Word.WdLineStyle.wdLineStyleSingle;

                for (int r = 0; r < rows.Count; r++)
                {
                    for (int c = 0; c < rows[r].Length; c++)
                    {
                        if (c < maxCols)
                        {
                            tb.Cell(r + 1, c + 1).Range.Text = rows[r][c];
                        }
                    }
                }

                try
                {
                    // The first row is styled as a header: bold, centred and grey-shaded.
                    tb.Rows[1].Range.Font.Bold = 1;
                    tb.Rows[1].Range.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
                    tb.Rows[1].Shading.BackgroundPatternColor = Word.WdColor.wdColorGray10;
                    tb.AutoFitBehavior(Word.WdAutoFitBehavior.wdAutoFitWindow);
                }
                catch { }
            }
        }
        /// <summary>
        /// The counter is used only when the stored day stamp (local date, yyyyMMdd) equals
        /// today's, so a new day reads as 0. A missing key or value, an unparsable value or any
        /// error also gives 0, and negative values are clamped to 0.
        /// </summary>
        public int GetFreeOcrPagesUsedToday()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(REG_PATH))
                {
                    if (key != null)
                    {
                        string lastDate = key.GetValue("FreeOcrDate") as string;
                        string today = DateTime.Now.ToString("yyyyMMdd");
                        if (lastDate == today)
                        {
                            object val = key.GetValue("FreeOcrPagesUsed");
                            if (val != null && int.TryParse(val.ToString(), out int used))
                            {
                                return Math.Max(0, used);
                            }
                        }
                    }
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// When IsLicenseValid is true this returns int.MaxValue; otherwise the daily limit is 4
        /// pages. With 3 used, 1 remains; with 6 used, 0 remains.
        /// </summary>
        public int GetRemainingFreeOcrPagesToday()
        {
            if (IsLicenseValid()) return int.MaxValue;
            int used = GetFreeOcrPagesUsedToday();
            return Math.Max(0, 4 - used);
        }

        /// <summary>
        /// Does nothing when licensed or when pages is zero or less. The stored count is read
        /// through GetFreeOcrPagesUsedToday, so on a new day the sum restarts at 0 + pages, and the
        /// day stamp is rewritten with it.
        /// </summary>
        public void RecordFreeOcrPagesUsed(int pages)
        {
            if (IsLicenseValid() || pages <= 0) return;
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(REG_PATH))
                {
                    if (key != null)
                    {
                        string today = DateTime.Now.ToString("yyyyMMdd");
                        int used = GetFreeOcrPagesUsedToday();
                        key.SetValue("FreeOcrDate", today);
                        key.SetValue("FreeOcrPagesUsed", used + pages);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Shows a modal warning that the free OCR allowance for today is used up.
        /// </summary>
        public void ShowFreeOcrLockMessage()
        {
            MessageBox.Show(
                "Bạn đã sử dụng hết hạn mức miễn phí (1 lượt / 4 trang trong ngày) cho tính năng Chuyển PDF sang Word.\n\n" +
                "Hãy đăng ký bản quyền — Liên hệ Admin: 0900000000 để sử dụng tiếp!",
                "Hết lượt miễn phí hôm nay",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning
            );
        }

        /// <summary>
        /// Unlicensed users are stopped only when no free pages remain. With 3 pages used, remain
        /// is 1 and the panel still opens.
        /// </summary>
        public void btnOCR_Click(object sender, RibbonControlEventArgs e)
        {
            if (!IsLicenseValid())
            {
                int used = GetFreeOcrPagesUsedToday();
                int remain = Math.Max(0, 4 - used);
                if (remain <= 0)
                {
                    ShowFreeOcrLockMessage();
                    return;
                }
            }

            // The panel is modal, receives this ribbon instance and is disposed when it closes.
            using (FormOcrPanel f = new FormOcrPanel(this))
            {
                f.ShowDialog();
            }
        }


        /// <summary>
        /// Returns the stored value as a string, or an empty string when the key or value is
        /// missing or the read fails.
        /// </summary>
        public static string GetAIKey()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(REG_PATH))
                {
                    if (key != null)
                    {
                        object val = key.GetValue("AI_ApiKey");
                        if (val != null) return val.ToString();
                    }
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Passes at once if IsLicenseValid is true, a personal key is stored, or CanUseSharedKey
        /// is true.
        /// </summary>
        public bool CheckAndPromptPersonalKey()
        {
            if (IsLicenseValid()) return true;
            if (!string.IsNullOrEmpty(GetAIKey())) return true;
            if (CanUseSharedKey()) return true;

            MessageBox.Show(
                "Bạn chưa nhập API Key cá nhân và đã sử dụng hết 10 API Key dùng chung miễn phí trong ngày hôm nay.\n\n" +
                "Vui lòng dán API Key cá nhân (Gemini) hoặc kích hoạt bản quyền VIP để tiếp tục sử dụng!",
                "Hết hạn mức Key dùng chung",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning
            );
            // After the warning, the configuration handler is called with null arguments. The same
            // three checks then run again, so a key entered there lets the caller continue.
            this.btnCauHinhAI_Click(null, null);
            return IsLicenseValid() || !string.IsNullOrEmpty(GetAIKey()) || CanUseSharedKey();
        }



    }
}
