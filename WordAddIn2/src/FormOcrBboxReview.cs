/*
 * Shows a modal review dialog with one card for each question that carries a four-value image box,
 * ordered page by page and then question by question. Boxes are [ymin, xmin, ymax, xmax] on a
 * 0–1000 scale of the page image. The constructor snapshots the boxes before any edit, and each
 * rebuild re-reads the pages' question lists so the cards follow the current model. Each card
 * hosts a canvas that edits the box in place and reports it on mouse-up, which updates the
 * question's box and cropped preview. A second modal form draws a box on any page, either to
 * redraw a figure or to add a new image-only question.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace WordAddIn2
{
    /// <summary>
    /// Review and crop dialog for the figures detected on scanned pages.
    /// Layout: a scrollable vertical stack of "Hình #N" cards — every cropped figure that
    /// will land in the output document gets its own card ordered to match the source
    /// document, with a draggable/resizable handle editor and a per-card reset button that
    /// restores the original AI-detected crop geometry (before any user edit).
    /// </summary>
    public class FormOcrBboxReview : Form
    {
        #region State

        /// <summary>
        /// Shared with the caller: edits, deletions and added figures are written straight into
        /// these pages and their question lists, not into copies.
        /// </summary>
        private readonly List<OcrScannedPage> _pages;
        private readonly OcrEngine _engine;

        private Panel pnlHeader;
        private Label lblTitle;
        private Label lblSubTitle;
        private Button btnAddFromPage;

        /// <summary>
        /// Holds either one card per figure, in figure order, or only the empty-state label; the
        /// add-figure scroll step relies on card index matching figure index.
        /// </summary>
        private FlowLayoutPanel flowFigures;
        private Label lblEmptyState;

        private Panel pnlFooter;
        private Label lblSummary;
        /// <summary>
        /// Carries the per-page figure breakdown shown when hovering the one-line footer summary.
        /// </summary>
        private ToolTip _summaryToolTip;
        private CheckBox chkConvertMathType;
        private Button btnCancel;
        private Button btnInsertWord;

        /// <summary>True when the "Tu dong chuyen cong thuc MathType" checkbox is selected at
        /// confirm time — the caller reads this right after the dialog returns DialogResult.OK.</summary>
        public bool AutoConvertToMathType
        {
            // The null check lets this be read even if the checkbox was never created.
            get { return chkConvertMathType != null && chkConvertMathType.Checked; }
        }

        #endregion

        #region Construction

        /// <summary>
        /// Order matters: the snapshot is taken before anything can modify the boxes, and the
        /// controls must exist before RebuildFigureList fills flowFigures and the footer. A null
        /// page list becomes an empty list, which shows the empty state.
        /// </summary>
        public FormOcrBboxReview(List<OcrScannedPage> pages, OcrEngine engine)
        {
            _pages = pages ?? new List<OcrScannedPage>();
            _engine = engine ?? new OcrEngine(null);

            SnapshotOriginalBoxes();
            InitializeComponent();
            PrepareInitialCrops();
            RebuildFigureList();
        }

        /// <summary>
        /// Stash the pristine AI-detected bounding box for every figure-having question so the
        /// per-card "Reset" button can restore it without re-running OCR.
        /// </summary>
        private readonly Dictionary<OcrReviewedQuestion, int[]> _originalAiBoxes = new Dictionary<OcrReviewedQuestion, int[]>();
        /// <summary>
        /// Parallel to _originalAiBoxes and filled in the same loop, so a question has an entry in
        /// both dictionaries or in neither.
        /// </summary>
        private readonly Dictionary<OcrReviewedQuestion, bool> _originalPaddingFlags = new Dictionary<OcrReviewedQuestion, bool>();

        /// <summary>Hình được khoanh lại trên một trang khác trang của câu hỏi: cắt từ trang đã chọn.</summary>
        private readonly Dictionary<OcrReviewedQuestion, OcrScannedPage> _redrawnOnPage = new Dictionary<OcrReviewedQuestion, OcrScannedPage>();

        /// <summary>
        /// Resolves the page a figure is cropped from: the page picked in the redraw dialog if
        /// there is one, otherwise the question's own page.
        /// </summary>
        private OcrScannedPage FigurePage(OcrScannedPage page, OcrReviewedQuestion q) =>
            q != null && _redrawnOnPage.TryGetValue(q, out var drawnOn) ? drawnOn : page;

        /// <summary>
        /// Only questions that already have an image and a four-value box at open time get a
        /// snapshot. Figures added later have none, so their cards hide the reset button.
        /// </summary>
        private void SnapshotOriginalBoxes()
        {
            foreach (var page in _pages)
            {
                if (page?.Questions == null) continue;
                foreach (var q in page.Questions)
                {
                    if (q != null && q.HasImage && q.ImageBox != null && q.ImageBox.Count == 4)
                    {
                        // Copies the four values into a new array so later edits to q.ImageBox
                        // cannot change the snapshot.
                        _originalAiBoxes[q] = new[] { q.ImageBox[0], q.ImageBox[1], q.ImageBox[2], q.ImageBox[3] };
                        _originalPaddingFlags[q] = q.AddPaddingOnCrop;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a cropped preview for every question on pages that have an image; questions
        /// without a usable box only get their old preview released.
        /// </summary>
        private void PrepareInitialCrops()
        {
            foreach (var page in _pages)
            {
                if (page?.PageImage == null || page.Questions == null) continue;
                foreach (var q in page.Questions)
                {
                    RefreshCroppedPreview(page, q);
                }
            }
        }

        /// <summary>
        /// Always drops the previous preview first, so a question whose box has become unusable
        /// ends with a null preview rather than a stale one.
        /// </summary>
        private void RefreshCroppedPreview(OcrScannedPage page, OcrReviewedQuestion q)
        {
            if (q == null) return;

            if (q.CroppedPreview != null)
            {
                q.CroppedPreview.Dispose();
                q.CroppedPreview = null;
            }

            // Crops from the redrawn page when there is one, because the box coordinates belong to
            // the page it was drawn on.
            page = FigurePage(page, q);
            if (q.HasImage && q.ImageBox != null && q.ImageBox.Count == 4 && page?.PageImage != null)
            {
                q.CroppedPreview = _engine.CropImageByBox(page.PageImage, q.ImageBox, q.AddPaddingOnCrop);
            }
        }

        #endregion

        #region UI construction

        /// <summary>
        /// Builds the fixed layout. The Fill panel is added before the header and footer so it gets
        /// the space left after those two dock. The right-hand buttons are placed from the panels'
        /// initial client widths and then held in place by their Right anchors. The summary label
        /// width is recomputed on every footer resize so its ellipsis stops 14 px before the cancel
        /// button, never narrower than 180 px. The MathType checkbox starts checked.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "Chỉnh & Cắt Nhanh Hình Vẽ Theo Thứ Tự Tài Liệu";
            Width = 980;
            Height = 760;
            MinimumSize = new Size(760, 540);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9F, FontStyle.Regular);
            BackColor = Color.FromArgb(241, 245, 249);

            // ---------------- Header ----------------
            pnlHeader = new Panel
            {
                Dock = DockStyle.Top,
                Height = 58,
                BackColor = Color.FromArgb(15, 23, 42)
            };

            lblTitle = new Label
            {
                Text = "CẮT & CHỈNH NHANH HÌNH VẼ THEO THỨ TỰ",
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                ForeColor = Color.White,
                AutoSize = true,
                Left = 16,
                Top = 9
            };

            lblSubTitle = new Label
            {
                Text = "Kéo 4 góc hoặc kéo khung trực tiếp trên từng ảnh để thu gọn / nới rộng • Xong bấm Cập nhật & Chèn vào Word",
                Font = new Font("Segoe UI", 8.5F, FontStyle.Regular),
                ForeColor = Color.FromArgb(148, 163, 184),
                AutoSize = true,
                Left = 16,
                Top = 32
            };

            btnAddFromPage = new Button
            {
                Text = "➕ Khoanh thêm hình từ trang",
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                Width = 200,
                Height = 34,
                Top = 12,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                BackColor = Color.FromArgb(59, 130, 246),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            btnAddFromPage.FlatAppearance.BorderSize = 0;
            btnAddFromPage.Left = pnlHeader.ClientSize.Width - btnAddFromPage.Width - 16;
            btnAddFromPage.Click += BtnAddFromPage_Click;

            pnlHeader.Controls.Add(lblTitle);
            pnlHeader.Controls.Add(lblSubTitle);
            pnlHeader.Controls.Add(btnAddFromPage);

            // ---------------- Footer ----------------
            pnlFooter = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 58,
                BackColor = Color.White
            };
            pnlFooter.Paint += (s, e) =>
            {
                using (Pen p = new Pen(Color.FromArgb(226, 232, 240), 1))
                {
                    e.Graphics.DrawLine(p, 0, 0, pnlFooter.Width, 0);
                }
            };

            _summaryToolTip = new ToolTip();

            lblSummary = new Label
            {
                Text = "Đang tải danh sách hình...",
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 41, 59),
                AutoSize = false,
                AutoEllipsis = true,
                Height = 20,
                Left = 16,
                Top = 9,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };

            chkConvertMathType = new CheckBox
            {
                Text = "Tự động chuyển công thức LaTeX → MathType / Word Equation khi chèn",
                Checked = true,
                AutoSize = true,
                Left = 16,
                Top = 31,
                Font = new Font("Segoe UI", 8.5F, FontStyle.Regular),
                ForeColor = Color.FromArgb(51, 65, 85)
            };

            btnCancel = new Button
            {
                Text = "Hủy bỏ",
                Width = 100,
                Height = 36,
                Top = 11,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(51, 65, 85),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            btnCancel.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            btnCancel.Click += (s, e) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };

            btnInsertWord = new Button
            {
                Text = "✔ Cập nhật & Chèn vào Word",
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                Width = 220,
                Height = 36,
                Top = 11,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                BackColor = Color.FromArgb(16, 185, 129),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            btnInsertWord.FlatAppearance.BorderSize = 0;
            btnInsertWord.Click += (s, e) =>
            {
                DialogResult = DialogResult.OK;
                Close();
            };

            btnInsertWord.Left = pnlFooter.ClientSize.Width - btnInsertWord.Width - 16;
            btnCancel.Left = btnInsertWord.Left - btnCancel.Width - 10;
            lblSummary.Width = Math.Max(180, btnCancel.Left - lblSummary.Left - 14);

            pnlFooter.Resize += (s, e) =>
            {
                lblSummary.Width = Math.Max(180, btnCancel.Left - lblSummary.Left - 14);
            };

            pnlFooter.Controls.Add(lblSummary);
            pnlFooter.Controls.Add(chkConvertMathType);
            pnlFooter.Controls.Add(btnCancel);
            pnlFooter.Controls.Add(btnInsertWord);

            // ---------------- Central scrollable stack of figure cards ----------------
            flowFigures = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(16, 12, 16, 12),
                BackColor = Color.FromArgb(241, 245, 249)
            };
            flowFigures.SizeChanged += (s, e) => ResizeCards();

            lblEmptyState = new Label
            {
                Text = "AI không phát hiện hình vẽ nào trong các trang đã quét.\r\nBạn có thể bấm '➕ Khoanh thêm hình từ trang' ở góc trên hoặc bấm '✔ Cập nhật & Chèn vào Word' ngay.",
                Font = new Font("Segoe UI", 10F, FontStyle.Regular),
                ForeColor = Color.FromArgb(100, 116, 139),
                TextAlign = ContentAlignment.MiddleCenter,
                AutoSize = false,
                Width = 700,
                Height = 140,
                Margin = new Padding(20, 40, 20, 20)
            };

            Controls.Add(flowFigures);
            Controls.Add(pnlHeader);
            Controls.Add(pnlFooter);
        }

        /// <summary>
        /// Walks pages in list order and questions in list order, keeping only questions with an
        /// image flag, a four-value box and a page image on their own page. That order is the card
        /// numbering.
        /// </summary>
        private List<FigureEntry> CollectOrderedFigures()
        {
            var orderedFigures = new List<FigureEntry>();
            foreach (var page in _pages)
            {
                if (page?.Questions == null) continue;
                foreach (var q in page.Questions)
                {
                    if (q == null || !q.HasImage || q.ImageBox == null || q.ImageBox.Count != 4 || page.PageImage == null)
                        continue;

                    // TryGetValue leaves null and false for questions without a snapshot, which is
                    // how a card knows to hide its reset button.
                    _originalAiBoxes.TryGetValue(q, out var origBox);
                    _originalPaddingFlags.TryGetValue(q, out var origPad);

                    orderedFigures.Add(new FigureEntry
                    {
                        Page = page,
                        Question = q,
                        OriginalAiBox = origBox,
                        OriginalAddPadding = origPad
                    });
                }
            }
            return orderedFigures;
        }

        /// <summary>
        /// Bottom one-line summary: "Tổng: N trang • M hình" plus a hover tooltip listing the
        /// per-page breakdown — keeps the footer to a single row so the action buttons stay
        /// clear of the display area.
        /// </summary>
        private void UpdateSummaryFooter(int figureCount)
        {
            // The per-page counts use the same image and box test as CollectOrderedFigures but do
            // not check PageImage, so a page without an image still reports its boxed questions
            // here.
            var perPageLines = new List<string>(_pages.Count);
            for (int i = 0; i < _pages.Count; i++)
            {
                var pg = _pages[i];
                int imgCount = pg?.Questions?.Count(
                    q => q != null && q.HasImage && q.ImageBox != null && q.ImageBox.Count == 4) ?? 0;
                // Untitled pages fall back to a one-based "Trang N" label, so the first page is
                // "Trang 1".
                var title = string.IsNullOrEmpty(pg?.PageTitle) ? $"Trang {i + 1}" : pg.PageTitle;
                perPageLines.Add($"{title}: {imgCount} hình");
            }

            lblSummary.Text = $"Tổng: {_pages.Count} trang  •  {figureCount} hình vẽ";
            // With no pages the tooltip is not set, and any earlier tooltip text stays on the
            // label.
            if (_summaryToolTip != null && perPageLines.Count > 0)
                _summaryToolTip.SetToolTip(lblSummary, string.Join("\n", perPageLines));
        }

        /// <summary>
        /// Discards and recreates every card from the current model, so any change to a question's
        /// list membership, box or page mapping shows up after calling this.
        /// </summary>
        private void RebuildFigureList()
        {
            var orderedFigures = CollectOrderedFigures();
            UpdateSummaryFooter(orderedFigures.Count);

            flowFigures.SuspendLayout();
            // Controls.Clear removes the cards without disposing them, so the editor bitmaps are
            // released first. The old cards are disposed once the click that asked for this rebuild
            // (its button sits on one of them) has returned; the empty-state label is kept.
            DisposeExistingCardEditors();
            var oldCards = flowFigures.Controls.Cast<Control>().Where(c => c != lblEmptyState).ToList();
            flowFigures.Controls.Clear();
            // At construction the panel holds no cards, so this deferred dispose, which goes
            // through the form's message queue, only runs for rebuilds triggered after the form is
            // shown.
            if (oldCards.Count > 0) BeginInvoke((Action)(() => oldCards.ForEach(c => c.Dispose())));

            if (orderedFigures.Count == 0)
            {
                // The empty-state label is kept 60 px narrower than the panel and never narrower
                // than 400 px.
                lblEmptyState.Width = Math.Max(400, flowFigures.ClientSize.Width - 60);
                flowFigures.Controls.Add(lblEmptyState);
            }
            else
            {
                // Cards leave 42 px for padding and the vertical scrollbar, with a 520 px floor; a
                // 900 px wide panel gives 858 px cards.
                int cardWidth = Math.Max(520, flowFigures.ClientSize.Width - 42);

                for (int idx = 0; idx < orderedFigures.Count; idx++)
                {
                    var entry = orderedFigures[idx];
                    var card = CreateFigureCard(entry, idx + 1, cardWidth);
                    flowFigures.Controls.Add(card);
                }
            }

            flowFigures.ResumeLayout();
        }

        /// <summary>
        /// Release the editor-held context bitmaps BEFORE the Controls.Clear() call. Each
        /// ExpandedCropCanvas owns its own copied source bitmap (not the page image), so
        /// disposing them here cannot affect the cached PageImage or the card crop previews.
        /// </summary>
        private void DisposeExistingCardEditors()
        {
            // Only looks one level inside each card, which is where CreateFigureCard places the
            // canvas; the empty-state label has no children and is passed over.
            foreach (Control card in flowFigures.Controls)
            {
                foreach (Control child in card.Controls)
                {
                    if (child is ExpandedCropCanvas canvas)
                    {
                        canvas.ReleaseContextBitmap();
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same width rules as RebuildFigureList so cards keep their size after the panel
        /// is resized.
        /// </summary>
        private void ResizeCards()
        {
            int cardWidth = Math.Max(520, flowFigures.ClientSize.Width - 42);
            foreach (Control c in flowFigures.Controls)
            {
                if (c == lblEmptyState)
                {
                    c.Width = Math.Max(400, flowFigures.ClientSize.Width - 60);
                }
                else
                {
                    c.Width = cardWidth;
                }
            }
        }

        /// <summary>
        /// Gives the user a short, readable name for the figure: when a big explanatory
        /// question text exists, its first non-empty line. Purely-image markers (no text)
        /// fall back to a generic "Hình khoanh thêm" label.
        /// </summary>
        private static string ExtractShortQuestionHint(OcrReviewedQuestion q)
        {
            // A null question gives an empty hint rather than the generic label.
            if (q == null) return "";
            if (q.IsImageOnly || string.IsNullOrWhiteSpace(q.Text)) return "Hình khoanh thêm";
            // Normalises CRLF to LF before splitting, so Windows line endings do not leave a stray
            // carriage return on the first line.
            var firstLine = (q.Text.Replace("\r\n", "\n").Split('\n')
                               .Select(l => l.Trim())
                               .FirstOrDefault(l => !string.IsNullOrEmpty(l))) ?? "";
            // Lines over 62 characters keep their first 62 characters plus "..." (65 characters
            // shown).
            if (firstLine.Length > 62) firstLine = firstLine.Substring(0, 62) + "...";
            return firstLine;
        }

        /// <summary>
        /// Builds one card: a 36 px top bar with title, status and three actions, above a 290 px
        /// crop canvas starting at y = 44. The handlers capture this entry's page and question, and
        /// all but the canvas handler finish by rebuilding the whole list.
        /// </summary>
        private Panel CreateFigureCard(FigureEntry entry, int orderNum, int cardWidth)
        {
            var page = entry.Page;
            var q = entry.Question;

            Panel card = new Panel
            {
                Width = cardWidth,
                BackColor = Color.White,
                Margin = new Padding(0, 0, 0, 14),
                BorderStyle = BorderStyle.FixedSingle
            };

            Panel topBar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 36,
                BackColor = Color.FromArgb(248, 250, 252)
            };
            topBar.Paint += (s, e) =>
            {
                using (Pen p = new Pen(Color.FromArgb(226, 232, 240), 1))
                {
                    e.Graphics.DrawLine(p, 0, topBar.Height - 1, topBar.Width, topBar.Height - 1);
                }
            };

            // Display rendered page label and question hint, e.g.
            // "Hình #3  •  Trang 1  •  Tam giác ABC có đường cao..."
            // giúp giáo viên biết ảnh đang chỉnh thuộc trang nào.
            OcrScannedPage figurePage = FigurePage(page, q);
            // Untitled pages show a bare "Trang" here, without the page number the footer tooltip
            // uses.
            string pageLabel = string.IsNullOrEmpty(figurePage.PageTitle) ? "Trang" : figurePage.PageTitle;
            string questionHint = ExtractShortQuestionHint(q);
            Label lblTitleText = new Label
            {
                Text = $"Hình #{orderNum}  •  {pageLabel}  •  {questionHint}",
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 41, 59),
                Left = 10,
                Top = 9,
                AutoSize = true
            };

            // The padding flag doubles as the edited marker: it is cleared by every manual edit or
            // redraw, so true means the box is still the detected one.
            Label lblStatus = new Label
            {
                Text = q.AddPaddingOnCrop ? "(AI cắt sẵn)" : "(Đã chỉnh chuẩn)",
                Font = new Font("Segoe UI", 8F, FontStyle.Italic),
                ForeColor = q.AddPaddingOnCrop ? Color.FromArgb(100, 116, 139) : Color.FromArgb(5, 150, 105),
                Top = 10,
                AutoSize = true
            };

            Button btnDeleteCard = CreateCardActionButton("🗑 Xóa", Color.FromArgb(239, 68, 68), 68);
            Button btnResetCard = CreateCardActionButton("↺ Gốc AI", Color.FromArgb(100, 116, 139), 74);
            Button btnRedrawCard = CreateCardActionButton("✂ Khoanh lại từ trang", Color.FromArgb(245, 158, 11), 144);

            // Anchor redraw + reset to the right so they stay clear of the per-page title/hint
            // (left part of the bar) regardless of the title's length.
            btnDeleteCard.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnResetCard.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnRedrawCard.Anchor = AnchorStyles.Top | AnchorStyles.Right;

            // Buttons are laid out from the right edge inward with 6 px gaps. At cardWidth 858:
            // delete at 780, reset at 700, redraw at 550.
            btnDeleteCard.Left = cardWidth - btnDeleteCard.Width - 10;
            btnResetCard.Left = btnDeleteCard.Left - btnResetCard.Width - 6;
            btnRedrawCard.Left = btnResetCard.Left - btnRedrawCard.Width - 6;

            // The status sits 105 px left of the redraw button unless the title would reach it;
            // with the buttons above and a title ending at 300, it starts at 445.
            lblStatus.Left = Math.Max(lblTitleText.Right + 12, btnRedrawCard.Left - 105);

            // Hidden for figures that had no box when the dialog opened, because there is nothing
            // to restore.
            btnResetCard.Visible = entry.OriginalAiBox != null;

            btnDeleteCard.Click += (s, e) =>
            {
                // A figure added through this dialog exists only as a figure, so its question is
                // removed from its own page's list. A question with text keeps its text but loses
                // its image flag and gets a zeroed box.
                if (q.IsImageOnly)
                {
                    page.Questions.Remove(q);
                }
                else
                {
                    q.HasImage = false;
                    q.ImageBox = new List<int>() { 0, 0, 0, 0 };
                }

                if (q.CroppedPreview != null)
                {
                    q.CroppedPreview.Dispose();
                    q.CroppedPreview = null;
                }

                RebuildFigureList();
            };

            // Restores both the box and the padding flag from the snapshot, and drops any redraw
            // page so the crop comes from the question's own page again.
            btnResetCard.Click += (s, e) =>
            {
                if (entry.OriginalAiBox == null) return;
                // Copies the snapshot array so later edits to the question cannot change the
                // stored original.
                q.ImageBox = new List<int>(entry.OriginalAiBox);
                q.AddPaddingOnCrop = entry.OriginalAddPadding;
                _redrawnOnPage.Remove(q);
                RefreshCroppedPreview(page, q);
                RebuildFigureList();
            };

            // Redrawing can move the figure to another page. The result is recorded in
            // _redrawnOnPage and is only applied when the dialog returns OK with four values.
            btnRedrawCard.Click += (s, e) =>
            {
                // The dialog opens on the page the figure is cropped from, or on the first page
                // if that page is not in the list.
                int pageIdx = _pages.IndexOf(figurePage);
                if (pageIdx < 0) pageIdx = 0;

                // The current box is passed as the dialog's starting selection, drawn on the page
                // given by pageIdx.
                using (var redrawForm = new FormSinglePageCrop(_pages, pageIdx, q.ImageBox))
                {
                    if (redrawForm.ShowDialog(this) == DialogResult.OK &&
                        redrawForm.SelectedBox != null &&
                        redrawForm.SelectedBox.Count == 4)
                    {
                        q.ImageBox = redrawForm.SelectedBox;
                        // A hand-drawn box is used as drawn, so padding is turned off and the
                        // status label reads as edited after the rebuild.
                        q.AddPaddingOnCrop = false;
                        // The box belongs to the page chosen in the dialog, which may not be the
                        // question's page: the figure is cropped from that page from now on.
                        _redrawnOnPage[q] = redrawForm.SelectedPage ?? page;
                        // Passing the question's own page is enough: RefreshCroppedPreview
                        // resolves it through FigurePage to the page just recorded.
                        RefreshCroppedPreview(page, q);
                        RebuildFigureList();
                    }
                }
            };

            topBar.Controls.Add(lblTitleText);
            topBar.Controls.Add(lblStatus);
            topBar.Controls.Add(btnRedrawCard);
            topBar.Controls.Add(btnResetCard);
            topBar.Controls.Add(btnDeleteCard);

            // The canvas receives the current box and padding flag and keeps its own working copy
            // of the box; it only reaches the question through OnBoxUpdated.
            ExpandedCropCanvas editor = new ExpandedCropCanvas(figurePage.PageImage, q.ImageBox, q.AddPaddingOnCrop)
            {
                Location = new Point(10, 44),
                Width = cardWidth - 22,
                Height = 290,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };

            // Canvas edits do not rebuild the list, so the canvas and its drag state survive. Only
            // the question, its preview and this card's status label change.
            editor.OnBoxUpdated += (newBox) =>
            {
                q.ImageBox = newBox;
                // The canvas box already includes any padding it applied, so clearing the flag
                // keeps the same visible region instead of padding it a second time.
                q.AddPaddingOnCrop = false;
                RefreshCroppedPreview(page, q);

                lblStatus.Text = "(Đã chỉnh chuẩn)";
                lblStatus.ForeColor = Color.FromArgb(5, 150, 105);
            };

            // Fixes the card height at 10 px below the canvas: 44 + 290 + 10 = 344 px.
            card.Height = editor.Bottom + 10;

            card.Controls.Add(editor);
            // The top bar docks to the top while the canvas keeps its absolute position at y = 44,
            // just below the 36 px bar.
            card.Controls.Add(topBar);

            return card;
        }

        /// <summary>
        /// Shared style for the three top-bar buttons; callers set the text, colour and width, and
        /// place the buttons themselves.
        /// </summary>
        private Button CreateCardActionButton(string text, Color backColor, int width)
        {
            return new Button
            {
                Text = text,
                Width = width,
                Height = 25,
                Top = 5,
                Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                BackColor = backColor,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                FlatAppearance = { BorderSize = 0 }
            };
        }

        /// <summary>
        /// Opens the page dialog on the first page with no box. On OK it creates an image-only
        /// question on the chosen page and adds it to the end of that page's question list, so its
        /// card number follows that page's existing figures.
        /// </summary>
        private void BtnAddFromPage_Click(object sender, EventArgs e)
        {
            // Nothing to draw on without pages, so the button does nothing.
            if (_pages.Count == 0) return;

            using (var drawForm = new FormSinglePageCrop(_pages, 0, null))
            {
                if (drawForm.ShowDialog(this) == DialogResult.OK &&
                    drawForm.SelectedPage != null &&
                    drawForm.SelectedBox != null &&
                    drawForm.SelectedBox.Count == 4)
                {
                    var newFigure = new OcrReviewedQuestion
                    {
                        Text = "",
                        HasImage = true,
                        ImageBox = drawForm.SelectedBox,
                        AddPaddingOnCrop = false,
                        IsImageOnly = true
                    };

                    // The preview is built from the selected page before the question is added to
                    // that page's list.
                    RefreshCroppedPreview(drawForm.SelectedPage, newFigure);
                    drawForm.SelectedPage.Questions.Add(newFigure);

                    RebuildFigureList();

                    // The cards follow the figure order, so the new figure's card sits at its index.
                    int newCardIdx = CollectOrderedFigures().FindIndex(f => f.Question == newFigure);
                    // The index is -1 when the chosen page has no image, because
                    // CollectOrderedFigures leaves such figures out, so there is no card to scroll
                    // to.
                    if (newCardIdx >= 0)
                    {
                        flowFigures.ScrollControlIntoView(
                            flowFigures.Controls[newCardIdx]
                        );
                    }
                }
            }
        }

        #endregion

        #region Cleanup

        /// <summary>
        /// Releases the context bitmaps of the canvases still on screen; cards removed by earlier
        /// rebuilds have already been released.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisposeExistingCardEditors();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Expanded per-figure crop editor (nested visible context)

        /// <summary>
        /// Snapshot of what one card needs: the question, its own page, and the open-time box and
        /// padding flag, which are null and false when no snapshot exists.
        /// </summary>
        private sealed class FigureEntry
        {
            public OcrScannedPage Page { get; set; }
            public OcrReviewedQuestion Question { get; set; }
            public int[] OriginalAiBox { get; set; }
            public bool OriginalAddPadding { get; set; }
        }

        /// <summary>
        /// A per-figure cropping canvas that shows a generous border of the actual page around
        /// the chosen box (not the tight cropped result), so the grader can clearly see what
        /// the final figure will capture and drag the 4 corner handles outward (or inward) to
        /// resize.
        /// </summary>
        private sealed class ExpandedCropCanvas : Control
        {
            /// <summary>
            /// Raised on every left mouse-up that followed a handled mouse-down, including a plain
            /// click, with a new four-value list the receiver may keep.
            /// </summary>
            public event Action<List<int>> OnBoxUpdated;

            /// <summary>
            /// Copy of the context window cut from the page image; null if the window or the copy
            /// is empty, and in that case the canvas draws only its border and ignores the mouse.
            /// </summary>
            private Image _contextBitmap;
            /// <summary>
            /// Context window on the 0–1000 page scale, fixed at construction. Every drag result is
            /// clamped inside it, so a box can never grow past this region.
            /// </summary>
            private readonly int _ctxYmin, _ctxXmin, _ctxYmax, _ctxXmax;

            private int[] _box;
            private DragMode _dragMode = DragMode.None;
            private Corner _activeCorner = Corner.None;
            private Point _dragStartRel;
            /// <summary>
            /// Box at mouse-down. Resize and move work from it and not from the live box, so mouse
            /// steps do not add up rounding drift.
            /// </summary>
            private int[] _dragOrigBox;

            private enum Corner { None, NW, NE, SW, SE }
            private enum DragMode { None, ResizeHandle, MoveBox, DrawNew }

            /// <summary>
            /// Requires a box with at least four values. With padding on, each side first grows by
            /// 25 units, clamped to 0..1000: [100,200,400,500] becomes [75,175,425,525]. A 65-unit
            /// context margin then gives the window [10,110,490,590].
            /// </summary>
            public ExpandedCropCanvas(Image pageImage, List<int> box, bool initialAddPadding)
            {
                DoubleBuffered = true;
                BackColor = Color.FromArgb(248, 250, 252);
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

                int padAmt = initialAddPadding ? 25 : 0;
                int ymin = Math.Max(0, box[0] - padAmt);
                int xmin = Math.Max(0, box[1] - padAmt);
                int ymax = Math.Min(1000, box[2] + padAmt);
                int xmax = Math.Min(1000, box[3] + padAmt);
                _box = new[] { ymin, xmin, ymax, xmax };

                const int contextMarginNorm = 65;
                _ctxYmin = Math.Max(0, ymin - contextMarginNorm);
                _ctxXmin = Math.Max(0, xmin - contextMarginNorm);
                _ctxYmax = Math.Min(1000, ymax + contextMarginNorm);
                _ctxXmax = Math.Min(1000, xmax + contextMarginNorm);

                if (pageImage != null && _ctxYmax > _ctxYmin && _ctxXmax > _ctxXmin)
                {
                    // Turns the window into pixels: on a 2000 px wide page, x 110..590 gives srcX
                    // = floor(0.11 * 2000) = 220 and srcW = ceil(0.48 * 2000) = 960.
                    int srcX = (int)Math.Floor((_ctxXmin / 1000.0) * pageImage.Width);
                    int srcY = (int)Math.Floor((_ctxYmin / 1000.0) * pageImage.Height);
                    int srcW = Math.Max(1, (int)Math.Ceiling(((_ctxXmax - _ctxXmin) / 1000.0) * pageImage.Width));
                    int srcH = Math.Max(1, (int)Math.Ceiling(((_ctxYmax - _ctxYmin) / 1000.0) * pageImage.Height));
                    // Ceiling rounding can overshoot the image edge by a pixel, so width and
                    // height are trimmed to stay inside the page.
                    if (srcX + srcW > pageImage.Width) srcW = pageImage.Width - srcX;
                    if (srcY + srcH > pageImage.Height) srcH = pageImage.Height - srcY;

                    if (srcW > 0 && srcH > 0)
                    {
                        // Copying the window means the canvas never holds a reference to the page
                        // image, which stays owned by the page.
                        var srcCopy = new Bitmap(srcW, srcH);
                        using (Graphics g = Graphics.FromImage(srcCopy))
                        {
                            g.DrawImage(pageImage, new Rectangle(0, 0, srcW, srcH), new Rectangle(srcX, srcY, srcW, srcH), GraphicsUnit.Pixel);
                        }
                        _contextBitmap = srcCopy;
                    }
                }
            }

            // Release the context bitmap this canvas owns (it is its own Image, never
            // the page image itself) so rebuilding cards cannot leak GDI handles over time.
            public void ReleaseContextBitmap()
            {
                if (_contextBitmap != null)
                {
                    _contextBitmap.Dispose();
                    _contextBitmap = null;
                }
            }

            /// <summary>
            /// Letterboxes the context bitmap inside a 6 px margin with uniform scale. A 960x960
            /// bitmap in an 836x290 canvas scales by min(824/960, 278/960), giving 278x278 drawn at
            /// (279, 6).
            /// </summary>
            private RectangleF GetImageDrawRect()
            {
                if (_contextBitmap == null || _contextBitmap.Width <= 0 || _contextBitmap.Height <= 0 || ClientSize.Width <= 4 || ClientSize.Height <= 4)
                {
                    return RectangleF.Empty;
                }

                const float margin = 6f;
                float availW = ClientSize.Width - (margin * 2);
                float availH = ClientSize.Height - (margin * 2);
                float scale = Math.Min(availW / _contextBitmap.Width, availH / _contextBitmap.Height);

                float drawW = _contextBitmap.Width * scale;
                float drawH = _contextBitmap.Height * scale;
                float drawX = (ClientSize.Width - drawW) / 2f;
                float drawY = (ClientSize.Height - drawH) / 2f;
                return new RectangleF(drawX, drawY, drawW, drawH);
            }

            /// <summary>
            /// Maps a 0–1000 box into client pixels through the context window, reading y from
            /// index 0/2 and x from 1/3. Width and height never drop below 2 px, so a degenerate
            /// box still draws.
            /// </summary>
            private RectangleF PageBoxToClientRect(int[] b)
            {
                RectangleF imgRect = GetImageDrawRect();
                if (imgRect.IsEmpty || _ctxXmax <= _ctxXmin || _ctxYmax <= _ctxYmin) return RectangleF.Empty;

                float relX0 = (b[1] - _ctxXmin) / (float)(_ctxXmax - _ctxXmin);
                float relY0 = (b[0] - _ctxYmin) / (float)(_ctxYmax - _ctxYmin);
                float relX1 = (b[3] - _ctxXmin) / (float)(_ctxXmax - _ctxXmin);
                float relY1 = (b[2] - _ctxYmin) / (float)(_ctxYmax - _ctxYmin);

                return new RectangleF(
                    imgRect.Left + (relX0 * imgRect.Width),
                    imgRect.Top + (relY0 * imgRect.Height),
                    Math.Max(2f, (relX1 - relX0) * imgRect.Width),
                    Math.Max(2f, (relY1 - relY0) * imgRect.Height)
                );
            }

            /// <summary>
            /// Inverse of PageBoxToClientRect. Points are clamped to the drawn image first, so
            /// dragging outside the canvas pins to the window edge; the result carries x in X and
            /// page y in Y.
            /// </summary>
            private Point ClientToPageRel(Point pt)
            {
                RectangleF imgRect = GetImageDrawRect();
                // Before layout gives the canvas a size, every point maps to the window's top-left
                // corner.
                if (imgRect.IsEmpty) return new Point(_ctxXmin, _ctxYmin);

                double relX = Math.Max(0.0, Math.Min(1.0, (pt.X - imgRect.Left) / (double)imgRect.Width));
                double relY = Math.Max(0.0, Math.Min(1.0, (pt.Y - imgRect.Top) / (double)imgRect.Height));

                int mappedX = (int)Math.Round(_ctxXmin + relX * (_ctxXmax - _ctxXmin));
                int mappedY = (int)Math.Round(_ctxYmin + relY * (_ctxYmax - _ctxYmin));
                return new Point(mappedX, mappedY);
            }

            /// <summary>
            /// Corners are tested in NW, NE, SW, SE order within a 10 px square, so on a box under
            /// 20 px wide or tall the earlier corner wins.
            /// </summary>
            private Corner HitTestHandle(RectangleF rect, Point pt)
            {
                const float radius = 10f;
                if (Math.Abs(pt.X - rect.Left) <= radius && Math.Abs(pt.Y - rect.Top) <= radius) return Corner.NW;
                if (Math.Abs(pt.X - rect.Right) <= radius && Math.Abs(pt.Y - rect.Top) <= radius) return Corner.NE;
                if (Math.Abs(pt.X - rect.Left) <= radius && Math.Abs(pt.Y - rect.Bottom) <= radius) return Corner.SW;
                if (Math.Abs(pt.X - rect.Right) <= radius && Math.Abs(pt.Y - rect.Bottom) <= radius) return Corner.SE;
                return Corner.None;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                using (Pen p = new Pen(Color.FromArgb(203, 213, 225), 1f))
                {
                    e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
                }

                RectangleF imgRect = GetImageDrawRect();
                if (_contextBitmap == null || imgRect.IsEmpty) return;

                e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                e.Graphics.DrawImage(_contextBitmap, imgRect);

                RectangleF actualRect = PageBoxToClientRect(_box);

                // Darkens everything outside the box with a semi-transparent overlay, leaving the
                // region that will be cropped at full brightness.
                using (Region overlay = new Region(imgRect))
                {
                    overlay.Exclude(actualRect);
                    using (Brush darken = new SolidBrush(Color.FromArgb(115, 15, 23, 42)))
                    {
                        e.Graphics.FillRegion(darken, overlay);
                    }
                }

                using (Pen p = new Pen(Color.FromArgb(16, 185, 129), 2f))
                {
                    e.Graphics.DrawRectangle(p, actualRect.X, actualRect.Y, actualRect.Width, actualRect.Height);
                }

                DrawHandle(e.Graphics, actualRect.Left, actualRect.Top);
                DrawHandle(e.Graphics, actualRect.Right, actualRect.Top);
                DrawHandle(e.Graphics, actualRect.Left, actualRect.Bottom);
                DrawHandle(e.Graphics, actualRect.Right, actualRect.Bottom);
            }

            private static void DrawHandle(Graphics g, float cx, float cy)
            {
                const float size = 8f;
                RectangleF hRect = new RectangleF(cx - size / 2f, cy - size / 2f, size, size);
                g.FillRectangle(Brushes.White, hRect);
                using (Pen borderPen = new Pen(Color.FromArgb(5, 150, 105), 1.8f))
                {
                    g.DrawRectangle(borderPen, hRect.X, hRect.Y, hRect.Width, hRect.Height);
                }
            }

            /// <summary>
            /// Chooses the drag mode from where the press lands: a corner handle resizes, inside
            /// the box moves it, anywhere else starts a new box. Mouse capture keeps moves and the
            /// release coming here after the pointer leaves the canvas.
            /// </summary>
            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);
                if (e.Button != MouseButtons.Left || _contextBitmap == null) return;

                Point mappedPt = ClientToPageRel(e.Location);
                RectangleF actualRect = PageBoxToClientRect(_box);
                Corner hit = HitTestHandle(actualRect, e.Location);

                _dragStartRel = mappedPt;
                // Cloned so resize and move work from the box as it was at the press and a DrawNew
                // that ends too small can go back to it.
                _dragOrigBox = (int[])_box.Clone();

                if (hit != Corner.None)
                {
                    _dragMode = DragMode.ResizeHandle;
                    _activeCorner = hit;
                }
                else if (actualRect.Contains(e.Location))
                {
                    _dragMode = DragMode.MoveBox;
                }
                else
                {
                    _dragMode = DragMode.DrawNew;
                }

                Capture = true;
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                if (_contextBitmap == null) return;

                Point mappedPt = ClientToPageRel(e.Location);

                // Only the two edges of the grabbed corner move. Each edge stays within the
                // context window and at least 10 units from the opposite edge of the press-time
                // box.
                if (_dragMode == DragMode.ResizeHandle && _dragOrigBox != null)
                {
                    int yMin = _dragOrigBox[0], xMin = _dragOrigBox[1];
                    int yMax = _dragOrigBox[2], xMax = _dragOrigBox[3];

                    if (_activeCorner == Corner.NW || _activeCorner == Corner.NE) yMin = Math.Max(_ctxYmin, Math.Min(mappedPt.Y, yMax - 10));
                    if (_activeCorner == Corner.SW || _activeCorner == Corner.SE) yMax = Math.Min(_ctxYmax, Math.Max(mappedPt.Y, yMin + 10));
                    if (_activeCorner == Corner.NW || _activeCorner == Corner.SW) xMin = Math.Max(_ctxXmin, Math.Min(mappedPt.X, xMax - 10));
                    if (_activeCorner == Corner.NE || _activeCorner == Corner.SE) xMax = Math.Min(_ctxXmax, Math.Max(mappedPt.X, xMin + 10));

                    _box = new[] { yMin, xMin, yMax, xMax };
                    Invalidate();
                }
                else if (_dragMode == DragMode.MoveBox && _dragOrigBox != null)
                {
                    int dY = mappedPt.Y - _dragStartRel.Y;
                    int dX = mappedPt.X - _dragStartRel.X;
                    int boxHeight = _dragOrigBox[2] - _dragOrigBox[0];
                    int boxWidth = _dragOrigBox[3] - _dragOrigBox[1];

                    // Each clamp keeps the whole box inside the context window, and the size never
                    // changes during a move. For example, with ctx y 10..390 and span 250, ymin
                    // cannot go above 140.
                    int newYMin = Math.Max(_ctxYmin, Math.Min(_ctxYmax - boxHeight, _dragOrigBox[0] + dY));
                    int newXMin = Math.Max(_ctxXmin, Math.Min(_ctxXmax - boxWidth, _dragOrigBox[1] + dX));
                    _box = new[] { newYMin, newXMin, newYMin + boxHeight, newXMin + boxWidth };
                    Invalidate();
                }
                else if (_dragMode == DragMode.DrawNew)
                {
                    // Normalises the rectangle so dragging up or left works. Until both sides
                    // reach 10 units the previous box stays, so a tiny drag does not collapse it.
                    int drawYMin = Math.Min(_dragStartRel.Y, mappedPt.Y);
                    int drawXMin = Math.Min(_dragStartRel.X, mappedPt.X);
                    int drawYMax = Math.Max(_dragStartRel.Y, mappedPt.Y);
                    int drawXMax = Math.Max(_dragStartRel.X, mappedPt.X);

                    if ((drawYMax - drawYMin) >= 10 && (drawXMax - drawXMin) >= 10)
                    {
                        _box = new[] { drawYMin, drawXMin, drawYMax, drawXMax };
                        Invalidate();
                    }
                }
                else
                {
                    // With no drag in progress, the cursor shows what a press here would do.
                    RectangleF actualRect = PageBoxToClientRect(_box);
                    Corner hit = HitTestHandle(actualRect, e.Location);
                    if (hit == Corner.NW || hit == Corner.SE) Cursor = Cursors.SizeNWSE;
                    else if (hit == Corner.NE || hit == Corner.SW) Cursor = Cursors.SizeNESW;
                    else if (actualRect.Contains(e.Location)) Cursor = Cursors.SizeAll;
                    else Cursor = Cursors.Cross;
                }
            }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                base.OnMouseUp(e);
                // A release without a handled press, such as a right click, changes nothing and
                // raises no event.
                if (_dragMode == DragMode.None) return;

                if (_dragMode == DragMode.DrawNew)
                {
                    // Falls back to the press-time box if the drawn one is under 10 units on
                    // either side.
                    if ((_box[2] - _box[0]) < 10 || (_box[3] - _box[1]) < 10)
                    {
                        if (_dragOrigBox != null) _box = _dragOrigBox;
                    }
                }

                _dragMode = DragMode.None;
                _activeCorner = Corner.None;
                _dragOrigBox = null;
                Capture = false;
                Invalidate();

                // Sends a fresh list so the receiver can store it without sharing the canvas's
                // working array.
                OnBoxUpdated?.Invoke(new List<int>() { _box[0], _box[1], _box[2], _box[3] });
            }
        }

        #endregion

        #region Inner modal form to manually select/draw crop from a single page dynamically

        /// <summary>
        /// Modal page picker with freehand box drawing. The caller reads SelectedPage and
        /// SelectedBox after OK, and the save button only closes with OK once a box exists.
        /// </summary>
        private sealed class FormSinglePageCrop : Form
        {
            private readonly List<OcrScannedPage> _pages;
            private int _pageIdx;

            private ComboBox cboPages;

            private Panel pnlCanvasHost;
            private PictureBox picPage;

            private bool _drawing = false;
            private Point _startPt;
            private Point _curPt;
            /// <summary>
            /// Box in 0–1000 page units for the page at _pageIdx, or null when nothing is selected
            /// yet or the page was just switched.
            /// </summary>
            private int[] _currentBox = null;

            public OcrScannedPage SelectedPage
            {
                get
                {
                    // Returns null when the page list is empty, which is where the constructor's
                    // clamp leaves index 0.
                    if (_pageIdx < 0 || _pageIdx >= _pages.Count) return null;
                    return _pages[_pageIdx];
                }
            }

            public List<int> SelectedBox
            {
                get
                {
                    if (_currentBox == null) return null;
                    // Returns a new list on each read, so callers may keep or change it.
                    return new List<int>(_currentBox);
                }
            }

            public FormSinglePageCrop(List<OcrScannedPage> pages, int initialPageIndex, List<int> initialBox)
            {
                _pages = pages ?? new List<OcrScannedPage>();
                // Clamps the start page into range; with no pages Math.Min gives -1 and Math.Max
                // lifts it to 0, which SelectedPage reports as null.
                _pageIdx = Math.Max(0, Math.Min(initialPageIndex, _pages.Count - 1));

                if (initialBox != null && initialBox.Count == 4)
                {
                    _currentBox = new[] { initialBox[0], initialBox[1], initialBox[2], initialBox[3] };
                }

                Text = "Kéo chuột khoanh vùng hình trên trang gốc";
                Width = 820;
                Height = 760;
                StartPosition = FormStartPosition.CenterParent;
                BackColor = Color.FromArgb(226, 232, 240);

                Panel pnlTop = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = Color.White };
                Label lblPage = new Label { Text = "Chọn trang:", Left = 12, Top = 13, AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold) };

                cboPages = new ComboBox { Left = 96, Top = 10, Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
                for (int i = 0; i < _pages.Count; i++)
                {
                    cboPages.Items.Add(string.IsNullOrEmpty(_pages[i].PageTitle) ? $"Trang {i + 1}" : _pages[i].PageTitle);
                }
                // Setting SelectedIndex here comes before the handler is attached, so the initial
                // box survives.
                if (cboPages.Items.Count > 0) cboPages.SelectedIndex = _pageIdx;
                cboPages.SelectedIndexChanged += (s, e) =>
                {
                    _pageIdx = cboPages.SelectedIndex;
                    // A box is only meaningful on the page it was drawn on, so switching pages
                    // clears it.
                    _currentBox = null;
                    picPage.Image = SelectedPage?.PageImage;
                    picPage.Invalidate();
                };

                Label lblHint = new Label { Text = "Kéo chuột trên ảnh để khoanh hình rồi bấm Lưu vùng cắt", Left = 330, Top = 13, AutoSize = true, ForeColor = Color.FromArgb(100, 116, 139) };

                pnlTop.Controls.AddRange(new Control[] { lblPage, cboPages, lblHint });

                Panel pnlBottom = new Panel { Dock = DockStyle.Bottom, Height = 48, BackColor = Color.White };

                Button btnSave = new Button
                {
                    Text = "✔ Lưu vùng cắt",
                    Width = 140,
                    Height = 32,
                    Top = 8,
                    Left = 650,
                    Anchor = AnchorStyles.Top | AnchorStyles.Right,
                    BackColor = Color.FromArgb(16, 185, 129),
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                    Cursor = Cursors.Hand
                };
                btnSave.FlatAppearance.BorderSize = 0;
                btnSave.Click += (s, e) =>
                {
                    if (_currentBox == null || _currentBox.Length != 4)
                    {
                        MessageBox.Show("Vui lòng kéo chuột khoanh 1 vùng hình trên trang.", "Chưa chọn vùng", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    DialogResult = DialogResult.OK;
                    Close();
                };

                Button btnCancel = new Button
                {
                    Text = "Hủy",
                    Width = 86,
                    Height = 32,
                    Top = 8,
                    Left = btnSave.Left - 96,
                    Anchor = AnchorStyles.Top | AnchorStyles.Right,
                    BackColor = Color.White,
                    FlatStyle = FlatStyle.Flat
                };
                btnCancel.Click += (s, e) =>
                {
                    DialogResult = DialogResult.Cancel;
                    Close();
                };

                pnlBottom.Controls.AddRange(new Control[] { btnCancel, btnSave });

                pnlCanvasHost = new Panel
                {
                    Dock = DockStyle.Fill,
                    Padding = new Padding(12),
                    BackColor = Color.FromArgb(226, 232, 240)
                };

                picPage = new PictureBox
                {
                    Dock = DockStyle.Fill,
                    SizeMode = PictureBoxSizeMode.Zoom,
                    Image = SelectedPage?.PageImage,
                    Cursor = Cursors.Cross,
                    BackColor = Color.White
                };

                picPage.MouseDown += PicPage_MouseDown;
                picPage.MouseMove += PicPage_MouseMove;
                picPage.MouseUp += PicPage_MouseUp;
                picPage.Paint += PicPage_Paint;

                pnlCanvasHost.Controls.Add(picPage);

                Controls.Add(pnlCanvasHost);
                Controls.Add(pnlTop);
                Controls.Add(pnlBottom);
            }

            private RectangleF GetImgRect()
            {
                // Mirrors the centred, aspect-preserving layout of Zoom mode so mouse points can
                // be turned into fractions of the image.
                if (picPage.Image == null || picPage.ClientSize.Width <= 0 || picPage.ClientSize.Height <= 0)
                    return RectangleF.Empty;
                float scale = Math.Min((float)picPage.ClientSize.Width / picPage.Image.Width, (float)picPage.ClientSize.Height / picPage.Image.Height);
                float drawW = picPage.Image.Width * scale;
                float drawH = picPage.Image.Height * scale;
                float drawX = (picPage.ClientSize.Width - drawW) / 2f;
                float drawY = (picPage.ClientSize.Height - drawH) / 2f;
                return new RectangleF(drawX, drawY, drawW, drawH);
            }

            private void PicPage_MouseDown(object sender, MouseEventArgs e)
            {
                if (e.Button != MouseButtons.Left || picPage.Image == null) return;
                _drawing = true;
                _startPt = e.Location;
                _curPt = e.Location;
                picPage.Capture = true;
            }

            private void PicPage_MouseMove(object sender, MouseEventArgs e)
            {
                if (!_drawing) return;
                _curPt = e.Location;
                picPage.Invalidate();
            }

            private void PicPage_MouseUp(object sender, MouseEventArgs e)
            {
                // Only a drag that began with a left press on an image is processed.
                if (!_drawing) return;
                _drawing = false;
                picPage.Capture = false;
                _curPt = e.Location;

                RectangleF imgRect = GetImgRect();
                if (imgRect.IsEmpty) return;

                // Clamps both corners into the drawn image, so a drag that runs into the letterbox
                // bars stops at the image edge.
                float minX = Math.Max(imgRect.Left, Math.Min(imgRect.Right, Math.Min(_startPt.X, _curPt.X)));
                float minY = Math.Max(imgRect.Top, Math.Min(imgRect.Bottom, Math.Min(_startPt.Y, _curPt.Y)));
                float maxX = Math.Max(imgRect.Left, Math.Min(imgRect.Right, Math.Max(_startPt.X, _curPt.X)));
                float maxY = Math.Max(imgRect.Top, Math.Min(imgRect.Bottom, Math.Max(_startPt.Y, _curPt.Y)));

                if ((maxX - minX) < 10f || (maxY - minY) < 10f)
                {
                    // Too small — ignore and leave the previously captured box (if any) intact.
                }
                else
                {
                    // Converts pixels to the 0–1000 scale: with the image drawn from x = 100 at
                    // 500 px wide, a left edge at 150 gives round(50 / 500 * 1000) = 100.
                    int yMin = (int)Math.Round(((minY - imgRect.Top) / imgRect.Height) * 1000.0);
                    int xMin = (int)Math.Round(((minX - imgRect.Left) / imgRect.Width) * 1000.0);
                    int yMax = (int)Math.Round(((maxY - imgRect.Top) / imgRect.Height) * 1000.0);
                    int xMax = (int)Math.Round(((maxX - imgRect.Left) / imgRect.Width) * 1000.0);
                    _currentBox = new[] { yMin, xMin, yMax, xMax };
                }

                picPage.Invalidate();
            }

            private void PicPage_Paint(object sender, PaintEventArgs e)
            {
                RectangleF imgRect = GetImgRect();
                if (imgRect.IsEmpty) return;

                // While dragging, only the dashed rubber band is drawn and the stored box is
                // hidden; after release the stored box is drawn in green.
                if (_drawing)
                {
                    float minX = Math.Max(imgRect.Left, Math.Min(imgRect.Right, Math.Min(_startPt.X, _curPt.X)));
                    float minY = Math.Max(imgRect.Top, Math.Min(imgRect.Bottom, Math.Min(_startPt.Y, _curPt.Y)));
                    float maxX = Math.Max(imgRect.Left, Math.Min(imgRect.Right, Math.Max(_startPt.X, _curPt.X)));
                    float maxY = Math.Max(imgRect.Top, Math.Min(imgRect.Bottom, Math.Max(_startPt.Y, _curPt.Y)));

                    using (Pen p = new Pen(Color.FromArgb(245, 158, 11), 2f))
                    {
                        p.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                        e.Graphics.DrawRectangle(p, minX, minY, maxX - minX, maxY - minY);
                    }
                }
                else if (_currentBox != null)
                {
                    float drawX = imgRect.Left + (_currentBox[1] / 1000f) * imgRect.Width;
                    float drawY = imgRect.Top + (_currentBox[0] / 1000f) * imgRect.Height;
                    float drawR = imgRect.Left + (_currentBox[3] / 1000f) * imgRect.Width;
                    float drawB = imgRect.Top + (_currentBox[2] / 1000f) * imgRect.Height;

                    using (Pen p = new Pen(Color.FromArgb(16, 185, 129), 2.2f))
                    {
                        e.Graphics.DrawRectangle(p, drawX, drawY, drawR - drawX, drawB - drawY);
                    }
                }
            }
        }

        #endregion
    }
}
