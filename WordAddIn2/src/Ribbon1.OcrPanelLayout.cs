/*
 * Builds and lays out the OCR form's window: a scan-source panel where chosen files, dropped files
 * or clipboard images are collected, a progress dashboard with an overall bar, three per-slot
 * cards and a per-page pill map, and an activity log along the bottom. The constructor creates
 * every control at fixed coordinates for a 680 by 580 client area and then hands positioning to
 * LayoutFormControls, which recomputes sizes from the current client size on every resize. The
 * scan panel and the dashboard share the same rectangle, and the dashboard starts hidden.
 * SetProgress and InitDashboard may be called from any thread: they re-post themselves to the UI
 * thread with BeginInvoke, and InitDashboard resets the counters, rebuilds the pills and passes
 * each slot to SetSlotIdle before a run. Status text assigned to the hidden lblStatus is copied
 * into the log box by its TextChanged handler.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using Microsoft.Office.Interop.Word;
using Microsoft.Office.Tools.Ribbon;
using Word = Microsoft.Office.Interop.Word;
using Office = Microsoft.Office.Core;
using Microsoft.Office.Tools;
using PdfiumViewer;
using System.Windows.Controls;
using TextBox = System.Windows.Forms.TextBox;
using System.Security.Cryptography;
using System.Management;
using System.Security.Claims;
using System.Text.Json;
using System.Media;
using Jint;
namespace WordAddIn2
{
    public partial class Ribbon1
    {
        public partial class FormOcrPanel : System.Windows.Forms.Form
        {
            /// <summary>
            /// Page-map pills in creation order, so index i is the pill for page i + 1;
            /// InitDashboard disposes and rebuilds this list each time it runs.
            /// </summary>
            private List<System.Windows.Forms.Label> _pageMapPills = new List<System.Windows.Forms.Label>();
            /// <summary>
            /// One entry per parallel slot; the size 3 matches the three-iteration loops in the
            /// constructor, LayoutFormControls and InitDashboard, so changing the slot count means
            /// changing all of them together.
            /// </summary>
            private BatchSlotCard[] _slotCards = new BatchSlotCard[3];
            /// <summary>
            /// Holds references to the controls of one slot card so code can update a slot by index
            /// instead of searching the card's Controls collection. The fields are filled once in
            /// the constructor and reused for every run.
            /// </summary>
            private class BatchSlotCard {
                public DoubleBufferedPanel Card;
                public System.Windows.Forms.Label Title;
                public System.Windows.Forms.Label Badge;
                public System.Windows.Forms.PictureBox Thumb;
                public System.Windows.Forms.Label KeyModel;
                public System.Windows.Forms.Label DetailStatus;
                /// <summary>
                /// BarFill is a child of BarTrack anchored at its left edge; slot progress is shown
                /// by changing the fill's width, which starts at zero.
                /// </summary>
                public DoubleBufferedPanel BarTrack;
                public DoubleBufferedPanel BarFill;
            }
            /// <summary>
            /// Two independent lists of PastedImageItem, both created empty together with the form.
            /// </summary>
            private List<PastedImageItem> _pastedList = new List<PastedImageItem>();
            private List<PastedImageItem> _selectedList = new List<PastedImageItem>();

            /// <summary>
            /// Builds all three areas in a fixed order: every control is created and attached
            /// before LayoutFormControls runs, because the layout reads positions such as
            /// flowImages.Top and Thumb.Bottom from controls that must already exist.
            /// </summary>
            public FormOcrPanel(Ribbon1 ribbon)
            {
                // Layout is suspended while dozens of controls are added, then resumed at the end
                // with ResumeLayout(false) followed by a single PerformLayout, so the form lays
                // itself out once rather than after every Add.
                SuspendLayout();
                _ribbon = ribbon;
                this.Text = "Bảng Điều Khiển Quét Đề (AI OCR)";
                // With Dpi scaling against a 96 DPI baseline, the hard-coded pixel positions below
                // are scaled up on higher-DPI displays; at 144 DPI each coordinate grows by a
                // factor of 1.5.
                this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
                this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
                // MinimumSize limits the outer window size while ClientSize sets the inner area;
                // both are 680 by 580, so the window opens larger than its minimum by the frame
                // and title bar, and shrinking it makes the client area smaller than 580.
                this.MinimumSize = new System.Drawing.Size(680, 580);
                ClientSize = new System.Drawing.Size(680, 580);
                StartPosition = FormStartPosition.CenterScreen;
                MaximizeBox = true;
                MinimizeBox = true;
                FormBorderStyle = FormBorderStyle.Sizable;
                BackColor = Color.White;
                // KeyPreview makes the form's KeyDown fire before the focused child control
                // receives the key, so FormOcrPanel_KeyDown sees keystrokes whichever control has
                // focus.
                KeyPreview = true;
                this.AllowDrop = true;
                this.KeyDown += FormOcrPanel_KeyDown;

                // A single bold font instance shared by several scan-panel controls; it is not
                // disposed here, so it lives as long as those controls use it.
                System.Drawing.Font boldFont = new System.Drawing.Font("Segoe UI Semibold", 9.5f, System.Drawing.FontStyle.Bold);

                // --- 1. PANEL CHUẨN BỊ QUÉT (SCAN PANEL) ---
                pnlScan = new System.Windows.Forms.Panel();
                // Initial geometry only; LayoutFormControls overwrites this panel's location and
                // size on its first call and on each resize.
                pnlScan.Location = new System.Drawing.Point(15, 15);
                pnlScan.Size = new System.Drawing.Size(650, 395);
                pnlScan.BackColor = Color.WhiteSmoke;

                System.Windows.Forms.Label lblScanTitle = new System.Windows.Forms.Label();
                lblScanTitle.Text = "CHỌN NGUỒN QUÉT";
                lblScanTitle.Location = new System.Drawing.Point(15, 8);
                lblScanTitle.Size = new System.Drawing.Size(300, 20);
                lblScanTitle.Font = boldFont;
                lblScanTitle.ForeColor = System.Drawing.Color.DimGray;

                btnSelectFile = new System.Windows.Forms.Button();
                btnSelectFile.Text = "[+] Chọn File từ máy tính (Ảnh / PDF)";
                btnSelectFile.Location = new System.Drawing.Point(15, 30);
                btnSelectFile.Width = 620;
                btnSelectFile.Height = 36;
                btnSelectFile.BackColor = System.Drawing.Color.FromArgb(46, 204, 113);
                btnSelectFile.ForeColor = Color.White;
                btnSelectFile.Cursor = System.Windows.Forms.Cursors.Hand;
                btnSelectFile.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
                btnSelectFile.Font = boldFont;
                btnSelectFile.FlatAppearance.BorderSize = 0;
                btnSelectFile.Click += BtnSelectFile_Click;

                pnlDropPaste = new System.Windows.Forms.Panel();
                pnlDropPaste.Location = new System.Drawing.Point(15, 72);
                pnlDropPaste.Width = 620;
                pnlDropPaste.Height = 42;
                pnlDropPaste.BackColor = Color.FromArgb(240, 248, 255);
                pnlDropPaste.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
                pnlDropPaste.Cursor = System.Windows.Forms.Cursors.Hand;
                // The hint label docks to fill this panel and would otherwise receive the clicks
                // on it, which is why the label and the panel both get the same click handler
                // below.
                pnlDropPaste.AllowDrop = true;

                lblPasteHint = new System.Windows.Forms.Label();
                lblPasteHint.Text = "Bấm vào đây để dán ảnh (Ctrl+V) hoặc Kéo - Thả file ảnh vào đây";
                lblPasteHint.Dock = System.Windows.Forms.DockStyle.Fill;
                lblPasteHint.TextAlign = ContentAlignment.MiddleCenter;
                lblPasteHint.Font = boldFont;
                lblPasteHint.ForeColor = Color.FromArgb(41, 128, 185);
                lblPasteHint.Cursor = System.Windows.Forms.Cursors.Hand;

                // Focus goes to the drop panel first and then the clipboard is read; both handlers
                // run these same two steps, so a click anywhere on the strip behaves the same.
                lblPasteHint.Click += (s, e) => { pnlDropPaste.Focus(); PasteImagesFromClipboard(); };
                pnlDropPaste.Click += (s, e) => { pnlDropPaste.Focus(); PasteImagesFromClipboard(); };
                // The same drag handlers are attached to the drop strip and to the thumbnail row,
                // so files can be dropped on either area.
                pnlDropPaste.DragEnter += Control_DragEnter;
                pnlDropPaste.DragDrop += Control_DragDrop;

                pnlDropPaste.Controls.Add(lblPasteHint);

                flowImages = new System.Windows.Forms.FlowLayoutPanel();
                flowImages.Location = new System.Drawing.Point(15, 120);
                flowImages.Width = 620;
                flowImages.Height = 176;
                flowImages.BackColor = Color.White;
                flowImages.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
                flowImages.AutoScroll = true;
                // With WrapContents off and AutoScroll on, thumbnails form a single horizontal row
                // that scrolls sideways instead of growing downwards.
                flowImages.WrapContents = false;
                flowImages.AllowDrop = true;
                flowImages.DragEnter += Control_DragEnter;
                flowImages.DragDrop += Control_DragDrop;

                // Both option checkboxes start checked; their vertical positions are recomputed by
                // LayoutFormControls relative to the bottom of the scan panel.
                chkPreviewBbox = new System.Windows.Forms.CheckBox();
                chkPreviewBbox.Text = "Xem trước & Chỉnh khung cắt hình vẽ (khi AI cắt lệch) trước khi chèn Word";
                chkPreviewBbox.Checked = true;
                chkPreviewBbox.AutoSize = true;
                chkPreviewBbox.Location = new System.Drawing.Point(15, 303);
                chkPreviewBbox.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
                chkPreviewBbox.ForeColor = System.Drawing.Color.FromArgb(30, 64, 175);
                chkPreviewBbox.Cursor = System.Windows.Forms.Cursors.Hand;

                chkFilterHeaderFooter = new System.Windows.Forms.CheckBox();
                chkFilterHeaderFooter.Text = "Tự động bỏ Header/Footer lặp lại (mép trên/dưới), vẫn giữ Tiêu đề bài thi";
                chkFilterHeaderFooter.Checked = true;
                chkFilterHeaderFooter.AutoSize = true;
                chkFilterHeaderFooter.Location = new System.Drawing.Point(15, 327);
                chkFilterHeaderFooter.Font = new System.Drawing.Font("Segoe UI", 8.8F, System.Drawing.FontStyle.Regular);
                chkFilterHeaderFooter.ForeColor = System.Drawing.Color.FromArgb(51, 65, 85);
                chkFilterHeaderFooter.Cursor = System.Windows.Forms.Cursors.Hand;

                btnSelectAll = new System.Windows.Forms.Button();
                btnSelectAll.Text = "Chọn tất cả";
                // Left values 15, 110 and 195 place each button 5 pixels after the previous one's
                // right edge (15 + 90 = 105, 110 + 80 = 190); the layout later changes only their
                // Top.
                btnSelectAll.Location = new System.Drawing.Point(15, 354);
                btnSelectAll.Width = 90;
                btnSelectAll.Height = 30;
                btnSelectAll.BackColor = System.Drawing.Color.FromArgb(52, 152, 219);
                btnSelectAll.ForeColor = Color.White;
                btnSelectAll.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
                btnSelectAll.Font = new System.Drawing.Font("Segoe UI", 9F);
                btnSelectAll.FlatAppearance.BorderSize = 0;
                btnSelectAll.Click += (s, e) => { SelectAllImages(); };

                btnDeselectAll = new System.Windows.Forms.Button();
                btnDeselectAll.Text = "Bỏ chọn";
                btnDeselectAll.Location = new System.Drawing.Point(110, 354);
                btnDeselectAll.Width = 80;
                btnDeselectAll.Height = 30;
                btnDeselectAll.BackColor = System.Drawing.Color.FromArgb(243, 156, 18);
                btnDeselectAll.ForeColor = Color.White;
                btnDeselectAll.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
                btnDeselectAll.Font = new System.Drawing.Font("Segoe UI", 9F);
                btnDeselectAll.FlatAppearance.BorderSize = 0;
                btnDeselectAll.Click += (s, e) => { DeselectAllImages(); };

                btnClearAll = new System.Windows.Forms.Button();
                btnClearAll.Text = "Xóa hết ảnh";
                btnClearAll.Location = new System.Drawing.Point(195, 354);
                btnClearAll.Width = 85;
                btnClearAll.Height = 30;
                btnClearAll.BackColor = System.Drawing.Color.FromArgb(231, 76, 60);
                btnClearAll.ForeColor = Color.White;
                btnClearAll.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
                btnClearAll.Font = new System.Drawing.Font("Segoe UI", 9F);
                btnClearAll.FlatAppearance.BorderSize = 0;
                btnClearAll.Click += (s, e) => { ClearAllImages(); };

                lblPastedCount = new System.Windows.Forms.Label();
                lblPastedCount.Text = "Đã dán: 0 ảnh | Đã chọn: 0 ảnh";
                // The count label sits to the right of the three buttons (195 + 85 + 6 = 286) and
                // auto-sizes to its text.
                lblPastedCount.Location = new System.Drawing.Point(286, 360);
                lblPastedCount.AutoSize = true;
                lblPastedCount.Font = new System.Drawing.Font("Segoe UI", 9F);
                lblPastedCount.ForeColor = System.Drawing.Color.DimGray;

                btnStartScanPasted = new System.Windows.Forms.Button();
                btnStartScanPasted.Text = "► Bắt đầu quét (0 ảnh)";
                btnStartScanPasted.Location = new System.Drawing.Point(455, 350);
                btnStartScanPasted.Width = 180;
                btnStartScanPasted.Height = 36;
                btnStartScanPasted.BackColor = System.Drawing.Color.FromArgb(46, 204, 113);
                btnStartScanPasted.ForeColor = Color.White;
                btnStartScanPasted.Cursor = System.Windows.Forms.Cursors.Hand;
                btnStartScanPasted.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
                btnStartScanPasted.Font = boldFont;
                btnStartScanPasted.FlatAppearance.BorderSize = 0;
                // Starts disabled with a zero count in its caption; nothing in this constructor
                // enables it, so it stays unusable until other code sets Enabled.
                btnStartScanPasted.Enabled = false;
                btnStartScanPasted.Click += BtnStartScanPasted_Click;

                pnlScan.Controls.Add(lblScanTitle);
                pnlScan.Controls.Add(btnSelectFile);
                pnlScan.Controls.Add(pnlDropPaste);
                pnlScan.Controls.Add(flowImages);
                pnlScan.Controls.Add(btnSelectAll);
                pnlScan.Controls.Add(btnDeselectAll);
                pnlScan.Controls.Add(btnClearAll);
                pnlScan.Controls.Add(chkPreviewBbox);
                pnlScan.Controls.Add(chkFilterHeaderFooter);
                pnlScan.Controls.Add(lblPastedCount);
                pnlScan.Controls.Add(btnStartScanPasted);

                // Double buffering on the form reduces flicker while the dashboard's bars and
                // labels repaint often.
                this.DoubleBuffered = true;

                // --- 2. BẢNG ĐIỀU KHIỂN TIẾN ĐỘ (PROGRESS DASHBOARD) ---
                pnlControl = new DoubleBufferedPanel();
                // Placed at the same spot as pnlScan and given the same size by
                // LayoutFormControls, so the two panels overlap; this one begins hidden, so the
                // scan panel shows first.
                pnlControl.Location = new System.Drawing.Point(15, 15);
                pnlControl.Size = new System.Drawing.Size(650, 405);
                pnlControl.BackColor = Color.FromArgb(248, 250, 252);
                pnlControl.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
                pnlControl.Visible = false;

                System.Windows.Forms.Label lblTitle = new System.Windows.Forms.Label();
                lblTitle.Text = "⚡ TIẾN TRÌNH QUÉT AI ĐA LUỒNG";
                lblTitle.Location = new System.Drawing.Point(15, 10);
                lblTitle.Size = new System.Drawing.Size(360, 22);
                lblTitle.Font = new System.Drawing.Font("Segoe UI", 11F, System.Drawing.FontStyle.Bold);
                lblTitle.ForeColor = Color.FromArgb(15, 23, 42);

                lblBadge = new System.Windows.Forms.Label();
                lblBadge.Text = "3 Luồng Song Song • Xoay Key";
                lblBadge.Location = new System.Drawing.Point(445, 8);
                lblBadge.Size = new System.Drawing.Size(190, 24);
                lblBadge.BackColor = Color.FromArgb(238, 242, 255);
                lblBadge.ForeColor = Color.FromArgb(67, 56, 202);
                lblBadge.Font = new System.Drawing.Font("Segoe UI Semibold", 8.5f, System.Drawing.FontStyle.Bold);
                lblBadge.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;

                // Card Tổng Tiến Độ (Overall Card)
                pnlOverallCard = new DoubleBufferedPanel();
                // The card's width is reset in layout; its height of 56 and the Y positions of its
                // children stay fixed.
                pnlOverallCard.Location = new System.Drawing.Point(15, 36);
                pnlOverallCard.Size = new System.Drawing.Size(620, 56);
                pnlOverallCard.BackColor = Color.White;
                pnlOverallCard.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;

                lblPercentBig = new System.Windows.Forms.Label();
                lblPercentBig.Text = "0%";
                lblPercentBig.Location = new System.Drawing.Point(10, 6);
                lblPercentBig.Size = new System.Drawing.Size(78, 42);
                lblPercentBig.Font = new System.Drawing.Font("Segoe UI", 20F, System.Drawing.FontStyle.Bold);
                lblPercentBig.ForeColor = Color.FromArgb(37, 99, 235);
                lblPercentBig.TextAlign = ContentAlignment.MiddleCenter;

                // This progress bar is never shown, but SetProgress writes its Value, so it must
                // exist before the first SetProgress call. Its default range of 0 to 100 is one
                // reason SetProgress clamps its input, since an out-of-range Value throws.
                progressBar = new System.Windows.Forms.ProgressBar();
                progressBar.Visible = false;

                lblOverallStats = new System.Windows.Forms.Label();
                lblOverallStats.Text = "Đang chuẩn bị dữ liệu...";
                lblOverallStats.Location = new System.Drawing.Point(94, 8);
                lblOverallStats.Size = new System.Drawing.Size(330, 18);
                lblOverallStats.Font = new System.Drawing.Font("Segoe UI Semibold", 9F, System.Drawing.FontStyle.Bold);
                lblOverallStats.ForeColor = Color.FromArgb(51, 65, 85);

                // Track and fill form a custom bar: the fill panel is a child of the track at its
                // left edge, and SetProgress sets its width as a fraction of the track's width.
                pnlOverallTrack = new DoubleBufferedPanel();
                pnlOverallTrack.Location = new System.Drawing.Point(94, 32);
                pnlOverallTrack.Size = new System.Drawing.Size(325, 10);
                pnlOverallTrack.BackColor = Color.FromArgb(226, 232, 240);

                pnlOverallFill = new DoubleBufferedPanel();
                pnlOverallFill.Location = new System.Drawing.Point(0, 0);
                pnlOverallFill.Size = new System.Drawing.Size(0, 10);
                pnlOverallFill.BackColor = Color.FromArgb(37, 99, 235);
                pnlOverallTrack.Controls.Add(pnlOverallFill);

                // Nút Pause/Resume cạnh Tiến Độ Tổng

                btnPauseResume = new System.Windows.Forms.Button();
                btnPauseResume.Text = "⏸ Tạm dừng";
                // The initial X values are replaced in layout: Cancel is placed 12 pixels from the
                // card's right edge and Pause/Resume 8 pixels to its left, so both buttons stay
                // right-aligned as the window widens.
                btnPauseResume.Location = new System.Drawing.Point(432, 12);
                btnPauseResume.Width = 96;
                btnPauseResume.Height = 32;
                btnPauseResume.BackColor = Color.FromArgb(217, 119, 6);
                btnPauseResume.ForeColor = Color.White;
                btnPauseResume.Cursor = System.Windows.Forms.Cursors.Hand;
                btnPauseResume.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
                btnPauseResume.Font = new System.Drawing.Font("Segoe UI Semibold", 8.8F, System.Drawing.FontStyle.Bold);
                btnPauseResume.FlatAppearance.BorderSize = 0;
                btnPauseResume.Click += BtnPauseResume_Click;

                btnCancel = new System.Windows.Forms.Button();
                btnCancel.Text = "⏹ Hủy";
                btnCancel.Location = new System.Drawing.Point(534, 12);
                btnCancel.Width = 74;
                btnCancel.Height = 32;
                btnCancel.BackColor = Color.FromArgb(220, 38, 38);
                btnCancel.ForeColor = Color.White;
                btnCancel.Cursor = System.Windows.Forms.Cursors.Hand;
                btnCancel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
                btnCancel.Font = new System.Drawing.Font("Segoe UI Semibold", 8.8F, System.Drawing.FontStyle.Bold);
                btnCancel.FlatAppearance.BorderSize = 0;
                btnCancel.Click += BtnCancel_Click;

                pnlOverallCard.Controls.Add(lblPercentBig);
                pnlOverallCard.Controls.Add(lblOverallStats);
                pnlOverallCard.Controls.Add(pnlOverallTrack);
                pnlOverallCard.Controls.Add(btnPauseResume);
                pnlOverallCard.Controls.Add(btnCancel);

                // BATCH 3 CARDS
                lblBatchHeader = new System.Windows.Forms.Label();
                lblBatchHeader.Text = "▶ CÁC TRANG ĐANG XỬ LÝ TRONG LÔ HIỆN TẠI:";
                lblBatchHeader.Location = new System.Drawing.Point(15, 98);
                lblBatchHeader.Size = new System.Drawing.Size(400, 18);
                lblBatchHeader.Font = new System.Drawing.Font("Segoe UI Semibold", 8.5f, System.Drawing.FontStyle.Bold);
                lblBatchHeader.ForeColor = Color.FromArgb(71, 85, 105);

                // Creates the three slot cards side by side; leftPos gives x = 15, 225 and 435,
                // leaving a 10-pixel gap between 200-pixel cards. The references go into
                // _slotCards for later per-slot updates.
                for (int i = 0; i < 3; i++)
                {
                    int leftPos = 15 + (i * 210);
                    DoubleBufferedPanel batchCard = new DoubleBufferedPanel();
                    batchCard.Location = new System.Drawing.Point(leftPos, 118);
                    batchCard.Size = new System.Drawing.Size(200, 214);
                    batchCard.BackColor = Color.White;
                    batchCard.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;

                    System.Windows.Forms.Label slotTitle = new System.Windows.Forms.Label();
                    // Slot titles are numbered from 1, while the array index i starts at 0.
                    slotTitle.Text = $"Luồng #{i + 1}";
                    slotTitle.Location = new System.Drawing.Point(8, 6);
                    slotTitle.Size = new System.Drawing.Size(96, 20);
                    slotTitle.Font = new System.Drawing.Font("Segoe UI Semibold", 9F, System.Drawing.FontStyle.Bold);
                    slotTitle.ForeColor = Color.FromArgb(15, 23, 42);

                    System.Windows.Forms.Label slotBadge = new System.Windows.Forms.Label();
                    slotBadge.Text = "⏳ Đang chờ";
                    slotBadge.Location = new System.Drawing.Point(106, 6);
                    slotBadge.Size = new System.Drawing.Size(84, 20);
                    slotBadge.BackColor = Color.FromArgb(241, 245, 249);
                    slotBadge.ForeColor = Color.FromArgb(100, 116, 139);
                    slotBadge.Font = new System.Drawing.Font("Segoe UI Semibold", 7.8f, System.Drawing.FontStyle.Bold);
                    slotBadge.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;

                    System.Windows.Forms.PictureBox slotThumb = new System.Windows.Forms.PictureBox();
                    slotThumb.Location = new System.Drawing.Point(8, 30);
                    slotThumb.Size = new System.Drawing.Size(182, 128);
                    // Zoom keeps the page image's aspect ratio while fitting it inside the
                    // thumbnail box.
                    slotThumb.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
                    slotThumb.BackColor = Color.FromArgb(248, 250, 252);
                    slotThumb.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;

                    System.Windows.Forms.Label slotKey = new System.Windows.Forms.Label();
                    slotKey.Text = "—";
                    slotKey.Location = new System.Drawing.Point(8, 162);
                    slotKey.Size = new System.Drawing.Size(182, 18);
                    slotKey.Font = new System.Drawing.Font("Segoe UI Semibold", 8F, System.Drawing.FontStyle.Bold);
                    slotKey.ForeColor = Color.FromArgb(71, 85, 105);

                    System.Windows.Forms.Label slotStatus = new System.Windows.Forms.Label();
                    slotStatus.Text = "Sẵn sàng nhận trang...";
                    slotStatus.Location = new System.Drawing.Point(8, 180);
                    slotStatus.Size = new System.Drawing.Size(182, 18);
                    slotStatus.Font = new System.Drawing.Font("Segoe UI", 8F, System.Drawing.FontStyle.Regular);
                    slotStatus.ForeColor = Color.FromArgb(100, 116, 139);

                    DoubleBufferedPanel slotBarTrack = new DoubleBufferedPanel();
                    // The 5-pixel bar sits at y = 207 inside a 214-pixel card and is 198 wide, the
                    // card width minus a 1-pixel border on each side.
                    slotBarTrack.Location = new System.Drawing.Point(0, 207);
                    slotBarTrack.Size = new System.Drawing.Size(198, 5);
                    slotBarTrack.BackColor = Color.FromArgb(226, 232, 240);

                    DoubleBufferedPanel slotBarFill = new DoubleBufferedPanel();
                    slotBarFill.Location = new System.Drawing.Point(0, 0);
                    slotBarFill.Size = new System.Drawing.Size(0, 5);
                    slotBarFill.BackColor = Color.FromArgb(37, 99, 235);
                    slotBarTrack.Controls.Add(slotBarFill);

                    batchCard.Controls.Add(slotTitle);
                    batchCard.Controls.Add(slotBadge);
                    batchCard.Controls.Add(slotThumb);
                    batchCard.Controls.Add(slotKey);
                    batchCard.Controls.Add(slotStatus);
                    batchCard.Controls.Add(slotBarTrack);

                    _slotCards[i] = new BatchSlotCard
                    {
                        Card = batchCard,
                        Title = slotTitle,
                        Badge = slotBadge,
                        Thumb = slotThumb,
                        KeyModel = slotKey,
                        DetailStatus = slotStatus,
                        BarTrack = slotBarTrack,
                        BarFill = slotBarFill
                    };

                    // Each card is added straight to pnlControl rather than to a nested container,
                    // so LayoutFormControls positions the cards with coordinates relative to the
                    // dashboard panel.
                    pnlControl.Controls.Add(batchCard);
                }

                // PAGE MAP
                lblMapHeader = new System.Windows.Forms.Label();
                lblMapHeader.Text = "◈ BẢN ĐỒ TIẾN ĐỘ TỪNG TRANG:";
                lblMapHeader.Location = new System.Drawing.Point(15, 338);
                lblMapHeader.Size = new System.Drawing.Size(300, 16);
                lblMapHeader.Font = new System.Drawing.Font("Segoe UI Semibold", 8.2f, System.Drawing.FontStyle.Bold);
                lblMapHeader.ForeColor = Color.FromArgb(71, 85, 105);

                // Another single-row scrolling strip: InitDashboard adds one fixed-size pill per
                // page, and long documents scroll horizontally.
                flowPageMap = new System.Windows.Forms.FlowLayoutPanel();
                flowPageMap.Location = new System.Drawing.Point(15, 356);
                flowPageMap.Size = new System.Drawing.Size(620, 40);
                flowPageMap.BackColor = Color.White;
                flowPageMap.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
                flowPageMap.AutoScroll = true;
                flowPageMap.WrapContents = false;
                flowPageMap.Padding = new System.Windows.Forms.Padding(4, 5, 4, 2);

                // Fallback hidden elements to prevent null refs in legacy logic
                picCurrentScan = new System.Windows.Forms.PictureBox();
                picCurrentScan.Visible = false;
                lblThumbTitle = new System.Windows.Forms.Label();
                lblThumbTitle.Visible = false;
                lblCurrentAction = new System.Windows.Forms.Label();
                lblCurrentAction.Visible = false;

                pnlControl.Controls.Add(lblTitle);
                pnlControl.Controls.Add(lblBadge);
                pnlControl.Controls.Add(pnlOverallCard);
                pnlControl.Controls.Add(lblBatchHeader);
                pnlControl.Controls.Add(lblMapHeader);
                pnlControl.Controls.Add(flowPageMap);

                // --- 3. TERMINAL / LIVE ACTIVITY LOG ---
                pnlTerminal = new DoubleBufferedPanel();
                // The 140-pixel height here is replaced by the 135 used in LayoutFormControls on
                // the first layout pass.
                pnlTerminal.Location = new System.Drawing.Point(15, 428);
                pnlTerminal.Size = new System.Drawing.Size(650, 140);
                pnlTerminal.BackColor = Color.FromArgb(248, 250, 252);
                pnlTerminal.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;

                System.Windows.Forms.Label lblTerminalTitle = new System.Windows.Forms.Label();
                lblTerminalTitle.Text = "■ NHẬT KÝ CHI TIẾT (ACTIVITY LOG)";
                lblTerminalTitle.Location = new System.Drawing.Point(10, 6);
                lblTerminalTitle.Size = new System.Drawing.Size(300, 18);
                lblTerminalTitle.Font = new System.Drawing.Font("Segoe UI Semibold", 8.5f, System.Drawing.FontStyle.Bold);
                lblTerminalTitle.ForeColor = Color.FromArgb(100, 116, 139);

                // A read-only multiline box used as the activity log; the only writer in this code
                // is the lblStatus TextChanged handler, which appends one line per status change.
                txtConsole = new System.Windows.Forms.TextBox();
                txtConsole.Location = new System.Drawing.Point(10, 26);
                txtConsole.Size = new System.Drawing.Size(630, 105);
                txtConsole.Multiline = true;
                txtConsole.ReadOnly = true;
                txtConsole.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
                txtConsole.BackColor = Color.FromArgb(248, 250, 252);
                txtConsole.ForeColor = Color.FromArgb(30, 41, 59);
                txtConsole.Font = new System.Drawing.Font("Segoe UI", 8.8f, System.Drawing.FontStyle.Regular);
                txtConsole.BorderStyle = System.Windows.Forms.BorderStyle.None;

                pnlTerminal.Controls.Add(lblTerminalTitle);
                pnlTerminal.Controls.Add(txtConsole);

                // An invisible relay label: assigning its Text is how status messages reach both
                // the hidden lblCurrentAction and the visible log.
                lblStatus = new System.Windows.Forms.Label();
                lblStatus.Visible = false;
                lblStatus.TextChanged += (s, e) =>
                {
                    // Null or empty text is ignored, so clearing the status adds no blank log
                    // line.
                    if (!string.IsNullOrEmpty(lblStatus.Text))
                    {
                        if (lblCurrentAction != null)
                        {
                            // Keep hidden but updated for any legacy loops that depend on it
                            lblCurrentAction.Text = lblStatus.Text.Replace("\n", " - ");
                        }

                        // APPEND TO THE TERMINAL LOG
                        txtConsole.AppendText("✔  " + lblStatus.Text.Replace("\n", " - ") + "\r\n");
                        // Newlines in the status become " - ", so a two-line status "Page 3\nDone"
                        // is logged as the single line "Page 3 - Done". Moving the caret to the
                        // end and scrolling to it keeps the newest entry in view after each
                        // append.
                        txtConsole.SelectionStart = txtConsole.Text.Length;
                        txtConsole.ScrollToCaret();
                    }
                };

                // pnlScan is added first, so where it overlaps pnlControl it sits above it in the
                // z-order.
                Controls.Add(pnlScan);
                Controls.Add(pnlControl);
                Controls.Add(pnlTerminal);
                Controls.Add(lblStatus);

                // Layout dynamically stretches with window resize
                this.Resize += (s, e) => { LayoutFormControls(); };
                // The Resize handler was attached after ClientSize was set above, so that earlier
                // size change did not reach it; this explicit call performs the first layout pass.
                LayoutFormControls();

                ResumeLayout(false);
                PerformLayout();
            }

            /// <summary>
            /// Derives every position from the current client size: the log panel is pinned to the
            /// bottom, the main area (scan panel and dashboard alike) fills the space above it, and
            /// inner controls are stretched or anchored to that area's right and bottom edges.
            /// Traced for the initial 680 by 580 client area, it nearly reproduces the
            /// constructor's coordinates, such as the start button's Left of 455.
            /// </summary>
            private void LayoutFormControls()
            {
                // A minimized window reports a zero-sized client area; returning early avoids
                // computing negative widths and heights in that state.
                if (ClientSize.Width <= 0 || ClientSize.Height <= 0) return;
                int W = ClientSize.Width;
                int H = ClientSize.Height;

                int padding = 15;
                int termHeight = 135;

                // Position terminal panel at bottom
                if (pnlTerminal != null)
                {
                    // With H = 580 the log panel's top is 580 - 135 - 15 = 430 and its width 680 -
                    // 30 = 650; the text box inside is 630 by 103, leaving room for the 26-pixel
                    // title row.
                    pnlTerminal.Location = new System.Drawing.Point(padding, H - termHeight - padding);
                    pnlTerminal.Size = new System.Drawing.Size(W - padding * 2, termHeight);

                    if (txtConsole != null)
                    {
                        txtConsole.Size = new System.Drawing.Size(pnlTerminal.Width - 20, pnlTerminal.Height - 32);
                    }
                }

                int mainTop = padding;
                // The main area ends 10 pixels above the log panel: for H = 580, mainBottom = 420
                // and mainHeight = 405. On a very short window the floor of 200 wins, and the main
                // panels then extend below mainBottom over the log.
                int mainBottom = (pnlTerminal != null ? pnlTerminal.Top : H - termHeight) - 10;
                int mainWidth = W - padding * 2;
                int mainHeight = Math.Max(200, mainBottom - mainTop);

                if (pnlScan != null)
                {
                    pnlScan.Location = new System.Drawing.Point(padding, mainTop);
                    pnlScan.Size = new System.Drawing.Size(mainWidth, mainHeight);

                    int innerWidth = mainWidth - padding * 2;

                    if (btnSelectFile != null)
                    {
                        btnSelectFile.Width = innerWidth;
                    }

                    if (pnlDropPaste != null)
                    {
                        pnlDropPaste.Width = innerWidth;
                    }

                    if (flowImages != null)
                    {
                        flowImages.Width = innerWidth;
                        // The thumbnail row takes the height left between its top and the 95
                        // pixels reserved for options and buttons: 405 - 120 - 95 = 190 at the
                        // initial size, and never less than 80.
                        int imgHeight = Math.Max(80, mainHeight - flowImages.Top - 95);
                        flowImages.Height = imgHeight;
                    }

                    // The bottom rows are measured up from the panel's bottom: at mainHeight 405
                    // the checkboxes land at 313 and 337 and the buttons at 361, with the count
                    // label 6 pixels lower to line up with the button text and the taller start
                    // button 3 pixels higher.
                    int botOptionsY = mainHeight - 68;
                    int botButtonsY = mainHeight - 44;

                    if (chkPreviewBbox != null) chkPreviewBbox.Top = botOptionsY - 24;
                    if (chkFilterHeaderFooter != null) chkFilterHeaderFooter.Top = botOptionsY;
                    if (btnSelectAll != null) btnSelectAll.Top = botButtonsY;
                    if (btnDeselectAll != null) btnDeselectAll.Top = botButtonsY;
                    if (btnClearAll != null) btnClearAll.Top = botButtonsY;
                    if (lblPastedCount != null) lblPastedCount.Top = botButtonsY + 6;

                    if (btnStartScanPasted != null)
                    {
                        btnStartScanPasted.Top = botButtonsY - 3;
                        // Right-aligned: 650 - 15 - 180 = 455 at the initial width.
                        btnStartScanPasted.Left = mainWidth - padding - btnStartScanPasted.Width;
                    }
                }

                if (pnlControl != null)
                {
                    pnlControl.Location = new System.Drawing.Point(padding, mainTop);
                    pnlControl.Size = new System.Drawing.Size(mainWidth, mainHeight);

                    if (lblBadge != null)
                    {
                        // Keeps the badge 15 pixels from the dashboard's right edge (650 - 190 -
                        // 15 = 445).
                        lblBadge.Left = mainWidth - lblBadge.Width - padding;
                    }

                    if (pnlOverallCard != null)
                    {
                        // The card is 620 wide at the initial size; Cancel then lands at 620 - 74
                        // - 12 = 534 and Pause/Resume at 534 - 96 - 8 = 430.
                        pnlOverallCard.Width = (mainWidth - padding * 2);
                        if (btnCancel != null) btnCancel.Left = pnlOverallCard.Width - btnCancel.Width - 12;
                        if (btnPauseResume != null && btnCancel != null)
                        {
                            btnPauseResume.Left = btnCancel.Left - btnPauseResume.Width - 8;
                        }

                        // DYNAMIC OVERALL PROGRESS BAR TRACK RESIZING
                        if (pnlOverallTrack != null && btnPauseResume != null)
                        {
                            // The bar track and the stats label both end 15 pixels before the
                            // Pause/Resume button: trackEndX = 430 - 15 = 415, giving each a width
                            // of 415 - 94 = 321, with 100 as the minimum on a narrow window.
                            int btnLeft = btnPauseResume.Left;
                            int buffer = 15;
                            int trackEndX = btnLeft - buffer;
                            pnlOverallTrack.Width = Math.Max(100, trackEndX - pnlOverallTrack.Left);
                        }
                        if (lblOverallStats != null && btnPauseResume != null)
                        {
                            int btnLeft = btnPauseResume.Left;
                            int buffer = 15;
                            int trackEndX = btnLeft - buffer;
                            lblOverallStats.Width = Math.Max(100, trackEndX - lblOverallStats.Left);
                        }
                    }

                    int innerWidthRemaining = mainWidth - padding * 2;
                    // The page-map header and strip are pinned 66 pixels above the dashboard's
                    // bottom: footerY = 405 - 66 = 339, with the strip at 357.
                    int footerY = mainHeight - 66;
                    if (lblMapHeader != null) lblMapHeader.Top = footerY;
                    if (flowPageMap != null)
                    {
                        flowPageMap.Top = footerY + 18;
                        flowPageMap.Width = innerWidthRemaining;
                    }

                    // DYNAMIC 3-CARD LAYOUT RESIZING
                    int cardTop = 118;
                    int gap = 10;
                    // Three equal cards share the inner width minus two gaps: (620 - 20) / 3 =
                    // 200, so the cards start at x = 15, 225 and 435, and integer division drops
                    // any leftover pixels. Card height fills the space down to 8 pixels above the
                    // footer: 339 - 8 - 118 = 213. The floors of 150 and 120 apply on small
                    // windows.
                    int availW = Math.Max(150, (innerWidthRemaining - (gap * 2)) / 3);
                    int cardH = Math.Max(120, footerY - 8 - cardTop);

                    for (int i = 0; i < 3; i++)
                    {
                        BatchSlotCard s = _slotCards[i];
                        if (s != null && s.Card != null)
                        {
                            s.Card.Location = new System.Drawing.Point(padding + i * (availW + gap), cardTop);
                            s.Card.Size = new System.Drawing.Size(availW, cardH);
                            // The badge stays right-aligned inside its card: 200 - 84 - 8 = 108.
                            if (s.Badge != null) s.Badge.Left = availW - s.Badge.Width - 8;

                            if (s.Thumb != null)
                            {
                                // The thumbnail absorbs the card's spare height and leaves 86
                                // pixels for the title row, the two text rows and the bar; at
                                // cardH 213 it is 184 by 127.
                                s.Thumb.Width = Math.Max(40, availW - 16);
                                s.Thumb.Height = Math.Max(40, cardH - 86);
                            }
                            if (s.KeyModel != null && s.Thumb != null)
                            {
                                // The text rows are stacked from the thumbnail's bottom so they
                                // move with it: the key row at 30 + 127 + 4 = 161 and the status
                                // row at 161 + 18 = 179.
                                s.KeyModel.Top = s.Thumb.Bottom + 4;
                                s.KeyModel.Width = Math.Max(40, availW - 16);
                            }
                            if (s.DetailStatus != null && s.KeyModel != null)
                            {
                                s.DetailStatus.Top = s.KeyModel.Bottom;
                                s.DetailStatus.Width = Math.Max(40, availW - 16);
                            }
                            if (s.BarTrack != null)
                            {
                                // The slot bar sits 7 pixels above the card's bottom (206 at cardH
                                // 213), just inside the border, and spans the card width minus 2
                                // border pixels.
                                s.BarTrack.Top = cardH - 7;
                                s.BarTrack.Width = Math.Max(20, availW - 2);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Updates the overall percentage label and the custom bar. Callable from any thread:
            /// off the UI thread it queues itself with BeginInvoke and returns at once, so the
            /// caller does not wait for the update.
            /// </summary>
            public void SetProgress(int percent)
            {
                if (this.InvokeRequired)
                {
                    this.BeginInvoke(new Action(() => SetProgress(percent)));
                    return;
                }

                // Clamps to 0..100; for example 120 becomes 100 and -5 becomes 0.
                if (percent < 0) percent = 0;
                if (percent > 100) percent = 100;

                progressBar.Value = percent;

                if (lblPercentBig != null)
                {
                    lblPercentBig.Text = percent.ToString() + "%";
                    lblPercentBig.ForeColor = percent >= 100 ? Color.FromArgb(22, 163, 74) : Color.FromArgb(37, 99, 235);
                }
                if (pnlOverallTrack != null && pnlOverallFill != null)
                {
                    // The fill width is the rounded share of the current track width: 37 percent
                    // of a 321-pixel track is 118.77, drawn as 119. At 100 percent both the label
                    // and the fill switch from blue to green.
                    pnlOverallFill.Width = (int)Math.Round(pnlOverallTrack.Width * (percent / 100.0));
                    pnlOverallFill.BackColor = percent >= 100 ? Color.FromArgb(22, 163, 74) : Color.FromArgb(37, 99, 235);
                }
            }

            /// <summary>
            /// Resets the dashboard for a run of totalPages pages, moving to the UI thread the same
            /// way SetProgress does. shortPrefix begins every pill's text, so the default gives T1,
            /// T2 and so on.
            /// </summary>
            private void InitDashboard(int totalPages, string shortPrefix = "T")
            {
                if (this.InvokeRequired)
                {
                    this.BeginInvoke(new Action(() => InitDashboard(totalPages, shortPrefix)));
                    return;
                }

                // The counters and start time are reset before any pill is built; UtcNow is not
                // shifted by local daylight-saving changes, which suits measuring elapsed time.
                _dashboardTotalPages = totalPages;
                _dashboardDonePages = 0;
                _scanStartTime = DateTime.UtcNow;
                // Already on the UI thread here, so SetProgress runs directly rather than
                // queueing.
                SetProgress(0);
                if (lblOverallStats != null) lblOverallStats.Text = $"Đã xong: 0 / {totalPages} trang  •  Đang khởi động luồng song song...";

                // Layout of the page strip is suspended while every pill is removed and re-added,
                // so it reflows once at ResumeLayout.
                flowPageMap.SuspendLayout();
                // The previous run's pills are disposed with the font each one owns.
                foreach (var oldPill in _pageMapPills)
                {
                    // The font is read before the label is disposed and freed only afterwards, so
                    // a live label never holds a disposed font.
                    System.Drawing.Font pillFont = oldPill.Font;
                    oldPill.Dispose();
                    pillFont.Dispose();
                }
                // Disposing a control already detaches it from its parent; Clear and the list
                // reset still run, so both collections end empty even if the strip held other
                // controls.
                flowPageMap.Controls.Clear();
                _pageMapPills.Clear();

                // One pill per page: totalPages 3 with prefix T gives T1, T2 and T3, each followed
                // by the waiting glyph. A count of zero or less creates none. Each pill gets its
                // own Font instance, which the disposal loop above relies on.
                for (int i = 0; i < totalPages; i++)
                {
                    System.Windows.Forms.Label pill = new System.Windows.Forms.Label();
                    pill.Text = $"{shortPrefix}{i + 1} ⏳";
                    pill.AutoSize = false;
                    pill.Size = new System.Drawing.Size(58, 24);
                    pill.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
                    pill.BackColor = Color.FromArgb(241, 245, 249);
                    pill.ForeColor = Color.FromArgb(100, 116, 139);
                    pill.Font = new System.Drawing.Font("Segoe UI Semibold", 8f, System.Drawing.FontStyle.Bold);
                    pill.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;

                    // Added to _pageMapPills and to the strip in the same order, so list index and
                    // on-screen position match.
                    _pageMapPills.Add(pill);
                    flowPageMap.Controls.Add(pill);
                }
                flowPageMap.ResumeLayout();

                // Clear batch slots
                for (int slot = 0; slot < 3; slot++)
                {
                    // Runs after the pills are rebuilt, once for each slot index 0 to 2, matching
                    // the entries of _slotCards.
                    SetSlotIdle(slot);
                }
            }
        }
    }
}
