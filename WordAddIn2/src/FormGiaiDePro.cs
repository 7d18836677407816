using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PdfiumViewer;

namespace WordAddIn2
{
    public class FormGiaiDePro : Form
    {
        private PictureBox picPreview;
        private Label lblPasteHint;
        private TextBox txtConsole;
        private ProgressBar progressBar;
        private Button btnSolve;
        private Button btnClose;
        private GroupBox grpInput;
        private Label lblStatus;
        private Ribbon1 _ribbon;

        private Image _pastedImage;
        private string _loadedFilePath = null;

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr LoadLibrary(string libname);

        public FormGiaiDePro(Ribbon1 ribbon)
        {
            _ribbon = ribbon;
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.Text = "Giải Đề Thi Pro (AI OCR)";
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.ClientSize = new Size(485, 475);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.BackColor = Color.White;
            this.KeyPreview = true;

            Label lblHeader = new Label();
            lblHeader.Text = "CẤU HÌNH GIẢI ĐỀ TỪ PDF/ẢNH";
            lblHeader.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
            lblHeader.ForeColor = Color.FromArgb(0, 102, 204);
            lblHeader.Location = new Point(15, 15);
            lblHeader.AutoSize = true;
            this.Controls.Add(lblHeader);

            grpInput = new GroupBox();
            grpInput.Text = "1. Tệp đầu vào (PDF/Ảnh chụp)";
            grpInput.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            grpInput.Location = new Point(20, 50);
            grpInput.Size = new Size(445, 120);
            this.Controls.Add(grpInput);

            picPreview = new PictureBox();
            picPreview.Location = new Point(15, 25);
            picPreview.Size = new Size(415, 80);
            picPreview.SizeMode = PictureBoxSizeMode.Zoom;
            picPreview.BorderStyle = BorderStyle.FixedSingle;
            picPreview.BackColor = Color.WhiteSmoke;
            picPreview.Visible = true;
            picPreview.Click += BtnBrowse_Click;
            picPreview.Cursor = Cursors.Hand;
            grpInput.Controls.Add(picPreview);

            lblPasteHint = new Label();
            lblPasteHint.Text = "Click để chọn File (PDF/Ảnh) hoặc ấn Ctrl+V dán ảnh trực tiếp";
            lblPasteHint.ForeColor = Color.Gray;
            lblPasteHint.BackColor = Color.Transparent;
            lblPasteHint.Font = new Font("Segoe UI", 10F, FontStyle.Regular);
            lblPasteHint.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            lblPasteHint.Dock = DockStyle.Fill;
            lblPasteHint.Click += BtnBrowse_Click;
            lblPasteHint.Cursor = Cursors.Hand;
            picPreview.Controls.Add(lblPasteHint);

            lblStatus = new Label();
            lblStatus.Text = "Trạng thái hệ thống:";
            lblStatus.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            lblStatus.Location = new Point(20, 185);
            lblStatus.AutoSize = true;
            this.Controls.Add(lblStatus);

            txtConsole = new TextBox();
            txtConsole.Location = new Point(20, 205);
            txtConsole.Size = new Size(445, 180);
            txtConsole.Multiline = true;
            txtConsole.ReadOnly = true;
            txtConsole.BackColor = Color.FromArgb(245, 245, 245);
            txtConsole.ScrollBars = ScrollBars.Vertical;
            this.Controls.Add(txtConsole);

            progressBar = new ProgressBar();
            progressBar.Location = new Point(20, 395);
            progressBar.Size = new Size(445, 10);
            progressBar.Style = ProgressBarStyle.Continuous;
            this.Controls.Add(progressBar);

            btnClose = new Button();
            btnClose.Text = "Đóng";
            btnClose.Location = new Point(20, 420);
            btnClose.Size = new Size(100, 35);
            btnClose.BackColor = Color.FromArgb(225, 225, 225);
            btnClose.FlatStyle = FlatStyle.Flat;
            btnClose.FlatAppearance.BorderSize = 0;
            btnClose.Click += (s, e) => { this.Close(); };
            this.Controls.Add(btnClose);

            btnSolve = new Button();
            btnSolve.Text = "BẮT ĐẦU GIẢI";
            btnSolve.Location = new Point(215, 420);
            btnSolve.Size = new Size(250, 35);
            btnSolve.BackColor = Color.FromArgb(0, 120, 215);
            btnSolve.ForeColor = Color.White;
            btnSolve.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            btnSolve.FlatStyle = FlatStyle.Flat;
            btnSolve.FlatAppearance.BorderSize = 0;
            btnSolve.Click += BtnSolve_Click;
            this.Controls.Add(btnSolve);

            this.KeyDown += FormGiaiDePro_KeyDown;

            this.ResumeLayout(false);

            this.PerformLayout();
        }

