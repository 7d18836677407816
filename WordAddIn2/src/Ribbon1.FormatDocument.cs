/*
 * Adds two ribbon commands that rewrite the active Word document through Word interop. The layout
 * command runs only after its dialog returns OK; it then sets A4 margins, font and paragraph
 * formats, runs a fixed chain of find-and-replace cleanups, and rebuilds each section's primary
 * header and footer as a two-cell table from the dialog's values. The normalize command turns
 * standalone bracket lines into dollar signs, runs a set sequence of helper passes, reports their
 * counts, and can then send the whole content to MathType conversion. Both commands turn off
 * screen updating for the batch and restore it on success and on error. XuLyMotCongThucLatex and
 * KiemTraBocChuan are string-level helpers for a single formula range or text.
 */
using Microsoft.Office.Tools.Ribbon;
using System;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using W = Microsoft.Office.Interop.Word;

namespace WordAddIn2
{
    public partial class Ribbon1 : RibbonBase
    {
        /// <summary>
        /// The license check comes first. When it fails, the user gets a warning and the document
        /// is never opened for editing.
        /// </summary>
        private void btnCanChinh_Click(object sender, RibbonControlEventArgs e)
        {
            // Xác minh bản quyền trước khi chạy
            if (!IsLicenseValid())
            {
                MessageBox.Show("Tính năng này đang bị khóa.\nVui lòng kích hoạt bản quyền!", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            CanChinhTaiLieu();
        }

        /// <summary>
        /// Every frm value is read inside the using block, so the dialog is disposed only after the
        /// whole document pass has finished.
        /// </summary>
        private void CanChinhTaiLieu()
        {
            using (FormCanChinh frm = new FormCanChinh())
            {
                // Cancelling returns before ScreenUpdating is changed, so there is nothing to
                // restore.
                if (frm.ShowDialog() != DialogResult.OK)
                    return;

                W.Application app = Globals.ThisAddIn.Application;
                // This is set before the try, and the finally block turns it back on even if a
                // step below throws.
                app.ScreenUpdating = false;

                try
                {
                    W.Document doc = app.ActiveDocument;

                    // --- 1. CẤU HÌNH THIẾT LẬP TRANG CHUẨN ---
                    W.PageSetup ps = doc.PageSetup;
                    ps.PaperSize = W.WdPaperSize.wdPaperA4;
                    // CentimetersToPoints gives about 42.5 points for 1.5 cm; the left margin of 2
                    // cm gives about 56.7 points.
                    ps.TopMargin = app.CentimetersToPoints(1.5f);
                    ps.BottomMargin = app.CentimetersToPoints(1.5f);
                    ps.RightMargin = app.CentimetersToPoints(1.5f);
                    ps.LeftMargin = app.CentimetersToPoints(2.0f);

                    // This formats the whole body, tables included; the table loop below must stay
                    // after it, or these settings would overwrite the table formats.
                    W.Range content = doc.Content;
                    content.Font.Name = "Times New Roman";
                    content.Font.Size = 13;
                    content.ParagraphFormat.Alignment = W.WdParagraphAlignment.wdAlignParagraphLeft;
                    content.ParagraphFormat.LeftIndent = 0f;
                    content.ParagraphFormat.RightIndent = 0f;

                    // Exam format uses no first-line indent and 2 pt after. The normal branch uses
                    // a 1.27 cm (about 36 pt) first-line indent and 6 pt after.
                    if (frm.IsDeThiFormat)
                    {
                        // Sát lề trái cho định dạng Đề thi
                        content.ParagraphFormat.FirstLineIndent = 0f;
                        content.ParagraphFormat.SpaceBefore = 0f;
                        content.ParagraphFormat.SpaceAfter = 2f;
                        content.ParagraphFormat.LineSpacingRule = W.WdLineSpacing.wdLineSpaceMultiple;
                        // With wdLineSpaceMultiple Word counts 12 points as one line, so
                        // LinesToPoints(1.15) = 13.8 points, which gives 1.15-line spacing.
                        content.ParagraphFormat.LineSpacing = app.LinesToPoints(1.15f);
                    }
                    else
                    {
                        // Định dạng thông thường dạng thụt đầu dòng 1.27cm cho đoạn văn bản
                        content.ParagraphFormat.FirstLineIndent = app.CentimetersToPoints(1.27f);
                        content.ParagraphFormat.SpaceBefore = 0f;
                        content.ParagraphFormat.SpaceAfter = 6f;
                        content.ParagraphFormat.LineSpacingRule = W.WdLineSpacing.wdLineSpaceMultiple;
                        content.ParagraphFormat.LineSpacing = app.LinesToPoints(1.15f);
                    }

                    // Căn giữa các ô Table/Mẫu bài tập
                    foreach (W.Table tbl in doc.Tables)
                    {
                        // Table cells are reset to zero indents and spacing and centred,
                        // overriding the body-wide values set above.
                        tbl.Range.ParagraphFormat.FirstLineIndent = 0f;
                        tbl.Range.ParagraphFormat.LeftIndent = 0f;
                        tbl.Range.ParagraphFormat.RightIndent = 0f;
                        tbl.Range.ParagraphFormat.SpaceBefore = 0f;
                        tbl.Range.ParagraphFormat.SpaceAfter = 0f;
                        tbl.Range.ParagraphFormat.Alignment = W.WdParagraphAlignment.wdAlignParagraphCenter;
                    }

                    // --- 2. DỌN DẸP XUỐNG DÒNG VÀ KHOẢNG TRẮNG ---
                    W.Find fnd = doc.Content.Find;
                        // The formatting criteria are cleared and every match option is set
                        // explicitly, so each replacement below behaves the same whatever search
                        // the user ran before.
                        fnd.ClearFormatting();
                        fnd.Replacement.ClearFormatting();
                        fnd.Forward = true;
                        // wdFindContinue together with wdReplaceAll makes each Execute cover the
                        // whole content.
                        fnd.Wrap = W.WdFindWrap.wdFindContinue;
                        fnd.Format = false;
                        fnd.MatchCase = false;
                        fnd.MatchWholeWord = false;
                        fnd.MatchWildcards = false;
                        fnd.MatchSoundsLike = false;
                        fnd.MatchAllWordForms = false;

                    // 1. Thay xuống dòng mềm thành xuống đoạn
                    fnd.Text = "^l"; // Ký tự đặc biệt của Word cho line break
                        fnd.Replacement.Text = "^p";
                        // Each manual line break becomes a real paragraph mark, so the later
                        // paragraph-mark patterns also catch these lines.
                        fnd.Execute(Replace: W.WdReplace.wdReplaceAll);

                    // 2. Gộp hai dấu cách liền nhau thành một (chạy ba lượt)
                    fnd.Text = "  ";
                        fnd.Replacement.Text = " ";
                        // A replace-all pass turns a run of n spaces into ceil(n/2). Three passes
                        // bring a run of 8 down to 4, then 2, then 1.
                        fnd.Execute(Replace: W.WdReplace.wdReplaceAll);
                        fnd.Execute(Replace: W.WdReplace.wdReplaceAll);
                        fnd.Execute(Replace: W.WdReplace.wdReplaceAll);

                    // 3. Xóa khoảng trắng đầu dòng sau mỗi dấu xuống đoạn (ký tự đại diện)
                    fnd.MatchWildcards = true;
                        // Wildcard mode needs ^13 for the paragraph mark, and [ ]@ matches one or
                        // more spaces. Spaces at the start of a paragraph are removed, but the
                        // mark is kept.
                        fnd.Text = "^13[ ]@";
                        fnd.Replacement.Text = "^p";
                        fnd.Execute(Replace: W.WdReplace.wdReplaceAll);

                    // 4. Xóa dấu cách trước dấu phẩy và dấu chấm
                    fnd.MatchWildcards = false;
                        // Wildcards are switched back off above so these plain patterns match
                        // literally. Only one space before each comma or period is removed per
                        // match.
                        fnd.Text = " ,";
                        fnd.Replacement.Text = ",";
                        fnd.Execute(Replace: W.WdReplace.wdReplaceAll);

                        fnd.Text = " .";
                        fnd.Replacement.Text = ".";
                        fnd.Execute(Replace: W.WdReplace.wdReplaceAll);

                    // 5. Gộp các dòng trống liên tiếp (chạy hai lượt)
                    fnd.Text = "^p^p";
                        // Each pass turns a run of n paragraph marks into ceil(n/2); for example,
                        // 4 marks become 2, then 1.
                        fnd.Replacement.Text = "^p";
                        fnd.Execute(Replace: W.WdReplace.wdReplaceAll);
                        fnd.Execute(Replace: W.WdReplace.wdReplaceAll);

                    // Thay Tab bằng dấu cách nếu không phải Đề thi
                    if (!frm.IsDeThiFormat)
                    {
                        // Tabs are kept in exam format. Here each tab becomes one space, and
                        // because this runs after the space merging, those spaces are not merged
                        // again.
                        fnd.Text = "^t";
                        fnd.Replacement.Text = " ";
                        fnd.Execute(Replace: W.WdReplace.wdReplaceAll);
                    }

                    // --- 3. CẬP NHẬT TIÊU ĐỀ VÀ CHÂN TRANG ---
                    if (!string.IsNullOrWhiteSpace(frm.TenTruong))
                    {
                        // This runs only when a school name was entered. The primary header of
                        // every section is emptied and then rebuilt.
                        foreach (W.Section sec in doc.Sections)
                        {
                            W.HeaderFooter hdr = sec.Headers[W.WdHeaderFooterIndex.wdHeaderFooterPrimary];
                            hdr.Range.Delete();

                            W.Range hdrRange = hdr.Range;
                            // This adds a one-row, two-column borderless table across the full
                            // width. Only a bottom border is added back below, to act as a divider
                            // line, and the right cell stays empty.
                            W.Table hdrTable = hdr.Range.Tables.Add(hdrRange, 1, 2);
                            hdrTable.Borders.Enable = 0;
                            hdrTable.PreferredWidthType = W.WdPreferredWidthType.wdPreferredWidthPercent;
                            hdrTable.PreferredWidth = 100f;

                            W.Range leftCell = hdrTable.Cell(1, 1).Range;
                            leftCell.Text = "🏫 " + frm.TenTruong.ToUpper();
                            leftCell.ParagraphFormat.Alignment = W.WdParagraphAlignment.wdAlignParagraphLeft;
                            leftCell.Font.Name = "Times New Roman";
                            leftCell.Font.Size = 11;
                            leftCell.Font.Bold = 1;
                            leftCell.Font.Color = W.WdColor.wdColorDarkBlue;

                            hdrTable.Borders[W.WdBorderType.wdBorderBottom].LineStyle = W.WdLineStyle.wdLineStyleSingle;
                            hdrTable.Borders[W.WdBorderType.wdBorderBottom].Color = W.WdColor.wdColorGray25;
                        }
                    }

                    // The footer is rebuilt if either field has content. Both labels are always
                    // written, so an empty phone number still shows its label with nothing after
                    // it.
                    if (!string.IsNullOrWhiteSpace(frm.TenGiaoVien) || !string.IsNullOrWhiteSpace(frm.SoDienThoai))
                    {
                        foreach (W.Section sec in doc.Sections)
                        {
                            W.HeaderFooter ftr = sec.Footers[W.WdHeaderFooterIndex.wdHeaderFooterPrimary];
                            ftr.Range.Delete();

                            W.Range ftrRange = ftr.Range;
                            W.Table ftrTable = ftr.Range.Tables.Add(ftrRange, 1, 2);
                            ftrTable.Borders.Enable = 0;
                            ftrTable.PreferredWidthType = W.WdPreferredWidthType.wdPreferredWidthPercent;
                            ftrTable.PreferredWidth = 100f;

                            W.Range leftCell = ftrTable.Cell(1, 1).Range;
                            leftCell.Text = "👨\u200D🏫 GV: " + frm.TenGiaoVien + "  |  📱 SĐT: " + frm.SoDienThoai;
                            leftCell.ParagraphFormat.Alignment = W.WdParagraphAlignment.wdAlignParagraphLeft;
                            leftCell.Font.Name = "Times New Roman";
                            leftCell.Font.Size = 11;
                            leftCell.Font.Bold = 1;
                            leftCell.Font.Color = W.WdColor.wdColorDarkBlue;

                            W.Range rightCell = ftrTable.Cell(1, 2).Range;
                            rightCell.ParagraphFormat.Alignment = W.WdParagraphAlignment.wdAlignParagraphRight;
                            rightCell.Font.Name = "Times New Roman";
                            rightCell.Font.Size = 11;
                            rightCell.Font.Bold = 0;

                            // A cell's range ends with the end-of-cell marker. Trimming one
                            // character keeps the text assignment off that marker; after
                            // collapsing, the PAGE field lands right after "Trang ", which shows
                            // "Trang 3" on page 3.
                            rightCell.End = rightCell.End - 1;
                            rightCell.Text = "Trang ";
                            rightCell.Collapse(W.WdCollapseDirection.wdCollapseEnd);
                            rightCell.Fields.Add(rightCell, W.WdFieldType.wdFieldPage);

                            ftrTable.Borders[W.WdBorderType.wdBorderTop].LineStyle = W.WdLineStyle.wdLineStyleSingle;
                            ftrTable.Borders[W.WdBorderType.wdBorderTop].Color = W.WdColor.wdColorGray25;
                        }
                    }

                    // The message text follows the format chosen in the dialog.
                    MessageBox.Show("Đã căn chỉnh xong tài liệu!\n" +
                                    (frm.IsDeThiFormat ? "- Định dạng Đề thi: Sát lề trái chuẩn, bảo toàn Tab cột đáp án.\n" : "- Định dạng Văn bản: Thụt đầu dòng 1.27cm.\n") +
                                    "- Cập nhật Header & Footer thành công.",
                                    "Thành công", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    // Changes made before the exception stay in the document; only the message is
                    // shown.
                    MessageBox.Show("Lỗi: " + ex.Message, "Lỗi");
                }
                finally
                {
                    app.ScreenUpdating = true;
                }
            }
        }

        /// <summary>
        /// Flattens the range text, strips one outer math delimiter pair, escapes %, simplifies
        /// \left and \right around parentheses and brackets and derivative marks, then writes the
        /// result back wrapped in ${ }$, replacing the range's text.
        /// </summary>
        private void XuLyMotCongThucLatex(W.Range rng)
        {
            string s = rng.Text;

            // --- LÀM PHẲNG KHỐI CÔNG THỨC ĐẦU VÀO ---
            // Nếu có dấu xuống dòng, ngắt dòng hay Tab, gộp thành một khối chữ liên tục duy nhất
            if (s.IndexOf((char)13) > -1 || s.IndexOf((char)11) > -1 || s.IndexOf('\t') > -1 ||
                s.Contains("\r") || s.Contains("\n"))
            {
                // Char 13 is the paragraph mark and char 11 is Word's manual line break. The loop
                // below repeats until no double space is left, so any run of spaces ends up as
                // one.
                s = s.Replace(((char)13).ToString(), " ").Replace(((char)11).ToString(), " ");
                s = s.Replace("\r", " ").Replace("\n", " ").Replace("\t", " ");
                while (s.Contains("  ")) { s = s.Replace("  ", " "); }
            }
            s = s.Trim();

            // --- TIỀN XỬ LÝ: GỠ BỎ CÁC DẤU BAO CÔNG THỨC CỦA CHATGPT/GEMINI ---

            // 1. Xóa các dấu định dạng LaTeX bao ngoài cùng:
            if (s.Length >= 4 && s.StartsWith("\\[") && s.EndsWith("\\]")) {
                // For example, "\[x^2\]" becomes "x^2". Each branch needs a length of at least 4
                // so that Substring never gets a negative length.
                s = s.Substring(2, s.Length - 4);
            } else if (s.Length >= 4 && s.StartsWith("\\(") && s.EndsWith("\\)")) {
                s = s.Substring(2, s.Length - 4);
            } else if (s.Length >= 4 && s.StartsWith("$$") && s.EndsWith("$$")) {
                s = s.Substring(2, s.Length - 4);
            } else if (s.Length >= 2 && s.StartsWith("$") && s.EndsWith("$") && !(s.Length >= 4 && s.StartsWith("${") && s.EndsWith("}$"))) {
                s = s.Substring(1, s.Length - 2);
            } else if (s.Length >= 4 && s.StartsWith("${") && s.EndsWith("}$")) {
                s = s.Substring(2, s.Length - 4);
            }
            s = s.Trim();

            // 2. Dọn dẹp chuỗi văn bản bên trong:
            // Thêm gạch chéo trước ký tự phần trăm chưa được escape
            s = Regex.Replace(s, @"(?<!\\)%", "\\%");

            // Bỏ \left và \right của ngoặc tròn và ngoặc vuông
            s = s.Replace(@"\left(", "(").Replace(@"\right)", ")");
            // Only round and square brackets are simplified; \left and \right before other
            // delimiters are left as they are.
            s = s.Replace(@"\left[", "[").Replace(@"\right]", "]");

            // --- CHUẨN HÓA KÝ HIỆU ĐẠO HÀM ---
            // Đưa dạng ({{d}^{'}}) hoặc {({{d}^{'}})} về (d')
            string patUnicode = @"\{?\(\s*\{\{d\}\^\{['’′]\}\}\s*\)\}?";
            // The pattern takes an optional outer brace, a parenthesis, and {{d}^{'}} with a
            // straight, curly or prime apostrophe. For example, "{({{d}^{'}})}" becomes "(d')".
            if (Regex.IsMatch(s, patUnicode))
            {
                s = Regex.Replace(s, patUnicode, "(d')");
            }

            // --- BỌC LẠI CÔNG THỨC ---
            // Bọc toàn bộ công thức trong ${ ... }$
            rng.Text = "${" + s + "}$";
        }

        // --- Hàm kiểm tra khối ngoặc trong chuỗi có chuẩn chỉnh hay không ---
        private bool KiemTraBocChuan(string s)
        {
            // Returns true only when the whole string is one brace group whose first brace closes
            // at the last character, as in "{a{b}}".
            if (string.IsNullOrEmpty(s) || s.Length < 2) return false;
            if (!s.StartsWith("{") || !s.EndsWith("}")) return false;

            int balance = 0;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '{') balance++;
                else if (s[i] == '}') balance--;
                // If the balance reaches zero before the last character, the first group closed
                // early: "{a}{b}" fails at index 2.
                if (balance == 0 && i < s.Length - 1) return false;
            }
            return balance == 0;
        }

        /// <summary>
        /// Unlike the layout button, a failed license check here returns without showing a message.
        /// </summary>
        private void btnChuanHoaChatGPT_Click(object sender, RibbonControlEventArgs e)
        {
            if (!IsLicenseValid()) return;
            ChuanHoaChatGPTGemini();
        }

        // Phần việc của nút "Chuẩn hoá ChatGPT/Gemini" sau bước kiểm tra bản quyền.
        private void ChuanHoaChatGPTGemini()
        {
            // The application object is fetched outside the try so that the catch block can
            // restore screen updating.
            W.Application app = Globals.ThisAddIn.Application;
            try
            {
                W.Document doc = app.ActiveDocument;
                app.ScreenUpdating = false;

                // 1. Dọn rác đầu dòng
                DonRacSieuToc(doc);

                // 2. Đổi dấu mở/đóng công thức đứng riêng một dòng thành $
                Microsoft.Office.Interop.Word.Find fnd = doc.Content.Find;
                fnd.ClearFormatting();
                fnd.Replacement.ClearFormatting();
                fnd.MatchWildcards = false;
                fnd.Wrap = Microsoft.Office.Interop.Word.WdFindWrap.wdFindContinue;

                // With wildcards off, "[" and "\[" are matched literally. A line that holds only
                // an opening bracket merges with the next line and starts with "$", and a
                // closing-bracket line closes the line before it. For example, the lines "[",
                // "x^2", "]" become "$x^2$".
                fnd.Text = "^p[^p";
                fnd.Replacement.Text = "^p$";
                fnd.Execute(Replace: Microsoft.Office.Interop.Word.WdReplace.wdReplaceAll);

                fnd.Text = "^p\\[^p";
                fnd.Replacement.Text = "^p$";
                fnd.Execute(Replace: Microsoft.Office.Interop.Word.WdReplace.wdReplaceAll);

                fnd.Text = "^p]^p";
                fnd.Replacement.Text = "$^p";
                fnd.Execute(Replace: Microsoft.Office.Interop.Word.WdReplace.wdReplaceAll);

                fnd.Text = "^p\\]^p";
                fnd.Replacement.Text = "$^p";
                fnd.Execute(Replace: Microsoft.Office.Interop.Word.WdReplace.wdReplaceAll);

                // 3. Chạy các bộ biến đổi LaTeX toàn tập
                int countMarkdown = 0;
                // The helpers run in this fixed order, and their return values feed only the
                // summary message.
                int countDisp = ConvertDelimiters(doc, @"\[", @"\]");
                int countBD = ConvertDelimiters(doc, "$$", "$$");
                int countInline = ConvertDelimiters(doc, @"\(", @"\)");
                int countBegin = ConvertBeginEnd(doc);

                DonDepDauDoLaThua(doc);
                ChuanHoaDonViDoLuong(doc.Content);
                int countSmall = XuLyCongThucNho(doc);

                // The counter's initial 0 is replaced by FormatMarkdown's result before it is
                // displayed.
                countMarkdown = FormatMarkdown(doc);
                FormatLaiVanBan(doc);

                // Screen updating is turned back on before the question, so the user sees the
                // updated document while choosing.
                app.ScreenUpdating = true;

                DialogResult result = MessageBox.Show(
                    "Hoàn tất chuẩn hóa tài liệu từ ChatGPT/Gemini!\n\n" +
                    $"• Đã xử lý {countMarkdown} thẻ Markdown (In đậm/Nghiêng)\n" +
                    $"• Đã xử lý {countDisp} khối display math \\[...\\]\n" +
                    $"• Đã xử lý {countBD} khối display math $$...$$\n" +
                    $"• Đã xử lý {countInline} khối inline math \\(...\\)\n" +
                    $"• Đã xử lý {countBegin} khối hệ phương trình \\begin...\\end\n" +
                    $"• Đã xử lý {countSmall} công thức nhỏ và tọa độ.\n\n" +
                    "Thầy/Cô có muốn chuyển đổi toàn bộ công thức sang MathType Siêu Tốc ngay không?",
                    "Chuẩn hóa hoàn tất - Chuyển sang MathType?",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                if (result == DialogResult.Yes)
                {
                    // Only a Yes answer runs the conversion, and it runs on the entire document
                    // content.
                    ExecuteLatexToMathTypeConversion(app, doc.Content, false, true, true, null);
                }
            }
            catch (Exception ex)
            {
                // An exception skips the restore above, so screen updating is turned back on here
                // before the error is shown.
                app.ScreenUpdating = true;
                MessageBox.Show("Lỗi chuẩn hóa: " + ex.Message, "Lỗi");
            }
        }
    }
}
