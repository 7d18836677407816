using System;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using Microsoft.Office.Interop.Word;
using Microsoft.Office.Tools.Word;
using Office = Microsoft.Office.Core;
using Word = Microsoft.Office.Interop.Word;

namespace WordAddIn2
{
    // =============================================================================
    // LỚP ĐỘNG CƠ SIÊU TỐC CHUYỂN LATEX SANG MATHTYPE (Nối thẳng MathType SDK)
    // =============================================================================
    public static class FastMathTypeEngine
    {
        /// <summary>
        /// Wraps Word's raw window handle so it can be passed as a Windows Forms owner.
        /// </summary>
        internal class WindowWrapper : System.Windows.Forms.IWin32Window
        {
            private readonly IntPtr _hwnd;
            public WindowWrapper(IntPtr handle) { _hwnd = handle; }
            public IntPtr Handle => _hwnd;
        }

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        public static bool? ExecuteFastConversion(Ribbon1 ribbon, Word.Application wordApp, Word.Range targetRange, bool isSelectionOnly, bool showProgressForm = true, bool showSuccessMessage = true, Action<int, int> onProgress = null)
        {
            // Null means a missing argument. True covers both nothing to convert and at least one
            // success.
            if (wordApp == null || targetRange == null) return null;

            // Runs before the count so that step 1 sees the text after this cleanup.
            ribbon.PreCleanLatexDelimitersPublic(targetRange);

            Word.Document doc = wordApp.ActiveDocument;
            // Revision tracking and screen updating stay off for the whole run. They are restored
            // on both the early exit for no formulas and the normal exit.
            bool oldTrackRevisions = doc.TrackRevisions;
            doc.TrackRevisions = false;

            bool oldScreenUpdating = wordApp.ScreenUpdating;
            wordApp.ScreenUpdating = false;

            int totalFormulas = 0;
            int searchStart = targetRange.Start;
            // A selection is scanned only to its end. Otherwise the scan runs from the range start
            // to the end of the document. The text after a selection is never edited, so its end
            // stays tailLength from the document's end while formulas change length.
            int searchEnd = isSelectionOnly ? targetRange.End : doc.Content.End;
            int tailLength = doc.Content.End - searchEnd;

            // BƯỚC 1: Đếm và chuẩn hóa các công thức LaTeX $...$ (không lấy $$...$$)
            try
            {
                while (searchStart < searchEnd)
                {
                    Word.Range searchRange = doc.Range(searchStart, searchEnd);
                    Word.Find fnd = searchRange.Find;
                    fnd.ClearFormatting();
                    // Word wildcard for a dollar, one or more non-dollar characters, then a
                    // dollar. An empty pair "$$" cannot match, so a display "$$...$$" is not taken
                    // as one formula.
                    fnd.Text = "\\$[!\\$]@\\$";
                    fnd.MatchWildcards = true;
                    fnd.Forward = true;
                    fnd.Wrap = Word.WdFindWrap.wdFindStop;

                    if (!fnd.Execute()) break;
                    // Ends the scan on a hit that starts at or beyond the scan limit.
                    if (searchRange.Start >= searchEnd) break;
                    // A "$" just before the hit that no earlier formula closed opens a display
                    // "$$...$$": the scan goes on after its closing "$$".
                    if (searchRange.Start > searchStart && doc.Range(searchRange.Start - 1, searchRange.Start).Text == "$")
                    {
                        searchStart = searchRange.End + 1;
                        continue;
                    }

                    string ft = (searchRange.Text != null) ? searchRange.Text.Trim() : "";
                    if (ft.Length >= 2 && (ft.StartsWith("$") || ft.StartsWith("${")))
                    {
                        string inner = ft;
                        if (inner.StartsWith("${") && inner.EndsWith("}$") && inner.Length >= 4)
                            inner = inner.Substring(2, inner.Length - 4).Trim();
                        else if (inner.StartsWith("$") && inner.EndsWith("$") && inner.Length >= 2)
                            inner = inner.Substring(1, inner.Length - 2).Trim();
                        if (inner.StartsWith("{") && inner.EndsWith("}") && inner.Length >= 2)
                            inner = inner.Substring(1, inner.Length - 2).Trim();
                        // Every match is rewritten to one form, so "$x^2$", "${x^2}$" and
                        // "${{x^2}}$" all become "${x^2}$". Only one extra brace pair is stripped.
                        searchRange.Text = "${" + inner + "}$";
                        searchRange.Font.Bold = 0; // Fix bleed bold
                        totalFormulas++;
                    }
                    // Rewriting a formula lengthens the text; the scan limit moves with it.
                    searchEnd = doc.Content.End - tailLength;

                    // Math.Max always moves the scan forward by at least one character, so the
                    // loop ends even if the range did not advance.
                    searchStart = Math.Max(searchStart + 1, searchRange.End);
                }
            }
            catch { }

            if (totalFormulas == 0)
            {
                doc.TrackRevisions = oldTrackRevisions;
                wordApp.ScreenUpdating = oldScreenUpdating;
                if (showSuccessMessage && showProgressForm)
                {
                    System.Windows.Forms.MessageBox.Show(isSelectionOnly ? "Không tìm thấy công thức LaTeX ($...$) nào trong vùng bạn đã chọn!" : "Không tìm thấy công thức LaTeX ($...$) nào trong tài liệu!", "Thông báo", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                }
                return true;
            }

            // Tạo and hiển thị FormProgress trên thread riêng
            IntPtr wordHwnd = IntPtr.Zero;
            try { if (wordApp.ActiveWindow != null) wordHwnd = (IntPtr)wordApp.ActiveWindow.Hwnd; } catch { }

            FormProgressEquationToMathType progressForm = null;
            if (showProgressForm)
            {
                // The progress form runs its own message loop on a separate STA thread. This
                // thread stays busy with Word calls and cannot pump messages for it.
                Thread uiThread = new Thread(() =>
                {
                    progressForm = new FormProgressEquationToMathType(totalFormulas, wordHwnd);
                    System.Windows.Forms.Application.Run(progressForm);
                });
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();

                // Chờ form khởi tạo (chừng nào luồng của nó còn chạy)
                while ((progressForm == null || !progressForm.IsHandleCreated) && uiThread.IsAlive)
                {
                    // However slow the form's start, the wait lasts until it exists, so MarkFinished
                    // reaches it. progressForm stays null only when its thread failed, and every
                    // later use checks for that.
                    Thread.Sleep(50);
                }
            }
            if (progressForm != null && !progressForm.IsDisposed)
            {
                // Progress is staged in quarters with integer division. With 8 formulas it shows
                // 2/8 here and 6/8 after the toggle. With 3 formulas it shows 0/3 and 2/3.
                progressForm.UpdateProgress(totalFormulas / 4, totalFormulas, $"⚡ Đang kích hoạt MathType xử lý siêu tốc {totalFormulas} công thức...", null);
            }

            // BƯỚC 2: CHẠY LỆNH NATIVE MATHTYPE SDK (MTCommand_TeXToggle) ĐỘT NGỘT
            try
            {
                // The TeXToggle macro acts on the current selection, so the target is selected
                // first.
                if (isSelectionOnly)
                {
                    targetRange.Select();
                }
                else
                {
                    doc.Content.Select();
                }
                // Application.Run takes the macro name plus 30 optional arguments, and the unused
                // ones are passed as Missing.Value.
                wordApp.Run("MTCommand_TeXToggle", Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);
                wordApp.Selection.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseStart);
            }
            catch { }

            if (progressForm != null && !progressForm.IsDisposed)
            {
                progressForm.UpdateProgress(totalFormulas * 3 / 4, totalFormulas, "Đang kiểm tra và hoàn thiện các công thức...", null);
            }

            int successCount = 0;
            int leftoverCount = 0;

            // BƯỚC 3: DÒN QUÉT KIỂM SOÁT CÁC CÔNG THỨC
            try
            {
                searchStart = targetRange.Start;
                searchEnd = doc.Content.End - tailLength;

                // Any $...$ still present was not converted by the toggle. Each one is tried on
                // its own, first with MathType and then as a Word equation.
                while (searchStart < searchEnd)
                {
                    // Cancelling is only honoured here, between formulas of the rescan. The
                    // formulas it has not reached stay as text, so they count as left over
                    // (display "$$...$$" aside, as in step 1).
                    if (progressForm != null && progressForm.IsCancelled)
                    {
                        leftoverCount += Regex.Matches(doc.Range(searchStart, searchEnd).Text ?? "", @"\$\$[^\$]+\$\$|\$[^\$]+\$")
                            .Cast<Match>().Count(m => !m.Value.StartsWith("$$"));
                        break;
                    }

                    Word.Range searchRange = doc.Range(searchStart, searchEnd);
                    Word.Find fnd = searchRange.Find;
                    fnd.ClearFormatting();
                    fnd.Text = "\\$[!\\$]@\\$";
                    fnd.MatchWildcards = true;
                    fnd.Forward = true;
                    fnd.Wrap = Word.WdFindWrap.wdFindStop;

                    if (!fnd.Execute()) break;
                    if (searchRange.Start >= searchEnd) break;
                    // Display "$$...$$", skipped as in step 1.
                    if (searchRange.Start > searchStart && doc.Range(searchRange.Start - 1, searchRange.Start).Text == "$")
                    {
                        searchStart = searchRange.End + 1;
                        continue;
                    }

                    string ft = (searchRange.Text != null) ? searchRange.Text.Trim() : "";
                    if (ft.StartsWith("$") || ft.StartsWith("${"))
                    {
                        leftoverCount++;
                        bool processed = false;

                        // THỬ CHUYỂN ĐỔI BẰNG MATHTYPE SDK TRÊN TỪNG VÙNG CHÍNH XÁC
                        try
                        {
                            searchRange.Select();
                            if (ribbon.TryRunMathTypeInternal(wordApp, searchRange))
                            {
                                processed = true;
                                successCount++;
                            }
                        }
                        catch { }

                        // XỬ LÝ DỰ PHÒNG: CHUYỂN PHƯƠNG TRÌNH WORD EQUATION NẾU MATHTYPE SDK BỊ KẸT
                        if (!processed)
                        {
                            try
                            {
                                if (ribbon.ConvertToWordEquationInternal(searchRange, ft))
                                {
                                    processed = true;
                                    successCount++;
                                }
                            }
                            catch { }
                        }
                    }
                    // Converting a formula shortens the text; the scan limit moves with it.
                    searchEnd = doc.Content.End - tailLength;

                    searchStart = Math.Max(searchStart + 1, searchRange.End);
                }
            }
            catch { }

            // Fix bleed bold and restore cursor
            try
            {
                wordApp.Selection.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseStart);
            }
            catch { }
            FixBoldBleed(targetRange);