        private void Log(string message)
        {
            if (txtConsole.InvokeRequired)
            {
                txtConsole.Invoke(new Action(() => Log(message)));
                return;
            }
            txtConsole.AppendText($"[+] {message}\r\n");
            txtConsole.SelectionStart = txtConsole.Text.Length;
            txtConsole.ScrollToCaret();
        }

        private void FormGiaiDePro_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.V)
            {
                if (Clipboard.ContainsImage())
                {
                    Image previous = _pastedImage;
                    _pastedImage = Clipboard.GetImage();
                    picPreview.Image = _pastedImage;
                    previous?.Dispose();
                    _loadedFilePath = null;
                    lblPasteHint.Visible = false;
                    Log("Đã dán ảnh từ Clipboard. Sẵn sàng giải!");
                }
                else
                {
                    MessageBox.Show("Không có hình ảnh nào trong Clipboard!", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        private void BtnBrowse_Click(object sender, EventArgs e)
        {
            using OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "Files (*.pdf;*.png;*.jpg;*.jpeg)|*.pdf;*.png;*.jpg;*.jpeg";
            ofd.Title = "Chọn ảnh hoặc file PDF đề bài";

            if (ofd.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    Image previous = _pastedImage;
                    _loadedFilePath = ofd.FileName;
                    
                    if (Path.GetExtension(ofd.FileName).ToLower() == ".pdf")
                    {
                        
                        UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                        string assemblyPath = Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
                        string archFolder = Environment.Is64BitProcess ? "x64" : "x86";
                        string dllPath = Path.Combine(assemblyPath, archFolder, "pdfium.dll");
                        
                        if (File.Exists(dllPath))
                        {
                            LoadLibrary(dllPath);
                        }

                        using (var document = PdfDocument.Load(ofd.FileName))
                        {
                            _pastedImage = document.Render(0, 300, 300, true);
                            picPreview.Image = _pastedImage;
                        }
                        Log("Đã tải PDF thành công. Trích xuất trang 1 để xem trước.");
                    }
                    else
                    {
                        _pastedImage = Image.FromFile(ofd.FileName);
                        picPreview.Image = _pastedImage;
                        Log("Đã tải ảnh thành công. Sẵn sàng giải!");
                    }
                    lblPasteHint.Visible = false;
                    previous?.Dispose();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Lỗi khi tải file: " + ex.Message);
                }
            }
        }

        private async void BtnSolve_Click(object sender, EventArgs e)
        {
            if (_pastedImage == null && string.IsNullOrEmpty(_loadedFilePath))
            {
                MessageBox.Show(this, "Vui lòng chọn file hoặc dán ảnh (Ctrl+V) trước!", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            btnSolve.Enabled = false;
            progressBar.Style = ProgressBarStyle.Marquee;
            Log("Bắt đầu phân tích hình ảnh...");

            try
            {
                OcrEngine ocr = new OcrEngine(Ribbon1.GetAIKey());
                List<OcrEngine.GeminiQuestion> results = null;

                
                Log("Đang gửi dữ liệu cho AI (quá trình này có thể mất 15-30 giây)...");
                if (!string.IsNullOrEmpty(_loadedFilePath) && Path.GetExtension(_loadedFilePath).ToLower() == ".pdf")
                {
                    results = await ocr.SolveFileAsync(_loadedFilePath);
                }
                else
                {
                    results = await ocr.SolveImageAsync(_pastedImage);
                }

                progressBar.Style = ProgressBarStyle.Continuous;
                progressBar.Value = 100;

                if (results == null || results.Count == 0)
                {
                    Log("Lỗi: AI không nhận diện được câu hỏi nào hoặc đã hết Key.");
                    MessageBox.Show("Lỗi quét giải đề. Vui lòng kiểm tra lại API Key hoặc xem log.");
                    return;
                }

                Log($"AI đã giải xong {results.Count} câu hỏi! Bắt đầu chèn ra Word...");

                Microsoft.Office.Interop.Word.Application app = Globals.ThisAddIn.Application;
                Microsoft.Office.Interop.Word.Document doc = app.ActiveDocument;
                Microsoft.Office.Interop.Word.Range range = app.Selection.Range;
                
                range.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseEnd);
                int startPos = range.Start;
                int tailChars = Math.Max(0, doc.Content.End - startPos);
                Ribbon1 currentRibbon = _ribbon ?? Globals.Ribbons.Ribbon1;

                bool screenUpdating = true;
                try
                {
                    screenUpdating = app.ScreenUpdating;
                    app.ScreenUpdating = false;
                }
                catch { }

                try
                {
                    foreach (var q in results)
                    {
                        range.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseEnd);

                        string finalContent = (q.Text ?? "").Replace("[KHAC]", "\\ne");
                        finalContent = Regex.Replace(finalContent, @"(\r?\n){2,}", "\r\n");
                        if (currentRibbon != null)
                        {
                            currentRibbon.InsertRichTextWithTables(range, finalContent);
                        }
                        else
                        {
                            range.InsertAfter(finalContent + "\r\n");
                            range.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseEnd);
                        }

                        range.InsertAfter("Lời giải chi tiết:\r\n");
                        range.Font.Bold = 1;
                        range.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseEnd);
                        range.Font.Bold = 0;

                        if (!string.IsNullOrEmpty(q.Explanation))
                        {
                            string explanationContent = q.Explanation.Replace("[KHAC]", "\\ne");
                            explanationContent = Regex.Replace(explanationContent, @"(\r?\n){2,}", "\r\n");
                            if (currentRibbon != null)
                            {
                                currentRibbon.InsertRichTextWithTables(range, explanationContent);
                                range.InsertAfter("\r\n");
                            }
                            else
                            {
                                range.InsertAfter(explanationContent + "\r\n\r\n");
                            }
                        }
                        else
                        {
                            range.InsertAfter("(Không có lời giải)\r\n\r\n");
                        }
                        
                        range.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseEnd);
                    }
                }
                finally
                {
                    try
                    {
                        app.ScreenUpdating = screenUpdating;
                        app.ScreenRefresh();
                    }
                    catch { }
                }

                Log("Đang tự động chuyển đổi công thức Toán học (bao gồm bảng biểu)...");
                bool? mtResult = null;
                if (currentRibbon != null)
                {
                    mtResult = currentRibbon.ExecuteLatexToMathTypeOnInsertedRange(
                        app,
                        doc,
                        startPos,
                        tailChars,
                        range.End,
                        true,
                        false);
                }
                if (mtResult == true)
                {
                    Log("=> Đã chuyển đổi toàn bộ công thức sang MathType thành công.");
                }
                else if (mtResult == false)
                {
                    Log("=> Máy chưa cài MathType. Đã tự động chuyển sang Word Equation chuẩn mực!");
                }
                else
                {
                    Log("=> Đã hoàn tất xử lý công thức.");
                }

                Log("Hoàn tất Giải Đề Pro!");
                MessageBox.Show(mtResult == false ? "Đã giải và dán kết quả thành công vào Word!\n\n(Lưu ý: Máy chưa cài MathType nên công thức đã được tự động chuyển sang Word Equation chuẩn mực)" : "Đã giải và dán kết quả thành công vào Word!", "Thành công", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Log("Lỗi: " + ex.Message);
                MessageBox.Show("Đã có lỗi xảy ra: " + ex.Message);
            }
            finally
            {
                btnSolve.Enabled = true;
                progressBar.Style = ProgressBarStyle.Continuous;
                progressBar.Value = 0;
            }
        }
    }
}
