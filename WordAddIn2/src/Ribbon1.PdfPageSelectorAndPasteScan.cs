/*
 * Shows a dialog of PDF page thumbnails that records which pages the user ticks, and scans a list
 * of selected pasted images with OCR, then inserts the results into the active Word document. In
 * the dialog, the Load event builds one tile per page. Each tick or untick updates SelectedPages
 * and renumbers every tile's label, so the list order is the order in which pages will be queued.
 * The scan handler copies the selection and may trim it to the free daily allowance. It then
 * processes the images three at a time in parallel and writes each result into an array slot fixed
 * by the image's position. After all batches finish, it hands the non-empty results, in original
 * order, to ReviewAndInsertScannedPages.
 */
using System;
using System.Threading;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Linq;
using System.Collections.Generic;

namespace WordAddIn2
{
    public partial class Ribbon1
    {
        // --- FORM CHỌN TRANG PDF ---
        public class FormPdfPageSelector : Form
        {
            /// <summary>
            /// Pages are rendered from this document during Load, so it must stay open at least
            /// until the form has loaded.
            /// </summary>
            private PdfiumViewer.PdfDocument _pdfDoc;
            /// <summary>
            /// Each child is a Panel whose Controls[0] is the PictureBox and Controls[1] the
            /// CheckBox; the thumbnail click, UpdateLabels, SetAllCheckboxes and OnFormClosed all
            /// find controls by these indexes, so the add order in the Load handler must not
            /// change.
            /// </summary>
            private FlowLayoutPanel flowLayoutPanel;

            // Danh sách lưu các chỉ mục trang đã được chọn (0-based)
            public List<int> SelectedPages { get; private set; } = new List<int>();

            /// <summary>
            /// Builds only the fixed layout here; page tiles are created later in the Load handler,
            /// so SelectedPages stays empty until the user ticks something.
            /// </summary>
            public FormPdfPageSelector(PdfiumViewer.PdfDocument pdfDoc)
            {
                _pdfDoc = pdfDoc;
                this.Text = "Chọn trang cần quét OCR";
                this.Size = new Size(800, 600);
                this.StartPosition = FormStartPosition.CenterParent;
                this.BackColor = Color.WhiteSmoke;
                this.MinimizeBox = false;
                this.MaximizeBox = false;

                // Khu vực chứa nút điều khiển phía dưới
                Panel pnlControls = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
                Button btnSelectAll = new Button
                {
                    Text = "Chọn tất cả",
                    Location = new Point(20, 15),
                    Size = new Size(120, 30),
                    BackColor = Color.FromArgb(52, 152, 219),
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat
                };
                btnSelectAll.Click += (s, e) => SetAllCheckboxes(true);

                Button btnDeselectAll = new Button
                {
                    Text = "Bỏ chọn tất cả",
                    Location = new Point(150, 15),
                    Size = new Size(120, 30),
                    BackColor = Color.FromArgb(243, 156, 18),
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat
                };
                btnDeselectAll.Click += (s, e) => SetAllCheckboxes(false);

                Button btnConfirm = new Button
                {
                    Text = "Bắt đầu quét",
                    Size = new Size(120, 30),
                    BackColor = Color.FromArgb(46, 204, 113),
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat
                };
                // Anchored to the top right so the confirm button follows the right edge of the
                // control bar when the dialog is resized.
                btnConfirm.Location = new Point(pnlControls.Width - 140, 15);
                btnConfirm.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                btnConfirm.Click += BtnConfirm_Click;

                pnlControls.Controls.Add(btnSelectAll);
                pnlControls.Controls.Add(btnDeselectAll);
                pnlControls.Controls.Add(btnConfirm);

                // Khu vực cuộn chứa Thumbnails các trang
                flowLayoutPanel = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    AutoScroll = true,
                    Padding = new Padding(10)
                };

                // The fill panel is added first, so it sits in front in the z-order; WinForms
                // docks from the back, so the bottom bar claims its strip first and the thumbnails
                // fill only the space that remains.
                this.Controls.Add(flowLayoutPanel);
                this.Controls.Add(pnlControls);

                // Nạp dữ liệu các trang
                this.Load += FormPdfPageSelector_Load;
            }