            // If nothing was left for the rescan, the toggle converted every counted formula.
            if (successCount == 0 && leftoverCount == 0) 
            {
                successCount = totalFormulas; // Đã chuyển thành OLE native từ quét đầu tiên
            }
            else
            {
                // The converted count is the formulas the toggle cleared plus those rescued one by
                // one. For 10 formulas, with 3 left after the toggle and 2 rescued, that is 10 - 3
                // + 2 = 9. Math.Max keeps it at least the rescued count when the rescan finds more
                // leftovers than step 1 counted.
                successCount = Math.Max(successCount, totalFormulas - leftoverCount + successCount);
            }

            doc.TrackRevisions = oldTrackRevisions;
            wordApp.ScreenUpdating = oldScreenUpdating;

            if (progressForm != null)
            {
                progressForm.UpdateProgress(totalFormulas, totalFormulas, "⚡ Chuyển đổi siêu tốc hoàn tất!", null);
                progressForm.MarkFinished();
            }

            // Đưa cửa sổ Word lên trên lần cuối
            try
            {
                // Brings Word back in front of the progress window, which runs on another thread.
                wordApp.Activate();
                if (wordHwnd != IntPtr.Zero)
                {
                    SetForegroundWindow(wordHwnd);
                }
            }
            catch { }

