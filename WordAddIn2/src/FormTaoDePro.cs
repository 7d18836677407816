/*
 * "Tạo Đề Tương Tự": sends the pages of an exam (the pages of a PDF, several image files or pasted
 * screenshots) to Gemini with a prompt that asks for a new exam of the same structure, and writes
 * the reply (GenExamResponse: header, parts, questions with options and figure boxes) after the
 * cursor. A figure is cropped from the original page the reply points at, and the formulas are
 * converted at the end, as in FormChuyenDangPro and FormGiaiDePro.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Word = Microsoft.Office.Interop.Word;

namespace WordAddIn2
{
    // "Tạo Đề Tương Tự": sinh đề mới tương tự đề trong ảnh/PDF.
    public class FormTaoDePro : Form
    {
        /// <summary>
        /// Shows the first page of _pages, never the most recent one, and opens the file dialog
        /// when clicked, as the hint label on top of it does.
        /// </summary>
        private PictureBox picPreview;
        private Label lblPasteHint;
        private TextBox txtConsole;
        private ProgressBar progressBar;
        private Button btnStart;
        private Button btnClose;
        private GroupBox grpInput;

        /// <summary>
        /// May be null; WriteToWord then uses the add-in's Ribbon1 instead, and without either it
        /// writes plain text and converts no formulas.
        /// </summary>
        private readonly Ribbon1 _ribbon;
        /// <summary>
        /// The pages of the original exam, in the order they are sent; pageIndex in the reply
        /// counts from 0 in this list. A new file choice replaces them, a paste adds one page.
        /// </summary>
        private readonly List<Image> _pages = new List<Image>();

        /// <summary>
        /// Used only to preload the pdfium.dll that sits beside the add-in assembly, so that
        /// PdfiumViewer's later lookup of pdfium.dll by name can find the module already in the
        /// process.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern IntPtr LoadLibrary(string libname);

        public FormTaoDePro(Ribbon1 ribbon)
        {
            _ribbon = ribbon;
            InitializeComponent();
        }

        /// <summary>
        /// KeyPreview is set so that Ctrl+V reaches FormTaoDePro_KeyDown whichever control has
        /// focus. The hint label is docked inside picPreview and is hidden once a page is loaded.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.Text = "Tạo Đề Tương Tự Pro (AI)";
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.ClientSize = new Size(485, 440);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.BackColor = Color.White;
            this.KeyPreview = true;

            Label lblHeader = new Label
            {
                Text = "TẠO ĐỀ TƯƠNG TỰ TỪ ĐỀ GỐC (PDF/ẢNH)",
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 102, 204),
                Location = new Point(15, 15),
                AutoSize = true
            };
            this.Controls.Add(lblHeader);

            grpInput = new GroupBox
            {
                Text = "1. Đề gốc (File PDF / Ảnh các trang)",
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Location = new Point(20, 50),
                Size = new Size(445, 120)
            };
            this.Controls.Add(grpInput);

            picPreview = new PictureBox
            {
                Location = new Point(15, 25),
                Size = new Size(415, 80),
                SizeMode = PictureBoxSizeMode.Zoom,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.WhiteSmoke,
                Cursor = Cursors.Hand
            };
            picPreview.Click += BtnBrowse_Click;
            grpInput.Controls.Add(picPreview);

            lblPasteHint = new Label
            {
                Text = "Click để chọn File (PDF/nhiều Ảnh) hoặc ấn Ctrl+V dán thêm từng trang",
                ForeColor = Color.Gray,
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI", 10F, FontStyle.Regular),
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill,
                Cursor = Cursors.Hand
            };
            lblPasteHint.Click += BtnBrowse_Click;
            picPreview.Controls.Add(lblPasteHint);

            Label lblStatus = new Label
            {
                Text = "Nhật ký hệ thống:",
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Location = new Point(20, 185),
                AutoSize = true
            };
            this.Controls.Add(lblStatus);

            txtConsole = new TextBox
            {
                Location = new Point(20, 205),
                Size = new Size(445, 150),
                Multiline = true,
                ReadOnly = true,
                BackColor = Color.FromArgb(245, 245, 245),
                ScrollBars = ScrollBars.Vertical
            };
            this.Controls.Add(txtConsole);

            progressBar = new ProgressBar
            {
                Location = new Point(20, 365),
                Size = new Size(445, 10),
                Style = ProgressBarStyle.Continuous
            };
            this.Controls.Add(progressBar);

            btnClose = new Button
            {
                Text = "Đóng",
                Location = new Point(20, 390),
                Size = new Size(100, 35),
                BackColor = Color.FromArgb(225, 225, 225),
                FlatStyle = FlatStyle.Flat
            };
            btnClose.FlatAppearance.BorderSize = 0;
            btnClose.Click += (s, e) => this.Close();
            this.Controls.Add(btnClose);

            btnStart = new Button
            {
                Text = "BẮT ĐẦU TẠO ĐỀ",
                Location = new Point(215, 390),
                Size = new Size(250, 35),
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat
            };
            btnStart.FlatAppearance.BorderSize = 0;
            btnStart.Click += BtnStart_Click;
            this.Controls.Add(btnStart);

            this.KeyDown += FormTaoDePro_KeyDown;
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The pages are disposed only after the base handler has run.
            base.OnFormClosing(e);
            ClearPages();
        }

        private void ClearPages()
        {
            // The preview is detached first so that it no longer refers to a bitmap that the next
            // line disposes.
            picPreview.Image = null;
            // A failure to dispose one page is swallowed, so the rest are still disposed and the
            // list is still emptied.
            foreach (var img in _pages) { try { img.Dispose(); } catch { } }
            _pages.Clear();
        }

        private void Log(string message)
        {
            if (txtConsole.InvokeRequired)
            {
                // Called from another thread, Log re-enters itself on the UI thread through Invoke
                // and returns, so the TextBox is only touched there.
                txtConsole.Invoke(new Action(() => Log(message)));
                return;
            }
            txtConsole.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}\r\n");
            // Moving the caret to the end and scrolling keeps the newest line visible.
            txtConsole.SelectionStart = txtConsole.Text.Length;
            txtConsole.ScrollToCaret();
        }

        private void FormTaoDePro_KeyDown(object sender, KeyEventArgs e)
        {
            // Each paste appends one page; unlike BtnBrowse_Click it does not clear the pages
            // already loaded.
            if (e.Control && e.KeyCode == Keys.V)
            {
                Image img = Clipboard.ContainsImage() ? Clipboard.GetImage() : null;
                if (img != null)
                {
                    // The clipboard image is copied into a new Bitmap that _pages owns and later
                    // disposes.
                    _pages.Add(new Bitmap(img));
                    // The preview keeps showing page 0, and the log reports the new page count
                    // instead.
                    picPreview.Image = _pages[0];
                    lblPasteHint.Visible = false;
                    Log($"Đã dán ảnh trang {_pages.Count} từ Clipboard (Ctrl+V)!");
                }
                else
                {
                    MessageBox.Show("Không có hình ảnh nào trong Clipboard!", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        private void BtnBrowse_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Filter = "Tệp PDF hoặc hình ảnh|*.pdf;*.png;*.jpg;*.jpeg;*.bmp;*.webp";
                ofd.Title = "Chọn file PDF hoặc ảnh các trang của đề gốc";
                ofd.Multiselect = true;
                if (ofd.ShowDialog() != DialogResult.OK) return;

                try
                {
                    // The pages are cleared only after the dialog returns OK, so a cancelled
                    // dialog keeps the current pages. A new choice replaces all of them.
                    ClearPages();
                    // Files are taken in the dialog's FileNames order. A PDF adds all of its pages
                    // in place; an image file adds one page. Two images followed by a 3-page PDF
                    // give pageIndex values 0–4.
                    foreach (string file in ofd.FileNames)
                    {
                        if (Path.GetExtension(file).ToLower() == ".pdf")
                        {
                            // CodeBase is a file URI, so its path is unescaped before the
                            // directory is taken. pdfium.dll is expected in an x64 or x86
                            // subfolder that matches the process bitness.
                            UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                            string assemblyDir = Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
                            string pdfiumPath = Path.Combine(assemblyDir, Environment.Is64BitProcess ? "x64" : "x86", "pdfium.dll");
                            if (File.Exists(pdfiumPath)) LoadLibrary(pdfiumPath);

                            using (var pdfDoc = PdfiumViewer.PdfDocument.Load(file))
                            {
                                // Each PDF page is rendered at 300 dpi in both directions into its
                                // own image.
                                for (int i = 0; i < pdfDoc.PageCount; i++)
                                    _pages.Add(pdfDoc.Render(i, 300, 300, true));
                            }
                        }
                        else
                        {
                            // GDI+ needs the source stream to stay open for the life of an image
                            // loaded from it. Copying into a new Bitmap lets both the stream and
                            // temp be closed here.
                            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read))
                            using (Image temp = Image.FromStream(fs))
                            {
                                _pages.Add(new Bitmap(temp));
                            }
                        }
                    }
                    // When nothing was loaded, the preview and hint are left as they are and the
                    // log reports 0 pages.
                    if (_pages.Count > 0)
                    {
                        picPreview.Image = _pages[0];
                        lblPasteHint.Visible = false;
                    }
                    Log($"Đã tải {_pages.Count} trang đề gốc. Sẵn sàng tạo đề!");
                }
                catch (Exception ex)
                {
                    // An error in a later file leaves the pages already added from earlier files
                    // in the list.
                    MessageBox.Show("Lỗi khi mở file: " + ex.Message, "Lỗi");
                }
            }
        }

        private async void BtnStart_Click(object sender, EventArgs e)
        {
            // Without pages, the prompt would describe zero images and the request would carry
            // nothing to imitate.
            if (_pages.Count == 0)
            {
                MessageBox.Show(this, "Vui lòng chọn file hoặc dán ảnh đề gốc (Ctrl+V) trước!", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Both buttons stay disabled while awaiting, which blocks a second run and the Close
            // button until the finally block re-enables them.
            btnStart.Enabled = false;
            btnClose.Enabled = false;
            progressBar.Style = ProgressBarStyle.Marquee;

            try
            {
                Log($"1. Đang gửi {_pages.Count} trang đề gốc lên AI Gemini. Quá trình mất khoảng 20-60 giây...");

                // One text part, then one inline image per page, in the order of _pages.
                var parts = new List<object> { new { text = BuildPrompt(_pages.Count) } };
                foreach (var page in _pages)
                    parts.Add(new { inline_data = new { mime_type = "image/png", data = ConvertImageToBase64(page) } });
                // responseMimeType asks Gemini for a JSON reply, which CallGeminiAPI then binds to
                // GenExamResponse.
                var payload = new
                {
                    contents = new[] { new { parts = parts.ToArray() } },
                    generationConfig = new { responseMimeType = "application/json" }
                };

                GenExamResponse exam = await CallGeminiAPI(payload);
                // The reply is accepted if at least one part has a question. Parts without
                // questions are still passed on, and WriteToWord writes only their titles.
                if (exam == null || exam.Parts == null || !exam.Parts.Any(p => p.Questions != null && p.Questions.Count > 0))
                {
                    throw new Exception("AI không trả về đề thi hợp lệ.");
                }

                // The count is summed over all parts, treating a null question list as 0.
                Log($"2. Đã nhận đề mới ({exam.Parts.Sum(p => p.Questions?.Count ?? 0)} câu)! Đang chèn vào văn bản Word...");
                WriteToWord(exam);

                Log("=> TẠO ĐỀ TƯƠNG TỰ THÀNH CÔNG!");
                MessageBox.Show(this, "Tạo đề tương tự thành công!\nĐề mới đã được xuất ra Word.", "Thành công", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Errors from the request, from parsing or from WriteToWord all end here, so the
                // form stays open with its pages intact.
                Log("LỖI: " + ex.Message);
                MessageBox.Show(this, "Có lỗi xảy ra: " + ex.Message, "Cảnh báo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                btnStart.Enabled = true;
                btnClose.Enabled = true;
                // The progress bar is set back to an empty continuous bar whether the run
                // succeeded or failed.
                progressBar.Style = ProgressBarStyle.Continuous;
                progressBar.Value = 0;
            }
        }

        /// <summary>
        /// The JSON skeleton's names are GenExam.cs's; pageIndex counts the attached pages from 0
        /// and imageBox uses the 0–1000 scale of OcrEngine.CropImageByBox.
        /// </summary>
        private string BuildPrompt(int pageCount)
        {
            // In this verbatim interpolated string, doubled braces become single JSON braces and
            // doubled quotes become one quote. {pageCount - 1} names the last page index, so 3
            // pages read "trang 0 đến trang 2". The @@ convention requested here is undone by unAt
            // in CallGeminiAPI.
            return $@"Bạn là một chuyên gia giáo dục chuyên soạn đề thi theo chương trình GDPT 2018.
Tôi gửi kèm {pageCount} ẢNH là các trang của một đề thi gốc (theo thứ tự trang 0 đến trang {pageCount - 1}).

Nhiệm vụ: Soạn một ĐỀ THI MỚI TƯƠNG TỰ đề gốc:
- Giữ nguyên phần đầu đề (sở/phòng, trường, tên kỳ thi, môn, thời gian), cấu trúc các phần, số câu của từng phần, dạng câu hỏi và mức độ của từng câu.
- Mỗi câu mới cùng dạng và cùng mức độ với câu gốc tương ứng nhưng thay đổi số liệu, biểu thức hoặc ngữ cảnh; phương án trả lời đổi theo cho đúng.
- Nếu câu mới vẫn dùng hình vẽ của câu gốc: hasImage = true, imageBox = khung của hình vẽ trên trang gốc theo thang 0-1000 dạng [ymin, xmin, ymax, xmax], pageIndex = số thứ tự trang gốc chứa hình (đếm từ 0). Không có hình thì hasImage = false, imageBox = [0,0,0,0].
- KHÔNG ghi ""Câu 1."", ""Câu 2."" ở đầu content (phần mềm tự đánh số). Không kèm đáp án, không kèm lời giải.

BẮT BUỘC TRẢ VỀ CHUỖI JSON HỢP LỆ THEO ĐÚNG CẤU TRÚC SAU. KHÔNG GIẢI THÍCH GÌ THÊM:
{{
  ""header"": {{ ""department"": ""SỞ GD&ĐT ..."", ""school"": ""TRƯỜNG ..."", ""title"": ""ĐỀ KIỂM TRA ..."", ""subject"": ""MÔN ..."", ""time"": ""Thời gian làm bài: ..."" }},
  ""parts"": [
    {{
      ""partTitle"": ""PHẦN I. ..."",
      ""questions"": [
        {{ ""content"": ""Nội dung câu hỏi (công thức toán bọc trong $...$)"", ""options"": [""A. ..."", ""B. ..."", ""C. ..."", ""D. ...""], ""hasImage"": false, ""imageBox"": [0,0,0,0], ""pageIndex"": 0 }}
      ]
    }}
  ]
}}
Câu không có phương án thì options: [].

QUY TẮC TOÁN HỌC VÀ LATEX (LUẬT THÉP):
1. Bọc công thức bằng $...$. BẮT BUỘC dùng @@ thay cho \\ trong các lệnh LaTeX (ví dụ: @@frac{{1}}{{2}}, @@sqrt{{x}}, @@circ, @@Delta).
2. Dùng @@@@ để ngắt dòng trong hệ phương trình (@@begin{{cases}} 3x - y = 5 @@@@ x + y = -1 @@end{{cases}}).
3. Dùng @@ne cho dấu khác (≠). Dùng @@overset{{@@frown}} cho cung hình học.
4. Tách bạch chữ tiếng Việt và công thức: Tuyệt đối không bọc tiếng Việt vào trong $...$.
5. Số thập phân dùng dấu phẩy ',' theo chuẩn Việt Nam (VD: 4,5 thay vì 4.5).
6. KHÔNG dùng dấu huyền (backtick) để bao quanh công thức.
7. TUYỆT ĐỐI KHÔNG DÙNG TOÁN TỬ CỘNG CHUỖI TRONG JSON.
8. BẢNG BIỂU: giữ bảng của đề gốc dưới dạng thẻ HTML (<table>, <tr>, <td>) đủ số cột <td> bằng nhau trên từng hàng; không xuống dòng (\n) bên trong <td>; không dùng bảng Markdown (|...|).";
        }

        /// <summary>
        /// The raw reply gets the clean-up of FormChuyenDangPro.CallGeminiAPI (fences, a bare
        /// array, lone backslashes, "+" joins), is bound to GenExamResponse, and every text field
        /// gets its backslashes back from @@. Parse errors are logged and rethrown.
        /// </summary>
        private async Task<GenExamResponse> CallGeminiAPI(object payload)
        {
            try
            {
                // The key handling and the HTTP call sit in GeminiKeyManager, and its progress
                // messages go to the log. A null or empty reply becomes null, which BtnStart_Click
                // rejects.
                string rawContent = await GeminiKeyManager.CallGeminiRawAsync(payload, msg => { Log(msg); });
                if (string.IsNullOrEmpty(rawContent)) return null;

                rawContent = rawContent.Replace("```json", "").Replace("```", "").Trim();
                // A reply that is only an array is wrapped as the "parts" of an object, which
                // leaves Header null.
                if (rawContent.StartsWith("["))
                {
                    rawContent = "{\"parts\": " + rawContent + "}";
                }

                // The valid escapes \\, \n, \" and \t are first hidden behind placeholders, so
                // that the next-but-three line doubles only the remaining lone backslashes. For
                // example, "$\frac{1}{2}$" becomes "$\\frac{1}{2}$", which JSON decodes back to
                // $\frac{1}{2}$. Doing the doubling first would break the escapes that must
                // survive.
                rawContent = rawContent.Replace(@"\\", "@@_DOUBLE_@@");
                rawContent = rawContent.Replace(@"\n", "@@_NEWLINE_@@");
                rawContent = rawContent.Replace(@"\""", "@@_QUOTE_@@");
                rawContent = rawContent.Replace(@"\t", "@@_TAB_@@");
                rawContent = rawContent.Replace(@"\", @"\\");
                rawContent = rawContent.Replace("@@_DOUBLE_@@", @"\\");
                rawContent = rawContent.Replace("@@_NEWLINE_@@", @"\n");
                rawContent = rawContent.Replace("@@_QUOTE_@@", @"\""");
                rawContent = rawContent.Replace("@@_TAB_@@", @"\t");
                // Removes string-concatenation joins between literals, so "ab" + "cd" becomes
                // "abcd".
                rawContent = Regex.Replace(rawContent, "\"\\s*\\+\\s*\"", "");

                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var exam = JsonSerializer.Deserialize<GenExamResponse>(rawContent, options);
                // When there are no parts, the result is returned untouched, and the caller's
                // validity check rejects it.
                if (exam?.Parts == null) return exam;

                // Turns @@@@ into the LaTeX line break \\ and every other @@ into one backslash,
                // so @@frac{1}{2} becomes \frac{1}{2}. PartTitle, Content and each option are
                // converted; header fields are not.
                Func<string, string> unAt = s => string.IsNullOrEmpty(s) ? s : s.Replace("@@@@", @"\\").Replace("@@", @"\");
                foreach (var part in exam.Parts)
                {
                    part.PartTitle = unAt(part.PartTitle);
                    if (part.Questions == null) continue;
                    foreach (var q in part.Questions)
                    {
                        q.Content = unAt(q.Content);
                        if (q.Options != null)
                        {
                            for (int i = 0; i < q.Options.Count; i++)
                                q.Options[i] = unAt(q.Options[i]);
                        }
                    }
                }
                return exam;
            }
            catch (Exception ex)
            {
                Log("Lỗi xử lý dữ liệu từ AI: " + ex.Message);
                // The error is logged here and then rethrown unchanged, so BtnStart_Click logs it
                // a second time and shows the message box.
                throw;
            }
        }

        /// <summary>
        /// Writes on a new paragraph after the selection: the header lines bold and centred, then each part's title
        /// and its questions numbered from 1, each with its figure and options, then converts the
        /// formulas of everything inserted.
        /// </summary>
        private void WriteToWord(GenExamResponse exam)
        {
            // An OcrEngine is created once for the whole write and crops every figure.
            var app = Globals.ThisAddIn.Application;
            var ribbon = _ribbon ?? Globals.Ribbons.Ribbon1;
            var engine = new OcrEngine();

            try
            {
                // Redrawing is turned off for the whole write. The finally block turns it back on
                // even if inserting fails.
                app.ScreenUpdating = false;
                Word.Document doc = app.ActiveDocument;
                Word.Range workRange = app.Selection.Range;
                workRange.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                // insertionStart, together with the length of text after that point, is recorded
                // before anything is inserted. Inserting before that text does not change its
                // length, so both values still bound the inserted span when they are passed to the
                // formula conversion.
                int insertionStart = workRange.Start;
                int beforeInsertLength = Math.Max(0, doc.Content.End - insertionStart);
                workRange.InsertAfter("\r\n");
                workRange.Collapse(Word.WdCollapseDirection.wdCollapseEnd);

                var h = exam.Header;
                // Blank header fields are dropped. A header with only a title and a time gives two
                // centred bold lines, and a missing header gives none.
                var headLines = new[] { h?.Department, h?.School, h?.Title, h?.Subject, h?.Time }.Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
                if (headLines.Count > 0)
                {
                    // On a collapsed range, InsertAfter extends the range over the new text, so
                    // the bold and centring apply to the header only. The range is then collapsed,
                    // and its formatting is reset so that later text is plain and left-aligned.
                    workRange.InsertAfter(string.Join("\r\n", headLines) + "\r\n");
                    workRange.Font.Bold = 1;
                    workRange.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
                    workRange.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                    workRange.Font.Bold = 0;
                    workRange.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphLeft;
                }

                foreach (var part in exam.Parts)
                {
                    if (!string.IsNullOrWhiteSpace(part.PartTitle))
                    {
                        // The title is padded with line breaks so that it stands on its own
                        // paragraph. It is styled and reset the same way as the header.
                        workRange.InsertAfter("\r\n" + part.PartTitle.Trim() + "\r\n");
                        workRange.Font.Bold = 1;
                        workRange.Font.Color = Word.WdColor.wdColorDarkRed;
                        workRange.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                        workRange.Font.Bold = 0;
                        workRange.Font.Color = Word.WdColor.wdColorAutomatic;
                    }

                    // Numbering restarts at 1 in each part.
                    int qIndex = 1;
                    foreach (var q in part.Questions ?? new List<GenExamQuestion>())
                    {
                        // The number is the form's own: a label the AI wrote anyway is dropped.
                        string content = Regex.Replace((q.Content ?? "").Trim(), @"^(Câu|Bài)\s*\d+\s*[.:)]?\s*", "", RegexOptions.IgnoreCase);
                        // A leading label such as "Câu 3." or "Bài 2:" is stripped and replaced
                        // with the form's own number. So "Câu 3. Tính x" in the second question of
                        // a part becomes "Câu 2: Tính x".
                        content = $"Câu {qIndex}: {content}";
                        if (ribbon != null)
                            ribbon.InsertRichTextWithTables(workRange, content);
                        else
                        {
                            workRange.InsertAfter(content + "\r\n");
                            workRange.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                        }

                        // A page index outside _pages skips the figure without any log line. The
                        // cropped image goes to InsertFigure, which disposes it.
                        if (q.HasImage && q.PageIndex >= 0 && q.PageIndex < _pages.Count)
                        {
                            InsertFigure(doc, workRange, engine.CropImageByBox(_pages[q.PageIndex], q.ImageBox));
                        }

                        if (q.Options != null)
                        {
                            // Blank options are skipped, and an empty options list adds nothing
                            // after the question.
                            foreach (var opt in q.Options.Where(o => !string.IsNullOrWhiteSpace(o)))
                            {
                                workRange.InsertAfter(opt.Trim() + "\r\n");
                                workRange.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                            }
                        }
                        qIndex++;
                    }
                }

                Log("Đang chuyển đổi toàn bộ công thức toán sang MathType / Word Equation (bao gồm bảng biểu)...");
                if (ribbon != null)
                {
                    // A null result from the conversion writes neither log line.
                    bool? converted = ribbon.ExecuteLatexToMathTypeOnInsertedRange(app, doc, insertionStart, beforeInsertLength, workRange.End, true, false, null);
                    if (converted == true)
                        Log("=> Đã chuyển đổi toàn bộ công thức sang MathType thành công.");
                    else if (converted == false)
                        Log("=> Máy chưa cài MathType. Đã tự động chuyển sang Word Equation chuẩn mực!");
                }
            }
            finally
            {
                try
                {
                    // Inner errors are swallowed so that a failing COM call here cannot hide the
                    // exception from the try block.
                    app.Selection.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                    app.ScreenUpdating = true;
                    app.ScreenRefresh();
                    app.Activate();
                }
                catch { }
            }
        }

        /// <summary>
        /// Puts the cropped figure on its own centred paragraph at the range, 150 to 350 points
        /// wide, and leaves the range collapsed on a new left-aligned paragraph after it.
        /// </summary>
        private void InsertFigure(Word.Document doc, Word.Range rng, Image img)
        {
            // Nothing is inserted for a null crop, and the range is left where it was.
            if (img == null) return;
            string tmp = Path.Combine(Path.GetTempPath(), $"taode_crop_{Guid.NewGuid()}.png");
            try
            {
                img.Save(tmp, System.Drawing.Imaging.ImageFormat.Png);
                // AddPicture takes a file path, hence the temporary PNG. The picture is saved with
                // the document rather than linked, so the file can be deleted in the finally
                // block.
                Word.InlineShape sh = doc.InlineShapes.AddPicture(tmp, false, true, rng);
                // The width check avoids dividing by zero. The height follows the width ratio:
                // 100×80 becomes 150×120, and 500×200 becomes 350×140.
                if (sh.Width > 0)
                {
                    float ratio = sh.Height / sh.Width;
                    if (sh.Width < 150) { sh.Width = 150; sh.Height = 150 * ratio; }
                    else if (sh.Width > 350) { sh.Width = 350; sh.Height = 350 * ratio; }
                }
                sh.Range.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
                // The range is moved past the picture before the paragraph break is added, so the
                // break follows the figure instead of landing in front of it.
                rng.Start = sh.Range.End;
                rng.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                rng.InsertAfter("\r\n");
                rng.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                rng.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphLeft;
            }
            catch (Exception ex)
            {
                // A failed figure is logged, and the rest of the question is still written.
                Log("Không chèn được hình: " + ex.Message);
            }
            finally
            {
                try { File.Delete(tmp); } catch { }
                // The crop is disposed even when saving or inserting failed.
                img.Dispose();
            }
        }

        private string ConvertImageToBase64(Image img)
        {
            using (var ms = new MemoryStream())
            {
                // PNG is used to match the "image/png" mime_type that BtnStart_Click declares for
                // every page.
                img.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                return Convert.ToBase64String(ms.ToArray());
            }
        }
    }
}