            /// <summary>
            /// Creates one 160x240 tile per page index from 0 to PageCount-1; a document with zero
            /// pages leaves the panel empty, and the confirm button then always refuses.
            /// </summary>
            private void FormPdfPageSelector_Load(object sender, EventArgs e)
            {
                for (int i = 0; i < _pdfDoc.PageCount; i++)
                {
                    Panel pnlPage = new Panel
                    {
                        Size = new Size(160, 240),
                        Margin = new Padding(10)
                    };

                    PictureBox pb = new PictureBox
                    {
                        Size = new Size(150, 200),
                        Location = new Point(5, 5),
                        SizeMode = PictureBoxSizeMode.Zoom,
                        BorderStyle = BorderStyle.FixedSingle
                    };

                    try
                    {
                        // Renders at the 150x200 box size and 96 dpi; if rendering fails, the tile
                        // stays blank but its checkbox still works.
                        pb.Image = _pdfDoc.Render(i, 150, 200, 96f, 96f, true);
                    }
                    catch { }

                    // Clicking the picture toggles the tile's checkbox, which raises
                    // CheckedChanged, so the selection list and labels update as if the box itself
                    // were clicked; pnlPage is the tile captured for this iteration.
                    pb.Click += (s, ev) =>
                    {
                        CheckBox cb = pnlPage.Controls[1] as CheckBox;
                        cb.Checked = !cb.Checked;
                    };

                    // Tag holds the 0-based page index that the handlers read back, while the text
                    // is 1-based: i = 0 shows "Trang 1".
                    CheckBox chk = new CheckBox
                    {
                        Text = $"Trang {i + 1}",
                        Location = new Point(5, 210),
                        AutoSize = true,
                        Checked = false,
                        Tag = i
                    };
                    chk.CheckedChanged += Chk_CheckedChanged;

                    pnlPage.Controls.Add(pb);
                    pnlPage.Controls.Add(chk);
                    flowLayoutPanel.Controls.Add(pnlPage);
                }
            }

            /// <summary>
            /// Appends on check and removes on uncheck, so SelectedPages follows click order, not
            /// page order. For example, ticking page 5 and then page 2 gives [4, 1]; unticking page
            /// 5 then moves page 2 up to rank 1.
            /// </summary>
            private void Chk_CheckedChanged(object sender, EventArgs e)
            {
                if (sender is CheckBox chk)
                {
                    int pageIndex = (int)chk.Tag;
                    if (chk.Checked)
                    {
                        // Guards against a duplicate entry if the box is checked again without a
                        // matching uncheck.
                        if (!SelectedPages.Contains(pageIndex)) SelectedPages.Add(pageIndex);
                    }
                    else
                    {
                        SelectedPages.Remove(pageIndex);
                    }
                    UpdateLabels();

                }
            }

            /// <summary>
            /// Relabels every tile on each change, because one removal shifts the rank of every
            /// later page in the queue.
            /// </summary>
            private void UpdateLabels()
            {
                foreach (Control ctrl in flowLayoutPanel.Controls)
                {
                    if (ctrl is Panel pnl && pnl.Controls.Count > 1 && pnl.Controls[1] is CheckBox chk)
                    {
                        int pageIdx = (int)chk.Tag;
                        // The position in SelectedPages is the queue rank; -1 means the page is
                        // not selected, and the label falls back to the plain page number.
                        int orderInQueue = SelectedPages.IndexOf(pageIdx);
                        if (orderInQueue >= 0)
                        {
                            chk.Text = $"Trang {pageIdx + 1} (Thứ {orderInQueue + 1})";
                            chk.ForeColor = Color.Blue;
                        }
                        else
                        {
                            chk.Text = $"Trang {pageIdx + 1}";
                            chk.ForeColor = Color.Black;
                        }
                    }
                }
            }

            /// <summary>
            /// Clears the list and rebuilds it in panel order, so "select all" yields ascending
            /// page order and discards any earlier click order; "deselect all" leaves the list
            /// empty.
            /// </summary>
            private void SetAllCheckboxes(bool state)
            {
                SelectedPages.Clear();
                foreach (Control ctrl in flowLayoutPanel.Controls)
                {


                    if (ctrl is Panel pnl && pnl.Controls.Count > 1 && pnl.Controls[1] is CheckBox chk)
                    {
                        // Khóa lắng nghe CheckedChanged để không bị gọi lặp lại khi set Checked hàng loạt
                        chk.CheckedChanged -= Chk_CheckedChanged;
                        chk.Checked = state;
                        if (state) SelectedPages.Add((int)chk.Tag);


                        // Reattached after the change so later single clicks keep updating the
                        // list.
                        chk.CheckedChanged += Chk_CheckedChanged;
                    }
                }
                // Labels are refreshed once after the bulk change, because the detached handler
                // did not refresh them.
                UpdateLabels();
            }