            if (showSuccessMessage && showProgressForm)
            {
                // The message box is owned by Word's window so it shows above Word. Without a
                // handle it opens unowned.
                IWin32Window win32 = (wordHwnd != IntPtr.Zero) ? new WindowWrapper(wordHwnd) : null;
                if (win32 != null)
                {
                    System.Windows.Forms.MessageBox.Show(win32, $"⚡ CHUYỂN ĐỔI SIÊU TỐC HOÀN TẤT!\nĐã chuyển đổi thành công {successCount}/{totalFormulas} công thức toán.", "Hoàn tất", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show($"⚡ CHUYỂN ĐỔI SIÊU TỐC HOÀN TẤT!\nĐã chuyển đổi thành công {successCount}/{totalFormulas} công thức toán.", "Hoàn tất", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                }

                // CỨU CỬA SỔ WORD: Đảm bảo Word được đưa trở lại hiển thị lên trên cùng sau khi đóng MessageBox
                try
                {
                    wordApp.Activate();
                    if (wordHwnd != IntPtr.Zero)
                    {
                        SetForegroundWindow(wordHwnd);
                    }
                }
                catch { }
            }

            return successCount > 0;
        }

        // Fix bleed bold: In đậm (bold) dính từ tiêu đề sang dòng công thức / câu hỏi
        private static void FixBoldBleed(Word.Range range)
        {
            if (range == null) return;
            try
            {
                // Matches a heading prefix such as "Câu 1:" or "Ví dụ 2.", or a one-character
                // label like "a)" or "3.", plus the spaces after it.
                string pattern = @"^((Câu|Bài|Dạng|Ví dụ|Mục|Phần)\s+[0-9A-Za-z\.\-_]+[:\.]|[a-zA-Z0-9][\.\)])\s*";
                foreach (Word.Paragraph p in range.Paragraphs)
                {
                    string text = p.Range.Text;
                    if (string.IsNullOrWhiteSpace(text)) continue;

                    var match = System.Text.RegularExpressions.Regex.Match(text, pattern);
                    if (match.Success)
                    {
                        int prefixLen = match.Length;
                        // Skips paragraphs with at most two characters after the prefix, counting
                        // the paragraph mark.
                        if (text.Length > prefixLen + 2)
                        {
                            int restStart = p.Range.Start + prefixLen;
                            // End - 1 leaves the paragraph mark out of the range.
                            int restEnd = p.Range.End - 1;
                            if (restEnd > restStart)
                            {
                                Word.Range restRange = p.Range.Document.Range(restStart, restEnd);
                                // Bold reads as nonzero for mixed runs too, so partly bold text is
                                // also cleared.
                                if (restRange.Font.Bold != 0)
                                {
                                    restRange.Font.Bold = 0;
                                }
                            }
                        }
                    }
                }
            }
            catch { }
        }
    }
}
