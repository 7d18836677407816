/*
 * Drives the OCR panel's scan workflow: choosing an image or PDF, turning PDF pages into temporary
 * PNG files, applying the free-tier page quota, and sending pages to the OCR engine three at a
 * time. While a scan runs, a dashboard of three slot cards and a row of per-page pills shows
 * progress, updated through thread-marshalled helpers. After a scan, the parsed pages are handed
 * to review and insertion at the Word selection, and temporary files and images are disposed. The
 * pasted-image tray is also here: images from clipboard, drag-and-drop or a file dialog become
 * cards. Checkboxes keep `_selectedList` in step with those cards, and a re-entrancy flag guards
 * bulk selection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.Word;
using PdfiumViewer;
using CheckBox = System.Windows.Forms.CheckBox;
using Font = System.Drawing.Font;

namespace WordAddIn2
{
    public partial class Ribbon1
    {
        public partial class FormOcrPanel : Form
        {
            // =====================================================================
            // 🎯 DASHBOARD OCR & CÁC TOÁN TỬ ĐIỀU PHỐI SONG SONG
            // =====================================================================

            private void SetSlotActive(int slotIndex, int pageIndex, string title, Image thumb)
            {
                // Puts a slot card into its "processing" look and highlights the page's pill.
                // Worker tasks call this from pool threads, so an off-UI call re-posts itself with
                // BeginInvoke and returns at once; the real work always runs on the UI thread.
                if (this.InvokeRequired)
                {
                    this.BeginInvoke(new Action(() => SetSlotActive(slotIndex, pageIndex, title, thumb)));
                    return;
                }
                // Only three slot cards exist (indices 0–2); any other index, or a card that was
                // never built, makes the call a no-op.
                if (slotIndex < 0 || slotIndex >= 3) return;
                var c = _slotCards[slotIndex];
                if (c == null) return;

                c.Title.Text = title;
                c.Badge.Text = "⚡ Đang xử lý";
                c.Badge.BackColor = Color.FromArgb(219, 234, 254);
                c.Badge.ForeColor = Color.FromArgb(29, 78, 216);
                c.KeyModel.Text = "Đang lấy Key...";
                c.KeyModel.ForeColor = Color.FromArgb(71, 85, 105);
                c.DetailStatus.Text = "Chuẩn bị gửi AI...";
                c.DetailStatus.ForeColor = Color.FromArgb(37, 99, 235);
                // The bar marks stages by fraction of the track: 35% here when a page is sent, 55%
                // on a key/model warning, 72% on a normal key status, and full width on
                // completion.
                c.BarFill.Width = (int)(c.BarTrack.Width * 0.35);
                c.BarFill.BackColor = Color.FromArgb(37, 99, 235);

                // The card takes ownership of the thumbnail passed in, so the previous one is
                // disposed before the new one is assigned; a null thumb simply leaves the picture
                // empty.
                if (c.Thumb.Image != null) { c.Thumb.Image.Dispose(); c.Thumb.Image = null; }
                if (thumb != null) c.Thumb.Image = thumb;

                // Highlight "Bản đồ trang"
                if (pageIndex >= 0 && pageIndex < _pageMapPills.Count)
                {
                    // The pill index is the page's position in the scan list, so pill T3 belongs
                    // to pageIndex 2; indices outside the pill list skip the highlight.
                    var pill = _pageMapPills[pageIndex];
                    pill.Text = $"T{pageIndex + 1} ⚡";
                    pill.BackColor = Color.FromArgb(219, 234, 254);
                    pill.ForeColor = Color.FromArgb(29, 78, 216);
                    flowPageMap.ScrollControlIntoView(pill);
                }
            }

            /// <summary>
            /// Resets a slot to the resting look for a batch that has fewer than three pages, and
            /// frees its thumbnail image.
            /// </summary>
            private void SetSlotIdle(int slotIndex)
            {
                if (this.InvokeRequired)
                {
                    this.BeginInvoke(new Action(() => SetSlotIdle(slotIndex)));
                    return;
                }
                if (slotIndex < 0 || slotIndex >= 3) return;
                var c = _slotCards[slotIndex];
                if (c == null) return;

                c.Title.Text = $"Luồng #{slotIndex + 1}";
                c.Badge.Text = "Đang nghỉ";
                c.Badge.BackColor = Color.FromArgb(241, 245, 249);
                c.Badge.ForeColor = Color.FromArgb(148, 163, 184);
                c.KeyModel.Text = "—";
                c.DetailStatus.Text = "Chờ lượt tiếp theo";
                c.DetailStatus.ForeColor = Color.FromArgb(148, 163, 184);
                c.BarFill.Width = 0;

                if (c.Thumb.Image != null) { c.Thumb.Image.Dispose(); c.Thumb.Image = null; }
            }

            /// <summary>
            /// Turns status strings from the OCR engine's progress callback into card updates for
            /// one slot. It runs on worker threads, so it marshals to the UI thread like the other
            /// slot helpers.
            /// </summary>
            private void UpdateSlotFromCallback(int slotIndex, string rawStatus)
            {
                // Null or empty status strings are dropped before any marshalling, so they cost no
                // UI post.
                if (string.IsNullOrEmpty(rawStatus)) return;

                if (this.InvokeRequired)
                {
                    this.BeginInvoke(new Action(() => UpdateSlotFromCallback(slotIndex, rawStatus)));
                    return;
                }
                if (slotIndex < 0 || slotIndex >= 3) return;
                var c = _slotCards[slotIndex];
                if (c == null) return;

                // Xử lý trạng thái Key/Model/Swap do lõi OCR thông báo
                if (rawStatus.StartsWith("KEY_STATUS|") || rawStatus.StartsWith("KEY_WARN|"))
                {
                    // Key messages are pipe-separated: prefix, masked key, model, detail; missing
                    // fields become empty strings. For example, "KEY_STATUS|k1|gemini-pro|sending"
                    // shows "k1 • g-pro" and the detail "sending".
                    bool isWarn = rawStatus.StartsWith("KEY_WARN|");
                    string[] parts = rawStatus.Split('|');
                    string maskedKey = parts.Length > 1 ? parts[1] : "";
                    string model = parts.Length > 2 ? parts[2] : "";
                    string detail = parts.Length > 3 ? parts[3] : "";

                    string shortModel = model.Replace("gemini-", "g-");
                    // An empty model or a lone "-" shows only the masked key, with no bullet
                    // separator.
                    c.KeyModel.Text = string.IsNullOrEmpty(shortModel) || shortModel == "-"
                        ? maskedKey
                        : $"{maskedKey} • {shortModel}";
                    c.DetailStatus.Text = detail;

                    // The warning form marks a key or model switch: amber badge and bar at 55%.
                    // The normal form returns to the blue processing look at 72%.
                    if (isWarn)
                    {
                        c.Badge.Text = "🔄 Đổi Key/Model";
                        c.Badge.BackColor = Color.FromArgb(254, 243, 199);
                        c.Badge.ForeColor = Color.FromArgb(180, 83, 9);
                        c.DetailStatus.ForeColor = Color.FromArgb(180, 83, 9);
                        c.BarFill.BackColor = Color.FromArgb(245, 158, 11);
                        c.BarFill.Width = (int)(c.BarTrack.Width * 0.55);
                    }
                    else
                    {
                        c.Badge.Text = "⚡ Đang xử lý";
                        c.Badge.BackColor = Color.FromArgb(219, 234, 254);
                        c.Badge.ForeColor = Color.FromArgb(29, 78, 216);
                        c.DetailStatus.ForeColor = Color.FromArgb(37, 99, 235);
                        c.BarFill.BackColor = Color.FromArgb(37, 99, 235);
                        c.BarFill.Width = (int)(c.BarTrack.Width * 0.72);
                    }
                    // Any other message is shown verbatim as the detail line; the badge, colours
                    // and bar stay as they were.
                    return;
                }

                // Trạng thái thường (GỬI MÃ ẢNH...)
                c.DetailStatus.Text = rawStatus;
            }

            /// <summary>
            /// Marks a slot finished as success or failure, updates the page pill, and advances
            /// overall progress and the time estimate. It is called once per page, from the worker
            /// task's success or catch path.
            /// </summary>
            private void SetSlotCompleted(int slotIndex, int pageIndex, bool success, string summary)
            {
                if (this.InvokeRequired)
                {
                    this.BeginInvoke(new Action(() => SetSlotCompleted(slotIndex, pageIndex, success, summary)));
                    return;
                }

                // Thẻ trên thanh ngang
                if (slotIndex >= 0 && slotIndex < 3 && _slotCards[slotIndex] != null)
                {
                    // The card and the pill are checked separately, so a valid page still gets its
                    // pill and progress count even when the slot index is out of range.
                    var c = _slotCards[slotIndex];
                    if (success)
                    {
                        c.Badge.Text = "✔ Hoàn tất";
                        c.Badge.BackColor = Color.FromArgb(220, 252, 231);
                        c.Badge.ForeColor = Color.FromArgb(21, 128, 61);
                        c.DetailStatus.Text = summary;
                        c.DetailStatus.ForeColor = Color.FromArgb(21, 128, 61);
                        c.BarFill.BackColor = Color.FromArgb(22, 163, 74);
                        c.BarFill.Width = c.BarTrack.Width;
                    }
                    else
                    {
                        c.Badge.Text = "✖ Thất bại";
                        c.Badge.BackColor = Color.FromArgb(254, 226, 226);
                        c.Badge.ForeColor = Color.FromArgb(185, 28, 28);
                        c.DetailStatus.Text = summary;
                        c.DetailStatus.ForeColor = Color.FromArgb(185, 28, 28);
                        c.BarFill.BackColor = Color.FromArgb(220, 38, 38);
                        c.BarFill.Width = c.BarTrack.Width;
                    }
                }

                // Pill bản đồ
                if (pageIndex >= 0 && pageIndex < _pageMapPills.Count)
                {
                    var pill = _pageMapPills[pageIndex];
                    pill.Text = success ? $"T{pageIndex + 1} ✔" : $"T{pageIndex + 1} ✖";
                    pill.BackColor = success ? Color.FromArgb(220, 252, 231) : Color.FromArgb(254, 226, 226);
                    pill.ForeColor = success ? Color.FromArgb(21, 128, 61) : Color.FromArgb(185, 28, 28);
                }

                // This counter changes only here, after marshalling, so concurrent tasks never
                // race on it; failed pages count as done too.
                _dashboardDonePages++;
                // Percent is done/total truncated; 2 of 5 pages gives 40. With a total of zero it
                // reports 100 so the bar does not stall.
                int pctRaw = _dashboardTotalPages > 0
                    ? (int)((float)_dashboardDonePages / _dashboardTotalPages * 100f)
                    : 100;
                SetProgress(pctRaw);

                if (lblOverallStats != null)
                {
                    // Elapsed time is floored at 0.5 s so a very fast first page does not give a
                    // zero or near-zero per-page rate.
                    double elapsedSec = Math.Max(0.5, (DateTime.UtcNow - _scanStartTime).TotalSeconds);
                    int remainingPages = Math.Max(0, _dashboardTotalPages - _dashboardDonePages);
                    if (remainingPages == 0)
                    {
                        lblOverallStats.Text = $"Hoàn tất {_dashboardDonePages}/{_dashboardTotalPages} trang trong {elapsedSec:F1}s!";
                    }
                    else
                    {
                        // The ETA assumes pages keep their average pace so far. For example, 10 s
                        // elapsed with 2 done and 3 remaining gives ceil(10/2×3) = 15 s.
                        int etaSec = (int)Math.Ceiling((elapsedSec / _dashboardDonePages) * remainingPages);
                        lblOverallStats.Text = $"Đã xong: {_dashboardDonePages} / {_dashboardTotalPages} trang  •  Ước tính còn ~{etaSec}s";
                    }
                }
            }

            // Bắt sự kiện Tạm dừng / Tiếp tục
            private void BtnPauseResume_Click(object sender, EventArgs e)
            {
                // Only flips the flag; the scan loop polls it before each batch. A pause therefore
                // takes effect after the batch in flight finishes.
                _isPaused = !_isPaused;
                if (_isPaused)
                {
                    btnPauseResume.Text = "▶ Tiếp tục";
                    btnPauseResume.BackColor = Color.FromArgb(37, 99, 235); // Xanh còn chạy
                    if (lblCurrentAction != null) lblCurrentAction.Text = "Đang tạm dừng tiến trình quét. Bấm 'Tiếp tục' để chạy tiếp.";
                }
                else
                {
                    btnPauseResume.Text = "⏸ Tạm dừng";
                    btnPauseResume.BackColor = Color.FromArgb(217, 119, 6); // Vàng cảnh báo
                }
            }

            // Bắt sự kiện Hủy Scan
            private void BtnCancel_Click(object sender, EventArgs e)
            {
                // Cancelling signals the token passed into each recognition call and stops the
                // batch loop at its next check. The guard keeps a second click from cancelling
                // again; the buttons stay disabled until the scan's finally block re-enables the
                // UI.
                if (_cts != null && !_cts.IsCancellationRequested)
                {
                    _cts.Cancel();
                    lblStatus.Text = "Đang hủy lệnh quét...";
                    btnCancel.Enabled = false;
                    btnPauseResume.Enabled = false;
                }
            }

            // Sự kiện click Button chọn file (Chia luồng chọn Ảnh đơn hoặc PDF)
            private async void BtnSelectFile_Click(object sender, EventArgs e)
            {
                // Runs a full scan for one chosen file: it builds the list of page images, trims
                // it to the free quota, runs the batches, then reviews and inserts the results. As
                // an async void event handler, its code after each await resumes on the UI thread,
                // so the label and panel updates inside the loop need no Invoke.
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Filter = "Tài liệu (Ảnh, PDF)|*.png;*.jpg;*.jpeg;*.pdf";
                openFileDialog.Title = "Chọn ảnh đề thi hoặc file PDF";

                if (openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    // Hiện bảng điều khiển ngay lập tức
                    pnlScan.Visible = false;
                    // The control panel replaces the scan panel until the outer finally swaps them
                    // back. Every return below still passes through that finally.
                    pnlControl.Visible = true;
                    btnCancel.Enabled = true;
                    btnPauseResume.Enabled = true;
                    _isPaused = false;
                    btnPauseResume.Text = "⏸ Tạm dừng";
                    btnPauseResume.BackColor = Color.Goldenrod;
                    // Each scan gets its own token source; the cancel button and all worker tasks
                    // read this field.
                    _cts = new System.Threading.CancellationTokenSource();
                    lblStatus.Text = "Đang chuẩn bị dữ liệu... Vui lòng đợi.";

                    try
                    {
                        OcrEngine engine = new OcrEngine(GetAIKey());
                        Microsoft.Office.Interop.Word.Application wordApp = Globals.ThisAddIn.Application;
                        Document doc = wordApp.ActiveDocument;
                        Microsoft.Office.Interop.Word.Range rng = wordApp.Selection.Range;
                        // Output goes after the current selection: the range is collapsed to its
                        // end, and that position is kept as the insertion start.
                        rng.Collapse(WdCollapseDirection.wdCollapseEnd);
                        int startPos = rng.Start;

                        List<string> filesToScan = new List<string>();
                        List<string> pageTitlesToScan = new List<string>();

                        // A file is treated as PDF by extension alone; any other accepted file is
                        // scanned as a single image.
                        bool isPdf = openFileDialog.FileName.ToLower().EndsWith(".pdf");

                        if (isPdf)
                        {
                            lblStatus.Text = "Đang xử lý tệp PDF để AI quan sát...";

                            // --- ĐOẠN NÀY LÀ ĐỂ ÉP NẠP DLL CHO PDFIUM NHÉ ---
                            try
                            {
                                // Looks for pdfium.dll in an x64 or x86 folder next to this
                                // assembly, matching the process bitness, and loads it before
                                // PdfiumViewer is used. If the file is missing, a message shows
                                // the expected folder and the scan stops.
                                string codeBase = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
                                UriBuilder uri = new UriBuilder(codeBase);
                                string path = Uri.UnescapeDataString(uri.Path);
                                string baseDir = Path.GetDirectoryName(path);
                                string arch = Environment.Is64BitProcess ? "x64" : "x86";
                                string pdfiumDllPath = Path.Combine(baseDir, arch, "pdfium.dll");
                                if (File.Exists(pdfiumDllPath)) LoadLibrary(pdfiumDllPath);
                                else
                                {
                                    // Hiện hộp thoại báo lỗi đường dẫn
                                    MessageBox.Show(
                                        $"Visual Studio chưa chịu copy file lõi vào thư mục Tool!\n\n" +
                                        $"Thầy cần copy tay file pdfium.dll và dán vào thư mục:\n{Path.Combine(baseDir, arch)}",
                                        "Cần hỗ trợ thủ công 1 lần");
                                    // This return leaves the outer try, so its finally restores
                                    // the scan panel and buttons.
                                    return; // Dừng lại không chạy OCR nữa
                                }
                            }
                            catch { }

                            List<int> selectedIndices = new List<int>();
                            using (PdfDocument pdfDoc = PdfDocument.Load(openFileDialog.FileName))
                            {
                                // BẮT SỰ KIỆN THÔNG MINH: Nếu X > 1 Trang thì mở Form chọn, nếu = 1 thì nhả thẳng
                                if (pdfDoc.PageCount > 1)
                                {
                                    // With more than one page, the user picks pages in a selector
                                    // dialog; cancelling it restores the panels and ends the scan
                                    // with nothing rendered.
                                    using (FormPdfPageSelector pageSelector = new FormPdfPageSelector(pdfDoc))
                                    {
                                        if (pageSelector.ShowDialog() == DialogResult.OK)
                                            selectedIndices = pageSelector.SelectedPages;
                                        else
                                        {
                                            btnSelectFile.Enabled = true;
                                            btnStartScanPasted.Enabled = _selectedList.Count > 0;
                                            lblStatus.Text = "";
                                            pnlScan.Visible = true;
                                            pnlControl.Visible = false;
                                            return;
                                        }
                                    }
                                }
                                else
                                {
                                    // A single-page PDF skips the selector and scans page index 0.
                                    selectedIndices.Add(0); // Tự động chọn Trang 1 cho giao diện cực gọn
                                }

                                foreach (int index in selectedIndices)
                                {
                                    // Each chosen page is rendered at 300 DPI to a temp PNG named
                                    // with the page index and a GUID, so repeated scans of the
                                    // same page never clash. Titles use the 1-based page number.
                                    Image pageImg = pdfDoc.Render(index, 300, 300, true);
                                    string tempImg = Path.Combine(Path.GetTempPath(), $"pdf_page_{index}_{Guid.NewGuid()}.png");
                                    pageImg.Save(tempImg, System.Drawing.Imaging.ImageFormat.Png);
                                    filesToScan.Add(tempImg);
                                    pageTitlesToScan.Add($"Trang {index + 1}");
                                    pageImg.Dispose();
                                }
                            }
                        }
                        else
                        {
                            filesToScan.Add(openFileDialog.FileName);
                            pageTitlesToScan.Add("Ảnh " + Path.GetFileName(openFileDialog.FileName));
                        }

                        // Without a valid license, the daily free-page allowance is checked here
                        // and again before every batch.
                        bool isFreeUser = !_ribbon.IsLicenseValid();
                        if (isFreeUser)
                        {
                            int remainingFree = _ribbon.GetRemainingFreeOcrPagesToday();
                            if (remainingFree <= 0)
                            {
                                if (isPdf)
                                {
                                    // With no pages left, any temp PNGs already rendered are
                                    // deleted before the lock message, since the cleanup finally
                                    // below is never reached on this path.
                                    foreach (string tempFile in filesToScan)
                                    {
                                        try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { }
                                    }
                                }
                                _ribbon.ShowFreeOcrLockMessage();
                                return;
                            }

                            if (filesToScan.Count > remainingFree)
                            {
                                MessageBox.Show(
                                    $"Tài khoản chưa gia hạn bản quyền chỉ được chuyển tối đa 1 lượt / 4 trang mỗi ngày (hôm nay còn {remainingFree} trang).\n" +
                                    $"Hệ thống sẽ tiến hành chuyển {remainingFree} trang đầu tiên.\n\n" +
                                    $"Hãy đăng ký bản quyền — Liên hệ Admin: 0900000000 để sử dụng không giới hạn!",
                                    "Giới hạn bản miễn phí",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Information);

                                if (isPdf)
                                {
                                    // Pages beyond the allowance are dropped. With 6 rendered
                                    // pages and 4 remaining, the temp files at indices 4 and 5 are
                                    // deleted and both lists keep their first 4 entries.
                                    for (int extra = remainingFree; extra < filesToScan.Count; extra++)
                                    {
                                        try { if (File.Exists(filesToScan[extra])) File.Delete(filesToScan[extra]); } catch { }
                                    }
                                }

                                filesToScan = filesToScan.GetRange(0, remainingFree);
                                pageTitlesToScan = pageTitlesToScan.GetRange(0, remainingFree);
                            }
                        }

                        // Header/footer whitening runs only on PDF temp pages and only when the
                        // checkbox is ticked. It edits the files in place before thumbnails or OCR
                        // read them.
                        if (isPdf && chkFilterHeaderFooter != null && chkFilterHeaderFooter.Checked)
                            OcrEngine.WhitenRepeatingHeaderFooterOnPdfPages(filesToScan);

                        int totalFiles = filesToScan.Count;
                        List<OcrScannedPage> scannedPages = new List<OcrScannedPage>();
                        // Only PDF temp files go to cleanup; for a single image this is an empty
                        // list, so the user's own file is never deleted.
                        List<string> tempPdfFiles = isPdf ? filesToScan : new List<string>();

                        try
                        {
                            bool shouldPreview = chkPreviewBbox != null && chkPreviewBbox.Checked;
                            // Results are stored by page index rather than completion order, so
                            // the final list keeps the user's page order even when parallel tasks
                            // finish out of turn.
                            OcrScannedPage[] orderedResults = new OcrScannedPage[totalFiles];
                            System.Threading.CancellationToken token = _cts != null ? _cts.Token : System.Threading.CancellationToken.None;

                            // Khởi tạo dashboard OCR nhiều trang
                            InitDashboard(totalFiles, isPdf ? "T" : "Ả");

                            // Chạy tuần tự từng lô 3 bài (batch)
                            int batchStart = 0;
                            // Pages go in batches of up to three, one per slot card, and each
                            // batch waits for all its tasks before the next starts. For 7 pages
                            // the batches are 0–2, 3–5 and 6, and in the last batch slots 1 and 2
                            // are idle.
                            while (batchStart < totalFiles)
                            {
                                // The quota is re-read each batch because usage is recorded after
                                // every batch; a quota that reaches zero ends the loop early.
                                if (isFreeUser && _ribbon.GetRemainingFreeOcrPagesToday() <= 0) break;
                                if (_cts != null && _cts.IsCancellationRequested) break;

                                // The pause wait polls every 200 ms, and a cancel during the pause
                                // also ends the scan.
                                while (_isPaused)
                                {
                                    await System.Threading.Tasks.Task.Delay(200);
                                    if (_cts != null && _cts.IsCancellationRequested) break;
                                }
                                if (_cts != null && _cts.IsCancellationRequested) break;

                                // For free users the batch is shrunk to the remaining allowance.
                                // With batchStart 3 and 2 pages left, batchEnd becomes 5 instead
                                // of 6; with none left the loop exits.
                                int batchEnd = Math.Min(batchStart + 3, totalFiles);
                                if (isFreeUser)
                                {
                                    int remaining = _ribbon.GetRemainingFreeOcrPagesToday();
                                    if (batchEnd - batchStart > remaining) batchEnd = batchStart + remaining;
                                    if (batchEnd <= batchStart) break;
                                }

                                lblStatus.Text = (batchEnd - batchStart) > 1
                                    ? $"Đang quét song song Lô {(isPdf ? "Trang" : "Ảnh")} {batchStart + 1} – {batchEnd} / {totalFiles} (dùng {(batchEnd - batchStart)} API Key xoay vòng)..."
                                    : $"Đang gửi AI phân tích {(isPdf ? "Trang" : "Ảnh")} {batchStart + 1}/{totalFiles}...";

                                // Khai báo dashboard 3 luồng song song và thumbnail
                                for (int slot = 0; slot < 3; slot++)
                                {
                                    // Slot n shows page batchStart+n; slots past the batch end are
                                    // set idle.
                                    int pageIdx = batchStart + slot;
                                    if (pageIdx < batchEnd)
                                    {
                                        string fPath = filesToScan[pageIdx];
                                        System.Drawing.Bitmap thumb = null;
                                        try
                                        {
                                            // The thumbnail is an independent Bitmap copy, so the
                                            // file stream can close. An image loaded from a stream
                                            // needs that stream open for its lifetime, and the
                                            // temp file must stay deletable later. A failed read
                                            // just leaves the card without a thumbnail.
                                            using (FileStream fs = new FileStream(fPath, FileMode.Open, FileAccess.Read))
                                            using (Image imgTmp = Image.FromStream(fs))
                                                thumb = new System.Drawing.Bitmap(imgTmp); // Tạo bitmap độc lập
                                        }
                                        catch { }

                                        // Titles fall back to "Trang N" if the titles list is
                                        // shorter than the file list.
                                        string pTitle = pageIdx < pageTitlesToScan.Count ? pageTitlesToScan[pageIdx] : $"Trang {pageIdx + 1}";
                                        SetSlotActive(slot, pageIdx, pTitle, thumb);
                                    }
                                    else
                                        SetSlotIdle(slot);
                                }

                                // Kích hoạt song song 3 luồng async (gửi 3 Key khác nhau song song thực sự)
                                List<System.Threading.Tasks.Task> parallelTasks = new List<System.Threading.Tasks.Task>();
                                // One success flag per page in this batch, indexed by slot; each
                                // task writes only its own flag.
                                bool[] batchSucceededFlags = new bool[batchEnd - batchStart];

                                for (int i = batchStart; i < batchEnd; i++)
                                {
                                    // Per-iteration copies give each lambda its own page, slot and
                                    // file instead of the shared loop variable.
                                    int pageIdx = i;
                                    int localSlot = i - batchStart;
                                    string currentFile = filesToScan[pageIdx];

                                    // Each page runs on a pool thread; its status callbacks and
                                    // completion calls reach the UI through the BeginInvoke-based
                                    // slot helpers.
                                    parallelTasks.Add(System.Threading.Tasks.Task.Run(async () =>
                                    {
                                        try
                                        {
                                            int currentSlot = localSlot;
                                            Action<string> singleUpdate = (status) => UpdateSlotFromCallback(currentSlot, status);

                                            string endpoint = GetNextGeminiEndpoint();
                                            string recognizedText = await engine.RecognizeGeminiAsync(currentFile, singleUpdate, endpoint, token);

                                            // A page that returns after cancel is discarded
                                            // without a result and without a completion mark, so
                                            // its card keeps its last status.
                                            if (_cts != null && _cts.IsCancellationRequested) return;

                                            // PDF results get the page label as their first line;
                                            // image results are parsed as returned.
                                            string processed = isPdf ? AddPdfPageLabel(recognizedText, pageIdx) : recognizedText;
                                            var parsedOne = OcrTextParser.ParseScannedPage(processed, shouldPreview);
                                            // The parsed page keeps its own Bitmap copy of the
                                            // page image, so the stream and temp file are released
                                            // right away. A null parse result skips this step but
                                            // still counts as success, with 0 questions.
                                            if (parsedOne != null)
                                                using (FileStream fs = new FileStream(currentFile, FileMode.Open, FileAccess.Read))
                                                using (Image pageImg = Image.FromStream(fs))
                                                    parsedOne.PageImage = new System.Drawing.Bitmap(pageImg);

                                            // Each task writes a distinct array index, so no lock
                                            // is needed.
                                            orderedResults[pageIdx] = parsedOne;
                                            batchSucceededFlags[localSlot] = true;

                                            // Báo thẻ VỀ ĐÍCH
                                            int questionCount = parsedOne?.Questions?.Count ?? 0;
                                            SetSlotCompleted(currentSlot, pageIdx, true, $"Xong {questionCount} câu");
                                        }
                                        catch (Exception ex)
                                        {
                                            // Any failure marks the slot and pill as failed. The
                                            // message is cut to 70 characters plus "..." to fit
                                            // the card.
                                            if (localSlot >= 0 && localSlot < 3)
                                                SetSlotCompleted(localSlot, pageIdx, false,
                                                    $"Lỗi: {(ex.Message?.Length > 70 ? ex.Message.Substring(0, 70) + "..." : ex.Message)}");
                                        }
                                    }));
                                }

                                // Chờ cả 3 luồng về đích mới chạy lô tiếp theo
                                await System.Threading.Tasks.Task.WhenAll(parallelTasks);

                                if (isFreeUser)
                                {
                                    // Only pages that succeeded are charged against the free
                                    // allowance; failed pages in the batch cost nothing.
                                    int succeeded = batchSucceededFlags.Count(x => x);
                                    if (succeeded > 0)
                                        _ribbon.RecordFreeOcrPagesUsed(succeeded);
                                }

                                batchStart = batchStart + 3;
                            }

                            // Sắp xếp theo đúng thứ tự người dùng chọn
                            for (int i = 0; i < totalFiles; i++)
                            {
                                // Pages that failed or were cancelled leave null entries, which
                                // are skipped here.
                                if (orderedResults[i] != null)
                                    scannedPages.Add(orderedResults[i]);
                            }

                            SetProgress(100);

                            // Review and insertion get the collapsed range and its start position;
                            // the form closes only when they report that content was inserted.
                            bool inserted = ReviewAndInsertScannedPages(wordApp, doc, rng, startPos, scannedPages, engine);

                            if (inserted)
                                Close();
                        }
                        finally
                        {
                            // Runs whether insertion succeeds or throws, disposing the parsed
                            // pages' images and deleting the PDF temp PNGs.
                            DisposeScannedPagesAndTempFiles(scannedPages, tempPdfFiles);
                        }
                    }
                    catch (Exception ex) { MessageBox.Show("Lỗi: " + ex.Message); }
                    finally
                    {
                        // Khôi phục lại giao diện gốc sau khi quét xong
                        btnSelectFile.Enabled = true;
                        // The start-scan button is enabled only while at least one pasted image is
                        // selected.
                        btnStartScanPasted.Enabled = _selectedList.Count > 0;
                        lblStatus.Text = "";
                        pnlScan.Visible = true;
                        pnlControl.Visible = false;
                    }
                }
            }

            private void InsertOcrTextWithTable(Microsoft.Office.Interop.Word.Range rng, string text)
            {
                // Delegates table-aware text insertion to the ribbon's shared routine.
                _ribbon.InsertRichTextWithTables(rng, text);
            }

            // GeminiKeyManager tự xoay vòng Key/Model cho từng lượt gọi song song, nên không có địa chỉ riêng cho từng trang.
            private string GetNextGeminiEndpoint() => null;

            // Gắn nhãn trang (dòng đầu) vào kết quả nhận diện, OcrTextParser lấy làm tiêu đề trang.
            private string AddPdfPageLabel(string recognizedText, int pageIndex) => $"Trang thứ {pageIndex + 1}\n{recognizedText}";

            /// <summary>
            /// Pasted images are released only after the base close handling has run.
            /// </summary>
            protected override void OnFormClosed(FormClosedEventArgs e)
            {
                base.OnFormClosed(e);
                ClearAllImages();
            }

            // =================================================================
            // SỰ KIỆN DÁN & CHỌN NHIỀU ẢNH (CLASS-LEVEL)
            // =================================================================
            private void FormOcrPanel_KeyDown(object sender, KeyEventArgs e)
            {
                // Ctrl+V goes to the image paste routine. SuppressKeyPress stops the focused
                // control from also processing the keystroke.
                if (e.Control && e.KeyCode == Keys.V)
                {
                    PasteImagesFromClipboard();
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
            }

            private void Control_DragEnter(object sender, DragEventArgs e)
            {
                // Only file drops are accepted; other data leaves the drop effect at None, so the
                // cursor shows no-drop.
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                    e.Effect = DragDropEffects.Copy;
            }

            private void Control_DragDrop(object sender, DragEventArgs e)
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    // The dropped file list is filtered by extension; each file that fails to open
                    // or decode is skipped silently on its own.
                    string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                    int count = 0;
                    foreach (string file in files)
                    {
                        string ext = Path.GetExtension(file).ToLower();
                        if (ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".bmp" || ext == ".webp")
                        {
                            try
                            {
                                using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read))
                                using (Image img = Image.FromStream(fs))
                                {
                                    // A Bitmap copy is stored because the stream and the loaded
                                    // image are disposed when the using blocks end.
                                    AddPastedImage(new Bitmap(img));
                                    count++;
                                }
                            }
                            catch { }
                        }
                    }
                    if (count > 0) lblStatus.Text = $"Đã nạp {count} ảnh từ tập tin kéo thả.";
                }
            }

            private void PasteImagesFromClipboard()
            {
                try
                {
                    // Paste sources are tried in order: raw clipboard image, then a copied file
                    // list, and if neither is present, a multi-select file dialog.
                    if (Clipboard.ContainsImage())
                    {
                        using (Image img = Clipboard.GetImage())
                        {
                            if (img != null)
                            {
                                // The clipboard image is disposed by its using block, so the tray
                                // keeps its own copy.
                                AddPastedImage(new Bitmap(img));
                                lblStatus.Text = "Đã dán 1 ảnh từ Clipboard.";
                            }
                        }
                    }
                    else if (Clipboard.ContainsFileDropList())
                    {
                        // Unlike drag-and-drop, this loop has no per-file catch. One unreadable
                        // file stops the rest and reaches the outer catch, while images added
                        // before it stay in the tray.
                        System.Collections.Specialized.StringCollection files = Clipboard.GetFileDropList();
                        int count = 0;
                        foreach (string file in files)
                        {
                            string ext = Path.GetExtension(file).ToLower();
                            if (ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".bmp" || ext == ".webp")
                            {
                                using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read))
                                using (Image img = Image.FromStream(fs))
                                {
                                    AddPastedImage(new Bitmap(img));
                                    count++;
                                }
                            }
                        }
                        if (count > 0) lblStatus.Text = $"Đã nạp {count} ảnh từ danh sách file đã copy.";
                        else lblStatus.Text = "Không có định dạng ảnh hợp lệ trong Clipboard.";
                    }
                    else
                    {
                        // The dialog fallback also means Ctrl+V with an empty clipboard opens a
                        // file picker.
                        OpenFileDialog ofd = new OpenFileDialog();
                        ofd.Filter = "Tệp hình ảnh|*.png;*.jpg;*.jpeg;*.bmp;*.webp";
                        ofd.Multiselect = true;
                        ofd.Title = "Chọn các ảnh đề thi";
                        if (ofd.ShowDialog(this) == DialogResult.OK)
                        {
                            int count = 0;
                            foreach (string file in ofd.FileNames)
                            {
                                using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read))
                                using (Image img = Image.FromStream(fs))
                                {
                                    AddPastedImage(new Bitmap(img));
                                    count++;
                                }
                            }
                            if (count > 0)
                                lblStatus.Text = $"Đã nạp {count} ảnh từ máy tính.";
                        }
                    }
                }
                catch (Exception ex)
                {
                    lblStatus.Text = "Lỗi dán ảnh: " + ex.Message;
                }
            }

            /// <summary>
            /// Builds a tray card for a pasted image, adds it to `_pastedList` and the flow panel,
            /// and selects it. The item owns the image passed in and its 120×140 thumbnail; both
            /// are disposed in RemovePastedImage.
            /// </summary>
            private void AddPastedImage(Image img)
            {
                // Tạo thumbnail ảnh (cho thẻ khay chọn ảnh tĩnh)
                PastedImageItem item = new PastedImageItem
                {
                    OriginalImage = img,
                    Thumbnail = CreateThumbnail(img, 120, 140)
                };

                // Tạo giao diện thẻ tập trung
                Panel itemPanel = new Panel
                {
                    Size = new Size(135, 205),
                    Margin = new Padding(5),
                    BorderStyle = BorderStyle.FixedSingle,
                    BackColor = Color.WhiteSmoke
                };

                // Index của ảnh trong danh sách
                int itemIndex = _pastedList.Count + 1;

                // Nhãn order trên đầu thẻ
                Label lblOrder = new Label
                {
                    Text = $"Ảnh #{itemIndex}",
                    Location = new Point(5, 3),
                    Size = new Size(95, 18),
                    Font = new Font("Segoe UI Semibold", 8.5f, FontStyle.Bold),
                    ForeColor = Color.DarkSlateGray
                };

                // Nút xóa nhanh
                Button btnRemove = new Button
                {
                    Text = "✕",
                    Location = new Point(106, 2),
                    Size = new Size(24, 20),
                    FlatStyle = FlatStyle.Flat,
                    ForeColor = Color.IndianRed,
                    Font = new Font("Segoe UI", 7.5f, FontStyle.Bold),
                    Cursor = Cursors.Hand
                };
                // Removes the border so the remove button shows as a bare glyph in the card's
                // top-right corner.
                btnRemove.FlatAppearance.BorderSize = 0;

                // Hình thu nhỏ của ảnh
                PictureBox pb = new PictureBox
                {
                    Location = new Point(6, 24),
                    Size = new Size(121, 145),
                    SizeMode = PictureBoxSizeMode.Zoom,
                    Image = item.Thumbnail,
                    Cursor = Cursors.Hand
                };

                // Nút Chọn ảnh (Checkbox nổi bật dưới ảnh)
                CheckBox chkOrder = new CheckBox
                {
                    Location = new Point(8, 175),
                    Size = new Size(120, 22),
                    Text = "Chưa chọn",
                    Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold),
                    ForeColor = Color.Gray,
                    Cursor = Cursors.Hand
                };

                // === SỰ KIỆN CLICK ===
                btnRemove.Click += (s, e) => RemovePastedImage(item);

                // Click vào ảnh hoặc tick vào checkbox để Chọn/Bỏ chọn
                pb.Click += (s, e) =>
                {
                    // Clicking the picture toggles the checkbox, so selection always goes through
                    // the CheckedChanged handler.
                    chkOrder.Checked = !chkOrder.Checked;
                };

                // Click đúp vào ảnh để xem trước ảnh mỏ to
                pb.DoubleClick += (s, e) =>
                {
                    // The preview dialog is modal and disposed on close.
                    using (Form prevForm = new Form
                    {
                        Text = $"Xem trước Ảnh #{itemIndex}",
                        Size = new Size(800, 700),
                        StartPosition = FormStartPosition.CenterParent,
                        MinimizeBox = false,
                        MaximizeBox = true
                    })
                    {
                        // The picture shows the item's own image, which stays with the item when
                        // the preview is disposed.
                        PictureBox largePb = new PictureBox
                        {
                            Dock = DockStyle.Fill,
                            SizeMode = PictureBoxSizeMode.Zoom,
                            Image = item.OriginalImage
                        };
                        prevForm.Controls.Add(largePb);
                        prevForm.ShowDialog(this);
                    }
                };

                // Sự kiện nhấp đổi lựa chọn của Checkbox
                chkOrder.CheckedChanged += (s, e) =>
                {
                    // During bulk select or deselect, the flag keeps this handler from editing the
                    // list while the bulk method rebuilds it.
                    if (_isUpdatingSelection) return;

                    if (chkOrder.Checked)
                    {
                        if (!_selectedList.Contains(item))
                            _selectedList.Add(item);
                    }
                    else
                    {
                        _selectedList.Remove(item);
                    }
                    UpdateSelectionState();
                };

                // Thêm các control vào panel thẻ
                itemPanel.Controls.Add(lblOrder);
                // The order label is added first, which makes it Controls[0]; RemovePastedImage
                // relies on that to renumber cards.
                itemPanel.Controls.Add(btnRemove);
                itemPanel.Controls.Add(pb);
                itemPanel.Controls.Add(chkOrder);

                item.CardPanel = itemPanel;
                item.ChkOrder = chkOrder;

                // Cards appear in the same order as `_pastedList`, so "Ảnh #N" matches the item's
                // 1-based position.
                _pastedList.Add(item);
                flowImages.Controls.Add(itemPanel);

                // Tự động chọn ảnh vừa thêm
                chkOrder.Checked = true;
                // Setting Checked to true above has already added the item through the handler;
                // this call refreshes selection state once more.
                UpdateSelectionState();
            }

            /// <summary>
            /// Removes an item from both lists and the tray and frees its card and images. It then
            /// renumbers the remaining cards by their new positions, so removing #2 of 4 turns #3
            /// and #4 into #2 and #3.
            /// </summary>
            private void RemovePastedImage(PastedImageItem item)
            {
                if (_selectedList.Contains(item)) _selectedList.Remove(item);
                _pastedList.Remove(item);
                flowImages.Controls.Remove(item.CardPanel);

                try
                {
                    // Errors while disposing are swallowed, so a failed dispose does not skip the
                    // renumbering and state refresh below.
                    item.CardPanel.Dispose();
                    item.Thumbnail?.Dispose();
                    item.OriginalImage?.Dispose();
                }
                catch { }

                // Đồng bộ số thứ tự "Ảnh #N" trên các thẻ còn lại
                for (int i = 0; i < _pastedList.Count; i++)
                {
                    // Only the card labels are renumbered; a card whose first control is not a
                    // Label is skipped.
                    Panel pnl = _pastedList[i].CardPanel;
                    if (pnl.Controls.Count > 0 && pnl.Controls[0] is Label lbl)
                    {
                        lbl.Text = $"Ảnh #{i + 1}";
                    }
                }

                UpdateSelectionState();
            }

            private void SelectAllImages()
            {
                // The flag lets the checkboxes change without their handlers running, and the list
                // is rebuilt in tray order. State is refreshed once at the end instead of once per
                // item.
                _isUpdatingSelection = true;
                _selectedList.Clear();
                foreach (var item in _pastedList)
                {
                    item.ChkOrder.Checked = true;
                    _selectedList.Add(item);
                }
                _isUpdatingSelection = false;
                UpdateSelectionState();
            }

            private void DeselectAllImages()
            {
                // Clears the selection and unticks every card with handlers suppressed, then
                // refreshes state once.
                _isUpdatingSelection = true;
                _selectedList.Clear();
                foreach (var item in _pastedList)
                {
                    item.ChkOrder.Checked = false;
                }
                _isUpdatingSelection = false;
                UpdateSelectionState();
            }
        }
    }
}
