using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Office.Interop.Word;
using Microsoft.Office.Tools.Ribbon;
using PdfiumViewer;
using System.Security.Cryptography;

namespace WordAddIn2
{
    public partial class Ribbon1
    {
        // --- HÀM MÃ HÓA MD5 ---
        private string GetMd5Hash(string input)
        {
            using (System.Security.Cryptography.MD5 md5Hash = System.Security.Cryptography.MD5.Create())
            {
                // Characters outside ASCII become '?' before hashing. Null input throws here.
                byte[] data = Encoding.ASCII.GetBytes(input);
                byte[] hashBytes = md5Hash.ComputeHash(data);
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    // X2 gives upper-case hex. 16 hash bytes make 32 characters, of which the
                    // first 20 are returned.
                    sb.Append(hashBytes[i].ToString("X2"));
                }
                // Vẫn lấy 20 ký tự đầu
                return sb.ToString().Substring(0, 20);
            }
        }
        // ==============================================================
        // CHỨC NĂNG: Chuyển về dạng dọc trộn sát lề
        // ==============================================================
        private void btnXuongDong_Click(object sender, RibbonControlEventArgs e)
        {
            // Returns before ScreenUpdating is touched, so there is nothing to restore.
            if (!IsLicenseValid())
            {
                MessageBox.Show("Tính năng này đang bị khóa.\nVui lòng vào 'Đăng ký sử dụng' để kích hoạt!", "Thông báo bản quyền", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Microsoft.Office.Interop.Word.Application wordApp = Globals.ThisAddIn.Application;
            // Turned back on in the finally block, so an exception never leaves the screen frozen.
            wordApp.ScreenUpdating = false;
            try
            {
                // With nothing selected, the whole document is processed.
                Range rng = (wordApp.Selection.Type == WdSelectionType.wdSelectionIP)
                    ? wordApp.ActiveDocument.Content : wordApp.Selection.Range;

                // BƯỚC 1: Phá bảng trước
                PhaBoBangDapAn(rng);

                // BƯỚC 2: Tách dòng nhưng tuyệt đối KHÔNG XÓA MẤT KÝ TỰ
                TachDongDapAnAnToan(rng);

                // BƯỚC 3: Xóa lùi dòng trống THẬT SẠCH SẼ
                XuLyHauKySatLe(rng);

                MessageBox.Show("Đã chuyển về dạng dọc và căn sát lề thành công!");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi: " + ex.Message);
            }
            finally
            {
                wordApp.ScreenUpdating = true;
            }
        }

        // ==============================================================
        // CHỨC NĂNG: Xóa dòng trắng thừa (vùng chọn hoặc cả văn bản)
        // ==============================================================
        private void btnXoaDongTrang_Click(object sender, RibbonControlEventArgs e)
        {
            if (!IsLicenseValid())
            {
                MessageBox.Show("Tính năng này đang bị khóa.\nVui lòng vào 'Đăng ký sử dụng' để kích hoạt!", "Thông báo bản quyền", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Microsoft.Office.Interop.Word.Application wordApp = Globals.ThisAddIn.Application;
            wordApp.ScreenUpdating = false;
            try
            {
                // Không bôi đen thì xử lý toàn bộ văn bản.
                Range rng = (wordApp.Selection.Type == WdSelectionType.wdSelectionIP)
                    ? wordApp.ActiveDocument.Content : wordApp.Selection.Range;
                CleanExtraBlankParagraphs(rng);
                MessageBox.Show("Đã xóa các dòng trắng thừa!");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi: " + ex.Message);
            }
            finally
            {
                wordApp.ScreenUpdating = true;
            }
        }

        // --- HÀM XÓA HẲN SỐ THỨ TỰ MỒ CÔI BẰNG ENGINE CỦA WORD ---
        private void XuLyHauKySatLe(Microsoft.Office.Interop.Word.Range rng)
        {
            // 1. DỌN DẸP TRIỆT ĐỂ SỐ THỨ TỰ (Danh sách đa cấp, Outline)
            Microsoft.Office.Interop.Word.ListFormat listFmt = rng.ListFormat;
            object numberType = Microsoft.Office.Interop.Word.WdNumberType.wdNumberParagraph;
            // Runs after the split steps, so the numbering is also removed from paragraphs they
            // created.
            listFmt.RemoveNumbers(ref numberType);

            // 2. Ép canh lề và hiển thị thụt đầu dòng = 0
            rng.ParagraphFormat.LeftIndent = 0f;
            rng.ParagraphFormat.FirstLineIndent = 0f;
            rng.ParagraphFormat.RightIndent = 0f;
            rng.ParagraphFormat.Alignment = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphJustify;

            // 3. Xóa dòng trống Hậu kỳ
            Microsoft.Office.Interop.Word.Find find = rng.Find;
            find.ClearFormatting();
            find.Replacement.ClearFormatting();
            find.MatchWildcards = true;

            // Drops spaces and tabs that follow a paragraph mark and keeps the mark through \1.
            // Text at the very start of rng has no mark before it and is not touched.
            find.Text = "(^13)([ ^t]{1,})";
            find.Replacement.Text = @"\1";

            object _miss = System.Type.Missing;
            object repAll = Microsoft.Office.Interop.Word.WdReplace.wdReplaceAll;
            find.Execute(
                ref _miss, ref _miss, ref _miss, ref _miss, ref _miss, ref _miss,
                ref _miss, ref _miss, ref _miss, ref _miss, ref repAll,
                ref _miss, ref _miss, ref _miss, ref _miss
            );
        }

        private void PhaBoBangDapAn(Microsoft.Office.Interop.Word.Range rng)
        {
            // Goes from last to first because ConvertToText takes the table out of rng.Tables,
            // which would shift the indices still to come.
            for (int i = rng.Tables.Count; i >= 1; i--)
            {
                try
                {
                    Microsoft.Office.Interop.Word.Table t = rng.Tables[i];
                    // Only tables holding an upper-case A–D followed by "." or ")" are flattened.
                    // Each cell becomes its own paragraph.
                    if (Regex.IsMatch(t.Range.Text, @"[ABCD][\.\)]"))
                        t.ConvertToText(Microsoft.Office.Interop.Word.WdTableFieldSeparator.wdSeparateByParagraphs, Type.Missing);
                }
                catch { }
            }
        }

        // =========================================================
        // HÀM TÁCH DÒNG ĐÁP ÁN AN TOÀN: Giữ lại ký tự chữ cái, không quét chữ A mồ côi
        // =========================================================
        private void TachDongDapAnAnToan(Microsoft.Office.Interop.Word.Range rng)
        {
            // Goes backwards because splitting adds paragraphs after p. Earlier indices stay valid
            // that way.
            for (int i = rng.Paragraphs.Count; i >= 1; i--)
            {
                Microsoft.Office.Interop.Word.Paragraph p = rng.Paragraphs[i];
                string text = p.Range.Text;
                if (string.IsNullOrEmpty(text)) continue;

                // 1. Bỏ qua câu mệnh đề Đúng/Sai
                if (Regex.IsMatch(text, @"(?i)\b[a-d][\.\)]\s*(,|và|hoặc|hay)\s*[a-d][\.\)]")) continue;

                Microsoft.Office.Interop.Word.Find f = p.Range.Find;
                f.ClearFormatting();
                f.Replacement.ClearFormatting();
                f.MatchWildcards = true;
                // wdFindStop keeps each replace-all inside p.Range instead of continuing into the
                // rest of the document.
                f.Wrap = Microsoft.Office.Interop.Word.WdFindWrap.wdFindStop;

                // Tách riêng từng nhóm d, c, b
                f.Text = @"([ ^t])([Dd][\.\)])";
                f.Replacement.Text = @"^p\2";
                object _m = Type.Missing, ra = Microsoft.Office.Interop.Word.WdReplace.wdReplaceAll;
                f.Execute(ref _m, ref _m, ref _m, ref _m, ref _m, ref _m, ref _m, ref _m, ref _m, ref _m, ref ra, ref _m, ref _m, ref _m, ref _m);

                f.Text = @"([ ^t])([Cc][\.\)])";
                f.Replacement.Text = @"^p\2";
                f.Execute(ref _m, ref _m, ref _m, ref _m, ref _m, ref _m, ref _m, ref _m, ref _m, ref _m, ref ra, ref _m, ref _m, ref _m, ref _m);

                f.Text = @"([ ^t])([Bb][\.\)])";
                f.Replacement.Text = @"^p\2";
                f.Execute(ref _m, ref _m, ref _m, ref _m, ref _m, ref _m, ref _m, ref _m, ref _m, ref _m, ref ra, ref _m, ref _m, ref _m, ref _m);
                // Needs a character other than a paragraph mark before the space. An "A." already
                // at the start of a line is left alone, so no empty paragraph appears. \1 puts
                // that character back.
                f.Text = @"([!^13])([ ])([Aa][\.\)])";
                f.Replacement.Text = @"\1^p\3";
                f.Execute(ref _m, ref _m, ref _m, ref _m, ref _m, ref _m, ref _m, ref _m, ref _m, ref _m, ref ra, ref _m, ref _m, ref _m, ref _m);
            }

            // Gộp các dòng trống liên tiếp
            Microsoft.Office.Interop.Word.Find fAll = rng.Find;
            fAll.ClearFormatting();
            fAll.Replacement.ClearFormatting();
            fAll.MatchWildcards = false;
            fAll.Wrap = Microsoft.Office.Interop.Word.WdFindWrap.wdFindStop;
            // Merges the paragraph pairs that the splitting can leave empty. It runs once over the
            // whole range after every paragraph is done.
            fAll.Text = "^p^p";
            fAll.Replacement.Text = "^p";
            object missing = Type.Missing, replaceAll = Microsoft.Office.Interop.Word.WdReplace.wdReplaceAll;
            fAll.Execute(ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref replaceAll, ref missing, ref missing, ref missing, ref missing);
        }
        private void btnMathTypeToEq_Click(object sender, RibbonControlEventArgs e)
        {
            if (!IsLicenseValid())
            {
                MessageBox.Show("Tính năng này đang bị khóa.\nVui lòng vào 'Đăng ký sử dụng' để kích hoạt!", "Thông báo bản quyền", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            ChuyenMathTypeSangEquation();
        }

        // Phần việc của nút "MathType -> Equation" sau bước kiểm tra bản quyền.
        private void ChuyenMathTypeSangEquation()
        {
            Microsoft.Office.Interop.Word.Application wordApp = Globals.ThisAddIn.Application;
            wordApp.ScreenUpdating = false;
            try
            {
                Document doc = wordApp.ActiveDocument;

                // --- PHẦN 1: TÍNH NĂNG MATHTYPE ---
                Range rng;
                if (wordApp.Selection.Type == WdSelectionType.wdSelectionIP) rng = doc.Content;
                else rng = wordApp.Selection.Range;

                if (rng.InlineShapes.Count > 0)
                {
                    // The range is selected because the LaTeX step later reads its range back from
                    // the selection.
                    rng.Select(); // Bắt buộc phải chọn đối tượng
                    try
                    {
                        // Sử dụng hàm RunMathTypeSafe
                        RunMathTypeSafe(wordApp);
                        // Lets pending window messages run before the selection is read again.
                        System.Windows.Forms.Application.DoEvents();
                    }
                    catch
                    {
                        // Nếu lỗi thì bỏ qua, chuyển sang làm LaTeX để đảm bảo làm được ít nhất 1 cái
                    }
                }

                // --- PHẦN 2: THỰC HIỆN CHUYỂN LATEX ---

                // Lấy lại vùng chọn (đề phòng MathType xử lý xong thì focus bị nhảy); không bôi đen thì vẫn là vùng đã chọn ở trên
                Range finalRange = wordApp.Selection.Type == WdSelectionType.wdSelectionIP ? rng : wordApp.Selection.Range;

                // Chuyển đổi LaTeX thành Equation
                int count = ChuyenDoiLatexSangEquation(finalRange);

                System.Windows.Forms.MessageBox.Show(String.Format("Hoàn tất!\nĐã xử lý {0} công thức.", count));
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Lỗi: " + ex.Message);
            }
            finally
            {
                wordApp.ScreenUpdating = true;
            }
        }
        // ==============================================================
        // Chuyển đổi LaTeX (\[...\] và $...$) thành Microsoft Equation
        // ==============================================================
        private int ChuyenDoiLatexSangEquation(Range rngInput)
        {
            // Counts only formulas that converted without an exception.
            int count = 0;

            // Sử dụng Find để tìm các cụm LaTeX
            // Biểu thức chính quy: Tìm nội dung nằm giữa $ ... $ hoặc \[ ... \]
            // Lưu ý: Word Regex hơi phức tạp, ta dùng cú pháp đơn giản:
            // Tìm các cặp $ ... $ (nội tuyến) và \[ ... \] (khối)
            // -> Chia ra xử lý từng cái cho chắc ăn.

            // 1. XỬ LÝ DẠNG INLINE: $...$
            Range tempRange = rngInput.Duplicate;
            Find f = tempRange.Find;
            f.ClearFormatting();
            f.MatchWildcards = true; // Bật wildcard để tìm ký tự lạ

            // Tìm: $ các ký tự không phải $ $
            f.Text = @"\$[!\$]@\$";

            // Lưu ý: Tìm và thay thế trực tiếp bằng Range.OMaths.Add(Range) rất khó qua Find Execute.
            // Cách ổn định nhất là dùng Find để chọn, sau đó xử lý từng Range tìm thấy.

            // Vòng lặp tìm và xử lý
            while (f.Execute())
            {
                // After the first hit the collapsed range searches on to the end of the document,
                // so a hit past the input range ends the loop.
                if (tempRange.End > rngInput.End) break;
                if (XuLyTungCongThuc(tempRange, "$"))
                {
                    count++;
                }
            }

            // 2. XỬ LÝ DẠNG BLOCK: \[...\]
            tempRange = rngInput.Duplicate;
            f = tempRange.Find;
            f.ClearFormatting();
            f.MatchWildcards = true;

            // Tìm: \[ ký tự bất kỳ \]
            // Trong Wildcard, dấu ngoặc vuông là ký tự đặc biệt, cần escape bằng \ (sau \\ của dấu gạch chéo)
            f.Text = @"\\\[*\\\]";

            while (f.Execute())
            {
                if (tempRange.End > rngInput.End) break;
                if (XuLyTungCongThuc(tempRange, "\\["))
                {
                    count++;
                }
            }

            return count;
        }

        // Hàm phụ: Xử lý chuyển đổi 1 công thức từ Range sang Equation
        private bool XuLyTungCongThuc(Range rng, string type)
        {
            // Chữ gốc (kèm dấu bao) của công thức, giữ lại để trả về khi dựng phương trình lỗi
            string original = null;
            try
            {
                // Only this string is trimmed. Assigning rng.Text below still replaces the whole
                // match, delimiters included.
                string txt = rng.Text.Trim();
                string content = "";

                // Gỡ bỏ ký tự ngoặc để lấy code LaTeX
                if (type == "$")
                {
                    // Removes every leading and trailing $. Then one pair of braces around the
                    // whole body is dropped, so "{a+b}" becomes "a+b" and "{a}+{b}" stays.
                    content = txt.Trim('$');
                    // Xử lý trường hợp $ ... $
                    content = content.Trim();
                    if (content.StartsWith("{") && FindMatchingCloseBrace(content, 0, content.Length) == content.Length - 1)
                    {
                        // Nếu có {} bao ngoài thì bỏ đi
                        content = content.Substring(1, content.Length - 2);
                    }
                }
                else if (type == "\\[") // \[ ... \]
                {
                    // "\[" and "\]" take two characters each. "\[x\]" has length 5 and yields "x".
                    // A length of 4 or less has no body.
                    if (txt.Length > 4)
                        content = txt.Substring(2, txt.Length - 4);
                    else
                        return false;
                }
                else
                {
                    return false;
                }

                // GỌI HÀM GIẢI QUYẾT
                content = CleanLatexForWord(content);
                // 2. Thay thế text trong Find bằng LaTeX đã sửa
                // Lúc này Range rng đang chứa "$...$", ta ghi đè luôn lên đó
                original = rng.Text;
                rng.Text = content;

                // 1. Thực hiện chuyển đổi trực tiếp trên Range hiện tại
                // (Range này vẫn bao trùm chính xác công thức LaTeX)
                rng.OMaths.Add(rng);
                // OMaths[1] is the equation just added over rng. BuildUp turns its linear text
                // into the built-up form.
                rng.OMaths[1].BuildUp();
                // Block \[...\] formulas are made inline as well.
                rng.OMaths[1].Type = WdOMathType.wdOMathInline;

                // 2. LỆNH QUAN TRỌNG: Thu gọn Range về cuối công thức mới vừa tạo
                // Nếu không có dòng này, vòng lặp Find.Execute() sẽ bị đúng tại đó và tìm lại chính nó -> Lỗi "Không có thay đổi"
                Object collapseEnd = WdCollapseDirection.wdCollapseEnd;
                // The next Find.Execute resumes from the end of this range. Collapsing it past the
                // new equation keeps the loop from matching the same text again.
                rng.Collapse(ref collapseEnd);

                return true;
            }
            catch
            {
                // Nếu lỗi (do công thức LaTeX quá lỗi), trả lại chữ gốc nếu đã bị ghi đè, vẫn thu gọn để bỏ qua, tránh kẹt vòng lặp
                if (original != null && rng.Text != original) rng.Text = original;
                Object collapseEnd = WdCollapseDirection.wdCollapseEnd;
                // A formula that fails to convert is still skipped the same way. Without this, the
                // while loop would keep finding it.
                rng.Collapse(ref collapseEnd);
                return false;
            }
        }

        /// <summary>
        /// Chạy lệnh Toggle TeX của MathType trên vùng đang chọn (đối tượng MathType thành TeX). Nếu
        /// MathType báo "Only One MathType command can be executed at a time", luồng nền đóng hộp
        /// thoại đó và lệnh được chạy lại một lần sau 450 ms; lỗi của lệnh để người gọi xử lý.
        /// </summary>
        private void RunMathTypeSafe(Microsoft.Office.Interop.Word.Application wordApp)
        {
            int wordPid = System.Diagnostics.Process.GetCurrentProcess().Id;
            bool busyDialogSeen = false;
            using (var stop = new System.Threading.CancellationTokenSource())
            {
                var watcher = new System.Threading.Thread(() =>
                {
                    while (!stop.IsCancellationRequested)
                    {
                        try { if (TryDismissMathTypeBusyDialog(wordPid)) busyDialogSeen = true; } catch { }
                        System.Threading.Thread.Sleep(40);
                    }
                });
                watcher.IsBackground = true;
                watcher.Start();
                try
                {
                    wordApp.Run("MTCommand_TeXToggle");
                    if (busyDialogSeen)
                    {
                        System.Threading.Thread.Sleep(450);
                        busyDialogSeen = false;
                        wordApp.Run("MTCommand_TeXToggle");
                    }
                }
                finally
                {
                    stop.Cancel();
                    watcher.Join();
                }
            }
        }

        /// <summary>
        /// Làm sạch thân công thức LaTeX (đã bỏ $ hoặc \[ \]) để OMath.BuildUp của Word dựng được:
        /// gộp về một dòng, escape %, bỏ \left/\right của ngoặc tròn và vuông, sửa đạo hàm ({{d}^{'}})
        /// của MathType thành (d'), đổi môi trường align/eqnarray thành aligned.
        /// </summary>
        private string CleanLatexForWord(string latex)
        {
            if (string.IsNullOrWhiteSpace(latex)) return "";
            string s = Regex.Replace(latex, @"[\r\n\v\t]+", " ");
            // % chưa escape là chú thích của LaTeX: phần sau nó sẽ mất
            s = Regex.Replace(s, @"(?<!\\)%", "\\%");
            s = s.Replace(@"\left(", "(").Replace(@"\right)", ")").Replace(@"\left[", "[").Replace(@"\right]", "]");
            s = Regex.Replace(s, @"\{?\(\s*\{\{d\}\^\{['’′]\}\}\s*\)\}?", "(d')");
            s = Regex.Replace(s, @"\\(begin|end)\{(?:align|eqnarray)\*?\}", @"\$1{aligned}");
            return Regex.Replace(s, @" {2,}", " ").Trim();
        }
    }
}
