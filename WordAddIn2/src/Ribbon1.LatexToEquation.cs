/*
 * Adds ribbon button handlers to a Word add-in: a daily usage counter for a shared key kept in the
 * current user's registry, launchers for several tool forms, LaTeX-to-equation conversion, and PDF
 * export. The shared-key pair is meant to be used together, with CanUseSharedKey checked before
 * use and IncrementSharedKeyUsage called after it, both reading the same date and count values
 * under REG_PATH. The conversion runs in four steps over one Word range: it repairs broken
 * equations, normalizes delimiters to single "$", counts "$…$" spans, then rebuilds each span as
 * an inline equation through CleanAILatexForWord. PDF export swaps the active printer temporarily
 * and always restores it.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using WordAddIn2;
using Microsoft.Office.Interop.Word;
using Microsoft.Office.Tools.Ribbon;
using System.Net.Http;
using System.Diagnostics;
using Microsoft.Win32;

namespace WordAddIn2
{
    public partial class Ribbon1
    {
        /// <summary>
        /// Reports whether another shared-key use is allowed today, reading the stored date and
        /// count from the registry key at REG_PATH under the current user.
        /// </summary>
        public static bool CanUseSharedKey()
        {
            try
            {
                // OpenSubKey returns null when the key does not exist yet, so a machine that has
                // never used the shared key falls through to the default.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(REG_PATH))
                {
                    if (key != null)
                    {
                        string savedDate = key.GetValue("SharedKeyDate") as string;
                        string today = System.DateTime.Now.ToString("yyyyMMdd");
                        // The count only applies when it was written on the same day; any other
                        // saved date means a fresh day. For example, a saved count of 9 today
                        // gives true and 10 gives false, while 10 from a previous day gives true.
                        if (savedDate == today)
                        {
                            object count = key.GetValue("SharedKeyCount");
                            if (count != null && int.TryParse(count.ToString(), out int c))
                            {
                                return c < 10; // Quy định: Mỗi máy chỉ dùng Key Share 10 lần/ngày
                            }
                        }
                    }
                }
            }
            catch { }
            // This is reached on a missing key, a different date, an unparsable count or any
            // registry exception.
            return true; // Ưu tiên nếu không đọc được
        }

        /// <summary>
        /// Records one shared-key use for today, starting the count again at 1 when the saved date
        /// is not today.
        /// </summary>
        public static void IncrementSharedKeyUsage()
        {
            try
            {
                // CreateSubKey opens the key, or creates it when it is absent, so the first use on
                // a machine can still write both values.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(REG_PATH))
                {
                    string today = System.DateTime.Now.ToString("yyyyMMdd");
                    string savedDate = key.GetValue("SharedKeyDate") as string;
                    int c = 0;
                    if (savedDate == today)
                    {
                        object count = key.GetValue("SharedKeyCount");
                        // If the stored count cannot be parsed, TryParse leaves c at 0, so the
                        // next value written is 1.
                        if (count != null) int.TryParse(count.ToString(), out c);
                    }
                    // The date is rewritten on every call, which carries the count over to a new
                    // day: a count of 7 saved yesterday becomes 1 today.
                    key.SetValue("SharedKeyDate", today);
                    key.SetValue("SharedKeyCount", c + 1);
                }
            }
            catch { }
        }

        private void btnCauHinhAI_Click(object sender, RibbonControlEventArgs e)
        {
            // The using block disposes the dialog once it closes.
            using (FormQuanLyApiKey frm = new FormQuanLyApiKey(this))
            {
                frm.ShowDialog();
            }
        }

        private void btnTaoDeTuongTuPro_Click(object sender, RibbonControlEventArgs e)
        {
            // Only the personal-key check gates this form, with no license check. It opens
            // modeless with Show and is not disposed here, unlike the modal forms below.
            if (!CheckAndPromptPersonalKey()) return;
            FormTaoDePro frm = new FormTaoDePro(this);
            frm.Show();
        }

        private void btnGiaiDePro_Click(object sender, RibbonControlEventArgs e)
        {
            // Both checks must pass in this order: the license check first, then the personal key,
            // which may prompt the user.
            if (!IsLicenseValid()) { MessageBox.Show("Tính năng này đang bị khóa.\nVui lòng kích hoạt bản quyền!", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (!CheckAndPromptPersonalKey()) return; 
            using (FormGiaiDePro frm = new FormGiaiDePro(this))
            {
                frm.ShowDialog();
            }
        }

        private void btnChuyenDangPro_Click(object sender, RibbonControlEventArgs e)
        {
            if (!IsLicenseValid()) { MessageBox.Show("Tính năng này đang bị khóa.\nVui lòng kích hoạt bản quyền!", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (!CheckAndPromptPersonalKey()) return; 
            using (FormChuyenDangPro frm = new FormChuyenDangPro(this))
            {
                frm.ShowDialog();
            }
        }

        private void btnMoWeb_Click(object sender, RibbonControlEventArgs e)
        {
            try
            {
                // UseShellExecute is needed so the URL opens in the default browser rather than
                // being run as an executable.
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = "https://www.brabevikedu.example/",
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Không thể mở trang web. Lỗi: " + ex.Message, "Lỗi kết nối", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }


        // --- CHUYỂN ĐỔI CÔNG THỨC LATEX VỀ EQUATION (OMath) WORD ---
        private void btnLatexToEquation_Click(object sender, RibbonControlEventArgs e)
        {
            // Without a valid license the button only shows a warning and returns; the document is
            // left untouched.
            if (!IsLicenseValid()) { MessageBox.Show("Tính năng này đang bị khóa.\nVui lòng vào 'Đăng ký sử dụng' để kích hoạt!", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            ChuyenLatexSangEquationWord();
        }

        // Phần việc của nút sau bước kiểm tra bản quyền.
        private void ChuyenLatexSangEquationWord()
        {
            // Works on the active document. When nothing is selected, the user chooses between
            // converting the whole document and cancelling.
            Microsoft.Office.Interop.Word.Application app = Globals.ThisAddIn.Application;
            Microsoft.Office.Interop.Word.Document doc = app.ActiveDocument;
            Microsoft.Office.Interop.Word.Range rng = null;

            // Kiểm tra nếu chỉ con trỏ nhấp nháy thì lấy toàn bộ tài liệu
            if (app.Selection.Type == Microsoft.Office.Interop.Word.WdSelectionType.wdSelectionIP)
            {
                if (MessageBox.Show("Bạn chưa bôi đen đoạn văn bản nào. Chuyển đổi trên TOÀN BỘ văn bản?", "Xác nhận", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                    return;
                rng = doc.Content;
            }
            else
            {
                rng = app.Selection.Range;
            }

            // Tạo thanh Progress Bar (Nếu có)
            System.Windows.Forms.Form progressForm = new System.Windows.Forms.Form();
            progressForm.Text = "Học Liệu Số AI - Đang xử lý";
            progressForm.Size = new System.Drawing.Size(400, 120);
            progressForm.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            progressForm.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            // Removing the control box keeps the user from closing the window mid-run. It is
            // closed explicitly on both the success and the error path.
            progressForm.ControlBox = false;

            System.Windows.Forms.Label lblStatus = new System.Windows.Forms.Label();
            lblStatus.Text = "Đang phân tích dữ liệu...";
            lblStatus.Location = new System.Drawing.Point(15, 15);
            lblStatus.AutoSize = true;

            System.Windows.Forms.ProgressBar progressBar = new System.Windows.Forms.ProgressBar();
            progressBar.Location = new System.Drawing.Point(15, 40);
            progressBar.Size = new System.Drawing.Size(350, 25);
            progressBar.Minimum = 0;
            progressBar.Maximum = 100;

            progressForm.Controls.Add(lblStatus);
            progressForm.Controls.Add(progressBar);
            progressForm.Show();
            // DoEvents lets the new window paint before the long synchronous work starts. The same
            // call inside the loops refreshes the bar.
            System.Windows.Forms.Application.DoEvents();

            // Screen updating is turned off to speed up the many range edits. The finally block
            // turns it back on even if a step throws.
            app.ScreenUpdating = false;
            try
            {
                // A separate copy is needed because Find moves the range it belongs to onto each
                // match. rng keeps the original bounds for counting, OMaths and the end-of-range
                // check.
                Microsoft.Office.Interop.Word.Range rToFix = rng.Duplicate;

                // --- BƯỚC 1: SỬA CÁC ĐOẠN CÔNG THỨC ĐÃ BỊ LỖI TỪ TRƯỚC ĐANG LÀ TEXT THÔ ---
                int count = 0;
                int oMathsCount = rng.OMaths.Count;
                if (oMathsCount > 0)
                {
                    // The loop runs backwards so that replacing one equation's text does not shift
                    // the indices of equations not yet visited.
                    for (int i = oMathsCount; i >= 1; i--)
                    {
                        Microsoft.Office.Interop.Word.OMath om = rng.OMaths[i];
                        // Linearizing exposes the equation's source text, so text left over from
                        // LaTeX, such as backslash commands or an all-brace body, can be detected.
                        om.Linearize(); // Chuyển công thức Equation thành Text Linear
                        string latexText = om.Range.Text.Trim();
                        
                        // CHỈ XỬ LÝ NHỮNG CÔNG THỨC BỊ VỠ ĐÍCH THỰC
                        // Không chạm vào các công thức toán học bình thường (ví dụ: x^2, a+b), chỉ gỡ nếu thấy dấu "\" hoặc "{...}"
                        if (latexText.Contains("\\") || (latexText.StartsWith("{") && latexText.EndsWith("}")))
                        {
                            // Outer braces are stripped only when the first "{" closes at the last
                            // character; "{x+1}" becomes "x+1", but "{a}{b}" is kept as is.
                            if (latexText.StartsWith("{") && FindMatchingCloseBrace(latexText, 0, latexText.Length) == latexText.Length - 1)
                                latexText = latexText.Substring(1, latexText.Length - 2).Trim();
                            
                            latexText = CleanAILatexForWord(latexText);
                            
                            Microsoft.Office.Interop.Word.Range omRng = om.Range;
                            omRng.Text = latexText;
                            
                            try
                            {
                                // Adding the range as a math zone, then BuildUp, turns the linear
                                // text into a built equation. Setting inline keeps it in the text
                                // line. A failure leaves the cleaned text as plain text and it is
                                // not counted.
                                omRng.OMaths.Add(omRng);
                                omRng.OMaths[1].BuildUp();
                                omRng.OMaths[1].Type = Microsoft.Office.Interop.Word.WdOMathType.wdOMathInline;
                                count++;
                            }
                            catch
                            {
                                // Nếu vẫn không convert được thì để nguyên chữ
                            }
                        }
                        else om.BuildUp(); // Công thức bình thường được dựng lại như cũ
                        // Step 1 fills the first half of the bar. With 4 equations, the first pass
                        // (i = 4) gives (1/4)*50 = 12, and the last pass gives 50.
                        int percent = (int)(((double)(oMathsCount - i + 1) / oMathsCount) * 50);
                        progressBar.Value = percent > 50 ? 50 : percent;
                        lblStatus.Text = $"Đang sửa công thức lỗi: {oMathsCount - i + 1} / {oMathsCount}";
                        System.Windows.Forms.Application.DoEvents();
                    }
                }

                // --- BƯỚC 2: DỌN DẸP DẤU NHẮC LƯU LẠI (ĐỔI $... THÀNH $) ---
                Microsoft.Office.Interop.Word.Find findDelimiters = rToFix.Find;
                // Plain-text matching is used here, so the bracket and parenthesis delimiters are
                // searched as literal text. Each Execute replaces all occurrences with a single
                // "$", so the step 3 pattern can find every kind of inline or display math.
                findDelimiters.ClearFormatting(); findDelimiters.Replacement.ClearFormatting();
                findDelimiters.MatchWildcards = false;
                findDelimiters.Replacement.Text = "$"; findDelimiters.Text = "$$";
                object missing = System.Type.Missing;
                // The eleventh argument is wdReplaceAll; the other arguments are left as Missing
                // so Word uses the values set on the Find object.
                findDelimiters.Execute(ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, WdReplace.wdReplaceAll, ref missing, ref missing, ref missing, ref missing);

                findDelimiters.Text = @"\["; findDelimiters.Replacement.Text = "$";
                findDelimiters.Execute(ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, WdReplace.wdReplaceAll, ref missing, ref missing, ref missing, ref missing);

                findDelimiters.Text = @"\]"; findDelimiters.Replacement.Text = "$";
                findDelimiters.Execute(ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, WdReplace.wdReplaceAll, ref missing, ref missing, ref missing, ref missing);

                findDelimiters.Text = @"\("; findDelimiters.Replacement.Text = "$";
                findDelimiters.Execute(ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, WdReplace.wdReplaceAll, ref missing, ref missing, ref missing, ref missing);

                findDelimiters.Text = @"\)"; findDelimiters.Replacement.Text = "$";
                findDelimiters.Execute(ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, WdReplace.wdReplaceAll, ref missing, ref missing, ref missing, ref missing);

                // --- BƯỚC 3: ĐẾM TỔNG SỐ CÔNG THỨC LATEX THÔ CÒN LẠI ---
                int totalLatex = 0;
                // A fresh duplicate is searched, so counting does not move rToFix. wdFindStop ends
                // the loop at the end of the range instead of wrapping to the start.
                Microsoft.Office.Interop.Word.Find findTotal = rng.Duplicate.Find;
                findTotal.ClearFormatting();
                // The wildcard pattern matches a "$", one or more characters that are not "$",
                // then a closing "$". In "$a$ and $b$" that gives two matches, not one spanning
                // both.
                findTotal.Text = @"\$[!$]{1,}\$"; findTotal.MatchWildcards = true; findTotal.Wrap = WdFindWrap.wdFindStop;
                // The count is used only as the denominator for the progress bar in step 4.
                while (findTotal.Execute(ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing))
                {
                    totalLatex++;
                }

                // --- BƯỚC 4: THỰC HIỆN CHUYỂN ĐỔI ---
                if (totalLatex > 0)
                {
                    Microsoft.Office.Interop.Word.Find findLatex = rToFix.Find;
                    findLatex.ClearFormatting(); findLatex.Text = @"\$[!$]{1,}\$"; findLatex.MatchWildcards = true; findLatex.Wrap = WdFindWrap.wdFindStop;

                    int processedLatex = 0;
                    while (findLatex.Execute(ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing))
                    {
                        // A match found past the end of the original range lies outside what the
                        // user chose, so the loop stops there.
                        if (rToFix.Start >= rng.End) break;
                        string mathText = rToFix.Text.Trim();
                        // This guards the Substring calls below when the match is no more than its
                        // two delimiters.
                        if (mathText.Length > 2)
                        {
                            // Strip the "$" delimiters, then one pair of braces around the
                            // whole body. For example, "${x^2}$" becomes "x^2", while "${a}+{b}$"
                            // keeps its braces.
                            mathText = mathText.Substring(1, mathText.Length - 2).Trim();
                            if (mathText.StartsWith("{") && FindMatchingCloseBrace(mathText, 0, mathText.Length) == mathText.Length - 1)
                                mathText = mathText.Substring(1, mathText.Length - 2).Trim();

                            mathText = CleanAILatexForWord(mathText);
                            // Assigning Text replaces the whole "$…$" match, delimiters included,
                            // with the cleaned body, and rToFix now spans just that body.
                            rToFix.Text = mathText;
                            
                            try
                            {
                                // Same conversion as in step 1; a failed build leaves the cleaned
                                // LaTeX in place as text, without the "$" delimiters.
                                rToFix.OMaths.Add(rToFix);
                                rToFix.OMaths[1].BuildUp();
                                rToFix.OMaths[1].Type = Microsoft.Office.Interop.Word.WdOMathType.wdOMathInline;
                                count++;
                            }
                            catch { }
                        }

                        processedLatex++;
                        // Step 4 fills the second half of the bar. With 3 of 6 spans done: 50 +
                        // (3/6)*50 = 75. The clamp keeps the value at 100 or below.
                        int percent = 50 + (int)(((double)processedLatex / totalLatex) * 50);
                        if (percent > 100) percent = 100;
                        progressBar.Value = percent;
                        lblStatus.Text = $"Đang chuyển đổi text Latex: {processedLatex} / {totalLatex}";
                        System.Windows.Forms.Application.DoEvents();
                        // Collapsing to the end makes the next Execute search after the equation
                        // just built, instead of matching inside it again.
                        rToFix.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseEnd);
                    }
                }
                
                progressForm.Close();
                // count includes both the equations repaired in step 1 and the spans converted in
                // step 4.
                if (count > 0) MessageBox.Show($"Tuyệt vời! Đã xử lý và chuyển đổi thành công {count} công thức về Equation gốc của Word.", "Thành công", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else MessageBox.Show("Không tìm thấy công thức Latex nào cần xử lý.", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                progressForm.Close();
                MessageBox.Show("Có lỗi xảy ra: " + ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                app.ScreenUpdating = true;
            }
        }

        /// <summary>
        /// Làm sạch LaTeX do AI (ChatGPT/Gemini) viết để OMath.BuildUp dựng được: sửa lệnh viết hỏng
        /// (\text{frac}, frac(a)(b), \sqrt(x)), đổi \dfrac/\tfrac thành \frac, bỏ \displaystyle/\textstyle,
        /// rồi qua các luật chung của CleanLatexForWord.
        /// </summary>
        private string CleanAILatexForWord(string latex)
        {
            // Null, empty or whitespace-only input yields an empty string without running any
            // rule.
            if (string.IsNullOrWhiteSpace(latex)) return "";
            string s = LatexNormalizer.FixBrokenLatexCommands(latex);
            // The lookahead makes sure only the whole command name is matched: "\dfrac{1}{2}"
            // becomes "\frac{1}{2}", while a longer command that starts with those letters is left
            // alone.
            s = System.Text.RegularExpressions.Regex.Replace(s, @"\\[dt]frac(?![A-Za-z])", @"\frac");
            // The two style commands are removed along with any whitespace after them, so
            // "\displaystyle x" becomes "x".
            s = System.Text.RegularExpressions.Regex.Replace(s, @"\\(?:displaystyle|textstyle)(?![A-Za-z])\s*", "");
            return CleanLatexForWord(s);
        }

        // --- EXPORT PDF CHUẨN OMATH ---
        private void btnExportPDF_Click(object sender, RibbonControlEventArgs e)
        {
            Microsoft.Office.Interop.Word.Application app = Globals.ThisAddIn.Application;
            Microsoft.Office.Interop.Word.Document doc = app.ActiveDocument;
            // The current printer is saved so the finally block can put it back whether or not
            // printing succeeds.
            string originalPrinter = app.ActivePrinter;

            using (System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog())
            {
                saveFileDialog.Filter = "PDF files (*.pdf)|*.pdf";
                saveFileDialog.Title = "Chọn nơi lưu file PDF (chuẩn OMath)";
                // The suggested file name reuses the document name with a .pdf extension.
                if (!string.IsNullOrEmpty(doc.Name)) saveFileDialog.FileName = System.IO.Path.GetFileNameWithoutExtension(doc.Name) + ".pdf";

                if (saveFileDialog.ShowDialog() == DialogResult.OK)
                {
                    string savePath = saveFileDialog.FileName;
                    try
                    {
                        System.Windows.Forms.Cursor.Current = Cursors.WaitCursor;
                        // Output goes through the system "Print to PDF" printer instead of a Word
                        // save-as, with the PDF path passed as the print-to-file output name.
                        app.ActivePrinter = "Microsoft Print to PDF";
                        
                        object missing = System.Reflection.Missing.Value;
                        // Background false makes PrintOut return only after the job is handed off,
                        // so restoring the printer in finally does not cut the print short.
                        object background = false;
                        object append = false;
                        object outputFileName = savePath;
                        object printToFile = true;
                        
                        doc.PrintOut(
                            ref background,     // 1 Background
                            ref append,         // 2 Append
                            ref missing,        // 3 Range
                            ref outputFileName, // 4 OutputFileName
                            ref missing,        // 5 From
                            ref missing,        // 6 To
                            ref missing,        // 7 Item
                            ref missing,        // 8 Copies
                            ref missing,        // 9 Pages
                            ref missing,        // 10 PageType
                            ref printToFile,    // 11 PrintToFile
                            ref missing,        // 12 Collate
                            ref missing,        // 13 ActivePrinterMacGX
                            ref missing,        // 14 ManualDuplexPrint
                            ref missing,        // 15 PrintZoomColumn
                            ref missing,        // 16 PrintZoomRow
                            ref missing,        // 17 PrintZoomPaperWidth
                            ref missing         // 18 PrintZoomPaperHeight
                        );
                        MessageBox.Show("Đã xuất PDF thành công giữ nguyên 100% công thức!", "Thành công", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Có lỗi xảy ra: " + ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    finally
                    {
                        // This runs after success or failure, so the user's default printer and
                        // the normal cursor are always restored.
                        app.ActivePrinter = originalPrinter;
                        System.Windows.Forms.Cursor.Current = Cursors.Default;
                    }
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Releases the designer component container only on explicit disposal, then lets the
            // base class release its own resources.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
