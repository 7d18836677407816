/*
 * Builds a printed exam in Word through the Office interop object model. The header is inserted at
 * the start of a document, while the other builders (end-of-exam block, copied questions, text
 * lines, answer key page) each take `doc.Content`, collapse it to the end and write there, so the
 * order of calls decides the order of content. The class keeps no shared state of its own here;
 * every method works on the Document or Range it is given. `CreateMasterAnswerKey` is separate: it
 * opens a new document, writes a block per exam code, saves it into a folder and closes it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Automation;
using System.Windows.Forms;
using System.Xml.Linq;
using Jint;
using Jint.Native;
using Jint.Native.Function;
using Jint.Runtime;
using Microsoft.Office.Interop.Word;
using Microsoft.Office.Tools.Ribbon;
using PdfiumViewer;
using OpenMcdf;
using Word = Microsoft.Office.Interop.Word;

namespace WordAddIn2
{
    public partial class Ribbon1 : RibbonBase
    {
        /// <summary>
        /// Appends the closing block to the end of the document: the centered "HẾT" line, an italic
        /// two-line note indented 2.5 cm, a blank line, and a borderless two-column table with one
        /// signature line per proctor. Each step starts again from the end of `doc.Content`, so the
        /// blocks follow one another in this order.
        /// </summary>
        private void CreateEndOfExamSignature(Microsoft.Office.Interop.Word.Document doc)
        {
            Microsoft.Office.Interop.Word.Range rng = doc.Content;
            rng.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseEnd);

            // Writing "\n" and then adding a paragraph leaves blank lines between the questions
            // and the "HẾT" line.
            rng.Text = "\n";
            rng.InsertParagraphAfter();

            // `InsertParagraphAfter` widens the range over the new paragraph mark, so collapsing
            // it puts the next text on the fresh paragraph and not over the blank line.
            rng.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseEnd);

            // 1. "HẾT" in đậm, căn giữa
            rng.Text = "------------- HẾT -------------";
            rng.Font.Bold = 1;
            rng.Font.Italic = 0;
            rng.Font.Name = "Times New Roman";
            rng.Font.Size = 14;
            rng.ParagraphFormat.LeftIndent = 0f;
            rng.ParagraphFormat.FirstLineIndent = 0f;
            rng.ParagraphFormat.Alignment = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphCenter;
            rng.InsertParagraphAfter();

            // 2. Note In nghiêng, Thụt đầu dòng cách lề trái 2.5cm
            rng = doc.Content;
            rng.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseEnd);
            rng.Text = "- Thí sinh làm bài trên phiếu trả lời trắc nghiệm, không sử dụng tài liệu.\n- Cán bộ coi thi không giải thích gì thêm.";
            rng.Font.Bold = 0;
            rng.Font.Italic = 1;
            rng.Font.Name = "Times New Roman";
            rng.Font.Size = 14;
            rng.ParagraphFormat.Alignment = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphLeft;
            rng.ParagraphFormat.LeftIndent = doc.Application.CentimetersToPoints(2.5f);
            rng.InsertParagraphAfter();

            // 3. Blank line
            rng = doc.Content;
            rng.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseEnd);
            rng.Text = "\n";
            // The 2.5 cm indent is set back to zero here so that it does not carry on past the
            // note.
            rng.ParagraphFormat.LeftIndent = 0f;
            rng.InsertParagraphAfter();

            // 4. Chữ ký giám thị
            rng.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseEnd);
            // The table goes into the empty paragraph at the end, after the blank line.
            Microsoft.Office.Interop.Word.Table tbl = doc.Tables.Add(rng, 1, 2);
            tbl.Borders.Enable = 0; // Xóa viền khung
            tbl.PreferredWidthType = Microsoft.Office.Interop.Word.WdPreferredWidthType.wdPreferredWidthPercent;
            // A preferred width of 100 percent, together with the hidden borders, places the two
            // signature lines across the full text width.
            tbl.PreferredWidth = 100f;

            // Cột 1
            Microsoft.Office.Interop.Word.Range cell1 = tbl.Cell(1, 1).Range;
            cell1.Text = "Cán bộ coi thi số 1:........................";
            cell1.Font.Italic = 0;
            cell1.Font.Bold = 0;
            cell1.Font.Name = "Times New Roman";
            cell1.Font.Size = 14;
            cell1.ParagraphFormat.Alignment = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphLeft;
            cell1.ParagraphFormat.LeftIndent = 0f;

            // Cột 2
            Microsoft.Office.Interop.Word.Range cell2 = tbl.Cell(1, 2).Range;
            cell2.Text = "Cán bộ coi thi số 2:........................";
            cell2.Font.Italic = 0;
            cell2.Font.Bold = 0;
            cell2.Font.Name = "Times New Roman";
            cell2.Font.Size = 14;
            cell2.ParagraphFormat.Alignment = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphLeft;
            cell2.ParagraphFormat.LeftIndent = 0f;

            // Move cursor past table
            doc.Content.InsertParagraphAfter();
        }

        /// <summary>
        /// Shortens runs of empty paragraphs from `startPos` to the end of the document. Any error
        /// from Word is swallowed, so the method never throws.
        /// </summary>
        private void CleanExtraEmptyLines(Microsoft.Office.Interop.Word.Document doc, int startPos)
        {
            // Replace any occurrence of "^p^p" or multiple "^p" with "^p"
            try
            {
                // The search range begins at `startPos`, so content before it (such as the header)
                // is left alone.
                Microsoft.Office.Interop.Word.Find findObject = doc.Range(startPos, doc.Content.End).Find;
                findObject.ClearFormatting();
                findObject.Replacement.ClearFormatting();
                findObject.Text = "^p^p";
                findObject.Replacement.Text = "^p";
                // `wdFindStop` keeps the search from wrapping back past `startPos` to the start of
                // the document.
                findObject.Wrap = Microsoft.Office.Interop.Word.WdFindWrap.wdFindStop;
                findObject.Execute(Replace: Microsoft.Office.Interop.Word.WdReplace.wdReplaceAll);
                
                // Repeat twice more for longer runs of "^p"
                findObject.Execute(Replace: Microsoft.Office.Interop.Word.WdReplace.wdReplaceAll);
                // Each pass merges non-overlapping pairs, turning a run of n marks into about n/2.
                // Three passes shrink a run of up to 8 marks to one: 8 becomes 4, then 2, then 1.
                // A run of 9 ends as 2.
                findObject.Execute(Replace: Microsoft.Office.Interop.Word.WdReplace.wdReplaceAll);
            }
            catch { }
        }

        /// <summary>
        /// Copies the source range from `start` to `end`, with its formatting, onto the end of
        /// `destDoc` through `FormattedText`. It returns the range on which `CleanPastedQuestion`
        /// then works.
        /// </summary>
        private Microsoft.Office.Interop.Word.Range CopyViaRAM(Microsoft.Office.Interop.Word.Document destDoc, Microsoft.Office.Interop.Word.Document srcDoc, int start, int end)
        {
            // Nhớ: chỉ đưa đúng câu này vào RAM
            Microsoft.Office.Interop.Word.Range srcRng = srcDoc.Range(start, end);
            
            Microsoft.Office.Interop.Word.Range destRngTemp = destDoc.Content;
            destRngTemp.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseEnd);
            // This adds a fresh final paragraph, so the copied text lands on its own line after
            // the existing content.
            destRngTemp.InsertParagraphAfter();

            // This one-character range is the last character of the widened range, the final
            // paragraph mark. Assigning `FormattedText` to it puts the copy there.
            Microsoft.Office.Interop.Word.Range pastedRng = destDoc.Range(destRngTemp.End - 1, destRngTemp.End);
            pastedRng.FormattedText = srcRng.FormattedText;

            return pastedRng;
        }

        /// <summary>
        /// Relabels a copied question. Highlighting is cleared, and then the question's own "Câu
        /// n"/"Bài n" prefix is replaced by `newLabel` in bold. If the first line has no such
        /// prefix, `newLabel` is put in front of it.
        /// </summary>
        private void CleanPastedQuestion(Microsoft.Office.Interop.Word.Range pastedRng, string newLabel)
        {
            // A null range is ignored, so a failed copy does not stop the caller.
            if (pastedRng == null) return;
            // Clearing the highlight over the whole range removes any highlight from the copied
            // question.
            pastedRng.HighlightColorIndex = Microsoft.Office.Interop.Word.WdColorIndex.wdAuto; // Tẩy bôi vàng

            // Only the first paragraph is checked, since the number prefix is expected on the
            // question's opening line.
            Microsoft.Office.Interop.Word.Range firstPara = pastedRng.Paragraphs[1].Range;
            string text = firstPara.Text;

            // The pattern allows leading non-word symbols, and it matches "Câu" or "Bài" in any
            // case, then whitespace, digits, and then a dot, colon, other non-word character or
            // the end of the line. "Câu 12a" does not match, because a letter follows the digits.
            // That line goes to the else branch and gets `newLabel` in front of it.
            System.Text.RegularExpressions.Match numbered = System.Text.RegularExpressions.Regex.Match(text, @"^\W*(?:Câu|Bài)\s+\d+(?:[\.:]|\W|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (numbered.Success)
            {
                // Picks the earlier of the first dot or colon of the matched "Câu n" prefix, so a
                // dot further on in the question (as in "2.5") is never taken, and only if it falls
                // at index 1 to 14. For "Câu 12. Tính" the dot is at index 6, so the first 7
                // characters, "Câu 12.", are swapped for newLabel. Leading symbols matched by \W*
                // count toward that limit.
                int firstDotIdx = numbered.Value.IndexOf(".");
                int firstColonIdx = numbered.Value.IndexOf(":");
                int splitIdx = -1;

                // A dot matched by the leading `\W*`, as in ".Câu 3. x", sits at index 0 and fails
                // the `> 0` test. `IndexOf` reports only that first dot, so such a line changes
                // only if a colon qualifies.
                if (firstDotIdx > 0 && firstDotIdx < 15) splitIdx = firstDotIdx;
                if (firstColonIdx > 0 && firstColonIdx < 15)
                {
                    if (splitIdx == -1 || firstColonIdx < splitIdx) splitIdx = firstColonIdx;
                }

                // A numbered line with no dot or colon right after its number, such as "Câu 3
                // Tính", is left unchanged and gets no new label.
                if (splitIdx != -1)
                {
                    // In đậm phần "Câu X" + dấu, xóa "Câu" cũ
                    Microsoft.Office.Interop.Word.Range markerRng = firstPara.Document.Range(firstPara.Start, firstPara.Start + splitIdx + 1);
                    markerRng.Text = newLabel;
                    markerRng.Font.Bold = 1;
                }
            }
            else
            {
                // In this branch the label is inserted as is, and the code sets no bold on it.
                firstPara.InsertBefore(newLabel);
            }
        }

        /// <summary>
        /// Appends one line at the end of the document. The bold and italic flags, and black, apply
        /// only to that line.
        /// </summary>
        private void InsertTextLine(Microsoft.Office.Interop.Word.Document doc, string text, bool bold=false, bool italic=false)
        {
            Microsoft.Office.Interop.Word.Range rng = doc.Content;
            rng.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseEnd);
            // The trailing "\n" ends the paragraph, so the next appended line or table starts on a
            // paragraph of its own. Setting `Text` on the collapsed range widens it over the new
            // text, and the font settings below touch only that text.
            rng.Text = text + "\n";
            rng.Font.Bold = bold ? 1:0;
            rng.Font.Italic = italic ? 1:0;
            rng.Font.Color = Microsoft.Office.Interop.Word.WdColor.wdColorBlack;
        }

        /// <summary>
        /// Sets A4 paper, 1.5 cm top, bottom and right margins, a 2.0 cm left margin, and 14 pt
        /// Times New Roman with single spacing over the content present when it is called. Errors
        /// are swallowed.
        /// </summary>
        private void SetupPageStandard(Microsoft.Office.Interop.Word.Document doc)
        {
            try
            {
                Microsoft.Office.Interop.Word.PageSetup ps = doc.PageSetup;
                ps.PaperSize = Microsoft.Office.Interop.Word.WdPaperSize.wdPaperA4;
                // The conversions go through the add-in's `Application`, not `doc.Application`.
                // Both give points from centimetres.
                ps.TopMargin = Globals.ThisAddIn.Application.CentimetersToPoints(1.5f);
                ps.BottomMargin = Globals.ThisAddIn.Application.CentimetersToPoints(1.5f);
                ps.RightMargin = Globals.ThisAddIn.Application.CentimetersToPoints(1.5f);
                ps.LeftMargin = Globals.ThisAddIn.Application.CentimetersToPoints(2.0f);

                // Apply font globally
                doc.Content.Font.Name = "Times New Roman";
                doc.Content.Font.Size = 14;
                doc.Content.ParagraphFormat.LineSpacingRule = Microsoft.Office.Interop.Word.WdLineSpacing.wdLineSpaceSingle;
                doc.Content.ParagraphFormat.SpaceAfter = 3f;
                doc.Content.ParagraphFormat.SpaceBefore = 0f;
            }
            catch { }
        }

        /// <summary>
        /// Inserts at the very start of the document two borderless tables, one above the other.
        /// The first holds the school authority block and the exam title block. The second holds
        /// the candidate name and number line and the boxed exam code `maDe`. `tenKyThi` and
        /// `monThi` are upper-cased, and `thoiGian` is placed before the word "phút" (minutes).
        /// </summary>
        private void CreateExamHeader(Microsoft.Office.Interop.Word.Document doc, string tenKyThi, string monThi, string thoiGian, int maDe)
        {
            Microsoft.Office.Interop.Word.Range rng = doc.Content;
            // Collapsing to the start places the header before any content already present,
            // whichever order the other builders ran in.
            rng.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseStart);

            // Table 1x2
            Microsoft.Office.Interop.Word.Table tbl = doc.Tables.Add(rng, 1, 2);
            tbl.Range.Font.Name = "Times New Roman";
            tbl.Range.Font.Size = 12;
            tbl.Borders.Enable = 0; 
            // With autofit turned off, the fixed centimetre widths set below are kept.
            tbl.AllowAutoFit = false;
            
            // Set columns widths
            tbl.Columns[1].PreferredWidthType = Microsoft.Office.Interop.Word.WdPreferredWidthType.wdPreferredWidthPoints;
            tbl.Columns[1].Width = doc.Application.CentimetersToPoints(8f);
            tbl.Columns[2].PreferredWidthType = Microsoft.Office.Interop.Word.WdPreferredWidthType.wdPreferredWidthPoints;
            tbl.Columns[2].Width = doc.Application.CentimetersToPoints(10.5f);

            // CELL 1 (Sở GD & ĐT)
            Microsoft.Office.Interop.Word.Range c1 = tbl.Cell(1, 1).Range;
            c1.ParagraphFormat.Alignment = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphCenter;
            c1.Text = "SỞ GIÁO DỤC VÀ ĐÀO TẠO\nHẢI PHÒNG";
            c1.Font.Bold = 1;
            // Underline the second line
            Microsoft.Office.Interop.Word.Range r1 = c1.Duplicate;
            // The `+ 1` skips the paragraph mark that the "\n" became. The underline therefore
            // starts at the second line and covers it to the end of the cell.
            r1.Start = c1.Start + "SỞ GIÁO DỤC VÀ ĐÀO TẠO".Length + 1;
            r1.Font.Underline = Microsoft.Office.Interop.Word.WdUnderline.wdUnderlineSingle;
            
            c1.InsertParagraphAfter();
            // After `InsertParagraphAfter` the cell holds the two lines written above plus the new
            // empty paragraph, so index 3 is that new paragraph.
            Microsoft.Office.Interop.Word.Range officialLine = c1.Paragraphs[3].Range;
            officialLine.Text = "ĐỀ CHÍNH THỨC";
            officialLine.Font.Bold = 1;
            officialLine.Font.Underline = Microsoft.Office.Interop.Word.WdUnderline.wdUnderlineNone;
            officialLine.Borders.OutsideLineStyle = Microsoft.Office.Interop.Word.WdLineStyle.wdLineStyleSingle;
            officialLine.Borders.OutsideLineWidth = Microsoft.Office.Interop.Word.WdLineWidth.wdLineWidth100pt;
            officialLine.ParagraphFormat.LeftIndent = doc.Application.CentimetersToPoints(1.5f);
            officialLine.ParagraphFormat.RightIndent = doc.Application.CentimetersToPoints(1.5f);

            c1.InsertParagraphAfter();
            // Index 4 is the paragraph just added after the boxed "ĐỀ CHÍNH THỨC" line. Its border
            // and indents are cleared so that the box does not spread onto it.
            Microsoft.Office.Interop.Word.Range pageNote = c1.Paragraphs[4].Range;
            // The page count and question count in this note are literal text.
            pageNote.Text = "(Đề thi gồm 04 trang, 22 câu)";
            pageNote.Font.Bold = 0;
            pageNote.Font.Italic = 1;
            pageNote.Font.Size = 11;
            pageNote.Borders.OutsideLineStyle = Microsoft.Office.Interop.Word.WdLineStyle.wdLineStyleNone;
            pageNote.ParagraphFormat.LeftIndent = 0f;
            pageNote.ParagraphFormat.RightIndent = 0f;

            // CELL 2 (Tên kỳ thi)
            Microsoft.Office.Interop.Word.Range c2 = tbl.Cell(1, 2).Range;
            c2.ParagraphFormat.Alignment = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphCenter;
            c2.Text = tenKyThi.ToUpper() + "\nNĂM HỌC 2025 – 2026";
            c2.Font.Bold = 1;
            
            c2.InsertParagraphAfter();
            Microsoft.Office.Interop.Word.Range subjectLine = c2.Paragraphs[3].Range;
            subjectLine.Text = "ĐỀ THI MÔN: " + monThi.ToUpper();
            subjectLine.Font.Bold = 1;
            
            c2.InsertParagraphAfter();
            Microsoft.Office.Interop.Word.Range timeLine = c2.Paragraphs[4].Range;
            timeLine.Text = "Thời gian làm bài: " + thoiGian + " phút.";
            timeLine.Font.Bold = 0;
            timeLine.Font.Italic = 1;

            // Input fields table
            Microsoft.Office.Interop.Word.Range afterTbl = doc.Range(tbl.Range.End, tbl.Range.End);
            afterTbl.InsertParagraphAfter();
            afterTbl.Start = afterTbl.End;
            
            Microsoft.Office.Interop.Word.Table tbl2 = doc.Tables.Add(afterTbl, 1, 2);
            tbl2.Borders.Enable = 0;
            tbl2.AllowAutoFit = false;
            tbl2.Columns[1].PreferredWidthType = Microsoft.Office.Interop.Word.WdPreferredWidthType.wdPreferredWidthPoints;
            tbl2.Columns[1].Width = doc.Application.CentimetersToPoints(14.5f);
            tbl2.Columns[2].PreferredWidthType = Microsoft.Office.Interop.Word.WdPreferredWidthType.wdPreferredWidthPoints;
            tbl2.Columns[2].Width = doc.Application.CentimetersToPoints(4f);

            Microsoft.Office.Interop.Word.Range r21 = tbl2.Cell(1, 1).Range;
            r21.Text = "Họ và tên thí sinh: ..................................................... Số báo danh: .....................";
            r21.Font.Name = "Times New Roman";
            r21.Font.Size = 12;
            
            // The `Cell` object is kept, not only its range, so the border can be drawn around the
            // cell itself.
            Microsoft.Office.Interop.Word.Cell c22 = tbl2.Cell(1, 2);
            c22.Range.Text = "Mã đề thi " + maDe;
            c22.Range.Font.Bold = 1;
            c22.Range.ParagraphFormat.Alignment = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphCenter;
            // Only this cell gets a border, which boxes the exam code. The rest of the table has
            // none.
            c22.Borders.OutsideLineStyle = Microsoft.Office.Interop.Word.WdLineStyle.wdLineStyleSingle;
            c22.Borders.OutsideLineWidth = Microsoft.Office.Interop.Word.WdLineWidth.wdLineWidth150pt;
            
            // The closing paragraph gives whatever is appended next a place to go after the header
            // tables.
            doc.Content.InsertParagraphAfter();
        }

        /// <summary>
        /// Rebuilds the primary footer of the first section as right-aligned italic text, for
        /// example "Trang 2/4 - Mã đề thi 101". The page and page-count fields update as the
        /// document changes. Errors are swallowed.
        /// </summary>
        private void CreateExamFooter(Microsoft.Office.Interop.Word.Document doc, int maDe)
        {
            try
            {
                Microsoft.Office.Interop.Word.Range footerRange = doc.Sections[1].Footers[Microsoft.Office.Interop.Word.WdHeaderFooterIndex.wdHeaderFooterPrimary].Range;
                // Any existing footer content is cleared first, so the parts below are not added
                // to old text.
                footerRange.Delete();
                footerRange.ParagraphFormat.Alignment = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphRight;
                footerRange.Font.Name = "Times New Roman";
                footerRange.Font.Size = 13f;
                footerRange.Font.Italic = 1;
                
                // Insert Page X / Y
                footerRange.Text = "Trang ";
                footerRange.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseEnd);
                // This inserts the current page number field after "Trang ".
                doc.Fields.Add(footerRange, Microsoft.Office.Interop.Word.WdFieldType.wdFieldPage);
                
                // The footer range is fetched again after each field is added, and collapsed to
                // its end, so the next text goes after the field just inserted.
                footerRange = doc.Sections[1].Footers[Microsoft.Office.Interop.Word.WdHeaderFooterIndex.wdHeaderFooterPrimary].Range;
                footerRange.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseEnd);
                footerRange.Text = "/";
                footerRange.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseEnd);
                doc.Fields.Add(footerRange, Microsoft.Office.Interop.Word.WdFieldType.wdFieldNumPages);

                footerRange = doc.Sections[1].Footers[Microsoft.Office.Interop.Word.WdHeaderFooterIndex.wdHeaderFooterPrimary].Range;
                footerRange.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseEnd);
                // The exam code follows the page count, separated by " - ".
                footerRange.Text = $" - Mã đề thi {maDe}";
            }
            catch { }
        }

        /// <summary>
        /// Appends a page break and then the answer key for exam `maDe`: a centered code line, a
        /// title, and a table for each non-empty part. `k1` lists one answer per question for part
        /// 1. Each `k2` entry holds the four true/false answers separated by '|'. `k3` lists the
        /// short answers. Question numbers run on across the parts.
        /// </summary>
        private void CreateAnswerKeyPage(Microsoft.Office.Interop.Word.Document doc, int maDe, List<string> k1, List<string> k2, List<string> k3)
        {
            Microsoft.Office.Interop.Word.Range rng = doc.Content;
            rng.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseEnd);
            rng.InsertBreak(Microsoft.Office.Interop.Word.WdBreakType.wdPageBreak);
            // The range is now the break itself; collapsing past it keeps the break when the code
            // line is written.
            rng.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseEnd);

            rng.Text = $"Mã đề {maDe}";
            rng.Font.Bold = 1;
            rng.ParagraphFormat.Alignment = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphCenter;
            rng.InsertParagraphAfter();
            // InsertParagraphAfter widens the range over the line just written, so it is collapsed
            // onto the new paragraph before the next text goes in.
            rng.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseEnd);

            rng.Text = "HƯỚNG DẪN CHẤM VÀ BIỂU ĐIỂM";
            rng.Font.Size = 14;
            rng.InsertParagraphAfter();
            rng.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseEnd);
            rng.ParagraphFormat.Alignment = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphLeft;
            rng.Font.Size = 13;

            // --- TABLE 1 ---
            if (k1.Count > 0)
            {
                InsertTextLine(doc, "Phần 1(3,0 điểm). Câu trắc nghiệm nhiều phương án lựa chọn.", true);
                InsertTextLine(doc, "Mỗi câu đúng được 0,25 điểm");
                
                // The table takes the empty last paragraph that `InsertTextLine` left. It has one
                // column for the row labels plus one per question, so 12 answers give 13 columns.
                Microsoft.Office.Interop.Word.Table tbl = doc.Tables.Add(doc.Content.Paragraphs.Last.Range, 2, k1.Count + 1);
                FormatAnswerTable(tbl);
                
                tbl.Cell(1, 1).Range.Text = "Câu";
                tbl.Cell(2, 1).Range.Text = "Đáp án";
                tbl.Cell(1, 1).Range.Font.Bold = 1;
                tbl.Cell(2, 1).Range.Font.Bold = 1;

                // Part 1 questions are numbered from 1 in list order.
                for (int i = 0; i < k1.Count; i++)
                {
                    tbl.Cell(1, i + 2).Range.Text = (i + 1).ToString();
                    tbl.Cell(2, i + 2).Range.Text = k1[i];
                }
                doc.Content.InsertParagraphAfter();
            }

            // --- TABLE 2 ---
            if (k2.Count > 0)
            {
                InsertTextLine(doc, "Phần 2 (4,0 điểm). Câu hỏi trắc nghiệm đúng sai.", true);
                InsertTextLine(doc, "Mỗi câu 4 ý đúng được 1,0 điểm. Trong đó:");
                InsertTextLine(doc, "- Trả lời đúng 1 ý được 0,1 điểm;");
                InsertTextLine(doc, "- Trả lời đúng 2 ý được 0,25 điểm;");
                InsertTextLine(doc, "- Trả lời đúng 3 ý được 0,5 điểm;");
                InsertTextLine(doc, "- Trả lời đúng 4 ý được 1,0 điểm.");

                Microsoft.Office.Interop.Word.Table tbl = doc.Tables.Add(doc.Content.Paragraphs.Last.Range, 5, k2.Count + 1);
                FormatAnswerTable(tbl);

                tbl.Cell(1, 1).Range.Text = "Câu";
                tbl.Cell(2, 1).Range.Text = "a";
                tbl.Cell(3, 1).Range.Text = "b";
                tbl.Cell(4, 1).Range.Text = "c";
                tbl.Cell(5, 1).Range.Text = "d";
                for(int i=1; i<=5; i++) tbl.Cell(i, 1).Range.Font.Bold = 1;

                for (int i = 0; i < k2.Count; i++)
                {
                    int colIdx = i + 2;
                    // Part 2 numbering carries on after part 1. With 12 part-1 answers, the first
                    // column here is question 13. An empty `k1` starts this part at 1.
                    tbl.Cell(1, colIdx).Range.Text = (k1.Count + 1 + i).ToString();
                    tbl.Cell(1, colIdx).Range.Font.Bold = 1;
                    // An entry "Đ|S|Đ|S" fills rows a to d. A null or empty entry leaves the four
                    // cells blank. With fewer than four parts the remaining cells stay empty, and
                    // any parts past the fourth are ignored.
                    string[] parts = string.IsNullOrEmpty(k2[i]) ? new string[]{"","","",""} : k2[i].Split('|');
                    for(int j=0; j<4 && j<parts.Length; j++)
                    {
                        tbl.Cell(j + 2, colIdx).Range.Text = parts[j];
                    }
                }
                doc.Content.InsertParagraphAfter();
            }

            // --- TABLE 3 ---
            if (k3.Count > 0)
            {
                InsertTextLine(doc, "Phần 3 (3,0 điểm). Câu trắc nghiệm trả lời ngắn", true);
                InsertTextLine(doc, "Mỗi câu đúng được 0,5 điểm.");

                Microsoft.Office.Interop.Word.Table tbl = doc.Tables.Add(doc.Content.Paragraphs.Last.Range, 2, k3.Count + 1);
                FormatAnswerTable(tbl);
                
                tbl.Cell(1, 1).Range.Text = "Câu";
                tbl.Cell(2, 1).Range.Text = "Đáp án";
                tbl.Cell(1, 1).Range.Font.Bold = 1;
                tbl.Cell(2, 1).Range.Font.Bold = 1;

                for (int i = 0; i < k3.Count; i++)
                {
                    // With 12 part-1 and 4 part-2 entries, part 3 starts at question 17.
                    tbl.Cell(1, i + 2).Range.Text = (k1.Count + k2.Count + 1 + i).ToString();
                    tbl.Cell(2, i + 2).Range.Text = k3[i];
                }
                doc.Content.InsertParagraphAfter();
            }
        }

        /// <summary>
        /// Applies the shared answer-table look: all borders, centered 13 pt text, and autofit to
        /// the window.
        /// </summary>
        private void FormatAnswerTable(Microsoft.Office.Interop.Word.Table tbl)
        {
            tbl.Borders.Enable = 1;
            tbl.Range.ParagraphFormat.Alignment = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphCenter;
            tbl.Range.Font.Size = 13;
            // Fitting to the window stretches the table across the text width, so a table with
            // many columns still fits the page.
            tbl.AutoFitBehavior(Microsoft.Office.Interop.Word.WdAutoFitBehavior.wdAutoFitWindow);
        }



        /// <summary>
        /// Writes a bold, non-italic heading line at the end of the document through
        /// `InsertTextLine`.
        /// </summary>
        private void InsertPartHeader(Microsoft.Office.Interop.Word.Document doc, string text)
        {
            InsertTextLine(doc, text, true, false);
        }

        /// <summary>
        /// Shuffles the list in place with Fisher–Yates, working down from the last position and
        /// swapping each one with a random index from 0 up to and including itself. A list with
        /// zero or one items is left as it is.
        /// </summary>
        private void Shuffle<T>(IList<T> list, Random rnd)
        {
            int n = list.Count;
            while (n > 1)
            {
                n--;
                // `Next(n + 1)` yields 0 to n, so the item may stay where it is. This inclusive
                // bound is what gives every ordering the same chance.
                int k = rnd.Next(n + 1);
                T value = list[k];
                list[k] = list[n];
                list[n] = value;
            }
        }

        /// <summary>
        /// Writes a new document holding, for each entry in `allKeys`, a title, the exam code in
        /// red, and a `DrawMasterTable` call for each part that has answers. It then saves the file
        /// into `folderPath` and closes it. An empty `allKeys` still saves a document with no
        /// blocks in it.
        /// </summary>
        private void CreateMasterAnswerKey(Microsoft.Office.Interop.Word.Application app, List<ExamKeyData> allKeys, string folderPath)
        {
            // Create a new Document
            Microsoft.Office.Interop.Word.Document doc = app.Documents.Add();
            
            foreach (var k in allKeys)
            {
                // `Paragraphs.Add` appends a paragraph at the end of the content, so each code's
                // block follows the previous one.
                var pTitle = doc.Content.Paragraphs.Add();
                pTitle.Range.Text = "ĐÁP ÁN, HƯỚNG DẪN";
                pTitle.Range.Font.Bold = 1;
                pTitle.Range.Font.ColorIndex = Word.WdColorIndex.wdBlack;
                pTitle.Range.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
                pTitle.Range.InsertParagraphAfter();

                var pMaDe = doc.Content.Paragraphs.Add();
                pMaDe.Range.Text = $"MÃ {k.MaDe}";
                pMaDe.Range.Font.Bold = 1;
                pMaDe.Range.Font.ColorIndex = Word.WdColorIndex.wdRed;
                pMaDe.Range.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
                pMaDe.Range.InsertParagraphAfter();

                // Each part is drawn only when its list has entries. Each call passes the part's
                // Roman-numeral name, its answers and 1.
                if (k.KeyP1.Count > 0) DrawMasterTable(doc, "Phần I", k.KeyP1, 1);
                if (k.KeyP2.Count > 0) DrawMasterTable(doc, "Phần II", k.KeyP2, 1);
                if (k.KeyP3.Count > 0) DrawMasterTable(doc, "Phần III", k.KeyP3, 1);
                
                doc.Content.InsertParagraphAfter();
            }

            // The file name is the same on every run. The document is closed without saving again,
            // since it has just been saved, and is closed too when saving fails.
            string saveFile = System.IO.Path.Combine(folderPath, "DAP_AN_TONG_HOP.docx");
            // `SaveAs2` takes the full path built above.
            try { doc.SaveAs2(saveFile); }
            finally { ((Word._Document)doc).Close(Word.WdSaveOptions.wdDoNotSaveChanges); }
        }
    }
}