            /// <summary>
            /// Requires at least one page; returning DialogResult.OK is what tells the caller to
            /// read SelectedPages.
            /// </summary>
            private void BtnConfirm_Click(object sender, EventArgs e)
            {
                if (SelectedPages.Count == 0)
                {
                    MessageBox.Show("Vui lòng chọn ít nhất 1 trang để quét!", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                this.DialogResult = DialogResult.OK;
                this.Close();
            }

            /// <summary>
            /// Disposes the rendered thumbnail bitmaps found at Controls[0] of each tile; tiles
            /// whose render failed have a null Image and are skipped.
            /// </summary>
            protected override void OnFormClosed(FormClosedEventArgs e)
            {
                // Dọn rác ảnh Thumbnail Bitmap sau khi đóng
                foreach (Control ctrl in flowLayoutPanel.Controls)
                {
                    if (ctrl is Panel pnl && pnl.Controls.Count > 0 && pnl.Controls[0] is PictureBox pb)
                    {
                        pb.Image?.Dispose();
                    }
                }
                base.OnFormClosed(e);
            }
        }


        public partial class FormOcrPanel : Form
        {
            /// <summary>
            /// Scans the checked pasted images; because this is an async void event handler, every
            /// failure must be caught here, and the finally block restores the scan panel on every
            /// exit, including the early returns.
            /// </summary>
            public async void BtnStartScanPasted_Click(object sender, EventArgs e)
            {
                if (_selectedList == null || _selectedList.Count == 0)
                {
                    MessageBox.Show("Vui lòng tích chọn ít nhất 1 ảnh để quét!", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Switches to the control panel and resets pause state; a fresh
                // CancellationTokenSource gives this run its own cancellation.
                pnlScan.Visible = false;
                pnlControl.Visible = true;
                btnCancel.Enabled = true;
                btnPauseResume.Enabled = true;
                _isPaused = false;
                btnPauseResume.Text = "⏸ Tạm dừng";
                btnPauseResume.BackColor = Color.Goldenrod;
                _cts = new CancellationTokenSource();
                lblStatus.Text = "Bắt đầu chuẩn bị quét danh sách ảnh đã chọn...";
                // Declared outside the try so the finally block can dispose whatever pages were
                // built, even after an exception.
                List<OcrScannedPage> scannedPages = new List<OcrScannedPage>();

                try
                {
                    OcrEngine engine = new OcrEngine(GetAIKey());
                    Microsoft.Office.Interop.Word.Application app = Globals.ThisAddIn.Application;
                    Microsoft.Office.Interop.Word.Document doc = app.ActiveDocument;

                    // Collapsing the selection to its end makes results go after the selected text
                    // instead of replacing it; insertStart records where insertion begins.
                    Microsoft.Office.Interop.Word.Range cursorRng = app.Selection.Range;
                    object collapseEnd = Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseEnd;
                    cursorRng.Collapse(ref collapseEnd);
                    int insertStart = cursorRng.Start;

                    // Works on a copy, so trimming for the free quota leaves the checked list in
                    // the UI unchanged.
                    List<PastedImageItem> imagesToProcess = new List<PastedImageItem>(_selectedList);

                    // FREE PLAN GATEWAY: medium clamp (4 pages) + counter
                    bool isFreePlan = !_ribbon.IsLicenseValid();
                    if (isFreePlan)
                    {
                        // When the allowance is zero, the handler shows the lock message and
                        // returns before any dashboard or API work.
                        int allowedToday = _ribbon.GetRemainingFreeOcrPagesToday();
                        if (allowedToday <= 0)
                        {
                            _ribbon.ShowFreeOcrLockMessage();
                            return;
                        }
                        if (imagesToProcess.Count > allowedToday)
                        {
                            MessageBox.Show($"Tài khoản chưa gia hạn bản quyền chỉ được chuyển tối đa 1 lượt / 4 trang mỗi ngày (hôm nay còn {allowedToday} ảnh).\nHệ thống sẽ tiến hành chuyển {allowedToday} ảnh đầu tiên.\n\nHãy đăng ký bản quyền — Liên hệ Admin: 0900000000 để sử dụng không giới hạn!", "Giới hạn bản miễn phí", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            // Keeps the first allowedToday images in selection order: with 6
                            // selected and 4 allowed, items 0–3 are scanned.
                            imagesToProcess = imagesToProcess.GetRange(0, allowedToday);
                        }
                    }
                    int totalItems = imagesToProcess.Count;
                    bool shouldPreview = chkPreviewBbox != null && chkPreviewBbox.Checked;
                    // Each task writes only its own index, so the order in which parallel tasks
                    // finish cannot reorder the output.
                    OcrScannedPage[] orderedResults = new OcrScannedPage[totalItems];
                    CancellationToken token = _cts != null ? _cts.Token : CancellationToken.None;

                    InitDashboard(totalItems, "Ả");

                    // BATCHING QUEUE: xử lý theo lô 3 ảnh mỗi lượt (3 dashboard slots)
                    for (int batchStart = 0; batchStart < totalItems; batchStart += 3)
                    {
                        // The quota is checked again before every batch, because usage is recorded
                        // only after each batch completes.
                        if (isFreePlan && _ribbon.GetRemainingFreeOcrPagesToday() <= 0) break;
                        if (_cts != null && _cts.IsCancellationRequested) break;
                        while (_isPaused && (_cts == null || !_cts.IsCancellationRequested)) await Task.Delay(200);
                        if (_cts != null && _cts.IsCancellationRequested) break;
                        // Batches cover [start, start+3): with 7 items, they are 0–3, 3–6 and 6–7.
                        int batchEnd = Math.Min(batchStart + 3, totalItems);
                        // On the free plan, the batch shrinks to what is still allowed: with 1
                        // page left at batchStart 3, batchEnd becomes 4; with none left, the loop
                        // ends.
                        if (isFreePlan) { int stillAllowed = _ribbon.GetRemainingFreeOcrPagesToday(); if (batchEnd - batchStart > stillAllowed) batchEnd = batchStart + stillAllowed; if (batchEnd <= batchStart) break; }
                        lblStatus.Text = (batchEnd - batchStart > 1)
                            ? $"Đang quét song song Lô Ảnh {batchStart + 1} – {batchEnd} / {totalItems} (dùng {batchEnd - batchStart} API Key xoay vòng)..."
                            : $"Đang gửi AI phân tích ảnh Thứ {batchStart + 1}/{totalItems}...";

                        // Hiển thị thumbnail ảnh sẽ được xử lý trong batch này lên dashboard slots
                        for (int sl = 0; sl < 3; sl++)
                        {
                            // Slots 0–2 map to the batch positions; slots beyond batchEnd, as in a
                            // final short batch, are set idle.
                            int pIx = batchStart + sl;
                            if (pIx < batchEnd)
                            {
                                PastedImageItem itemPreview = imagesToProcess[pIx];
                                Image imgPrev = itemPreview.Thumbnail ?? itemPreview.OriginalImage;
                                Bitmap bmpPrev = null;
                                // The dashboard gets its own bitmap copy, made under a lock on the
                                // source image; if the copy fails, the slot shows no preview.
                                try { if (imgPrev != null) lock (imgPrev) bmpPrev = new Bitmap(imgPrev); } catch { }
                                SetSlotActive(sl, pIx, $"Ảnh {pIx + 1}", bmpPrev);
                            }
                            else SetSlotIdle(sl);
                        }

                        List<Task> batchTasks = new List<Task>();
                        bool[] batchSucceededFlags = new bool[batchEnd - batchStart];
                        for (int i = batchStart; i < batchEnd; i++)
                        {
                            // Copies the loop variable so each task's closure keeps its own index.
                            int pageIdx = i;
                            int localSlot = pageIdx - batchStart; // CHI SO SLOT hien thi (0..2)
                            PastedImageItem item = imagesToProcess[pageIdx];
                            batchTasks.Add(Task.Run(async () =>
                            {
                                // Each image runs on the thread pool; the callback streams status
                                // JSON into this task's dashboard slot.
                                List<OcrEngine.GeminiQuestion> questions = await engine.ScanImageAsync(item.OriginalImage, token, true, true, delegate (string json) {
                                    UpdateSlotFromCallback(localSlot, json);
                                });
                                // Auto-retry 1 lần nếu lỗi mạng/API trước khi từ bỏ ảnh
                                if (questions == null && !token.IsCancellationRequested)
                                {
                                    // A null result means the scan failed; the handler retries
                                    // once after 1.5 seconds unless cancellation was requested.
                                    UpdateSlotFromCallback(localSlot, "KEY_WARN|-|Thử lại|Đang thử quét lại lần 2...");
                                    // ContinueWith absorbs the cancellation exception from Delay,
                                    // so a cancel during the wait falls through to the token check
                                    // instead of failing the task.
                                    await Task.Delay(1500, token).ContinueWith(_ => { });
                                    if (!token.IsCancellationRequested)
                                    {
                                        questions = await engine.ScanImageAsync(item.OriginalImage, token, true, true, delegate (string json) {
                                            UpdateSlotFromCallback(localSlot, json);
                                        });
                                    }
                                }
                                // Still null after the retry: with preview on, a placeholder page
                                // with an image copy and no questions is kept so the user can see
                                // which image failed.
                                if (questions == null)
                                {
                                    if (shouldPreview)
                                    {
                                        Bitmap bmpCopy = null;
                                        if (item.OriginalImage != null) lock (item.OriginalImage) bmpCopy = new Bitmap(item.OriginalImage);
                                        orderedResults[pageIdx] = BuildScannedPage($"Ảnh thứ {(pageIdx + 1)} (Lỗi AI - chưa có text)", bmpCopy, new List<OcrEngine.GeminiQuestion>());
                                    }
                                    this.SetSlotCompleted(localSlot, pageIdx, false, "Không nhận diện được");
                                }
                                else if (questions.Count > 0 || shouldPreview)
                                {
                                    // Only images that returned at least one question count toward
                                    // the free quota; a preview-only page with zero items is kept
                                    // but not counted.
                                    if (questions.Count > 0) batchSucceededFlags[localSlot] = true;
                                    Bitmap bmpCopy = null;
                                    if (item.OriginalImage != null) lock (item.OriginalImage) bmpCopy = new Bitmap(item.OriginalImage);
                                    orderedResults[pageIdx] = BuildScannedPage($"Ảnh thứ {(pageIdx + 1)}", bmpCopy, questions);
                                    this.SetSlotCompleted(localSlot, pageIdx, true, $"Xong ({questions.Count} mục)");
                                }
                                else
                                {
                                    // Zero questions with preview off adds nothing to the results;
                                    // the slot is simply marked done.
                                    this.SetSlotCompleted(localSlot, pageIdx, true, "Hoàn tất");
                                }
                            }));
                        }
                        // The whole batch must finish before the next one starts; an exception
                        // from any task is rethrown here and reaches the catch block.
                        await Task.WhenAll(batchTasks);
                        // Successes are recorded per batch, so the re-check at the top of the loop
                        // sees the updated remaining allowance.
                        if (isFreePlan) { int used = Enumerable.Count(batchSucceededFlags, x => x); if (used > 0) _ribbon.RecordFreeOcrPagesUsed(used); }
                    } // END BATCH LOOP

                    // Skips empty slots left by failures or by stopping early, keeping the
                    // original image order.
                    for (int i = 0; i < totalItems; i++)
                    {
                        if (orderedResults[i] != null) scannedPages.Add(orderedResults[i]);
                    }

                    SetProgress(100);
                    // The form closes only when the review-and-insert step reports success;
                    // otherwise it stays open for another attempt.
                    if (this.ReviewAndInsertScannedPages(app, doc, cursorRng, insertStart, scannedPages, engine, "ảnh")) { this.Close(); }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Lỗi: " + ex.Message);
                }
                finally
                {
                    // Runs on every exit path, releasing page bitmaps and temporary files and
                    // returning the UI to the scan view.
                    DisposeScannedPagesAndTempFiles(scannedPages, null);
                    btnSelectFile.Enabled = true;
                    btnStartScanPasted.Enabled = _selectedList.Count > 0;
                    lblStatus.Text = "";
                    pnlScan.Visible = true;
                    pnlControl.Visible = false;
                }
            }
        }
    }
}
