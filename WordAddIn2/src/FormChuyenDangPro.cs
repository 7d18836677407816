/*
 * Turns an exam question, taken from a pasted image, an image file or the first page of a PDF,
 * into new AI-generated questions and inserts them into the active Word document. Every input path
 * stores one bitmap in _pastedImage, which the start button reads. The start button also collects
 * the per-type counts, the difficulty and the explanation flag, builds a prompt and sends it with
 * the PNG-encoded image through GeminiKeyManager. The JSON reply is repaired, deserialized and
 * written after the cursor, and the inserted formulas are then converted. Formulas travel with
 * "@@" in place of backslashes so they survive inside JSON, and are turned back into LaTeX after
 * parsing.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using PdfiumViewer;
using System.Windows.Forms;
using Word = Microsoft.Office.Interop.Word;

namespace WordAddIn2
{
    /// <summary>
    /// Dialog that runs the whole pipeline. It holds one source image at a time, which each new
    /// paste or file load replaces.
    /// </summary>
    public class FormChuyenDangPro : Form
    {
        private PictureBox picPreview;
        private Label lblPasteHint;

        // Checkbox và Số lượng câu cho từng loại
        private CheckBox chkTracNghiem;
        /// <summary>
        /// Each count box allows 1 to 10 and is enabled only while its paired checkbox is checked.
        /// The counts are read even when unchecked, but only checked types reach the prompt.
        /// </summary>
        private NumericUpDown numTracNghiem;

        private CheckBox chkDungSai;
        private NumericUpDown numDungSai;

        private CheckBox chkNgan;
        private NumericUpDown numNgan;

        private CheckBox chkTuLuan;
        private NumericUpDown numTuLuan;

        /// <summary>
        /// The selected text goes into the prompt word for word as the cognitive level. Index 0 is
        /// selected at construction, so SelectedItem is never null when the start button reads it.
        /// </summary>
        private ComboBox cboDifficulty;
        /// <summary>
        /// When unchecked, answers and explanations from the reply are not written to the document.
        /// </summary>
        private CheckBox chkExplanation;
        
        /// <summary>
        /// Read-only log, filled only through Log, which stamps each line with the time.
        /// </summary>
        private TextBox txtConsole;
        /// <summary>
        /// Switched to marquee while the request runs and reset to empty afterwards.
        /// </summary>
        private ProgressBar progressBar;
        private Button btnStart;
        private Button btnClose;
        private GroupBox grpInput;
        private GroupBox grpConfig;

        /// <summary>
        /// Ribbon passed in by the caller. WriteToWord uses it for rich-text insertion and formula
        /// conversion. When it is null, WriteToWord falls back to the add-in's ribbon, and then to
        /// plain text.
        /// </summary>
        private Ribbon1 _ribbon;
        /// <summary>
        /// The single source image for a request. It is replaced by paste or file load, disposed
        /// when the form closes, and each input path stores a newly created image here.
        /// </summary>
        private Image _pastedImage;
        /// <summary>
        /// Path of the last opened file. It is assigned before loading starts and cleared when an
        /// image is pasted.
        /// </summary>
        private string _loadedFilePath;

        /// <summary>
        /// Endpoint for the key pool requests below; both actions post JSON to it.
        /// </summary>
        private const string GAS_URL = "https://script.google.com/macros/s/YOUR_DEPLOYMENT_ID/exec";
        /// <summary>
        /// Id of the key last handed out by the pool, set by FetchNewKeyFromPoolAsync so that the
        /// same id can be passed to ReportKeyExhaustedAsync.
        /// </summary>
        private string _currentKeyId;
        /// <summary>
        /// Win32 loader, used to load the pdfium.dll that matches the process architecture by full
        /// path before PdfiumViewer first touches it.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern IntPtr LoadLibrary(string libname);

        /// <summary>
        /// Model names. The list starts as GeminiKeyManager's fallback list and is replaced only
        /// when the pool returns a non-empty models array.
        /// </summary>
        private string[] _models = GeminiKeyManager.FallbackModels;

        public FormChuyenDangPro(Ribbon1 ribbon)
        {
            _ribbon = ribbon;
            InitializeComponent();
        }

        /// <summary>
        /// Builds the layout in code, with absolute positions designed at 96 DPI and scaled by DPI.
        /// KeyPreview lets the form see Ctrl+V before the focused child does. Clicking the preview
        /// or its docked hint label opens the file picker. Only the multiple-choice type starts
        /// checked with its count box enabled, which matches the CheckedChanged handlers. On load,
        /// a form too tall for the screen is shortened to the working area minus 20 pixels and
        /// placed 10 pixels below its top.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // Form Settings
            // 
            this.Text = "Chuyển Dạng Bài Pro (AI GDPT 2018)";
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.ClientSize = new Size(520, 500);
            this.MinimumSize = new Size(460, 420);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = true;
            this.FormBorderStyle = FormBorderStyle.Sizable;
            this.BackColor = Color.White;
            this.KeyPreview = true;

            Label lblHeader = new Label
            {
                Text = "CHUYỂN DẠNG CÂU HỎI THEO CHUẨN GDPT 2018",
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 102, 204),
                Location = new Point(15, 10),
                AutoSize = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            this.Controls.Add(lblHeader);

            // 1. Group Input (Tải ảnh / PDF)
            this.grpInput = new GroupBox
            {
                Text = "1. Câu hỏi gốc (Ảnh chụp màn hình / File PDF)",
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Location = new Point(15, 34),
                Size = new Size(490, 85),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            this.Controls.Add(grpInput);

            picPreview = new PictureBox
            {
                Location = new Point(12, 19),
                Size = new Size(466, 55),
                SizeMode = PictureBoxSizeMode.Zoom,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.WhiteSmoke,
                Cursor = Cursors.Hand,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            picPreview.Click += BtnBrowse_Click;
            grpInput.Controls.Add(picPreview);

            lblPasteHint = new Label
            {
                Text = "Click để chọn File hoặc ấn Ctrl+V dán ảnh trực tiếp",
                ForeColor = Color.Gray,
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI", 9.5f),
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill,
                Cursor = Cursors.Hand
            };
            lblPasteHint.Click += BtnBrowse_Click;
            picPreview.Controls.Add(lblPasteHint);

            // 2. Group Config (Cấu hình kép các dạng câu hỏi)
            this.grpConfig = new GroupBox
            {
                Text = "2. Cấu hình chuyển đổi (Chọn các dạng muốn tạo)",
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Location = new Point(15, 125),
                Size = new Size(490, 185),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            this.Controls.Add(grpConfig);

            // Hàng 1: Trắc nghiệm
            chkTracNghiem = new CheckBox { Text = "Trắc nghiệm 4 phương án (A, B, C, D)", Location = new Point(15, 20), Size = new Size(260, 22), Checked = true, Font = new Font("Segoe UI", 9f), Anchor = AnchorStyles.Top | AnchorStyles.Left };
            Label lbl1 = new Label { Text = "Số câu:", Location = new Point(285, 22), AutoSize = true, Font = new Font("Segoe UI", 9f), Anchor = AnchorStyles.Top | AnchorStyles.Left };
            numTracNghiem = new NumericUpDown { Location = new Point(340, 19), Size = new Size(55, 23), Minimum = 1, Maximum = 10, Value = 1, Font = new Font("Segoe UI", 9f), Enabled = true, Anchor = AnchorStyles.Top | AnchorStyles.Left };
            chkTracNghiem.CheckedChanged += (s, e) => numTracNghiem.Enabled = chkTracNghiem.Checked;
            grpConfig.Controls.Add(chkTracNghiem);
            grpConfig.Controls.Add(lbl1);
            grpConfig.Controls.Add(numTracNghiem);

            // Hàng 2: Đúng/Sai
            chkDungSai = new CheckBox { Text = "Đúng / Sai (GDPT 2018 - 4 ý a,b,c,d)", Location = new Point(15, 46), Size = new Size(260, 22), Checked = false, Font = new Font("Segoe UI", 9f), Anchor = AnchorStyles.Top | AnchorStyles.Left };
            Label lbl2 = new Label { Text = "Số câu:", Location = new Point(285, 48), AutoSize = true, Font = new Font("Segoe UI", 9f), Anchor = AnchorStyles.Top | AnchorStyles.Left };
            numDungSai = new NumericUpDown { Location = new Point(340, 45), Size = new Size(55, 23), Minimum = 1, Maximum = 10, Value = 1, Font = new Font("Segoe UI", 9f), Enabled = false, Anchor = AnchorStyles.Top | AnchorStyles.Left };
            chkDungSai.CheckedChanged += (s, e) => numDungSai.Enabled = chkDungSai.Checked;
            grpConfig.Controls.Add(chkDungSai);
            grpConfig.Controls.Add(lbl2);
            grpConfig.Controls.Add(numDungSai);

            // Hàng 3: Trả lời ngắn
            chkNgan = new CheckBox { Text = "Trả lời ngắn (Điền đáp số)", Location = new Point(15, 72), Size = new Size(260, 22), Checked = false, Font = new Font("Segoe UI", 9f), Anchor = AnchorStyles.Top | AnchorStyles.Left };
            Label lbl3 = new Label { Text = "Số câu:", Location = new Point(285, 74), AutoSize = true, Font = new Font("Segoe UI", 9f), Anchor = AnchorStyles.Top | AnchorStyles.Left };
            numNgan = new NumericUpDown { Location = new Point(340, 71), Size = new Size(55, 23), Minimum = 1, Maximum = 10, Value = 1, Font = new Font("Segoe UI", 9f), Enabled = false, Anchor = AnchorStyles.Top | AnchorStyles.Left };
            chkNgan.CheckedChanged += (s, e) => numNgan.Enabled = chkNgan.Checked;
            grpConfig.Controls.Add(chkNgan);
            grpConfig.Controls.Add(lbl3);
            grpConfig.Controls.Add(numNgan);

            // Hàng 4: Tự luận
            chkTuLuan = new CheckBox { Text = "Tự luận", Location = new Point(15, 98), Size = new Size(260, 22), Checked = false, Font = new Font("Segoe UI", 9f), Anchor = AnchorStyles.Top | AnchorStyles.Left };
            Label lbl4 = new Label { Text = "Số câu:", Location = new Point(285, 100), AutoSize = true, Font = new Font("Segoe UI", 9f), Anchor = AnchorStyles.Top | AnchorStyles.Left };
            numTuLuan = new NumericUpDown { Location = new Point(340, 97), Size = new Size(55, 23), Minimum = 1, Maximum = 10, Value = 1, Font = new Font("Segoe UI", 9f), Enabled = false, Anchor = AnchorStyles.Top | AnchorStyles.Left };
            chkTuLuan.CheckedChanged += (s, e) => numTuLuan.Enabled = chkTuLuan.Checked;
            grpConfig.Controls.Add(chkTuLuan);
            grpConfig.Controls.Add(lbl4);
            grpConfig.Controls.Add(numTuLuan);

            // Hàng 5: Mức độ & Giải thích
            Label lblDif = new Label { Text = "Mức độ:", Location = new Point(15, 126), AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Regular), Anchor = AnchorStyles.Top | AnchorStyles.Left };
            cboDifficulty = new ComboBox { Location = new Point(95, 123), Size = new Size(230, 24), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9f), Anchor = AnchorStyles.Top | AnchorStyles.Left };
            cboDifficulty.Items.AddRange(new object[] { 
                "Giữ nguyên mức độ gốc", 
                "Nhận biết (Cơ bản, trực diện)", 
                "Thông hiểu (Áp dụng công thức)", 
                "Vận dụng (Tư duy phối hợp)", 
                "Vận dụng cao (Thực tế, phân hóa)"
            });
            cboDifficulty.SelectedIndex = 0;
            grpConfig.Controls.Add(lblDif);
            grpConfig.Controls.Add(cboDifficulty);

            // Hàng 6: Giải thích chi tiết
            chkExplanation = new CheckBox { Text = "Kèm đáp án & lời giải chi tiết", Location = new Point(15, 153), AutoSize = true, Checked = true, Font = new Font("Segoe UI", 9f, FontStyle.Regular), ForeColor = Color.DarkGreen, Anchor = AnchorStyles.Top | AnchorStyles.Left };
            grpConfig.Controls.Add(chkExplanation);

            // 3. Group Logs
            Label lblOut = new Label
            {
                Text = "Nhật ký hệ thống:",
                Location = new Point(15, 318),
                AutoSize = true,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            this.Controls.Add(lblOut);

            txtConsole = new TextBox
            {
                Location = new Point(15, 338),
                Size = new Size(490, 95),
                Multiline = true,
                ReadOnly = true,
                BackColor = Color.FromArgb(248, 249, 250),
                ScrollBars = ScrollBars.Vertical,
                Font = new Font("Consolas", 8.5f),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            this.Controls.Add(txtConsole);

            progressBar = new ProgressBar
            {
                Location = new Point(15, 442),
                Size = new Size(490, 8),
                Style = ProgressBarStyle.Continuous,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            this.Controls.Add(progressBar);

            // Buttons
            btnClose = new Button
            {
                Text = "Đóng",
                Location = new Point(15, 458),
                Size = new Size(100, 34),
                BackColor = Color.FromArgb(230, 230, 230),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Cursor = Cursors.Hand,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };
            btnClose.FlatAppearance.BorderSize = 0;
            btnClose.Click += (s, e) => this.Close();
            this.Controls.Add(btnClose);

            btnStart = new Button
            {
                Text = "BẮT ĐẦU CHUYỂN DẠNG",
                Location = new Point(255, 458),
                Size = new Size(250, 34),
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                Cursor = Cursors.Hand,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            btnStart.FlatAppearance.BorderSize = 0;
            btnStart.Click += BtnStart_Click;
            this.Controls.Add(btnStart);

            this.Load += (s, e) => {
                var scr = Screen.FromControl(this);
                if (this.Height > scr.WorkingArea.Height - 20)
                {
                    this.Height = scr.WorkingArea.Height - 20;
                    this.Top = scr.WorkingArea.Top + 10;
                }
            };

            this.KeyDown += FormChuyenDangPro_KeyDown;
            this.ResumeLayout(false);
            this.PerformLayout();
        }


        /// <summary>
        /// Calls the base first, then releases the source bitmap. Dispose errors are ignored, and
        /// the field is nulled so no later read sees a disposed image.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (_pastedImage != null)
            {
                try { _pastedImage.Dispose(); } catch { }
                _pastedImage = null;
            }
        }

        /// <summary>
        /// Can be called from any thread. Off the UI thread it re-enters itself through a
        /// synchronous Invoke, so a callback such as the one handed to GeminiKeyManager can log
        /// while a request runs.
        /// </summary>
        private void Log(string message)
        {
            if (txtConsole.InvokeRequired)
            {
                txtConsole.Invoke(new Action(() => Log(message)));
                return;
            }
            txtConsole.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}\r\n");
            // Moving the caret to the end and scrolling keeps the newest line visible.
            txtConsole.SelectionStart = txtConsole.Text.Length;
            txtConsole.ScrollToCaret();
        }

        private void FormChuyenDangPro_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Ctrl+V is handled; any other key passes through untouched.
            if (e.Control && e.KeyCode == Keys.V)
            {
                if (Clipboard.ContainsImage())
                {
                    Image img = Clipboard.GetImage();
                    if (img != null)
                    {
                        // Copies the clipboard image into a new Bitmap, so the stored image does
                        // not depend on the clipboard object, which is then released with the
                        // image it replaces.
                        Image previous = _pastedImage;
                        _pastedImage = new Bitmap(img);
                        picPreview.Image = _pastedImage;
                        img.Dispose();
                        previous?.Dispose();
                        // Clearing the path marks the pasted image as the current source.
                        _loadedFilePath = null;
                        lblPasteHint.Visible = false;
                        Log("Đã nạp ảnh thành công từ Clipboard (Ctrl+V)!");
                    }
                }
                else
                {
                    // With no image on the clipboard, the current source stays as it was.
                    MessageBox.Show("Không có hình ảnh nào trong Clipboard!", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        private void BtnBrowse_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                // Hỗ trợ mở cả Đề bài PDF hoặc hình ảnh chụp
                ofd.Filter = "Tệp hình ảnh hoặc PDF|*.png;*.jpg;*.jpeg;*.pdf;*.bmp;*.webp";
                ofd.Title = "Chọn ảnh hoặc file PDF chứa câu hỏi gốc";

                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        Image previous = _pastedImage;
                        _loadedFilePath = ofd.FileName;
                        // The extension is lowercased, so ".PDF" and ".pdf" take the same branch.
                        // Every other extension goes to image decoding, and any decoding failure
                        // lands in the catch below.
                        string ext = Path.GetExtension(_loadedFilePath).ToLower();

                        if (ext == ".pdf")
                        {
                            // Load native pdfium.dll from x64/x86 subfolder
                            string codeBase = Assembly.GetExecutingAssembly().CodeBase;
                            // CodeBase is a file URI. Taking its path and unescaping it turns it
                            // into a local path, for example "%20" back into a space; the x64 or
                            // x86 folder is looked for beside the assembly.
                            UriBuilder uri = new UriBuilder(codeBase);
                            string assemblyDir = Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
                            // The bitness of the host process picks the folder, since a 64-bit
                            // process can only load a 64-bit native library.
                            string archFolder = Environment.Is64BitProcess ? "x64" : "x86";
                            string pdfiumPath = Path.Combine(assemblyDir, archFolder, "pdfium.dll");
                            
                            // When the file is absent, nothing is preloaded and PdfiumViewer is
                            // left to find pdfium itself.
                            if (File.Exists(pdfiumPath))
                            {
                                LoadLibrary(pdfiumPath);
                            }

                            using (PdfiumViewer.PdfDocument pdfDoc = PdfiumViewer.PdfDocument.Load(_loadedFilePath))
                            {
                                // Renders only page index 0, at 300 DPI on both axes, so other
                                // pages are never sent. The PDF document is disposed after
                                // rendering, while the rendered image lives on in _pastedImage.
                                _pastedImage = pdfDoc.Render(0, 300, 300, true);
                                picPreview.Image = _pastedImage;
                            }
                            Log("Đã tải PDF thành công. Trích xuất trang 1 để phân tích.");
                        }
                        else
                        {
                            // GDI+ needs the source stream to stay open for the life of an Image
                            // made from it. The image is therefore copied into a new Bitmap before
                            // both are disposed, which also leaves the file unlocked.
                            using (FileStream fs = new FileStream(_loadedFilePath, FileMode.Open, FileAccess.Read))
                            using (Image temp = Image.FromStream(fs))
                            {
                                _pastedImage = new Bitmap(temp);
                                picPreview.Image = _pastedImage;
                            }
                            Log("Đã tải tệp ảnh thành công!");
                        }
                        // The hint is hidden and the replaced image released only after a
                        // successful load.
                        lblPasteHint.Visible = false;
                        previous?.Dispose();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Lỗi khi mở file: " + ex.Message, "Lỗi");
                    }
                }
            }
        }

        /// <summary>
        /// Validates the input, locks the buttons, builds the prompt and payload, awaits the AI
        /// reply and writes it to Word. The UI is always restored in finally. Failures at any step,
        /// including an empty reply, end up in the log and a warning box instead of escaping the
        /// async void handler.
        /// </summary>
        private async void BtnStart_Click(object sender, EventArgs e)
        {
            if (_pastedImage == null)
            {
                MessageBox.Show(this, "Vui lòng chọn file hoặc dán ảnh câu hỏi gốc (Ctrl+V) trước!", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Kiểm tra số lượng câu hỏi yêu cầu
            if (!chkTracNghiem.Checked && !chkDungSai.Checked && !chkNgan.Checked && !chkTuLuan.Checked)
            {
                MessageBox.Show(this, "Vui lòng tích chọn ít nhất 1 dạng câu hỏi muốn tạo!", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Both buttons stay disabled for the whole run, so a second request cannot start and
            // the form cannot close mid-write.
            btnStart.Enabled = false;
            btnClose.Enabled = false;
            progressBar.Style = ProgressBarStyle.Marquee;

            try
            {
                bool hasTN = chkTracNghiem.Checked;
                // The cast is exact because the boxes hold whole numbers from 1 to 10.
                int cntTN = (int)numTracNghiem.Value;

                bool hasDS = chkDungSai.Checked;
                int cntDS = (int)numDungSai.Value;

                bool hasTLN = chkNgan.Checked;
                int cntTLN = (int)numNgan.Value;

                bool hasTL = chkTuLuan.Checked;
                int cntTL = (int)numTuLuan.Value;

                string difficulty = cboDifficulty.SelectedItem.ToString();
                bool includeExplanation = chkExplanation.Checked;

                // Builds the log summary. For example, multiple choice with 2 and short answer
                // with 1 gives "[Trắc nghiệm: 2 câu | Trả lời ngắn: 1 câu]".
                var selectedTypes = new System.Collections.Generic.List<string>();
                if (hasTN) selectedTypes.Add($"Trắc nghiệm: {cntTN} câu");
                if (hasDS) selectedTypes.Add($"Đúng/Sai: {cntDS} câu");
                if (hasTLN) selectedTypes.Add($"Trả lời ngắn: {cntTLN} câu");
                if (hasTL) selectedTypes.Add($"Tự luận: {cntTL} câu");

                Log($"1. Cấu hình: [{string.Join(" | ", selectedTypes)}] | Mức độ: [{difficulty}].");
                Log("2. Đang gửi dữ liệu ảnh lên AI Gemini. Quá trình mất khoảng 15-30 giây...");

                // Xây dựng prompt cấu trúc GDPT 2018 chuyển dạng kép
                string prompt = BuildPrompt(hasTN, cntTN, hasDS, cntDS, hasTLN, cntTLN, hasTL, cntTL, difficulty, includeExplanation);

                // Chuyển đổi ảnh sang Base64
                string imgBase64 = ConvertImageToBase64(_pastedImage);

                // Request body with one content entry holding a text part and an inline image
                // part. The mime type is fixed to PNG because ConvertImageToBase64 always encodes
                // PNG, and responseMimeType asks for the JSON reply that CallGeminiAPI parses.
                var payload = new
                {
                    contents = new[] {
                        new {
                            parts = new object[] {
                                new { text = prompt },
                                new { inline_data = new { mime_type = "image/png", data = imgBase64 } }
                            }
                        }
                    },
                    generationConfig = new { responseMimeType = "application/json" }
                };

                var aiResponse = await CallGeminiAPI(payload);

                // A null reply, or one without questions, is treated as failure and reported
                // through the catch.
                if (aiResponse == null || aiResponse.Questions == null || aiResponse.Questions.Count == 0)
                {
                    throw new Exception("AI không trả về danh sách câu hỏi hợp lệ.");
                }

                Log($"3. Đã nhận kết quả AI ({aiResponse.Questions.Count} câu)! Đang chèn vào văn bản Word...");
                // After the await, the continuation runs back on the UI thread, so the form's
                // controls can be touched here.
                WriteToWord(aiResponse, includeExplanation);

                Log("=> CHUYỂN DẠNG BÀI TOÁN THÀNH CÔNG RỰC RỠ!");
                MessageBox.Show(this, "Chuyển dạng câu hỏi thành công!\nNội dung và công thức đã được xuất ra Word chuẩn mực.", "Thành công", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Log("LỖI: " + ex.Message);
                MessageBox.Show(this, "Có lỗi xảy ra: " + ex.Message, "Cảnh báo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                btnStart.Enabled = true;
                btnClose.Enabled = true;
                // Returns the bar to its idle look whether the run succeeded or failed.
                progressBar.Style = ProgressBarStyle.Continuous;
                progressBar.Value = 0;
            }
        }

        /// <summary>
        /// Only checked types get a section line, which states the exact count, the type tag and
        /// the format for options and answer. The tags 'trac_nghiem', 'dung_sai', 'tra_loi_ngan'
        /// and 'tu_luan' are the ones GetSectionTitle matches when grouping questions in Word.
        /// </summary>
        private string BuildPrompt(bool hasTN, int cntTN, bool hasDS, int cntDS, bool hasTLN, int cntTLN, bool hasTL, int cntTL, string difficulty, bool includeExplanation)
        {
            // Xây dựng thông tin chi tiết mô tả cho từng dạng bài
            var blocksInfo = new System.Text.StringBuilder();

            if (hasTN)
            {
                blocksInfo.AppendLine($"- PHẦN I. TRẮC NGHIỆM 4 PHƯƠNG ÁN (A, B, C, D): Sinh đúng {cntTN} câu hỏi trắc nghiệm khách quan (chọn 1 phương án đúng). Thuộc tính type: 'trac_nghiem'. Mảng options: ['A. ...', 'B. ...', 'C. ...', 'D. ...']. Answer ghi chữ cái đáp án đúng (Ví dụ: 'A').");
            }
            if (hasDS)
            {
                blocksInfo.AppendLine($"- PHẦN II. TRẮC NGHIỆM ĐÚNG / SAI (GDPT 2018): Sinh đúng {cntDS} câu hỏi (mỗi câu gồm 4 lệnh/mệnh đề a, b, c, d liên quan đến bài toán để học sinh xét Đúng/Sai). Thuộc tính type: 'dung_sai'. Mảng options: ['a) ...', 'b) ...', 'c) ...', 'd) ...']. Answer ghi kết quả đúng sai (Ví dụ: 'a: Đ, b: S, c: S, d: Đ').");
            }
            if (hasTLN)
            {
                blocksInfo.AppendLine($"- PHẦN III. TRẮC NGHIỆM TRẢ LỜI NGẮN: Sinh đúng {cntTLN} câu hỏi yêu cầu điền đáp số. Thuộc tính type: 'tra_loi_ngan'. Mảng options: []. Answer chỉ ghi đáp số ngắn gọn.");
            }
            if (hasTL)
            {
                blocksInfo.AppendLine($"- PHẦN IV. TỰ LUẬN: Sinh đúng {cntTL} câu hỏi dạng tự luận. Thuộc tính type: 'tu_luan'. Mảng options: [].");
            }

            // In this interpolated verbatim string, doubled braces emit literal braces and doubled
            // quotes emit quotes, so the JSON skeleton reaches the model as written. Its field
            // names bind to ChuyenDangResponse case-insensitively. The @@ rule is undone in
            // CallGeminiAPI, rule 7 matches its plus-removal regex, and HTML tables are handed on
            // to InsertRichTextWithTables.
            return $@"Bạn là một chuyên gia giáo dục chuyên soạn đề thi theo cấu trúc mới của Bộ GD&ĐT (GDPT 2018).
Tôi cung cấp cho bạn 1 BỨC ẢNH chụp đề bài toán (hoặc môn học khác).

Yêu cầu chuyển đổi câu hỏi gốc trong ảnh sang các dạng đích cụ thể sau:
Mức độ nhận thức: {difficulty}
Danh sách các phần cần sinh ra (BẮT BUỘC ĐÚNG SỐ LƯỢNG MỖI DẠNG):
{blocksInfo.ToString()}

Yêu cầu nội dung:
- TẤT CẢ các câu hỏi sinh ra BẮT BUỘC GIỮ NGUYÊN 100% dữ kiện gốc và biểu thức toán học của đề bài trong ảnh (tuyệt đối không tự ý đổi số liệu, không đổi phương trình gốc nếu không có yêu cầu mức độ khác).
- Nếu trong cùng một dạng có số lượng > 1: Chỉ thay đổi yêu cầu của bài toán (ví dụ: hỏi về các khía cạnh khác nhau, tính các đại lượng khác nhau) hoặc thay đổi các phương án trả lời để tạo sự khác biệt, NHƯNG KHÔNG ĐƯỢC THAY SỐ CỦA ĐỀ BÀI CHÍNH.

BẮT BUỘC TRẢ VỀ CHUỖI JSON HỢP LỆ THEO ĐÚNG CẤU TRÚC SAU. KHÔNG GIẢI THÍCH GÌ THÊM:
{{
  ""headerText"": ""Tóm tắt bài toán gốc trích xuất từ ảnh"",
  ""questions"": [
    {{
      ""type"": ""trac_nghiem"" (hoặc ""dung_sai"", ""tra_loi_ngan"", ""tu_luan""),
      ""content"": ""Nội dung câu hỏi (công thức toán bọc trong $...$)"",
      ""options"": [""A. ..."", ""B. ..."", ""C. ..."", ""D. ...""],
      ""answer"": ""Đáp án đúng (Ví dụ: 'A' hoặc 'a: Đ, b: S, c: S, d: Đ' hoặc '5,2')"",
      ""explanation"": ""Lời giải chi tiết từng bước""
    }}
  ]
}}

QUY TẮC TOÁN HỌC VÀ LATEX (LUẬT THÉP):
1. Bọc công thức bằng $...$. BẮT BUỘC dùng @@ thay cho \\ trong các lệnh LaTeX (ví dụ: @@frac{{1}}{{2}}, @@sqrt{{x}}, @@circ, @@Delta).
2. Dùng @@@@ để ngắt dòng trong hệ phương trình (@@begin{{cases}} 3x - y = 5 @@@@ x + y = -1 @@end{{cases}}).
3. Dùng @@ne cho dấu khác (≠). Dùng @@overset{{@@frown}} cho cung hình học.
4. Tách bạch chữ tiếng Việt và công thức: Tuyệt đối không bọc tiếng Việt vào trong $...$.
5. Số thập phân dùng dấu phẩy ',' theo chuẩn Việt Nam (VD: 4,5 thay vì 4.5).
6. KHÔNG dùng dấu huyền (backtick) để bao quanh công thức.
7. TUYỆT ĐỐI KHÔNG DÙNG TOÁN TỬ CỘNG CHUỖI TRONG JSON.
8. TUYỆT ĐỐI KHÔNG dùng môi trường danh sách LaTeX (\\begin{{itemize}}, \\end{{itemize}}, \\item, \\begin{{enumerate}}, \\end{{enumerate}}). Trình bày từng ý giải thích bằng văn bản thường, xuống dòng rõ ràng (dùng dấu - hoặc a), b), c), d)).
9. BẢNG BIỂU (HTML TABLE): Nếu đề gốc trong ảnh có bảng số liệu / bảng thống kê / bảng tần số / bảng giá trị, BẮT BUỘC giữ lại bảng đó trong `content` (hoặc `explanation`) dưới dạng thẻ HTML (<table>, <tr>, <td>, <th>) đủ số cột <td> bằng nhau trên từng hàng <tr>. Tuyệt đối không xuống dòng (\n) bên trong thẻ <td>; các công thức toán trong từng ô vẫn phải bọc trong $...$. Không dùng bảng Markdown (|...|).";
        }

        /// <summary>
        /// Gets the raw reply text through GeminiKeyManager and coerces it into the response type.
        /// It strips code fences, wraps a bare array, escapes stray backslashes, drops string
        /// concatenation, deserializes, then maps @@ back to backslashes. It returns null on an
        /// empty reply or no questions; parse errors are logged and rethrown to the click handler.
        /// </summary>
        private async Task<ChuyenDangResponse> CallGeminiAPI(object payloadTemplate)
        {
            try
            {
                string rawContent = await GeminiKeyManager.CallGeminiRawAsync(payloadTemplate, msg => { Log(msg); });
                if (string.IsNullOrEmpty(rawContent)) return null;
                
                // Removes markdown code fences the model may wrap around its JSON.
                rawContent = rawContent.Replace("```json", "").Replace("```", "").Trim();
                // A reply that is only the questions array is wrapped so it binds to the Questions
                // property: "[{...}]" becomes {"questions": [{...}]}.
                if (rawContent.StartsWith("["))
                {
                    rawContent = "{\"questions\": " + rawContent + "}";
                }

                // Four escape sequences that are valid in JSON (\\, \n, \" and \t) are parked
                // behind markers so the doubling step below leaves them alone.
                rawContent = rawContent.Replace(@"\\", "@@_DOUBLE_@@");
                rawContent = rawContent.Replace(@"\n", "@@_NEWLINE_@@");
                rawContent = rawContent.Replace(@"\""", "@@_QUOTE_@@");
                rawContent = rawContent.Replace(@"\t", "@@_TAB_@@");

                // Every remaining backslash is doubled so raw LaTeX becomes a legal JSON escape.
                // For example, \frac{1}{2} turns into \\frac{1}{2}, which deserializes back to
                // \frac{1}{2}.
                rawContent = rawContent.Replace(@"\", @"\\");

                // Restores the parked sequences, so the parser reads them as the original escapes.
                rawContent = rawContent.Replace("@@_DOUBLE_@@", @"\\");
                rawContent = rawContent.Replace("@@_NEWLINE_@@", @"\n");
                rawContent = rawContent.Replace("@@_QUOTE_@@", @"\""");
                rawContent = rawContent.Replace("@@_TAB_@@", @"\t");

                // Eradicate JavaScript string concatenation operator "+" leakage
                rawContent = System.Text.RegularExpressions.Regex.Replace(rawContent, "\"\\s*\\+\\s*\"", "");

                // By this point the regex above has joined fragments such as "ab" + "cd" into
                // "abcd". Case-insensitive binding lets "questions" fill Questions.
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var result = JsonSerializer.Deserialize<ChuyenDangResponse>(rawContent, options);

                if (result != null && result.Questions != null && result.Questions.Count > 0)
                {
                    foreach (var q in result.Questions)
                    {
                        // Undoes the @@ convention in every text field. "@@@@" becomes the LaTeX
                        // row break \\ and any remaining "@@" becomes one backslash, so
                        // "@@frac{1}{2}" becomes \frac{1}{2}. Options are rewritten in place in
                        // their list.
                        if (!string.IsNullOrEmpty(q.Content)) q.Content = q.Content.Replace("@@@@", @"\\").Replace("@@", @"\");
                        if (q.Options != null)
                        {
                            for (int i = 0; i < q.Options.Count; i++)
                                q.Options[i] = q.Options[i].Replace("@@@@", @"\\").Replace("@@", @"\");
                        }
                        if (!string.IsNullOrEmpty(q.Answer)) q.Answer = q.Answer.Replace("@@@@", @"\\").Replace("@@", @"\");
                        if (!string.IsNullOrEmpty(q.Explanation)) q.Explanation = q.Explanation.Replace("@@@@", @"\\").Replace("@@", @"\");
                    }
                    return result;
                }
            }
            catch (Exception ex)
            {
                Log("Lỗi xử lý dữ liệu từ AI: " + ex.Message);
                throw;
            }
            // Reached when deserialization yields no questions; the caller treats null as failure.
            return null;
        }

        private string CleanLatexText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";
            
            string cleaned = System.Text.RegularExpressions.Regex.Replace(text, @"(\\+|@@)begin\{(itemize|enumerate)\}", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"(\\+|@@)end\{(itemize|enumerate)\}", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"(\\+|@@)item\s*(\[[^\]]*\]\s*)?", "\r\n- ", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // A bare carriage return just before a replaced item produces \r\r\n, which is
            // collapsed to one line break.
            cleaned = cleaned.Replace("\r\r\n", "\r\n");
            // Runs of three or more line breaks shrink to a single blank line.
            cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"(\r?\n){3,}", "\r\n\r\n");

            return LatexNormalizer.NormalizeDocumentText(cleaned).Trim();
        }

        /// <summary>
        /// Maps a type tag by case-insensitive substring checks in a fixed order, where the first
        /// match wins, and accepts English variants such as "essay". An unknown or empty tag gives
        /// null, so WriteToWord adds no heading and keeps the running numbering.
        /// </summary>
        private string GetSectionTitle(string type)
        {
            if (string.IsNullOrEmpty(type)) return null;
            string t = type.ToLower();
            if (t.Contains("trac_nghiem") || t.Contains("mcq") || t.Contains("choice")) return "PHẦN I. CÂU HỎI TRẮC NGHIỆM NHIỀU PHƯƠNG ÁN LỰA CHỌN";
            if (t.Contains("dung_sai") || t.Contains("tf") || t.Contains("true_false")) return "PHẦN II. CÂU HỎI ĐÚNG / SAI (4 Ý a, b, c, d)";
            if (t.Contains("tra_loi_ngan") || t.Contains("ngan") || t.Contains("short")) return "PHẦN III. CÂU HỎI TRẢ LỜI NGẮN";
            if (t.Contains("tu_luan") || t.Contains("essay")) return "PHẦN IV. CÂU HỎI TỰ LUẬN";
            return null;
        }

        /// <summary>
        /// Writes everything after the current selection, then converts the formulas. One range is
        /// reused: each InsertAfter extends it over the new text and each Collapse moves it to the
        /// end. Formatting set in between therefore lands only on the text just inserted. Screen
        /// updating is off during the writes and restored in finally.
        /// </summary>
        private void WriteToWord(ChuyenDangResponse aiResponse, bool includeExplanation)
        {
            var app = Globals.ThisAddIn.Application;
            var ribbon = _ribbon ?? Globals.Ribbons.Ribbon1;
            Word.Document doc = null;
            Word.Range workRange = null;
            int insertionStart = 0;
            int beforeInsertLength = 0;

            try
            {
                app.ScreenUpdating = false;
                doc = app.ActiveDocument;
                workRange = app.Selection.Range;
                // Collapsing to the end keeps the selected text, and the new text starts right
                // after it.
                workRange.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                insertionStart = workRange.Start;
                // Distance from the insertion point to the end of the document before anything is
                // added. For example, an end of 500 with the cursor at 120 gives 380. It is passed
                // to the converter with insertionStart and the final end position.
                beforeInsertLength = Math.Max(0, doc.Content.End - insertionStart);

                workRange.InsertAfter("\r\n--- CÁC CÂU HỎI ĐÃ ĐƯỢC CHUYỂN DẠNG (GDPT 2018) ---\r\n");
                // After InsertAfter the range spans just the header, so bold and blue apply to it
                // alone.
                workRange.Font.Bold = 1;
                workRange.Font.Color = Word.WdColor.wdColorBlue;
                workRange.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                // Formatting is reset on the collapsed range before the next insertion.
                workRange.Font.Bold = 0;
                workRange.Font.Color = Word.WdColor.wdColorAutomatic;

                string activeSection = null;
                int qIndex = 1;

                foreach (var q in aiResponse.Questions)
                {
                    workRange.Collapse(Word.WdCollapseDirection.wdCollapseEnd);

                    string sectionTitle = GetSectionTitle(q.Type);
                    // A heading appears only when the section differs from the previous
                    // question's, and numbering then restarts. For example, the types MCQ, MCQ,
                    // true/false give Câu 1 and Câu 2, then a new heading and Câu 1.
                    if (sectionTitle != null && sectionTitle != activeSection)
                    {
                        activeSection = sectionTitle;
                        workRange.InsertAfter("\r\n" + sectionTitle + "\r\n");
                        workRange.Font.Bold = 1;
                        workRange.Font.Color = Word.WdColor.wdColorDarkRed;
                        workRange.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                        workRange.Font.Bold = 0;
                        workRange.Font.Color = Word.WdColor.wdColorAutomatic;
                        qIndex = 1;
                    }

                    string cleanContent = CleanLatexText(q.Content);
                    // "Câu n:" is added only when the content does not already start with "Câu" or
                    // "Bài", ignoring case; qIndex advances either way.
                    if (!cleanContent.StartsWith("Câu", StringComparison.OrdinalIgnoreCase) && !cleanContent.StartsWith("Bài", StringComparison.OrdinalIgnoreCase))
                    {
                        cleanContent = $"Câu {qIndex}: {cleanContent}";
                    }

                    // With a ribbon, the content and working range go to InsertRichTextWithTables;
                    // without one, the content is inserted as plain text followed by a paragraph
                    // break.
                    if (ribbon != null)
                        ribbon.InsertRichTextWithTables(workRange, cleanContent);
                    else
                    {
                        workRange.InsertAfter(cleanContent + "\r\n");
                        workRange.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                    }

                    if (q.Options != null && q.Options.Count > 0)
                    {
                        // Each option is cleaned and inserted as plain text on its own paragraph.
                        foreach (var opt in q.Options)
                        {
                            string optClean = CleanLatexText(opt);
                            workRange.InsertAfter(optClean + "\r\n");
                            workRange.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                        }
                    }

                    // Answer and explanation are written only when requested, and blank ones are
                    // skipped.
                    if (includeExplanation)
                    {
                        if (!string.IsNullOrWhiteSpace(q.Answer))
                        {
                            string ansClean = CleanLatexText(q.Answer);
                            workRange.InsertAfter("Đáp án: " + ansClean + "\r\n");
                            workRange.Font.Bold = 1;
                            workRange.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                            workRange.Font.Bold = 0;
                        }
                        if (!string.IsNullOrWhiteSpace(q.Explanation))
                        {
                            workRange.InsertAfter("Lời giải chi tiết:\r\n");
                            workRange.Font.Bold = 1;
                            workRange.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                            workRange.Font.Bold = 0;

                            string expClean = CleanLatexText(q.Explanation);
                            if (ribbon != null)
                                ribbon.InsertRichTextWithTables(workRange, expClean);
                            else
                            {
                                workRange.InsertAfter(expClean + "\r\n");
                                workRange.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                            }
                        }
                    }
                    
                    // A blank paragraph separates consecutive questions.
                    workRange.InsertAfter("\r\n");
                    workRange.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                    qIndex++;
                }

                Log("Đang chuyển đổi toàn bộ công thức toán sang MathType / Word Equation (bao gồm bảng biểu)...");
                if (ribbon != null)
                {
                    bool? converted = ribbon.ExecuteLatexToMathTypeOnInsertedRange(
                        app,
                        doc,
                        insertionStart,
                        beforeInsertLength,
                        workRange.End,
                        true,
                        false,
                        null);
                    // true means MathType was used and false means Word equations were used; null
                    // logs nothing.
                    if (converted == true)
                        Log("=> Đã chuyển đổi toàn bộ công thức sang MathType thành công.");
                    else if (converted == false)
                        Log("=> Máy chưa cài MathType. Đã tự động chuyển sang Word Equation chuẩn mực!");
                }
            }
            finally
            {
                // Runs even when writing threw. Errors here are swallowed so they do not replace
                // the original exception, which still reaches BtnStart_Click.
                try
                {
                    app.Selection.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                    app.ScreenUpdating = true;
                    app.ScreenRefresh();
                    app.Activate();
                }
                catch { }
            }
        }

        /// <summary>
        /// Posts an action and username to the pool. It expects success plus data holding id and
        /// key, with an optional models array. On success it stores the id and models and returns
        /// the key. Any other shape, a missing "success" (GetProperty throws), or a network or
        /// parse error returns null.
        /// </summary>
        private async Task<string> FetchNewKeyFromPoolAsync()
        {
            try
            {
                var req = new { action = "get_working_key", username = "TOOL_EXAMPLE_VIP" };
                string json = JsonSerializer.Serialize(req);
                using (var client = new HttpClient())
                {
                    var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                    var rawResp = await client.PostAsync(GAS_URL, content);
                    string body = await rawResp.Content.ReadAsStringAsync();

                    using (var doc = JsonDocument.Parse(body))
                    {
                        var root = doc.RootElement;
                        if (root.GetProperty("success").GetBoolean() && root.TryGetProperty("data", out JsonElement data))
                        {
                            if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("id", out JsonElement idEl) && data.TryGetProperty("key", out JsonElement keyEl))
                            {
                                _currentKeyId = idEl.GetString();
                                if (data.TryGetProperty("models", out JsonElement mdEl) && mdEl.ValueKind == JsonValueKind.Array)
                                {
                                    var list = new System.Collections.Generic.List<string>();
                                    foreach (var m in mdEl.EnumerateArray()) list.Add(m.GetString());
                                    // An empty models array keeps the current list.
                                    if (list.Count > 0) _models = list.ToArray();
                                }
                                return keyEl.GetString();
                            }
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Tells the pool that a key id is exhausted. The response is ignored and failures are
        /// swallowed; an empty id sends nothing.
        /// </summary>
        private async Task ReportKeyExhaustedAsync(string keyId)
        {
            if (string.IsNullOrEmpty(keyId)) return;
            try
            {
                var req = new { action = "report_exhausted", id = keyId };
                string json = JsonSerializer.Serialize(req);
                using (var client = new HttpClient())
                {
                    var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                    await client.PostAsync(GAS_URL, content);
                }
            }
            catch { }
        }

        /// <summary>
        /// Encodes any source image as PNG, matching the fixed image/png mime type in the payload.
        /// The bytes are copied out before the stream is disposed.
        /// </summary>
        private string ConvertImageToBase64(Image img)
        {
            using (var ms = new MemoryStream())
            {
                img.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                return Convert.ToBase64String(ms.ToArray());
            }
        }
    }
}
