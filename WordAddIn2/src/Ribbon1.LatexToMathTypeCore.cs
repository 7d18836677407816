/*
 * Converts the LaTeX formulas in a Word range into MathType objects, or into native Word equations
 * when MathType is missing, and also offers a per-line check for unbalanced or prose-filled dollar
 * pairs. The conversion method optionally starts a progress form on its own STA thread and quits
 * early if the text has no delimiters. Otherwise it records bold formatting, turns off pagination,
 * proofing, alerts, revision tracking and screen updating, cleans the LaTeX in place and counts
 * the $...$ formulas. On the MathType path it toggles units from last to first while a watcher
 * thread dismisses MathType busy dialogs. On the other path it walks wildcard Find hits. A single
 * finally block italicises leftovers, restores bold and every saved setting, and shows exactly one
 * summary message.
 */
using Microsoft.Office.Tools.Ribbon;
using System;
using System.Windows.Forms;
using WordApp = Microsoft.Office.Interop.Word.Application;

namespace WordAddIn2
{
    public partial class Ribbon1
    {
        /// <summary>
        /// Returns true when no formula is found, either before or after the clean-up passes.
        /// Otherwise it returns whether MathType was available, which tells the caller which path
        /// ran. Exceptions from the main work are caught and reported in a message box instead of
        /// being rethrown. onProgress receives (converted, total) after each unit or formula.
        /// </summary>
        private bool? ExecuteLatexToMathTypeConversionCore(
            WordApp wordApp,
            Microsoft.Office.Interop.Word.Range targetRange,
            bool isSelectionOnly,
            bool showProgressForm,
            bool showSuccessMessage,
            Action<int, int> onProgress)
        {
            // Assigned by the progress thread and stays null when showProgressForm is false, so
            // every later use is guarded by a null check.
            FormProgressEquationToMathType progressForm = null;

            if (showProgressForm)
            {
                // Chạy FormProgress trên một luồng hoàn toàn riêng để không làm treo Word
                System.Threading.Thread uiThread = new System.Threading.Thread(() =>
                {
                    // Built inside the new thread so the form and its message loop belong to that
                    // thread; this thread only reaches it through BeginInvoke and the form's own
                    // methods.
                    progressForm = new FormProgressEquationToMathType(1, 0);
                    System.Windows.Forms.Application.Run(progressForm);
                });
                // Windows Forms needs a single-threaded apartment to host forms and run a message
                // loop.
                uiThread.SetApartmentState(System.Threading.ApartmentState.STA);
                uiThread.Start();
                // Chờ form có handle (chừng nào luồng của nó còn chạy, dù khởi động chậm), để các lần
                // đóng/cập nhật ngay sau đây tới được nó.
                while ((progressForm == null || !progressForm.IsHandleCreated) && uiThread.IsAlive)
                    System.Threading.Thread.Sleep(50);
            }

            string selText = "";
            // A COM failure while reading the text leaves an empty string, so the delimiter check
            // below treats the range as having no formulas and returns true.
            try { selText = targetRange.Text ?? ""; } catch { }

            // The clean-up below turns \(...\) and \[...\] into $...$, so they count here too.
            if (!selText.Contains("$") && !selText.Contains("\\(") && !selText.Contains("\\["))
            {
                if (progressForm != null)
                {
                    // Close is posted to the form's own thread; closing the form ends
                    // Application.Run, and with it the progress thread.
                    try { progressForm.BeginInvoke((System.Windows.Forms.MethodInvoker)delegate { progressForm.Close(); }); } catch { }
                }
                if (showSuccessMessage)
                {
                    MessageBox.Show(
                        isSelectionOnly
                            ? "Không tìm thấy công thức LaTeX ($...$) nào trong vùng bạn đã chọn!"
                            : "Không tìm thấy công thức LaTeX ($...$) nào trong tài liệu!",
                        "Thông báo",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
                // True here means there was nothing to convert, the same as the zero-count return
                // further down.
                return true;
            }

            SuppressMathTypeDialogs();

            System.Collections.Generic.List<ParaBoldSnapshot> originalBoldSnapshot = null;
            // Taken before any edit, so the bold restore at the end can compare against the
            // untouched text; if capture fails, null is passed on as is.
            try { originalBoldSnapshot = CaptureBoldSnapshot(targetRange); } catch { }

            // This flag picks the conversion path, the final message and the return value.
            bool mathTypeAvailable = IsMathTypeAvailable(wordApp);
            Microsoft.Office.Interop.Word.Document doc = wordApp.ActiveDocument;

            // Each setting below is saved before it is changed and restored in the finally block.
            // Each change sits in its own try, so one option that cannot be set does not stop the
            // run.
            bool originalScreenUpdating = wordApp.ScreenUpdating;
            bool oldPagination = false;
            try { oldPagination = wordApp.Options.Pagination; wordApp.Options.Pagination = false; } catch { }

            bool oldSpellCheck = false;
            try { oldSpellCheck = wordApp.Options.CheckSpellingAsYouType; wordApp.Options.CheckSpellingAsYouType = false; } catch { }

            bool oldGrammarCheck = false;
            try { oldGrammarCheck = wordApp.Options.CheckGrammarAsYouType; wordApp.Options.CheckGrammarAsYouType = false; } catch { }

            var oldAlertLevel = wordApp.DisplayAlerts;
            try { wordApp.DisplayAlerts = Microsoft.Office.Interop.Word.WdAlertLevel.wdAlertsNone; } catch { }

            bool oldTrackRevisions = doc.TrackRevisions;
            // Switched off so the text replacements and conversions are not recorded as tracked
            // revisions.
            doc.TrackRevisions = false;

            // These outcome values are read in the finally block to decide on italicising, the
            // bold restore and which message is shown.
            int totalFormulas = 0;
            int convertedCount = 0;
            bool isCancelled = false;
            bool mathTypeStuck = false;
            Exception runError = null;

            // Created only on the MathType path, which is why the finally block checks it for
            // null.
            System.Threading.CancellationTokenSource watcherCts = null;

            try
            {
                wordApp.ScreenUpdating = false;

                // These passes rewrite the range text in place, so the counts below are taken from
                // the cleaned text rather than from selText.
                PreCleanLatexDelimiters(targetRange);
                ChuanHoaDonViDoLuong(targetRange);
                NormalizeVietnameseTextCommandsInLatex(targetRange, mathTypeAvailable);
                EnsureFormulasBracedForMathType(targetRange);

                try
                {
                    // Matches a dollar, then the fewest possible characters that are neither a
                    // dollar nor a line break, then a dollar. For example, "a $x$ and $y+1$"
                    // counts 2, and "$$x$$" counts 1 because "$$" has nothing between the dollars.
                    totalFormulas = System.Text.RegularExpressions.Regex.Matches(
                        targetRange.Text ?? selText,
                        @"\$[^\$\r\n]+?\$").Count;
                }
                catch { }

                // Second attempt using Word's own wildcard Find, used when the regex counted
                // nothing or threw. [!^11^13\$]@ means one or more characters that are not a
                // manual line break, a paragraph mark or a dollar.
                if (totalFormulas <= 0)
                {
                    try
                    {
                        var findTarget = targetRange.Duplicate;
                        var findCount = findTarget.Find;
                        findCount.ClearFormatting();
                        findCount.Text = "\\$([!^11^13\\$]@)\\$";
                        findCount.MatchWildcards = true;
                        findCount.Wrap = Microsoft.Office.Interop.Word.WdFindWrap.wdFindStop;
                        while (findCount.Execute(
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing))
                        {
                            totalFormulas++;
                            // Collapsing to the end of each hit makes the next Execute search
                            // after it, so every formula is counted once.
                            findTarget.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseEnd);
                        }
                    }
                    catch { }
                }

                if (totalFormulas == 0)
                {
                    if (progressForm != null)
                    {
                        try { progressForm.BeginInvoke((System.Windows.Forms.MethodInvoker)delegate { progressForm.Close(); }); } catch { }
                    }
                    // The return still runs the finally block: saved options and screen updating
                    // are restored, but every step gated on totalFormulas > 0 is skipped.
                    return true;
                }

                if (progressForm != null)
                {
                    // Shows 0 of the total before any work starts, so the form opens with a
                    // correct denominator.
                    progressForm.UpdateProgress(0, totalFormulas,
                        string.Format("Đang xử lý: 0 / {0} công thức (0%)", totalFormulas), null);
                }

                try
                {
                    if (wordApp.ActiveWindow != null)
                    {
                        // Scrolls the window to the top before conversion; the finally block does
                        // the same again after it.
                        wordApp.ActiveWindow.VerticalPercentScrolled = 0;
                    }
                }
                catch { }

                if (mathTypeAvailable)
                {
                    // Chuyển đổi hàng loạt: chèn anchor + xử lý từ cuối tài liệu lên đầu.
                    // Giảm mạnh độ treo của MathType khi trong tài liệu có nhiều công thức dính liền nhau.
                    bool anchorsInserted = InjectSoloFormulaAnchors(doc, ref targetRange, !isSelectionOnly);

                    // The Word process id is handed to the watcher's dialog check.
                    int currentWordPid = System.Diagnostics.Process.GetCurrentProcess().Id;
                    // Shared with the watcher thread: this thread clears it before each MathType
                    // call and reads it afterwards, so it reports only dialogs seen during that
                    // call.
                    bool mathTypeBusyDialogSeen = false;
                    watcherCts = new System.Threading.CancellationTokenSource();
                    var watcherToken = watcherCts.Token;

                    // Polls about every 40 ms until the token is cancelled in the outer finally,
                    // and sets the shared flag whenever a busy dialog was dismissed.
                    var watcherThread = new System.Threading.Thread(() =>
                    {
                        while (!watcherToken.IsCancellationRequested)
                        {
                            try
                            {
                                if (TryDismissMathTypeBusyDialog(currentWordPid))
                                {
                                    mathTypeBusyDialogSeen = true;
                                }
                            }
                            catch { }

                            System.Threading.Thread.Sleep(40);
                        }
                    });
                    // A background thread does not keep the process alive if cancellation never
                    // arrives.
                    watcherThread.IsBackground = true;
                    watcherThread.Start();

                    try
                    {
                        // Because the loop runs from the last unit back to the first, changes made
                        // while converting a unit move only the text after it, so units still
                        // waiting, which come earlier in the list, keep usable Start and End
                        // offsets when the list follows document order.
                        var units = BuildSafeMathTypeConversionUnits(doc, targetRange);
                        for (int u = units.Count - 1; u >= 0; u--)
                        {
                            // Cancellation is checked only between units; a unit that has started
                            // is finished first.
                            if (progressForm != null && progressForm.IsCancelled)
                            {
                                isCancelled = true;
                                break;
                            }

                            var unit = units[u];
                            try
                            {
                                // Rebuilt from the stored offsets on every pass instead of keeping
                                // live Range objects from when the list was made.
                                Microsoft.Office.Interop.Word.Range unitRange =
                                    doc.Range(unit.Start, unit.End);

                                // Unlike the total count, this pattern also excludes \a, Word's
                                // end-of-cell mark, so a match cannot span table cells. Units with
                                // no formula are skipped and add nothing to the count.
                                int unitLatexCount = System.Text.RegularExpressions.Regex.Matches(
                                    unitRange.Text ?? "",
                                    @"\$[^\$\r\n\a]+?\$").Count;

                                if (unitLatexCount == 0)
                                {
                                    continue;
                                }

                                if (unit.UsePerFormulaFallback)
                                {
                                    // Cleared first, so a dialog seen during an earlier unit does
                                    // not mark this one as stuck.
                                    mathTypeBusyDialogSeen = false;
                                    ConvertRangePerFormulaSafely(
                                        wordApp,
                                        unitRange,
                                        ref convertedCount,
                                        totalFormulas,
                                        progressForm,
                                        onProgress,
                                        ref isCancelled);

                                    if (mathTypeBusyDialogSeen)
                                    {
                                        mathTypeStuck = true;
                                        break;
                                    }

                                    // A cancel raised inside the per-formula conversion ends the
                                    // whole loop here.
                                    if (isCancelled)
                                    {
                                        break;
                                    }

                                    continue;
                                }

                                mathTypeBusyDialogSeen = false;
                                try { wordApp.ScreenUpdating = false; } catch { }
                                unitRange.Select();
                                // Runs the MathType macro on the current selection, which is why
                                // the unit is selected first.
                                wordApp.Run("MTCommand_TeXToggle");

                                // A busy dialog during the first toggle gets one retry: wait 450
                                // ms, select the unit again from its offsets, and toggle again. A
                                // second dialog marks the run as stuck, and the remaining units
                                // stay as LaTeX.
                                if (mathTypeBusyDialogSeen)
                                {
                                    System.Threading.Thread.Sleep(450);
                                    mathTypeBusyDialogSeen = false;

                                    try
                                    {
                                        unitRange = doc.Range(unit.Start, unit.End);
                                        wordApp.ScreenUpdating = false;
                                        unitRange.Select();
                                    }
                                    catch { }

                                    wordApp.Run("MTCommand_TeXToggle");
                                    if (mathTypeBusyDialogSeen)
                                    {
                                        mathTypeStuck = true;
                                        break;
                                    }
                                }
                                // Assumes every $...$ in the unit was converted by the toggle. The
                                // recount after the loop lowers this total to what really went.
                                convertedCount += unitLatexCount;

                                // Screen updating is switched off again after each toggle as well
                                // as before it.
                                try { wordApp.ScreenUpdating = false; } catch { }
                                if (progressForm != null)
                                {
                                    // Here the status text goes in the fourth argument, while the
                                    // third stays null.
                                    progressForm.UpdateProgress(
                                        convertedCount,
                                        totalFormulas,
                                        null,
                                        string.Format("Đang xử lý: {0}/{1} công thức...", convertedCount, totalFormulas));
                                }

                                if (onProgress != null)
                                {
                                    onProgress(convertedCount, totalFormulas);
                                }
                            }
                            catch
                            {
                                // When the toggle threw and a busy dialog was also seen, the run
                                // stops as stuck instead of retrying.
                                if (mathTypeBusyDialogSeen)
                                {
                                    mathTypeStuck = true;
                                    break;
                                }

                                try
                                {
                                    mathTypeBusyDialogSeen = false;
                                    // Otherwise the same unit is retried formula by formula,
                                    // starting from a range rebuilt from its offsets.
                                    Microsoft.Office.Interop.Word.Range unitRange =
                                        doc.Range(unit.Start, unit.End);
                                    ConvertRangePerFormulaSafely(
                                        wordApp,
                                        unitRange,
                                        ref convertedCount,
                                        totalFormulas,
                                        progressForm,
                                        onProgress,
                                        ref isCancelled);

                                    if (mathTypeBusyDialogSeen)
                                    {
                                        mathTypeStuck = true;
                                        break;
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                    finally
                    {
                        // Sits in a finally, so anchors are removed even when the unit loop
                        // throws.
                        if (anchorsInserted)
                        {
                            RemoveSoloFormulaAnchors(doc);

                            // Cập nhật lại targetRange sau khi đã xóa anchors để đếm công thức và Reset in nghiêng chính xác
                            if (!isSelectionOnly)
                            {
                                try
                                {
                                    // For a whole-document run the range becomes the full content
                                    // again after anchor removal. A selection run keeps the range
                                    // InjectSoloFormulaAnchors gave back.
                                    targetRange = doc.Content;
                                }
                                catch { }
                            }
                        }
                    }

                    // Skipped when MathType got stuck, because that message shows no counts.
                    if (!mathTypeStuck)
                    {
                        try
                        {
                            int latexLeft = System.Text.RegularExpressions.Regex.Matches(
                                targetRange.Text ?? "",
                                @"\$[^\$\r\n]+?\$").Count;
                            // Takes the smaller of the running count, which assumes each toggled
                            // unit fully converted, and the number of formulas that actually
                            // disappeared. For example, with a total of 10 and 3 left, at most 7
                            // are reported.
                            convertedCount = Math.Min(convertedCount, totalFormulas - latexLeft);
                        }
                        catch { }
                    }
                }
                else
                {
                    // Không có MathType -> Chuyển trực tiếp sang Word Equation (OMML)
                    Microsoft.Office.Interop.Word.Range findTarget = targetRange.Duplicate;
                    // Searching on a duplicate lets each hit move findTarget while targetRange
                    // stays fixed as the boundary check below.
                    var find = findTarget.Find;
                    find.ClearFormatting();
                    // Like the counting pattern, a formula stays within one line: an unpaired
                    // dollar never pairs with one on a later line.
                    find.Text = @"\$[!^11^13\$]@\$";
                    find.MatchWildcards = true;
                    find.Forward = true;
                    find.Wrap = Microsoft.Office.Interop.Word.WdFindWrap.wdFindStop;

                    while (find.Execute(
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing))
                    {
                        // After the first hit the search runs on to the end of the document, so a
                        // hit past the target ends the pass.
                        if (findTarget.Start >= targetRange.End) break;

                        if (progressForm != null && progressForm.IsCancelled)
                        {
                            isCancelled = true;
                            break;
                        }

                        // The hit is trimmed and must start with a dollar. The normalized text is
                        // written back only when it is non-empty and differs from the hit, and
                        // that text is then passed to the equation conversion.
                        string latex = findTarget.Text != null ? findTarget.Text.Trim() : "";
                        if (latex.Length >= 2 && (latex.StartsWith("$") || latex.StartsWith("${")))
                        {
                            string normalized = NormalizeSingleLatexFormula(latex);
                            if (!string.IsNullOrEmpty(normalized) && normalized != latex)
                            {
                                try { findTarget.Text = normalized; } catch { }
                            }

                            try
                            {
                                if (ConvertToWordEquation(findTarget, normalized))
                                {
                                    // Counts only the conversions that report success, so a hit
                                    // that fails or throws is shown in progress but not counted.
                                    convertedCount++;
                                }
                            }
                            catch { }
                        }

                        // Collapsing to the end makes the next Execute continue after this hit.
                        // Progress is reported for every hit, with the formula text as the fourth
                        // argument.
                        findTarget.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseEnd);
                        if (progressForm != null)
                        {
                            progressForm.UpdateProgress(convertedCount, totalFormulas, null, latex);
                        }
                        if (onProgress != null)
                        {
                            onProgress(convertedCount, totalFormulas);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Bắt lỗi quét tổng quát: the run stopped part-way and is reported as an error.
                runError = ex;
            }
            finally
            {
                if (watcherCts != null)
                {
                    // The watcher is stopped first so it no longer polls while the document
                    // settings are put back.
                    try { watcherCts.Cancel(); watcherCts.Dispose(); } catch { }
                }

                // Runs only after a complete run. Any leftover purely alphanumeric $...$ becomes
                // italic plain text, so "$x$" becomes an italic "x". After a cancel, a stuck run
                // or an error, the dollars are kept so a rerun can still find them.
                if (totalFormulas > 0 && !mathTypeStuck && !isCancelled && runError == null)
                {
                    try
                    {
                        var find = targetRange.Duplicate.Find;
                        find.ClearFormatting();
                        find.Replacement.ClearFormatting();
                        find.MatchWildcards = true;

                        // Matches only dollar pairs that enclose letters and digits; \1 keeps the
                        // inner text, which is set in italics. For example, "$x2$" becomes an
                        // italic "x2", while "$x+1$" is left alone because "+" is outside the set.
                        find.Text = @"\$([A-Za-z0-9]@)\$";
                        find.Replacement.Text = @"\1";
                        find.Replacement.Font.Italic = 1;

                        object replaceAll = Microsoft.Office.Interop.Word.WdReplace.wdReplaceAll;
                        find.Execute(
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                            ref replaceAll, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    }
                    catch { }
                }

                if (totalFormulas > 0)
                {
                    // Compares the range with the bold snapshot taken before any edit; it runs
                    // after cancels and errors too, whenever formulas were counted.
                    try { RestoreUnexpectedBoldBleeding(targetRange, originalBoldSnapshot); } catch { }
                }

                if (totalFormulas > 0)
                {
                    try
                    {
                        if (wordApp.ActiveWindow != null)
                        {
                            wordApp.ActiveWindow.VerticalPercentScrolled = 0;
                        }
                    }
                    catch { }
                }

                // Each setting is restored in its own try so one failing restore does not skip the
                // others.
                try { wordApp.DisplayAlerts = oldAlertLevel; } catch { }
                try { doc.TrackRevisions = oldTrackRevisions; } catch { }
                try { wordApp.Options.Pagination = oldPagination; } catch { }
                try { wordApp.Options.CheckSpellingAsYouType = oldSpellCheck; } catch { }
                try { wordApp.Options.CheckGrammarAsYouType = oldGrammarCheck; } catch { }

                if (totalFormulas > 0)
                {
                    // Collapses the selection left by the last toggle or Find, so no converted
                    // text stays selected.
                    try { wordApp.Selection.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseStart); } catch { }
                }

                // Restored only after the options, and followed by a forced redraw, so the screen
                // shows the final state.
                try { wordApp.ScreenUpdating = originalScreenUpdating; } catch { }
                try { wordApp.ScreenRefresh(); } catch { }

                if (totalFormulas > 0 && progressForm != null)
                {
                    // With formulas counted, the form is marked finished rather than closed here.
                    progressForm.MarkFinished();
                }
                // Only one message is shown, in priority order: stuck, then error, then
                // cancelled, then no MathType, then success.
                if (totalFormulas > 0 && showSuccessMessage)
                {
                    if (mathTypeStuck)
                    {
                        MessageBox.Show(
                            "MathType trong Microsoft Word đang bị kẹt trạng thái bận từ phiên trước " +
                            "(Only One MathType command can be executed at a time).\n\n" +
                            "Hệ thống đã tự động đóng hộp thoại treo để tránh lặp lại và giữ nguyên vẹn các công thức chưa chuyển.\n\n" +
                            "Cách khắc phục nhanh:\n" +
                            "1. Lưu tài liệu này lại và đóng hẳn toàn bộ Microsoft Word.\n" +
                            "2. Mở Task Manager (Ctrl + Shift + Esc) kết thúc tiến trình 'MathType.exe' (nếu có).\n" +
                            "3. Mở lại Word rồi bấm chuyển đổi lại.",
                            "MathType đang bị kẹt lệnh",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                    }
                    else if (runError != null)
                    {
                        MessageBox.Show(
                            "Có lỗi xảy ra, quá trình chuyển đổi đã dừng: " + runError.Message,
                            "Lỗi",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                    }
                    else if (isCancelled)
                    {
                        MessageBox.Show(
                            "Đã dừng quá trình chuyển đổi!\n\n" +
                            string.Format("• Đã chuyển được: {0} / {1} công thức.\n", convertedCount, totalFormulas) +
                            "• Các công thức đã chuyển được giữ nguyên trọn vẹn.",
                            "Đã dừng",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                    }
                    else if (!mathTypeAvailable)
                    {
                        MessageBox.Show(
                            "Phát hiện máy tính chưa cài MathType.\n\n" +
                            string.Format("• Hệ thống đã tự động chuyển đổi toàn bộ {0} / {1} công thức sang Word Equation gốc!", convertedCount, totalFormulas),
                            "Hoàn tất (Word Equation)",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                    }
                    else
                    {
                        MessageBox.Show(
                            "Chuyển đổi hoàn tất!\n\n" +
                            string.Format("Đã chuyển thành công toàn bộ {0} / {1} công thức sang MathType.", convertedCount, totalFormulas),
                            "Thành công",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                    }
                }
            }

            // Reached on every path that did not return early, including runs that stopped on an
            // error or a cancel.
            return mathTypeAvailable;
        }
        /// <summary>
        /// Returns true when a line has an odd number of unescaped dollars, or when any pair, taken
        /// first with second, third with fourth and so on, encloses text that
        /// ContainsVietnameseProseOutsideTexText flags. For example, "a $x$ b $y" has three dollars
        /// and returns true.
        /// </summary>
        internal static bool HasOddOrBrokenDollarLine(string line)
        {
            if (string.IsNullOrEmpty(line) || !line.Contains("$"))
            {
                return false;
            }

            System.Collections.Generic.List<int> dollars = FindUnescapedDollarIndices(line);
            if (dollars.Count == 0)
            {
                // A line whose dollars are all escaped is treated as having no formula.
                return false;
            }

            if ((dollars.Count % 2) != 0)
            {
                return true;
            }

            for (int i = 0; i + 1 < dollars.Count; i += 2)
            {
                // Takes the text strictly between the two dollars; dollars at 2 and 6 give start 3
                // and length 3.
                string inner = line.Substring(dollars[i] + 1, dollars[i + 1] - dollars[i] - 1);
                if (ContainsVietnameseProseOutsideTexText(inner))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
